using System.Text.Json;

namespace CalvaNor.Core.Data;

/// <summary>
/// Contexto da empresa ativa. A base de dados, os certificados pfx e o config.json vivem na pasta da empresa
/// (multi-CNPJ); <see cref="Ativar"/> aponta o sistema para essa pasta.
/// A raiz é resolvida em runtime (não no inicializador estático), conforme a pasta do app seja gravável.
/// </summary>
public static class EmpresaContexto
{
    /// <summary>
    /// The initializer forces RaizDados, which resolves the root and may create folders or run a
    /// write test the first time the class is touched.
    /// </summary>
    public static string PastaAtiva { get; private set; } = RaizDados;

    private static string? _raiz;

    /// <summary>Raiz dos dados resolvida em runtime: se a pasta do app for gravável, usa a própria pasta do app;
    /// caso contrário, AppData.</summary>
    public static string RaizDados => _raiz ??= ResolverRaiz();

    private static string RaizAppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvaNor");

    private static string ResolverRaiz()
    {
        var pasta = Path.Combine(AppContext.BaseDirectory, "Dados");
        // The test writes and deletes a real file, because a folder can exist and still refuse
        // writes, for example under a protected install folder.
        if (PastaGravavel(pasta)) return pasta;
        var appData = RaizAppData;
        Directory.CreateDirectory(appData);
        return appData;
    }

    private static bool PastaGravavel(string pasta)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            var teste = Path.Combine(pasta, ".hcte-write-test");
            File.WriteAllText(teste, "");
            File.Delete(teste);
            return true;
        }
        catch { return false; }
    }

    public static void Ativar(string pasta)
    {
        // An empty or whitespace path falls back to the resolved root rather than the current
        // directory.
        if (string.IsNullOrWhiteSpace(pasta)) pasta = RaizDados;
        PastaAtiva = pasta;
        Directory.CreateDirectory(pasta);
        // Every repository opens its connection through Db, so this line switches which company's
        // database all of them use.
        Db.Caminho = Path.Combine(pasta, "calvanor.db");
    }

    /// <summary>Carrega o registro; se não houver empresas, migra a configuração atual como “Empresa principal”.
    /// Depois aponta a empresa ativa.</summary>
    public static void Inicializar()
    {
        // Migration must run before the registry is loaded, so that Carregar sees the copied
        // registry and the rewritten paths.
        MigrarDoAppDataSePreciso();
        var registro = RegistroEmpresas.Carregar();
        if (registro.Empresas.Count == 0)
        {
            // The first company points at the root itself, so a single-company setup keeps its
            // database and config.json in place.
            var p = new PerfilEmpresa { Id = "principal", Nome = "Empresa principal", Pasta = RaizDados };
            PreencherPeloConfig(p, Path.Combine(RaizDados, "config.json"));
            registro.Empresas.Add(p);
            registro.AtivaId = p.Id;
            registro.Salvar();
        }
        // Falls back to the first company when the active id matches none; the list is never empty
        // here.
        Ativar((registro.Ativa ?? registro.Empresas[0]).Pasta);
    }

    /// <summary>Compatibilidade: a versão anterior gravava tudo em %AppData%\CalvaNor. Se a raiz atual é dentro do
    /// app e o registro antigo existe no AppData, copia os dados (sem sobrescrever o que já estiver lá) e reescreve os
    /// caminhos das empresas.</summary>
    private static void MigrarDoAppDataSePreciso()
    {
        var raiz = RaizDados;
        var antiga = RaizAppData;
        // Nothing to migrate when the root already is AppData.
        if (string.Equals(raiz, antiga, StringComparison.OrdinalIgnoreCase)) return;
        // Once the new root holds a database or registry, migration never runs again, even if the
        // copy earlier stopped halfway.
        if (File.Exists(Path.Combine(raiz, "calvanor.db")) || File.Exists(Path.Combine(raiz, "empresas.json"))) return;
        if (!Directory.Exists(antiga)) return;
        var temDados = File.Exists(Path.Combine(antiga, "calvanor.db")) || File.Exists(Path.Combine(antiga, "empresas.json"));
        if (!temDados) return;
        try
        {
            CopiarDiretorio(antiga, raiz);
            ReescreverCaminhosEmpresas(antiga, raiz);
        }
        catch { /* melhor esforço: se falhar, segue o fluxo normal */ }
    }

    private static void CopiarDiretorio(string origem, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (var arq in Directory.GetFiles(origem))
        {
            var destArq = Path.Combine(destino, Path.GetFileName(arq));
            // Existing files are kept, so a file is only copied when its name is new at the
            // destination.
            if (!File.Exists(destArq)) File.Copy(arq, destArq);
        }
        foreach (var sub in Directory.GetDirectories(origem))
            CopiarDiretorio(sub, Path.Combine(destino, Path.GetFileName(sub)));
    }

    private static void ReescreverCaminhosEmpresas(string antigo, string novo)
    {
        var reg = RegistroEmpresas.Carregar();
        var mudou = false;
        foreach (var e in reg.Empresas)
            if (!string.IsNullOrEmpty(e.Pasta) && (string.Equals(e.Pasta, antigo, StringComparison.OrdinalIgnoreCase)
                    || e.Pasta.StartsWith(antigo + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                // Only the prefix is swapped, e.g. "<AppData>\CalvaNor\emp2" becomes
                // "<raiz>\emp2". Only the old root itself and folders inside it match, so a sibling
                // folder that starts with the same text is left alone.
                e.Pasta = novo + e.Pasta[antigo.Length..];
                mudou = true;
            }
        if (mudou) reg.Salvar();
    }

    /// <summary>Lê nome/CNPJ do config.json (visão rasa, sem depender do modelo completo).</summary>
    public static void PreencherPeloConfig(PerfilEmpresa p, string caminhoConfig)
    {
        try
        {
            if (!File.Exists(caminhoConfig)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(caminhoConfig));
            if (doc.RootElement.TryGetProperty("Empresa", out var emp))
            {
                // A blank RazaoSocial keeps the current name, while Cnpj is taken as it is, with
                // null becoming "".
                if (emp.TryGetProperty("RazaoSocial", out var rs) && !string.IsNullOrWhiteSpace(rs.GetString())) p.Nome = rs.GetString()!;
                if (emp.TryGetProperty("Cnpj", out var cn)) p.Cnpj = cn.GetString() ?? "";
            }
        }
        catch { }
    }
}
