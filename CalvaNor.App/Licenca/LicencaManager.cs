using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CalvaNor.App.Licenca;

/// <summary>Estado da licença.</summary>
public enum EstadoLicenca
{
    /// <summary>7 dias gratuitos.</summary>
    Trial = 0,
    /// <summary>Trial acabou — bloqueia o uso.</summary>
    Expirado = 1,
    /// <summary>Serial válido — uso ilimitado.</summary>
    Ativado = 2,

    /// <summary>A data de validade da assinatura já passou — precisa renovar.</summary>
    Vencido = 3,

    /// <summary>A licença local foi corrompida ou o relógio do sistema voltou — precisa revalidar.</summary>
    Adulterado = 4
}

/// <summary>
/// Trial + ativação de licença do sistema.
///
/// • 7 dias gratuitos a partir da primeira execução (dias-calendário).
/// • O contador é armazenado cifrado com HMAC, duplicado em 2 locais.
///   Mexer no relógio ou apagar um dos locais não reseta o trial — todos
///   guardam a data mais antiga e levam a pior direção.
///
/// A ativação recebe o CÓDIGO DE INSTALAÇÃO (12 caracteres derivados do
/// hardware) e um SERIAL. O serial é uma assinatura RSA: só o gerador
/// privado sabe produzir um serial aceito, amarrado a aquele código específico.
/// </summary>
public class LicencaManager
{
    public const int DiasTrial = 7;

    /// <summary>Tolerância (carência) em dias quando uma assinatura vence.</summary>
    public const int DiasGracaOffline = 5;
    public const int DiasRevalidarAntes = 7; // revalida quando restam ≤ N dias (online)

    // HMAC para detectar adulteração
    private static readonly byte[] Chave = Encoding.UTF8.GetBytes("CHAVE-HMAC-LICENCA-AQUI");

    private DateTime _primeira;
    private DateTime _ultima;

    public EstadoLicenca Estado { get; private set; } = EstadoLicenca.Trial;

    /// <summary>
    /// Dias restantes que serão exibidos ao usuário.
    /// Calculado em DIAS-CALENDÁRIO a partir da primeira execução
    /// (valores negativos nunca são exibidos — vira 0).
    /// </summary>
    public int DiasRestantes { get; private set; }

    // Código de instalação = representação válida de idMaquina (vai no e-mail pro fornecedor)
    public string CodigoInstalacao { get; }
    public string? Serial { get; private set; }
    public string? Email { get; private set; }
    public DateTime? ValidoAte { get; private set; }

    /// <summary>Limite de empresas autorizadas pela licença (0 = ilimitado).</summary>
    public int EmpresasPermitidas { get; private set; }

    /// <summary>Verdadeiro quando a assinatura está perto de vencer, já venceu ou não tem data — precisa revalidar online.</summary>
    public bool PrecisaRevalidar { get; private set; }

    /// <summary>Há um serial salvo e válido para o código desta instalação.</summary>
    public bool TemSerialValido => !string.IsNullOrEmpty(Serial) && SerialAlgoritmo.ValidarSerial(CodigoInstalacao, Serial);

    /// <summary>Dias até o vencimento da assinatura (0 se não houver data).</summary>
    public int DiasAteVencer => ValidoAte.HasValue ? (ValidoAte.Value.Date - DateTime.Today).Days : 0;

    /// <summary>Liberado para usar o sistema (trial com dias ou licença ativada).</summary>
    public bool PodeUsar => Estado == EstadoLicenca.Trial || Estado == EstadoLicenca.Ativado;

    public LicencaManager()
    {
        CodigoInstalacao = SerialAlgoritmo.GerarCodigoInstalacao(ObterIdMaquina());
        Carregar();
    }

