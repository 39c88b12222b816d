/*
 * A settings editor that works on a deep copy of AppSettings made by a JSON round trip, so the
 * caller's object is untouched until it takes Settings after OK. The constructor builds six tab
 * pages from LinhasCampos rows. Preencher then moves the copy's values into the controls, clamping
 * numbers to each control's range and listing installed certificates. Gravar copies them back and
 * closes with OK; nothing is validated. ConsultarCnpj, EnviarTeste and EscolherMunicipio work on
 * unsaved screen values. The certificate file box and the installed-certificate list clear each
 * other so that only one source is kept.
 */
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Servicos;
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.App;

/// <summary>
/// Configurações da empresa ativa, em abas: Empresa (com a consulta do CNPJ), Ambiente e Certificado,
/// Numeração (e backup automático), E-mail, Reforma (IBS/CBS) e os endereços de atualização, banner e
/// consultas. Trabalha sobre uma cópia: com OK, quem chama recebe <see cref="Settings"/> e grava.
/// </summary>
public sealed class ConfiguracoesForm : JanelaBase
{
    /// <summary>
    /// The private copy. Preencher reads it, Gravar writes it, and the caller reads it after OK.
    /// </summary>
    public AppSettings Settings { get; }

    /// <summary>
    /// Index + 1 is the stored RegimeTributario code, so the order must stay 1 to 4.
    /// </summary>
    private static readonly string[] Regimes =
        ["1 - Simples Nacional", "2 - Simples Nacional (excesso de sublimite)", "3 - Regime Normal", "4 - Simples Nacional (MEI)"];