    // ======================================================
    // CARREGAR
    // ======================================================
    private void Carregar()
    {
        DateTime agoraDate = DateTime.Today;
        DateTime? primeira = null;
        DateTime? ultima = null;
        DateTime? valido = null;
        string? serial = null;
        string? email = null;
        int empresasPermitidas = 0;
        bool adulterado = false;

        // Lê de todos os locais e usa a pior situação (mais antiga)
        foreach (var caminho in Locais())
        {
            var dados = LerArquivo(caminho);
            if (dados == null) continue;
            // A file that fails decoding or the HMAC check marks the licence as tampered, even if
            // the other location is fine. A missing file (null) is only skipped.
            if (!dados.Value.Valido) { adulterado = true; continue; }

            // Merge rule across locations: the earliest first-run date, latest last-seen date,
            // latest expiry and largest company limit win. For serial and email the last non-empty
            // value read wins, so the shared location overrides the per-user one.
            if (primeira == null || dados.Value.Primeira < primeira) primeira = dados.Value.Primeira;
            if (ultima == null || dados.Value.Ultima > ultima) ultima = dados.Value.Ultima;
            if (!string.IsNullOrEmpty(dados.Value.Serial)) serial = dados.Value.Serial;
            if (!string.IsNullOrEmpty(dados.Value.Email)) email = dados.Value.Email;
            if (dados.Value.ValidoAte is DateTime v) { if (valido == null || v > valido.Value) valido = v; }
            if (dados.Value.EmpresasPermitidas > empresasPermitidas) empresasPermitidas = dados.Value.EmpresasPermitidas;
        }

        // Primeira execução → hoje
        _primeira = primeira ?? agoraDate;
        // No readable file means first run, so both dates become today. The clock check below
        // allows one day back: with last seen on the 10th, today the 9th passes and the 8th counts
        // as tampered.
        _ultima = ultima ?? agoraDate;
        Email = email;
        ValidoAte = valido;
        EmpresasPermitidas = empresasPermitidas;

        // Detecta relógio voltando pra trás (tolerância de 1 dia por timezone/DST)
        if (agoraDate < _ultima.AddDays(-1))
            adulterado = true;

        if (adulterado)
        {
            // Returns before saving, so the stored files keep their contents. Serial stays null,
            // which makes TemSerialValido false.
            Estado = EstadoLicenca.Adulterado;
            DiasRestantes = 0;
            return;
        }

        // Avança última data vista (detecta adulteração futura)
        if (agoraDate > _ultima) _ultima = agoraDate;

        // Serial válido vinculado a este código de instalação?
        if (!string.IsNullOrEmpty(serial) && SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serial))
        {
            Serial = serial;
            DiasRestantes = 0;

            if (valido.HasValue)
            {
                var v = valido.Value;
                // Grace example: valid until the 10th gives Ativado through the 15th and Vencido
                // from the 16th.
                if (agoraDate <= v.AddDays(DiasGracaOffline))
                {
                    Estado = EstadoLicenca.Ativado;
                    // With expiry on the 10th, revalidation is requested from the 3rd onward.
                    PrecisaRevalidar = agoraDate >= v.AddDays(-DiasRevalidarAntes);
                }
                else
                {
                    Estado = EstadoLicenca.Vencido;
                    PrecisaRevalidar = true;
                }
            }
            else
            {
                // Serial sem data — assume ativado e marca para revalidar online
                Estado = EstadoLicenca.Ativado;
                PrecisaRevalidar = true;
            }

            // Saving here also persists the advanced last-seen date that the clock check relies
            // on.
            Salvar();
            return;
        }

        // Trial
        int diasDecorridos = (agoraDate - _primeira).Days;
        // Example: first run on the 1st gives 7 days, the 7th gives 1, and the 8th gives 0 and
        // Expirado.
        DiasRestantes = Math.Max(0, DiasTrial - diasDecorridos);
        Estado = DiasRestantes > 0 ? EstadoLicenca.Trial : EstadoLicenca.Expirado;
        Salvar();
    }

    // ======================================================
    // ATIVAR VIA SERIAL
    // ======================================================
    /// <summary>
    /// Tenta ativar a licença com o serial informado (assinatura em Base64).
    /// </summary>
    public bool Ativar(string serialDigitado, DateTime? validoAte, string? email, int empresasPermitidas = 0)
    {
        // An invalid serial returns false without changing or saving anything.
        if (!SerialAlgoritmo.ValidarSerial(CodigoInstalacao, serialDigitado)) return false;

        Serial = serialDigitado.Trim();
        if (!string.IsNullOrWhiteSpace(email)) Email = email.Trim();
        // A null expiry or a limit of 0 or less keeps the current values.
        if (validoAte.HasValue) ValidoAte = validoAte.Value.Date;
        if (empresasPermitidas > 0) EmpresasPermitidas = empresasPermitidas;
        AplicarEstadoAssinatura();
        Salvar();
        // A valid serial whose expiry is already past the grace period is still saved, but the
        // call returns false because the state is Vencido.
        return Estado == EstadoLicenca.Ativado;
    }

    /// <summary>Atualiza só a data de validade (renovação consultada online).</summary>
    public void AtualizarValidade(DateTime validoAte, string? email = null, int empresasPermitidas = 0)
    {
        ValidoAte = validoAte.Date;
        if (!string.IsNullOrWhiteSpace(email)) Email = email.Trim();
        if (empresasPermitidas > 0) EmpresasPermitidas = empresasPermitidas;
        AplicarEstadoAssinatura();
        Salvar();
    }

    /// <summary>
    /// Recomputes the state from the in-memory fields with the same rules Carregar uses. No tamper
    /// or clock check is done here.
    /// </summary>
    private void AplicarEstadoAssinatura()
    {
        DateTime hoje = DateTime.Today;
        DiasRestantes = 0;

        if (!TemSerialValido)
        {
            // Sem assinatura: volta a valer o trial se ainda tiver dias
            int diasDecorridos = (hoje - _primeira).Days;
            DiasRestantes = Math.Max(0, DiasTrial - diasDecorridos);
            Estado = DiasRestantes > 0 ? EstadoLicenca.Trial : EstadoLicenca.Expirado;
            return;
        }

        if (ValidoAte is DateTime v)
        {
            if (hoje <= v.AddDays(DiasGracaOffline))
            {
                Estado = EstadoLicenca.Ativado;
                PrecisaRevalidar = hoje >= v.AddDays(-DiasRevalidarAntes);
            }
            else
            {
                Estado = EstadoLicenca.Vencido;
                PrecisaRevalidar = true;
            }
        }
        else
        {
            Estado = EstadoLicenca.Ativado;
            PrecisaRevalidar = true;
        }
    }

    /// <summary>
    /// Aplica o resultado de uma consulta online de assinatura.
    /// Só toca na licença quando realmente conseguiu falar com o servidor
    /// (se não houver internet guarda o que está salvo — é offline).
    /// </summary>
    public void AplicarRevalidacao(bool conectou, bool ok, DateTime? validoAte, int empresasPermitidas = 0)
    {
        // Without a connection nothing is changed or saved.
        if (!conectou) return;

        if (ok && validoAte.HasValue)
            AtualizarValidade(validoAte.Value, null, empresasPermitidas);
        else
        {
            // Servidor informou assinatura vencida/inexistente: derruba o cache local
            ValidoAte = DateTime.Today.AddDays(-7);
            // An expiry set 7 days back exceeds the 5-day grace, so a valid serial ends as
            // Vencido. The serial itself is kept.
            AplicarEstadoAssinatura();
            Salvar();
        }
    }

    // ======================================================
    // LEMBRETE DE RENOVAÇÃO (1x por dia quando perto do vencimento)
    // ======================================================
    /// <summary>Verdadeiro se faltam ≤ N dias para vencer E o aviso ainda não foi dado hoje.</summary>
    public bool DeveLembrarRenovacao(int diasAntes = 7)
    {
        if (Estado != EstadoLicenca.Ativado || ValidoAte == null) return false;
        // DiasAteVencer is negative during the grace days, so reminders continue past the expiry
        // date while the state is still Ativado.
        if (DiasAteVencer > diasAntes) return false;
        var aviso = LerUltimoAviso();
        DateTime hoje = DateTime.Today;
        // Both reminders share one stored date, so recording either one silences the other for the
        // rest of that day.
        return aviso == null || aviso.Value != hoje;
    }

    /// <summary>
    /// Verdadeiro se o trial está perto de acabar (faltam ≤ N dias) e ainda não foi avisado hoje.
    /// Usa o contador em DIAS-CALENDÁRIO do trial.
    /// </summary>
    public bool DeveLembrarTrial(int diasAntes = 2)
    {
        if (Estado != EstadoLicenca.Trial) return false;
        if (DiasRestantes > diasAntes) return false;
        var aviso = LerUltimoAviso();
        DateTime hoje = DateTime.Today;
        return aviso == null || aviso.Value != hoje;
    }

    /// <summary>Grava que o aviso de hoje já foi dado (qualquer tipo), evita repetir no mesmo dia.</summary>
    public void RegistrarLembreteRenovacao()
    {
        try
        {
            string caminho = CaminhoAviso();
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            // Uses the same invariant format that LerUltimoAviso parses. Write failures are
            // ignored, so the reminder may repeat.
            File.WriteAllText(caminho, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch { }
    }

    private static string CaminhoAviso()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyroTec", "CalvaNor", "aviso_renov.txt");
    }

    private static DateTime? LerUltimoAviso()
    {
        try
        {
            var s = File.ReadAllText(CaminhoAviso()).Trim();
            // A missing, unreadable or malformed file yields null, which makes the reminder due.
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
        catch { return null; }
    }

    // ======================================================
    // SALVAR ARQUIVO
    // ======================================================
    private void Salvar()
    {
        string validoStr = ValidoAte?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        // The field order is the file format: LerArquivo reads the fields by position.
        string inner = $"{_primeira:yyyy-MM-dd}|{_ultima:yyyy-MM-dd}|{Serial ?? ""}|{validoStr}|{Email ?? ""}|{EmpresasPermitidas}";
        // The HMAC covers only the fields. It is appended as upper-case hex, and reading compares
        // it ignoring case.
        string hash = Convert.ToHexString(new HMACSHA256(Chave).ComputeHash(Encoding.UTF8.GetBytes(inner)));
        string envelope = Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(inner + "|" + hash)));

        foreach (var caminho in Locais())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
                // Both locations get the same envelope. A failed write leaves that location with
                // its previous content.
                File.WriteAllText(caminho, envelope);
            }
            catch { /* sem permissão — segue com os outros locais */ }
        }
    }

    private (bool Valido, DateTime Primeira, DateTime Ultima, string? Serial, DateTime? ValidoAte, string? Email, int EmpresasPermitidas)? LerArquivo(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return null;
            string envelope = File.ReadAllText(caminho).Trim();
            string all = Encoding.UTF8.GetString(Xor(Convert.FromBase64String(envelope)));
            // The hash is the last field and hex contains no pipe, so the last pipe separates the
            // fields from the hash.
            int lastPipe = all.LastIndexOf('|');
            // Valid = false means tampered for the caller, as does any exception below (bad
            // Base64, bad date). Only a missing file returns null.
            if (lastPipe < 0) return (false, default, default, null, null, null, 0);

            string inner = all[..lastPipe];
            string hashes = all[(lastPipe + 1)..];
            string hashE = Convert.ToHexString(new HMACSHA256(Chave).ComputeHash(Encoding.UTF8.GetBytes(inner)));
            if (!string.Equals(hashes, hashE, StringComparison.OrdinalIgnoreCase))
                return (false, default, default, null, null, null, 0);

            string[] p = inner.Split('|');
            var primeira = DateTime.ParseExact(p[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var ultima = DateTime.ParseExact(p[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Trailing fields are optional: shorter records load with an empty serial and email,
            // no expiry and a limit of 0.
            string? ser = p.Length > 2 ? p[2] : "";
            DateTime? valido = p.Length > 3 && DateTime.TryParseExact(p[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vd) ? vd : null;
            string? em = p.Length > 4 ? p[4] : "";
            int emp = p.Length > 5 && int.TryParse(p[5], out var e) ? e : 0;
            return (true, primeira, ultima, ser, valido, em, emp);
        }
        catch
        {
            return (false, default, default, null, null, null, 0);
        }
    }

    // ======================================================
    // XOR + LOCAIS
    // ======================================================
    private static byte[] Xor(byte[] data)
    {
        byte[] outp = new byte[data.Length];
        // The key repeats cyclically. XOR with the same key is its own inverse, so this both
        // encodes and decodes.
        for (int i = 0; i < data.Length; i++) outp[i] = (byte)(data[i] ^ Chave[i % Chave.Length]);
        return outp;
    }

    private static IEnumerable<string> Locais()
    {
        string baseLocal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyroTec", "CalvaNor");
        // Order matters: the per-user file is read first and the shared one last, so the shared
        // one wins for serial and email.
        yield return Path.Combine(baseLocal, "lic.dat");

        string baseShared = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyroTec", "CalvaNor");
        yield return Path.Combine(baseShared, "lic.dat");
    }

    private static string ObterIdMaquina()
    {
        uint serial = 0;
        try
        {
            // Volume holding the system folder, or "C:\\" if no root is found.
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\";
            // The return value is ignored, and if the call throws, serial stays 0. Renaming the
            // machine or changing this volume changes the installation code, which invalidates the
            // saved serial.
            GetVolumeInformation(drive, null, 0, out serial, out _, out _, null, 0);
        }
        catch { /* fallback: apenas MachineName */ }
        // Example: volume serial 0x1A2B gives "NAME|00001A2B".
        return $"{Environment.MachineName}|{serial:X8}";
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetVolumeInformation(string? rootPathName,
        StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);
}