    // Empresa
    private readonly CampoCnpj _cnpj = new() { Width = 160 };
    /// <summary>
    /// Disabled while a CNPJ lookup runs.
    /// </summary>
    private readonly Button _btnCnpj = new() { Text = "Consultar CNPJ", AutoSize = true, Height = 30 };
    private readonly TextBox _razao = new() { Width = 460 };
    private readonly TextBox _fantasia = new() { Width = 460 };
    private readonly TextBox _ie = new() { Width = 150 };
    private readonly TextBox _rntrc = new() { Width = 110 };
    private readonly ComboBox _regime = new() { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _lgr = new() { Width = 330 };
    private readonly TextBox _nro = new() { Width = 70 };
    private readonly TextBox _compl = new() { Width = 160 };
    private readonly TextBox _bairro = new() { Width = 220 };
    private readonly CampoDigitos _cep = new() { Width = 90, MaxLength = 8 };
    private readonly ComboBox _uf = new() { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _mun = new() { Width = 200 };
    private readonly CampoDigitos _codMun = new() { Width = 90, MaxLength = 7 };
    private readonly TextBox _fone = new() { Width = 150 };
    private readonly TextBox _emailEmpresa = new() { Width = 260 };

    // Ambiente e certificado
    private readonly ComboBox _ambiente = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _certArquivo = new() { Width = 380 };
    private readonly TextBox _certSenha = new() { Width = 160, UseSystemPasswordChar = true };
    /// <summary>
    /// Item 0 is always the "none" placeholder with an empty thumbprint, added first in Preencher.
    /// </summary>
    private readonly ComboBox _certInstalado = new() { Width = 480, DropDownStyle = ComboBoxStyle.DropDownList };

    // Numeração e backup
    private readonly NumericUpDown _serie = new() { Width = 80, Maximum = 999 };
    /// <summary>
    /// Starts from the larger of the settings value and the database's highest number.
    /// </summary>
    private readonly NumericUpDown _ultimo = new() { Width = 120, Maximum = 999999999 };
    /// <summary>
    /// Hours, 1–9999.
    /// </summary>
    private readonly NumericUpDown _prazo = new() { Width = 80, Minimum = 1, Maximum = 9999 };
    private readonly CheckBox _backupAuto = new() { Text = "Backup automático (uma vez por dia)", AutoSize = true };
    private readonly TextBox _backupPasta = new() { Width = 380, PlaceholderText = "vazia = pasta Backup da empresa" };
    /// <summary>
    /// Days, 1–3650.
    /// </summary>
    private readonly NumericUpDown _backupDias = new() { Width = 80, Minimum = 1, Maximum = 3650 };

    // E-mail
    private readonly TextBox _smtp = new() { Width = 260 };
    /// <summary>
    /// Ports 1–65535.
    /// </summary>
    private readonly NumericUpDown _porta = new() { Width = 80, Minimum = 1, Maximum = 65535 };
    private readonly CheckBox _ssl = new() { Text = "SSL", AutoSize = true };
    private readonly TextBox _emailUsuario = new() { Width = 260 };
    /// <summary>
    /// Masked on screen. Gravar and EmailDaTela store it without Trim.
    /// </summary>
    private readonly TextBox _emailSenha = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly TextBox _remetente = new() { Width = 260 };
    /// <summary>
    /// Becomes ConfiguracaoEmail.EnviarAutomaticoAoTomador.
    /// </summary>
    private readonly CheckBox _envioAuto = new() { Text = "Enviar XML e DACTE ao tomador ao autorizar o CT-e", AutoSize = true };
    private readonly TextBox _corpo = new() { Width = 460, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };

    // Reforma (IBS/CBS)
    private readonly CheckBox _ibsUsar = new() { Text = "Informar IBS/CBS no CT-e (Reforma Tributária)", AutoSize = true };
    /// <summary>
    /// At most 3 characters for CST and 6 for cClassTrib; the content is not checked.
    /// </summary>
    private readonly TextBox _ibsCst = new() { Width = 60, MaxLength = 3 };
    private readonly TextBox _ibsClass = new() { Width = 90, MaxLength = 6 };
    /// <summary>
    /// Four decimals with 0.1 steps. Minimum and Maximum keep the NumericUpDown defaults of 0 and
    /// 100.
    /// </summary>
    private readonly NumericUpDown _aliqIbsUf = new() { Width = 80, DecimalPlaces = 4, Increment = 0.1m };
    private readonly NumericUpDown _aliqIbsMun = new() { Width = 80, DecimalPlaces = 4, Increment = 0.1m };
    private readonly NumericUpDown _aliqCbs = new() { Width = 80, DecimalPlaces = 4, Increment = 0.1m };

    // Endereços
    private readonly TextBox _urlAtualizacao = new() { Width = 460 };
    /// <summary>
    /// Stored as VerificarAtualizacaoAoIniciar.
    /// </summary>
    private readonly CheckBox _verificarAtualizacao = new() { Text = "Verificar atualização ao iniciar", AutoSize = true };
    private readonly TextBox _urlBanner = new() { Width = 460 };
    private readonly TextBox _urlCep = new() { Width = 460 };
    private readonly TextBox _urlCnpj = new() { Width = 460 };

    /// <summary>Certificado do repositório do sistema, como aparece na lista.</summary>
    private sealed record CertInstalado(string Thumbprint, string Texto)
    {
        /// <summary>
        /// The combo displays items through ToString, so this text is what the list shows, while
        /// Thumbprint is what Gravar keeps.
        /// </summary>
        public override string ToString() => Texto;
    }

    public ConfiguracoesForm(AppSettings settings)
    {
        // Serializing and deserializing creates an independent copy. Cancelling the dialog leaves
        // the caller's settings unchanged.
        Settings = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings))!;
        Text = "Configurações";
        Width = 720; Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        var abas = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 5) };
        // Six pages in this order. The icon pairs below follow the same order, one per page.
        abas.TabPages.AddRange([AbaEmpresa(), AbaCertificado(), AbaNumeracao(), AbaEmail(), AbaReforma(), AbaEnderecos()]);
        Abas.AplicarIcones(abas, (Glyph.Clientes, UiTheme.IcoAzul), (Glyph.Config, UiTheme.IcoIndigo), (Glyph.Documento, UiTheme.IcoAmbar),
            (Glyph.Email, UiTheme.IcoTeal), (Glyph.Imposto, UiTheme.IcoRoxo), (Glyph.Globo, UiTheme.IcoSlate));
        Controls.Add(abas);
        Controls.Add(new CabecalhoForm("Configurações", "Dados da empresa ativa, certificado, numeração, e-mail e impostos"));
        Controls.Add(ListaUi.RodapeGravar(Gravar));
        // Called last because it fills controls on every tab, and because its certificate step
        // depends on the handlers already attached in AbaCertificado.
        Preencher();
    }

    /// <summary>
    /// The page scrolls when its rows exceed its height. Each builder adds rows through the
    /// LinhasCampos it gets back.
    /// </summary>
    private static TabPage Aba(string titulo, out LinhasCampos linhas)
    {
        var p = new TabPage(titulo) { BackColor = Color.White, AutoScroll = true };
        linhas = new LinhasCampos(p);
        return p;
    }

    private TabPage AbaEmpresa()
    {
        var p = Aba("Empresa", out var l);
        _regime.Items.AddRange(Regimes);
        _uf.Items.AddRange(ListaUi.Ufs);
        // Async handler so the lookup does not block the UI thread.
        _btnCnpj.Click += async (_, _) => await ConsultarCnpj();
        var buscarMun = new Button { Text = "…", Size = new Size(32, 30) };
        buscarMun.Click += (_, _) => EscolherMunicipio();
        l.Linha(("CNPJ:", _cnpj), ("", _btnCnpj));
        l.Linha(("Razão Social:", _razao));
        l.Linha(("Nome Fantasia:", _fantasia));
        l.Linha(("Inscrição Estadual:", _ie), ("RNTRC:", _rntrc));
        l.Linha(("Regime Tributário:", _regime));
        l.Linha(("Logradouro:", _lgr), ("Número:", _nro));
        l.Linha(("Complemento:", _compl), ("Bairro:", _bairro));
        l.Linha(("CEP:", _cep), ("UF:", _uf), ("Município:", _mun), ("", buscarMun));
        l.Linha(("Cód. IBGE:", _codMun));
        l.Linha(("Telefone:", _fone), ("E-mail:", _emailEmpresa));
        return p;
    }

    private TabPage AbaCertificado()
    {
        var p = Aba("Ambiente e Certificado", out var l);
        // Index 0 is Homologação and 1 is Produção. Preencher and Gravar rely on that mapping.
        _ambiente.Items.AddRange(["Homologação (testes)", "Produção"]);
        var procurar = new Button { Text = "Procurar…", AutoSize = true, Height = 30 };
        procurar.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Filter = "Certificado A1 (*.pfx;*.p12)|*.pfx;*.p12|Todos|*.*" };
            if (d.ShowDialog(this) == DialogResult.OK) _certArquivo.Text = d.FileName;
        };
        // Um ou outro: o arquivo, quando preenchido, é o que os serviços usam.
        _certArquivo.TextChanged += (_, _) => { if (_certArquivo.Text.Trim().Length > 0) _certInstalado.SelectedIndex = 0; };
        // Each side only clears the other when it is set. Selecting index 0 or emptying the text
        // triggers nothing further, so the two handlers cannot loop.
        _certInstalado.SelectedIndexChanged += (_, _) => { if (_certInstalado.SelectedIndex > 0) _certArquivo.Text = ""; };
        l.Linha(("Ambiente SEFAZ:", _ambiente));
        l.Titulo("Certificado A1 (arquivo)");
        l.Linha(("Arquivo:", _certArquivo), ("", procurar));
        l.Linha(("Senha:", _certSenha));
        l.Titulo("Certificado A3 / A1 instalado no Windows");
        l.Linha(("", _certInstalado));
        return p;
    }

    private TabPage AbaNumeracao()
    {
        var p = Aba("Numeração", out var l);
        var procurar = new Button { Text = "Procurar…", AutoSize = true, Height = 30 };
        procurar.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = "Pasta do backup automático" };
            if (d.ShowDialog(this) == DialogResult.OK) _backupPasta.Text = d.SelectedPath;
        };
        l.Linha(("Série do CT-e:", _serie));
        l.Linha(("Último número emitido:", _ultimo));
        l.Linha(("Prazo p/ cancelar (horas):", _prazo));
        l.Titulo("Backup automático");
        l.Linha(("", _backupAuto));
        l.Linha(("Pasta:", _backupPasta), ("", procurar));
        l.Linha(("Manter os últimos (dias):", _backupDias));
        return p;
    }

    private TabPage AbaEmail()
    {
        var p = Aba("E-mail", out var l);
        var teste = new Button { Text = "Enviar e-mail de teste", AutoSize = true, Height = 30 };
        teste.Click += (_, _) => EnviarTeste();
        l.Linha(("Servidor SMTP:", _smtp), ("Porta:", _porta), ("", _ssl));
        l.Linha(("Usuário:", _emailUsuario));
        l.Linha(("Senha:", _emailSenha));
        l.Linha(("E-mail remetente:", _remetente));
        l.Linha(("", _envioAuto));
        l.Linha(("Texto padrão:", _corpo));
        l.Linha(("", teste));
        return p;
    }

    private TabPage AbaReforma()
    {
        var p = Aba("Reforma", out var l);
        l.Linha(("", _ibsUsar));
        l.Linha(("CST:", _ibsCst), ("cClassTrib:", _ibsClass));
        l.Linha(("Alíquota IBS UF (%):", _aliqIbsUf), ("IBS Municipal (%):", _aliqIbsMun), ("CBS (%):", _aliqCbs));
        // Placed from l.Y, the position after the last row, so it must be added after the rows.
        p.Controls.Add(new Label
        {
            Text = "Opcional e desligado por padrão: ligue só quando o contador orientar e informar CST, cClassTrib e alíquotas.",
            Bounds = new Rectangle(16, l.Y + 4, 620, 40), ForeColor = UiTheme.TextoSec
        });
        return p;
    }

    private TabPage AbaEnderecos()
    {
        var p = Aba("Atualização", out var l);
        l.Linha(("Atualização:", _urlAtualizacao));
        l.Linha(("", _verificarAtualizacao));
        l.Linha(("Banner:", _urlBanner));
        l.Linha(("Consulta de CEP:", _urlCep));
        l.Linha(("Consulta de CNPJ:", _urlCnpj));
        return p;
    }

    private void Preencher()
    {
        var s = Settings;
        var e = s.Empresa;
        _cnpj.Text = Documentos.FormatarCnpj(e.Cnpj); _razao.Text = e.RazaoSocial; _fantasia.Text = e.NomeFantasia;
        // Regime is clamped to 1..4, then made 0-based. For example, 0 gives index 0 and 7 gives
        // index 3.
        _ie.Text = e.InscricaoEstadual; _rntrc.Text = e.Rntrc; _regime.SelectedIndex = Math.Min(Math.Max(e.RegimeTributario, 1), 4) - 1;
        _lgr.Text = e.Logradouro; _nro.Text = e.Numero; _compl.Text = e.Complemento; _bairro.Text = e.Bairro;
        _cep.Text = Documentos.SoDigitos(e.Cep); _uf.SelectedItem = e.Uf; _mun.Text = e.Municipio; _codMun.Text = e.CodigoMunicipio;
        _fone.Text = e.Telefone; _emailEmpresa.Text = e.Email;

        _ambiente.SelectedIndex = s.Ambiente == TipoAmbiente.Producao ? 1 : 0;
        // Added before any selection so that index 0 always exists for the file handler.
        _certInstalado.Items.Add(new CertInstalado("", "(nenhum — usar o arquivo acima)"));
        try
        {
            // Each entry gives thumbprint, subject and validade, shown as subject plus expiry
            // date.
            foreach (var c in SefazService.ListarCertificadosInstalados())
                _certInstalado.Items.Add(new CertInstalado(c.thumbprint, $"{c.subject} — válido até {c.validade:dd/MM/yyyy}"));
        }
        catch { /* repositório de certificados inexistente ou inacessível: só o arquivo */ }
        // Case-insensitive match on the saved thumbprint. The Length > 0 test keeps the
        // placeholder out, and when nothing matches, item 0 is chosen.
        var atual = _certInstalado.Items.Cast<CertInstalado>().FirstOrDefault(c => c.Thumbprint.Length > 0
            && string.Equals(c.Thumbprint, s.CertificadoSerialOuThumbprint, StringComparison.OrdinalIgnoreCase));
        _certInstalado.SelectedItem = atual ?? _certInstalado.Items[0];
        // Set after the list selection. A non-empty file name fires TextChanged, which moves the
        // list back to item 0, so a saved file wins over a saved thumbprint.
        _certArquivo.Text = s.CertificadoArquivo; _certSenha.Text = s.CertificadoSenha;

        _serie.Value = Math.Min(Math.Max(s.SerieCte, 0), 999);
        // O campo mostra o maior número real: o das configurações ou o que já está no banco.
        int noBanco = 0;
        // Any database error leaves 0, so the field shows the settings value alone.
        try { noBanco = new CteRepositorio().MaiorNumero(s.SerieCte, (int)s.Ambiente); } catch { }
        // For example, settings 120 and database 135 show 135, and Gravar then saves 135.
        _ultimo.Value = Math.Max(s.UltimoNumeroCte, noBanco);
        _prazo.Value = Math.Min(Math.Max(s.PrazoCancelamentoHoras, 1), 9999);
        _backupAuto.Checked = s.BackupAutomatico; _backupPasta.Text = s.BackupPasta;
        _backupDias.Value = Math.Min(Math.Max(s.BackupReterDias, 1), 3650);

        var m = s.Email;
        // The port is clamped into the control's 1–65535 range.
        _smtp.Text = m.Servidor; _porta.Value = Math.Min(Math.Max(m.Porta, 1), 65535); _ssl.Checked = m.Ssl;
        _emailUsuario.Text = m.Usuario; _emailSenha.Text = m.Senha; _remetente.Text = m.Remetente;
        _envioAuto.Checked = m.EnviarAutomaticoAoTomador; _corpo.Text = m.CorpoPadrao;

        var i = s.IbsCbs;
        _ibsUsar.Checked = i.Usar; _ibsCst.Text = i.Cst; _ibsClass.Text = i.CClassTrib;
        _aliqIbsUf.Value = i.AliqIbsUf; _aliqIbsMun.Value = i.AliqIbsMun; _aliqCbs.Value = i.AliqCbs;

        _urlAtualizacao.Text = s.AtualizacaoUrl; _verificarAtualizacao.Checked = s.VerificarAtualizacaoAoIniciar;
        _urlBanner.Text = s.BannerUrl; _urlCep.Text = s.CepUrl; _urlCnpj.Text = s.CnpjUrl;
    }

    /// <summary>
    /// No field is validated. Every tab is copied back into the same Settings object, including
    /// tabs the user never opened.
    /// </summary>
    private void Gravar()
    {
        var s = Settings;
        var e = s.Empresa;
        e.Cnpj = _cnpj.Documento; e.RazaoSocial = _razao.Text.Trim(); e.NomeFantasia = _fantasia.Text.Trim();
        // Reverses Preencher's mapping: index 2, for example, is stored as 3.
        e.InscricaoEstadual = _ie.Text.Trim(); e.Rntrc = _rntrc.Text.Trim(); e.RegimeTributario = _regime.SelectedIndex + 1;
        e.Logradouro = _lgr.Text.Trim(); e.Numero = _nro.Text.Trim(); e.Complemento = _compl.Text.Trim(); e.Bairro = _bairro.Text.Trim();
        e.Cep = _cep.Text.Trim(); e.Uf = _uf.SelectedItem as string ?? ""; e.Municipio = _mun.Text.Trim(); e.CodigoMunicipio = _codMun.Text.Trim();
        e.Telefone = _fone.Text.Trim(); e.Email = _emailEmpresa.Text.Trim();

        s.Ambiente = _ambiente.SelectedIndex == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao;
        s.CertificadoArquivo = _certArquivo.Text.Trim(); s.CertificadoSenha = _certSenha.Text;
        // The placeholder's empty thumbprint stores "", meaning no installed certificate.
        s.CertificadoSerialOuThumbprint = (_certInstalado.SelectedItem as CertInstalado)?.Thumbprint ?? "";

        s.SerieCte = (int)_serie.Value; s.UltimoNumeroCte = (int)_ultimo.Value; s.PrazoCancelamentoHoras = (int)_prazo.Value;
        s.BackupAutomatico = _backupAuto.Checked; s.BackupPasta = _backupPasta.Text.Trim(); s.BackupReterDias = (int)_backupDias.Value;

        // Replaced by a new object built by the same method EnviarTeste uses, so the test runs
        // with exactly what is saved.
        s.Email = EmailDaTela();

        var i = s.IbsCbs;
        i.Usar = _ibsUsar.Checked; i.Cst = _ibsCst.Text.Trim(); i.CClassTrib = _ibsClass.Text.Trim();
        i.AliqIbsUf = _aliqIbsUf.Value; i.AliqIbsMun = _aliqIbsMun.Value; i.AliqCbs = _aliqCbs.Value;

        s.AtualizacaoUrl = _urlAtualizacao.Text.Trim(); s.VerificarAtualizacaoAoIniciar = _verificarAtualizacao.Checked;
        s.BannerUrl = _urlBanner.Text.Trim(); s.CepUrl = _urlCep.Text.Trim(); s.CnpjUrl = _urlCnpj.Text.Trim();
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// Reads the E-mail tab into a new ConfiguracaoEmail. The password and body are kept as typed.
    /// </summary>
    private ConfiguracaoEmail EmailDaTela() => new()
    {
        Servidor = _smtp.Text.Trim(), Porta = (int)_porta.Value, Ssl = _ssl.Checked, Usuario = _emailUsuario.Text.Trim(),
        Senha = _emailSenha.Text, Remetente = _remetente.Text.Trim(), EnviarAutomaticoAoTomador = _envioAuto.Checked, CorpoPadrao = _corpo.Text
    };

    private void EscolherMunicipio()
    {
        // Same flow as in the client editor: picker filtered by the current UF, and Cancel changes
        // nothing.
        using var f = new MunicipioPickerForm(true, _uf.SelectedItem as string);
        if (f.ShowDialog(this) != DialogResult.OK || f.Selecionado is not { } m) return;
        _mun.Text = m.Nome; _codMun.Text = m.CodIbge; _uf.SelectedItem = m.Uf;
    }

    /// <summary>Busca razão social, endereço e telefone do CNPJ na Receita (endereço da consulta: CnpjUrl).</summary>
    private async Task ConsultarCnpj()
    {
        // Turned back on in finally, whether the lookup succeeds or throws.
        _btnCnpj.Enabled = false; UseWaitCursor = true;
        try
        {
            // Sends the CNPJ box's Text as shown, not its Documento value.
            var d = await ConsultaCnpj.ConsultarAsync(_cnpj.Text);
            _razao.Text = d.RazaoSocial;
            _lgr.Text = d.Logradouro;
            // An empty number from the lookup becomes "S/N".
            _nro.Text = string.IsNullOrWhiteSpace(d.Numero) ? "S/N" : d.Numero;
            _bairro.Text = d.Bairro;
            _cep.Text = Documentos.SoDigitos(d.Cep);
            // Upper-cased so it matches the UF list entries.
            if (!string.IsNullOrWhiteSpace(d.Uf)) _uf.SelectedItem = d.Uf.ToUpperInvariant();
            _mun.Text = d.Municipio;
            _codMun.Text = d.CodMunicipio;
            // Phone and e-mail are filled only when blank, keeping typed values. The other fields
            // are always overwritten.
            if (_fone.Text.Trim().Length == 0) _fone.Text = d.Telefone;
            if (_emailEmpresa.Text.Trim().Length == 0) _emailEmpresa.Text = d.Email.ToLowerInvariant();
            // Warns only for an inactive CNPJ that has a status text. The filled fields are kept
            // either way.
            if (!d.Ativa && !string.IsNullOrWhiteSpace(d.Situacao))
                ListaUi.Aviso(this, $"Atenção: a situação deste CNPJ na Receita é \"{d.Situacao}\".");
            // Focus moves to the IE box, which the lookup does not fill.
            _ie.Focus();
        }
        catch (Exception ex) { ListaUi.Aviso(this, "Não foi possível consultar o CNPJ: " + ex.Message); }
        finally { UseWaitCursor = false; _btnCnpj.Enabled = true; }
    }

    /// <summary>Manda uma mensagem ao próprio remetente com os dados da aba E-mail, antes de gravar.</summary>
    private void EnviarTeste()
    {
        var cfg = EmailDaTela();
        // Sends to the sender address, or to the SMTP user when that is blank.
        string para = string.IsNullOrWhiteSpace(cfg.Remetente) ? cfg.Usuario : cfg.Remetente;
        UseWaitCursor = true;
        try
        {
            // Sends synchronously on the UI thread with an empty attachment list. The window waits
            // until it finishes.
            new EmailService(cfg).Enviar(para, "CalvaNor — e-mail de teste", "Se você recebeu esta mensagem, o envio de e-mail do CalvaNor está configurado.", []);
            // The cursor is reset before the dialog, and the catch does the same, so no message
            // appears under the wait cursor.
            UseWaitCursor = false;
            Dialogo.Sucesso(this, "E-mail de teste enviado", $"A mensagem foi enviada para {para}.");
        }
        catch (Exception ex) { UseWaitCursor = false; Erros.Excecao(this, "E-mail de teste", ex); }
    }
}
