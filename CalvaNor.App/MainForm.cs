/*
 * Builds and runs the main window of a desktop emitter for CT-e, CT-e OS and MDF-e. The window has
 * a tab ribbon and a context menu, and both route into private handlers that read the grid's
 * current row, load the full record from the CT-e repository, and then call the SEFAZ, PDF, e-mail
 * or backup services. A mutable `_settings` object holds the active company, environment,
 * certificate, numbering and contingency data, and nearly every handler reads it. Company switches
 * and the configuration dialog replace `_settings`. After any change to data or settings,
 * `CarregarGrid`, `AtualizarTitulo` and `AtualizarStatusBar` are called again, so the grid, the
 * KPI cards, the header strip and the status bar stay in step. Update checks, banner download and
 * the daily backup run on background tasks. They return to the UI thread through `BeginInvoke`,
 * and only after checking `IsDisposed`.
 */
using CalvaNor.Core;
using Unimake.Business.DFe.Servicos;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;
using System.ComponentModel;

namespace CalvaNor.App;

/// <summary>Tela principal — visual estilo "bordô": banner, KPIs e grade de conhecimentos.</summary>
public sealed class MainForm : JanelaBase
{
    /// <summary>
    /// Loaded once at construction, then replaced wholesale by `TrocarEmpresa` and
    /// `AbrirConfiguracoes`. Lambdas that read `_settings` later see the current object, but
    /// captures such as `cfg` in `ConsultarStatus` keep the object they were given.
    /// </summary>
    private AppSettings _settings = AppSettings.Carregar();
    private readonly Core.Data.CteRepositorio _cteRepo = new();
    private readonly Core.Data.EventoRepositorio _eventoRepo = new();
    /// <summary>
    /// Typing the `BindingSource` with `typeof(CteArmazenado)` lets the grid's `DataPropertyName`
    /// columns bind before any list is loaded. `CarregarGrid` later swaps the underlying list
    /// through `ListaUi.TrocarLista`.
    /// </summary>
    private readonly BindingSource _conhecimentos = new() { DataSource = typeof(CteArmazenado) };

    /// <summary>
    /// These are filled by `AtualizarTitulo` and painted by `DesenharEmpresa`. An empty name is
    /// drawn as a placeholder text, and the CNPJ field already carries its own separator prefix.
    /// </summary>
    private string _empresaNome = "";
    private string _empresaCnpj = "";
    /// <summary>
    /// The null-forgiving initialisers mark fields that are assigned while the constructor builds
    /// the UI. Any code that runs before `ConstruirCorpo`, `ConstruirRibbon` or
    /// `ConstruirStatusBar` would see null.
    /// </summary>
    private DataGridView _grid = null!;
    private Panel _bannerHomolog = null!;
    private Panel _bannerLicenca = null!;
    private Label _lblBannerLicenca = null!;
    private Ui.SearchBox _busca = null!;
    private Ui.KpiCard _kpiTotal = null!, _kpiAutorizados = null!, _kpiValor = null!, _kpiMdfe = null!;
    private Panel _header = null!;
    private Ui.RibbonBar _ribbon = null!;
    private Ui.BannerPromo _bannerPromo = null!;
    /// <summary>
    /// Null means no certificate validity could be read. `TextoValidadeCertificado` then shows the
    /// amber "not configured" text.
    /// </summary>
    private DateTime? _certValidade;
    private ToolStripStatusLabel _stHora = null!, _stAmbiente = null!, _stCertificado = null!;
    private ContextMenuStrip? _menuPrincipal;   // o do último clique em Menu, liberado ao montar o próximo

    public MainForm()
    {
        // The title gets a licence suffix from `SufixoLicenca`. `MostrarLicenca` rebuilds the
        // title with the same pattern after the licence dialog closes.
        Text = "CalvaNor — Emissor de CT-e, CT-e OS e MDF-e" + SufixoLicenca();
        StartPosition = FormStartPosition.CenterScreen;
        // Janela MAIOR, limitada à área de trabalho
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 760);
        // Worked example for a 1366×728 working area: the minimum size becomes 1040×640 and the
        // restored size becomes min(1280, 1326) × min(760, 688), which is 1280×688. The 40-pixel
        // margin keeps the restored window inside smaller screens.
        MinimumSize = new Size(Math.Min(1040, area.Width), Math.Min(640, area.Height));
        Size = new Size(Math.Min(1280, area.Width - 40), Math.Min(760, area.Height - 40));
        // abre MAXIMIZADA (a janela restaurável fica no tamanho acima)
        WindowState = FormWindowState.Maximized;
        // `WindowState` is set again on `Load` because this handler is subscribed before the
        // second `Load` handler below. Both therefore run on the first show, with this one first.
        Load += (_, _) => WindowState = FormWindowState.Maximized; // reaplica depois que o handle existe
        Font = Ui.UiTheme.FonteBase;
        BackColor = Ui.UiTheme.Superficie;
        // Ícone da janela: extraído do próprio .exe
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        // preenche o que sobra (fica ABAIXO da faixa do topo e dos cards)
        Controls.Add(ConstruirCorpo());

        // ===== Faixa de abas do TOPO (Menu + Cadastros/Geral/Sistema/Relatórios) =====
        _ribbon = ConstruirRibbon();
        Controls.Add(_ribbon);
        // The ribbon's tab strip doubles as the header. The brand logo and company data are
        // owner-painted on it, and every resize repaints it so the right-aligned text follows the
        // new width.
        _header = _ribbon.FaixaAbas;   // a faixa de abas faz as vezes de cabeçalho (marca + empresa)
        _header.Paint += (_, e) => DesenharFaixaMarca(e.Graphics, _header.Width);
        _header.Resize += (_, _) => _header.Invalidate();

        // Banner de PROMOÇÃO/destaque — abaixo da faixa do topo (o fechado não volta a aparecer)
        _bannerPromo = new Ui.BannerPromo();
        // When the promo banner is closed, its id is persisted.
        // `CarregarBannerPromoEmSegundoPlano` compares against this id and will not show the same
        // banner again. A failed save only means the banner may reappear on the next start.
        _bannerPromo.Fechado += (_, _) =>
        {
            _settings.BannerFechadoId = _bannerPromo.BannerId ?? "";
            try { _settings.Salvar(); } catch { /* ignora */ }
        };
        Controls.Add(_bannerPromo);

        Controls.Add(ConstruirStatusBar());

        // The one-second WinForms timer ticks on the UI thread, so `AtualizarRelogio` can write to
        // the status label directly.
        var relogio = new System.Windows.Forms.Timer { Interval = 1000 };
        relogio.Tick += (_, _) => AtualizarRelogio();
        relogio.Start();

        // Runs once the handle exists. It refreshes the header data, grid and KPIs, then starts
        // the background jobs, then queues one dialog through `BeginInvoke` so it opens after
        // `Load` returns and the form is on screen.
        Load += (_, _) =>
        {
            AtualizarStatusBar();
            AtualizarTitulo();
            CarregarGrid();
            BackupAutomaticoSePreciso();   // 1x por dia, em segundo plano
            if (_settings.VerificarAtualizacaoAoIniciar)
                VerificarAtualizacao(silencioso: true);   // em segundo plano, só avisa se tiver versão nova
            CarregarBannerPromoEmSegundoPlano();// banner de destaque (se houver um ativo)
            // On a first run the configuration dialog takes priority, and the early return skips
            // the renewal reminder for that session.
            if (!_settings.ConfiguracaoConcluida)
            {
                BeginInvoke(new Action(AbrirConfiguracoes));   // 1º acesso: configurar empresa e certificado
                return;
            }
            BeginInvoke(new Action(AvisarRenovacaoSePreciso));
        };
    }

    /// <summary>Backup automático diário — em segundo plano, só se a opção estiver ligada nas configurações.</summary>
    private void BackupAutomaticoSePreciso()
    {
        // Values are copied into locals before `Task.Run`, so the background job does not read
        // `_settings`, which could be replaced meanwhile. Any backup exception is swallowed, so a
        // failed automatic backup never reaches the user.
        if (!_settings.BackupAutomatico) return;
        string pasta = _settings.BackupPastaEfetiva;
        int dias = _settings.BackupReterDias;
        _ = Task.Run(() => { try { Core.Utils.BackupService.BackupDiarioSePreciso(pasta, dias); } catch { } });
    }

    /// <summary>Liga/desliga o modo contingência (emissão em SVC-RS / SVC-SP).</summary>
    private void AlternarContingencia()
    {
        // Activation builds a small modal dialog to choose the virtual SEFAZ. Deactivation only
        // asks for a yes/no confirmation. Both paths fall through to the shared save-and-refresh
        // steps below, unless the user cancels.
        if (!_settings.ContingenciaAtiva)
        {
            using var f = new Form { Text = "Ativar contingência", Width = 420, Height = 200, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Ui.UiTheme.FonteBase, BackColor = System.Drawing.Color.White };
            f.Controls.Add(new Label { Text = "Emitir pela SEFAZ Virtual de Contingência quando a SEFAZ do seu estado estiver indisponível. Escolha a virtual:", AutoSize = false, Location = new System.Drawing.Point(16, 14), Size = new System.Drawing.Size(380, 44) });
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(16, 66), Width = 380 };
            cb.Items.AddRange(new object[] { "SVC-RS  (padrão da maioria dos estados)", "SVC-SP" });
            // Only the stored value "SVCSP" preselects the second entry. Any other value,
            // including an empty one, preselects SVC-RS.
            cb.SelectedIndex = _settings.ContingenciaSvc == "SVCSP" ? 1 : 0;
            var ok = new Button { Text = "Ativar", Width = 110, Height = 30, Location = new System.Drawing.Point(170, 110), FlatStyle = FlatStyle.Standard };
            var cancel = new Button { Text = "Cancelar", Width = 110, Height = 30, Location = new System.Drawing.Point(286, 110), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard };
            // The OK button sets `DialogResult` in code instead of through its property.
            // `ShowDialog` closes on either path, and Enter reaches it through `AcceptButton`.
            ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; };
            f.Controls.AddRange(new Control[] { cb, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog(this) != DialogResult.OK) return;
            _settings.ContingenciaSvc = cb.SelectedIndex == 1 ? "SVCSP" : "SVCRS";
            _settings.ContingenciaAtiva = true;
        }
        else
        {
            if (MessageBox.Show(this, "Desativar a contingência e voltar à emissão Normal?", "Contingência", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _settings.ContingenciaAtiva = false;
        }
        // The setting is saved before the status bar refreshes, so the red contingency label and
        // the persisted state cannot disagree. The backstage menu builds its "Ativar/Desativar"
        // caption from this flag each time it opens.
        _settings.Salvar();
        AtualizarStatusBar();
        MessageBox.Show(this, _settings.ContingenciaAtiva
            ? "Contingência ATIVADA (" + (_settings.ContingenciaSvc == "SVCSP" ? "SVC-SP" : "SVC-RS") + ").\nOs próximos documentos serão emitidos pela SEFAZ virtual.\nLembre de DESATIVAR quando a SEFAZ normalizar."
            : "Contingência desativada. Emissão voltou ao Normal.", "Contingência", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void VerificarAtualizacaoManual() => VerificarAtualizacao(silencioso: false);

    /// <summary>Busca o banner de PROMOÇÃO/destaque em segundo plano — um banner já fechado não é mostrado de novo.</summary>
    private void CarregarBannerPromoEmSegundoPlano()
    {
        // An empty `BannerUrl` setting falls back to the built-in address.
        string url = string.IsNullOrWhiteSpace(_settings.BannerUrl) ? "https://atualizacoes.example/cte/banner.json" : _settings.BannerUrl;
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await BannerService.VerificarAsync(url);
                // `IsDisposed` is checked between the awaits because the form may close while the
                // download runs. Calling `BeginInvoke` on a disposed form would throw.
                if (info == null || IsDisposed) return;
                if (info.Id == _settings.BannerFechadoId) return;   // já foi fechado
                byte[]? bytes = await BannerService.BaixarImagemAsync(info.Imagem);
                if (bytes == null || bytes.Length == 0 || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The `MemoryStream` is deliberately left open. GDI+ images created with
                        // `Image.FromStream` need their stream for as long as the image lives, and
                        // the image is handed to the banner control.
                        var img = Image.FromStream(new MemoryStream(bytes));
                        _bannerPromo.Mostrar(img, info.Link, info.Altura, info.Id);
                    }
                    catch { }
                }));
            }
            catch { }
        });
    }

    /// <summary>
    /// `silencioso` controls which outcomes reach the user. The startup check only ever shows the
    /// "new version" prompt. The manual check from the menu also reports connection failures and
    /// the "already up to date" case.
    /// </summary>
    private void VerificarAtualizacao(bool silencioso)
    {
        string url = string.IsNullOrWhiteSpace(_settings.AtualizacaoUrl) ? "https://atualizacoes.example/cte/versao.json" : _settings.AtualizacaoUrl;
        _ = Task.Run(async () =>
        {
            VersaoInfo? info;
            // A null result from `AtualizacaoService.VerificarAsync` is handled below as "no newer
            // version". Only a thrown exception is treated as a failed check.
            try { info = await AtualizacaoService.VerificarAsync(url); }
            catch
            {
                if (!silencioso && !IsDisposed) BeginInvoke(new Action(() =>
                    MessageBox.Show(this, "Não foi possível verificar atualizações agora. Verifique sua conexão ou a URL em Configurações.", "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                return;
            }
            if (IsDisposed) return;
            // Message boxes must run on the UI thread, so the result is marshalled back through
            // `BeginInvoke`. The disposal check above guards against the form closing while the
            // request was in flight.
            BeginInvoke(new Action(() =>
            {
                if (info is null)
                {
                    if (!silencioso) MessageBox.Show(this, $"Você já está na versão mais recente ({AtualizacaoService.VersaoAtual.ToString(3)}).", "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string msg = $"Nova versão disponível: {info.VersaoTexto}\n" +
                             $"Versão instalada: {AtualizacaoService.VersaoAtual.ToString(3)}\n\n" +
                             (string.IsNullOrWhiteSpace(info.Notas) ? "" : info.Notas + "\n\n") +
                             "Deseja abrir a página de download?";
                // The download page opens only if the user answers Yes and the version info
                // carries a non-blank URL. Otherwise the dialog simply closes.
                if (MessageBox.Show(this, msg, "Atualização disponível", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                    && !string.IsNullOrWhiteSpace(info.Url))
                    Ui.PdfUtil.Abrir(info.Url);
            }));
        });
    }

    // ====== Faixa de marca no topo ======
    private void DesenharFaixaMarca(Graphics g, int largura)
    {
        // Anti-aliasing and bicubic interpolation are set once here, before both the company text
        // and the scaled logo are drawn.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        DesenharEmpresa(g, largura);

        // Example with a 1280-pixel header and 400 pixels of tabs: the centred position is (1280 −
        // 44) / 2 = 618, which is above 400 + 24, so x = 618. With 700 pixels of tabs the logo
        // moves to 724, so it never overlaps the tabs. Vertically it is centred, but never closer
        // than 4 pixels to the top.
        int sz = 44, y = Math.Max(4, (_header.Height - sz) / 2);
        // logo centralizado entre as ABAS (à esquerda) e os dados da empresa (à direita)
        float cx = Math.Max((largura - sz) / 2f, _ribbon.LarguraAbas + 24);
        var r = new Rectangle((int)cx, y, sz, sz);
        // `Marca.Central` is preferred, then `Marca.Logo`. When both are null, a rounded
        // accent-coloured square is drawn in the logo's place.
        var img = Marca.Central ?? Marca.Logo;
        if (img is not null) g.DrawImage(img, r);
        else
        {
            using var path = Ui.UiTheme.Arredondado(r, 8);
            using var pincel = new SolidBrush(Ui.UiTheme.Accent);
            g.FillPath(pincel, path);
        }
    }

    private void DesenharEmpresa(Graphics g, int largura)
    {
        // The text is right-aligned by measuring it and placing it 18 pixels from the right edge.
        // The optional icon sits 26 pixels to the left of the text.
        string emp = (string.IsNullOrWhiteSpace(_empresaNome) ? "(empresa não configurada)" : _empresaNome) + _empresaCnpj;
        using var fEmp = new Font("Segoe UI Semibold", 10f);
        using var fInfo = new Font("Segoe UI", 8f);
        var tEmp = g.MeasureString(emp, fEmp);
        float xEmp = largura - 18 - tEmp.Width;
        var icEmp = Ui.Icones.Imagem("hdr-empresa", 20);
        if (icEmp != null) g.DrawImage(icEmp, xEmp - 26, 11, 20, 20);
        using (var b = new SolidBrush(Color.White)) g.DrawString(emp, fEmp, b, xEmp, 11);
        // The second line uses its own measured width and the colour from
        // `TextoValidadeCertificado`, so its right edge lines up with the company line.
        var (cert, corCert) = TextoValidadeCertificado();
        var tCert = g.MeasureString(cert, fInfo);
        float xCert = largura - 18 - tCert.Width;
        var icCert = Ui.Icones.Imagem("hdr-cert", 15);
        if (icCert != null) g.DrawImage(icCert, xCert - 19, 34, 15, 15);
        using (var b = new SolidBrush(corCert)) g.DrawString(cert, fInfo, b, xCert, 34);
    }

    /// <summary>Textinho de certificado (data + cor: verde/âmbar/vermelho).</summary>
    private (string Texto, Color Cor) TextoValidadeCertificado()
    {
        if (_certValidade is not { } v) return ("Certificado não configurado", Color.FromArgb(245, 196, 81));
        string quando = v.ToString("dd/MM/yyyy");
        // The day count compares dates only. A certificate expiring today gives 0 and shows "vence
        // em 0 dias". Expiring in 30 days is still amber, 31 days is green, and yesterday gives
        // −1, shown as expired in red.
        int dias = (int)(v.Date - DateTime.Today).TotalDays;
        if (dias < 0) return ($"Certificado VENCIDO em {quando}", Color.FromArgb(255, 138, 138));
        if (dias <= 30) return ($"Certificado vence em {dias} dia{(dias == 1 ? "" : "s")}  ({quando})", Color.FromArgb(245, 196, 81));
        return ("Certificado válido até " + quando, Color.FromArgb(139, 230, 168));
    }

    private void AtualizarTitulo()
    {
        var emp = _settings.Empresa;
        // Blank razão social or CNPJ values are stored as empty strings. `DesenharEmpresa` then
        // shows the placeholder name and no CNPJ part.
        _empresaNome = string.IsNullOrWhiteSpace(emp.RazaoSocial) ? "" : emp.RazaoSocial;
        _empresaCnpj = string.IsNullOrWhiteSpace(emp.Cnpj) ? "" : "   ·   " + FormatarCnpj(emp.Cnpj);
        // A minimal `ConfiguracaoEmpresa` with only the certificate fields is enough to read the
        // validity date. A null result leaves `_certValidade` unset, and the header shows "not
        // configured".
        var cfg = new ConfiguracaoEmpresa
        {
            CertificadoArquivo = _settings.CertificadoArquivo,
            CertificadoSenha = _settings.CertificadoSenha,
            CertificadoSerialOuThumbprint = _settings.CertificadoSerialOuThumbprint
        };
        _certValidade = CertificadoInfo.Validade(cfg);
        // The null-conditional covers calls made before the ribbon header exists, such as an early
        // refresh.
        _header?.Invalidate();
    }

    // ====== FAIXA DE ABAS (Menu + Cadastros · Geral · Sistema · Relatórios) ======
    private Ui.RibbonBar ConstruirRibbon()
    {
        // Tabs are added in display order. `Selecionar(0)` opens on "Cadastros", the first tab
        // added. The "Menu" entry is not a tab: clicking it raises `MenuClicado`, which opens the
        // backstage drop-down.
        var ribbon = new Ui.RibbonBar();

        ribbon.AdicionarMenu("Menu");
        ribbon.MenuClicado += (_, _) => AbrirBackstage();

        ribbon.AdicionarAba("Cadastros", AbaCadastros());
        ribbon.AdicionarAba("Geral", AbaGeral());
        ribbon.AdicionarAba("Sistema", AbaSistema());
        ribbon.AdicionarAba("Relatórios", AbaRelatorios());

        ribbon.Selecionar(0);
        return ribbon;
    }

    private Panel AbaCadastros()
    {
        var painel = PainelAba();
        // Each group is a vertical block of large buttons created by `RibbonFactory`. `tamanho`
        // sets each button's width so that two-line captions fit. The lambdas discard the event
        // arguments and call the private handlers below.
        Adicionar(painel,
            Ui.RibbonFactory.Grupo("Cadastros",
                Ui.RibbonFactory.BotaoGrande("Clientes", Ui.Glyph.Clientes, (_, _) => AbrirClientes(), Ui.UiTheme.IcoAzul, tamanho: 92),
                Ui.RibbonFactory.BotaoGrande("Veículos", Ui.Glyph.Veiculo, (_, _) => AbrirVeiculos(), Ui.UiTheme.IcoTeal, tamanho: 92),
                Ui.RibbonFactory.BotaoGrande("Motoristas", Ui.Glyph.Motorista, (_, _) => AbrirMotoristas(), Ui.UiTheme.IcoIndigo, tamanho: 92),
                Ui.RibbonFactory.BotaoGrande("Seguradoras", Ui.Glyph.Imposto, (_, _) => AbrirSeguradoras(), Ui.UiTheme.IcoAmbar, tamanho: 92)),
            Ui.RibbonFactory.Grupo("Conhecimento de Transporte",
                Ui.RibbonFactory.BotaoGrande("Enviar\nCT-e", Ui.Glyph.Enviar, (_, _) => EnviarCteRascunho(), Ui.UiTheme.IcoVerde, tamanho: 92),
                Ui.RibbonFactory.BotaoGrande("Novo\nConhecimento", Ui.Glyph.Novo, (_, _) => NovoConhecimento(), Ui.UiTheme.IcoVerde, tamanho: 100),
                Ui.RibbonFactory.BotaoGrande("Novo CT-e OS\n(modelo 67)", Ui.Glyph.Novo, (_, _) => NovoCteOs(), Ui.UiTheme.IcoRoxo, tamanho: 104),
                Ui.RibbonFactory.BotaoGrande("CT-e OS\nemitidos", Ui.Glyph.Relatorio, (_, _) => AbrirCteOs(), Ui.UiTheme.IcoRoxo, tamanho: 84),
                Ui.RibbonFactory.BotaoGrande("Manifestos\nMDF-e", Ui.Glyph.Manifesto, (_, _) => AbrirMdfes(), Ui.UiTheme.IcoTeal, tamanho: 90),
                Ui.RibbonFactory.BotaoGrande("GNRE", Ui.Glyph.Imposto, (_, _) => AbrirGnres(), Ui.UiTheme.IcoAmbar, tamanho: 64),
                Ui.RibbonFactory.BotaoGrande("GNRE\ndo CT-e", Ui.Glyph.Imposto, (_, _) => GerarGnreDoCte(), Ui.UiTheme.IcoAmbar, tamanho: 74)),
            Ui.RibbonFactory.Grupo("Utilitários",
                Ui.RibbonFactory.BotaoGrande("Importar\nCT-e | XML", Ui.Glyph.Importar, (_, _) => AbrirXml(), Ui.UiTheme.IcoAzul, tamanho: 90),
                Ui.RibbonFactory.BotaoGrande("Calcular\nFrete Mínimo", Ui.Glyph.Calculadora, (_, _) => CalcularFrete(), Ui.UiTheme.IcoRoxo, tamanho: 92)));
        return painel;
    }

    private Panel AbaGeral()
    {
        var painel = PainelAba();
        // Small buttons are stacked inside `ColunaPequenos` columns, so two auxiliary registers
        // share the height of one large button. Note that "Exportar XMLs" is reachable from this
        // tab, the Sistema tab and the Relatórios tab, all calling the same `ExportarXmls`.
        Adicionar(painel,
            Ui.RibbonFactory.Grupo("Tributação",
                Ui.RibbonFactory.BotaoGrande("Consultar\nSintegra", Ui.Glyph.Globo, (_, _) => ConsultarSintegra(), Ui.UiTheme.IcoAzul, tamanho: 84),
                Ui.RibbonFactory.BotaoGrande("Consultar\nStatus SEFAZ", Ui.Glyph.Nuvem, (_, _) => ConsultarStatus(), Ui.UiTheme.IcoVerde, tamanho: 96),
                Ui.RibbonFactory.BotaoGrande("Visualizar CT-e\nDACTE Avulso", Ui.Glyph.Visualizar, (_, _) => VisualizarDacteAvulso(), Ui.UiTheme.IcoSlate, tamanho: 100)),
            Ui.RibbonFactory.Grupo("Cadastros Auxiliares",
                // CFOP + Países na mesma coluna — Cidades (IBGE) em outra
                ColunaPequenos(
                    Ui.RibbonFactory.BotaoPequeno("CFOP", Ui.Glyph.Imposto, (_, _) => AbrirRef(ReferenciasForm.Tipo.Cfop), Ui.UiTheme.IcoAmbar, 178),
                    Ui.RibbonFactory.BotaoPequeno("Países", Ui.Glyph.Globo, (_, _) => AbrirRef(ReferenciasForm.Tipo.Pais), Ui.UiTheme.IcoTeal, 178)),
                ColunaPequenos(
                    Ui.RibbonFactory.BotaoPequeno("Cidades (IBGE)", Ui.Glyph.Local, (_, _) => AbrirCidades(), Ui.UiTheme.IcoAzul, 150))),
            Ui.RibbonFactory.Grupo("Arquivos",
                Ui.RibbonFactory.BotaoGrande("Enviar Remessa\npara Contador", Ui.Glyph.Enviar, (_, _) => ExportarXmls(), Ui.UiTheme.IcoVerde, tamanho: 104)));
        return painel;
    }

    private Panel AbaSistema()
    {
        var painel = PainelAba();
        Adicionar(painel,
            Ui.RibbonFactory.Grupo("Configurações",
                Ui.RibbonFactory.BotaoGrande("Configurações", Ui.Glyph.Config, (_, _) => AbrirConfiguracoes(), Ui.UiTheme.IcoSlate, tamanho: 116),
                Ui.RibbonFactory.BotaoGrande("Usuários", Ui.Glyph.Clientes, (_, _) =>
                {
                    // The users dialog is built and disposed inline, because nothing on the main
                    // window depends on its result.
                    using var f = new UsuariosForm();
                    f.ShowDialog(this);
                }, Ui.UiTheme.IcoIndigo, tamanho: 90)),
            Ui.RibbonFactory.Grupo("Empresas",
                Ui.RibbonFactory.BotaoGrande("Empresas\n(trocar)", Ui.Glyph.Clientes, (_, _) => AbrirEmpresas(), Ui.UiTheme.IcoTeal, tamanho: 100)),
            Ui.RibbonFactory.Grupo("Dados",
                Ui.RibbonFactory.BotaoGrande("Backup", Ui.Glyph.Backup, (_, _) => FazerBackup(), Ui.UiTheme.IcoVerde, tamanho: 92),
                Ui.RibbonFactory.BotaoGrande("Restaurar\nBackup", Ui.Glyph.Restaurar, (_, _) => RestaurarBackup(), Ui.UiTheme.IcoVermelho, tamanho: 84),
                Ui.RibbonFactory.BotaoGrande("Exportar\nXMLs", Ui.Glyph.Importar, (_, _) => ExportarXmls(), Ui.UiTheme.IcoAzul, tamanho: 84),
                Ui.RibbonFactory.BotaoGrande("Exportar p/\nCalvaNor Online", Ui.Glyph.Backup, (_, _) => ExportarParaOnline(), Ui.UiTheme.IcoIndigo, tamanho: 112)),
            Ui.RibbonFactory.Grupo("Ajuda",
                Ui.RibbonFactory.BotaoGrande("Central de\nAjuda", Ui.Glyph.Ajuda, (_, _) => MostrarAjuda(), Ui.UiTheme.IcoAzul, tamanho: 100),
                Ui.RibbonFactory.BotaoGrande("Suporte\n(Fale Conosco)", Ui.Glyph.Ajuda, (_, _) => MostrarSuporte(), Ui.UiTheme.IcoVerde, tamanho: 110),
                Ui.RibbonFactory.BotaoGrande("Sobre o\nCalvaNor", Ui.Glyph.Ajuda, (_, _) => MostrarSobre(), Ui.UiTheme.IcoIndigo, tamanho: 88)),
            Ui.RibbonFactory.Grupo("Licença",
                Ui.RibbonFactory.BotaoGrande("Assinatura /\nAtivação", Ui.Glyph.Comprar, (_, _) => MostrarLicenca(), Ui.UiTheme.IcoVerde, tamanho: 104)));
        return painel;
    }

    private void MostrarLicenca()
    {
        // `bloqueado` is true only while the licence is in the Trial state. The activation dialog
        // receives it as its second argument.
        Licenca.LicencaManager licenca = Program.Licenca;
        bool bloqueado = licenca.Estado == Licenca.EstadoLicenca.Trial;
        using var f = new AtivacaoForm(licenca, bloqueado);
        f.ShowDialog(this);
        // The title and the status bar (which also refreshes the licence banner) are rebuilt after
        // the dialog closes, because activation or renewal can change the state, the days left or
        // the expiry date.
        Text = "CalvaNor — Emissor de CT-e, CT-e OS e MDF-e" + SufixoLicenca();
        AtualizarStatusBar();
    }

    /// <summary>Aviso amigável de renovação, sem bloquear o uso: faltando 2 dias pro fim da avaliação
    /// ou faltando 7 pro fim da assinatura — abre a tela de licença se o usuário aceitar.</summary>
    private void AvisarRenovacaoSePreciso()
    {
        Licenca.LicencaManager lic = Program.Licenca;
        // The trial reminder takes precedence, so at most one reminder appears per start.
        // `RegistrarLembreteRenovacao` is called before the dialog opens, so the reminder counts
        // as shown even if the user answers No.
        if (lic.DeveLembrarTrial(2))
        {
            lic.RegistrarLembreteRenovacao();
            int d = lic.DiasRestantes;
            // Example: d = 1 gives "termina amanhã", d = 5 gives "termina em 5 dias", and d ≤ 0
            // gives "termina hoje". The same wording pattern is reused for the subscription and
            // for the licence banner.
            string quando = d <= 0 ? "termina hoje" : d == 1 ? "termina amanhã" : $"termina em {d} dias";
            string msg = "Sua avaliação gratuita do CalvaNor " + quando + ".\n\nAssine (mensal ou anual) para continuar emitindo sem interrupção.\n\nDeseja assinar agora?";
            if (MessageBox.Show(this, msg, "Avaliação terminando", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                MostrarLicenca();
        }
        else if (lic.DeveLembrarRenovacao(7))
        {
            lic.RegistrarLembreteRenovacao();
            int d = lic.DiasAteVencer;
            string quando = d <= 0 ? "vence hoje" : d == 1 ? "vence amanhã" : $"vence em {d} dias";
            string msg = $"Sua assinatura do CalvaNor {quando} (até {lic.ValidoAte:dd/MM/yyyy}).\n\n" +
                         "A renovação é manual — renove antes do vencimento para não ficar sem emitir CT-e.\n\nDeseja renovar agora?";
            if (MessageBox.Show(this, msg, "Renovação da assinatura", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                MostrarLicenca();
        }
    }

    private static string SufixoLicenca()
    {
        var lic = Program.Licenca;
        // The trial always shows its day count. An activated licence shows the expiry date only
        // when it is 7 or fewer days away and `ValidoAte` has a value. Every other case adds
        // nothing to the title.
        return lic.Estado switch
        {
            Licenca.EstadoLicenca.Trial => $"   —   Avaliação: {lic.DiasRestantes} dia(s) restantes",
            Licenca.EstadoLicenca.Ativado when lic.DiasAteVencer <= 7 && lic.ValidoAte.HasValue =>
                $"   —   Assinatura vence em {lic.ValidoAte.Value:dd/MM/yyyy}",
            _ => ""
        };
    }

    private void MostrarSuporte()
    {
        using var f = new SuporteForm();
        f.ShowDialog(this);
    }

    private void NovoCteOs()
    {
        // CT-e OS creation needs a certificate but, unlike `NovoConhecimento`, does not check the
        // company CNPJ here. The grid is reloaded however the dialog closes.
        if (!ExigirCertificado()) return;
        using var f = new NovoCteOsForm(_settings);
        f.ShowDialog(this);
        CarregarGrid();
    }

    private void AbrirCteOs()
    {
        using var f = new CteOsForm(_settings);
        f.ShowDialog(this);
        CarregarGrid();
    }

    /// <summary>Reabre os dados do CT-e OS salvo em <see cref="Core.Fiscal.CteOsEmissao"/> pra
    /// NovoCteOsForm CORRIGIR (se "Em Digitação"/"Rejeitada") ou CLONAR (qualquer situação). Retorna
    /// true se tratou do CT-e OS aqui (aberto o formulário ou avisado que não pode abrir), false se
    /// não é CT-e OS e o fluxo do CT-e normal deve continuar normalmente.</summary>
    private bool AbrirCteOsDaGrade(CteArmazenado linha, bool clonar)
    {
        // Ordinary CT-e rows return false at once, so callers continue with their own normal-CT-e
        // flow.
        if (!linha.EhOs) return false;

        var completo = _cteRepo.ObterCompleto(linha.Id);
        // A missing record and a record whose saved data cannot be turned into CT-e OS data both
        // produce null. Both end in the same notice, and the method still returns true so the
        // caller stops.
        var dados = completo is null ? null : CteOsForm.DadosDe(completo);
        if (dados is null)
        {
            Ui.ListaUi.Aviso(this, "Não há dados salvos deste CT-e OS para reabrir.");
            return true;
        }
        // Editing is limited to "Em Digitação" and "Rejeitada". Cloning is allowed in any
        // situation, because it produces a new document instead of changing this one.
        if (!clonar && completo!.Situacao is not ("Em Digitação" or "Rejeitada"))
        {
            Ui.ListaUi.Aviso(this, $"Este CT-e OS está \"{completo.Situacao}\" e não pode ser alterado. Use Clonar para emitir outro igual.");
            return true;
        }
        if (!ExigirCertificado()) return true;

        // For a clone the id argument is null, so the form creates a new record. For a correction
        // the existing id is passed, so that same row is updated. The tomador name is carried
        // across in both cases.
        using var f = new NovoCteOsForm(_settings, dados, clonar ? null : completo!.Id, completo!.TomadorNome);
        f.ShowDialog(this);
        CarregarGrid();
        return true;
    }

    private void MostrarAjuda()
    {
        using var f = new AjudaForm();
        f.ShowDialog(this);
    }

    private void AbrirEmpresas()
    {
        using var f = new EmpresasForm();
        f.ShowDialog(this);
        // The switch happens only when the dialog exposes a `TrocarPara` profile. Closing the
        // dialog without choosing leaves the current company active.
        if (f.TrocarPara is { } p) TrocarEmpresa(p);
    }

    /// <summary>Reaponta o banco de dados &amp; configurações para a empresa escolhida (e a torna a "ativa").</summary>
    private void TrocarEmpresa(Core.Data.PerfilEmpresa p)
    {
        try
        {
            UseWaitCursor = true;
            // The outgoing company's settings are saved first, and a failure here does not block
            // the switch. Then the data context points to the new folder, and its database is
            // initialised before anything queries it.
            try { _settings.Salvar(); } catch { /* best-effort */ }     // salva a da ATUAL antes de sair dela
            Core.Data.EmpresaContexto.Ativar(p.Pasta);
            Core.Data.Db.Inicializar();                                 // cria o banco/migração na pasta nova
            // The registry records the new profile as active. Settings are reloaded only after the
            // context switch, so `_settings` and every refresh below use the chosen company
            // instead of the previous one.
            var reg = Core.Data.RegistroEmpresas.Carregar();
            reg.AtivaId = p.Id;
            reg.Salvar();
            _settings = AppSettings.Carregar();                          // nova (vazia, ou com o que a outra já tem)
            AtualizarTitulo();
            AtualizarStatusBar();
            CarregarGrid();
            UseWaitCursor = false;
            // A company that has never been configured is sent straight to the configuration
            // dialog, with the wait cursor already cleared.
            if (!_settings.ConfiguracaoConcluida)
            {
                MessageBox.Show(this, $"Empresa \"{p.Nome}\" ativada.\nConfigure os dados e o certificado dela agora.",
                    "Empresa ativada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                AbrirConfiguracoes();
            }
        }
        catch (Exception ex)
        {
            // The wait cursor is reset in both the success path and the catch path, because there
            // is no `finally` block here.
            UseWaitCursor = false;
            Ui.Erros.Excecao(this, "Falha ao trocar de empresa", ex);
        }
    }

    private Panel AbaRelatorios()
    {
        var painel = PainelAba();
        Adicionar(painel,
            Ui.RibbonFactory.Grupo("Exportação",
                Ui.RibbonFactory.BotaoGrande("Exportar Grade\npara Excel", Ui.Glyph.Excel, (_, _) => ExportarExcel(), Ui.UiTheme.IcoVerde, tamanho: 104),
                Ui.RibbonFactory.BotaoGrande("Conhecimentos\nno Período", Ui.Glyph.Relatorio, (_, _) => RelatorioConhecimentos(), Ui.UiTheme.IcoAzul, tamanho: 124)),
            Ui.RibbonFactory.Grupo("Cadastros",
                ColunaPequenos(
                    Ui.RibbonFactory.BotaoPequeno("Clientes", Ui.Glyph.Clientes, (_, _) => RelatorioClientes(), Ui.UiTheme.IcoAzul, 170),
                    Ui.RibbonFactory.BotaoPequeno("Motoristas", Ui.Glyph.Motorista, (_, _) => RelatorioMotoristas(), Ui.UiTheme.IcoIndigo, 170)),
                ColunaPequenos(
                    Ui.RibbonFactory.BotaoPequeno("Veículos", Ui.Glyph.Veiculo, (_, _) => RelatorioVeiculos(), Ui.UiTheme.IcoTeal, 170),
                    Ui.RibbonFactory.BotaoPequeno("Exportar XMLs", Ui.Glyph.Importar, (_, _) => ExportarXmls(), Ui.UiTheme.IcoSlate, 170))));
        return painel;
    }

    /// <summary>Conteúdo de uma ABA da faixa: um painel rolável (p/ janelas baixas) com um FlowLayout horizontal de grupos.</summary>
    private static Panel PainelAba()
    {
        // `AutoScroll` on the outer panel lets a wide row of groups scroll when the window is
        // narrower than the ribbon. The flow panel is found again by its name, "flowGrupos", in
        // `Adicionar`.
        var painel = new Panel { BackColor = Ui.UiTheme.RibbonFundo, AutoScroll = true, Padding = new Padding(4, 4, 4, 0) };
        var flow = new FlowLayoutPanel
        {
            Name = "flowGrupos", FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Ui.UiTheme.RibbonFundo,
            Location = new Point(0, 0), Margin = new Padding(0)
        };
        painel.Controls.Add(flow);
        return painel;
    }

    private static void Adicionar(Panel painel, params Control[] grupos)
    {
        // This depends on `PainelAba` having created the child named "flowGrupos". A panel built
        // any other way would fail this cast or the null-forgiving lookup.
        var flow = (FlowLayoutPanel)painel.Controls["flowGrupos"]!;
        foreach (Control grupo in grupos)
        {
            // Docking is cleared because a docked child inside a `FlowLayoutPanel` would fight the
            // flow layout for its position and size.
            grupo.Dock = DockStyle.None;   // FlowLayoutPanel posiciona/dimensiona cada grupo
            flow.Controls.Add(grupo);
        }
    }

    private static FlowLayoutPanel ColunaPequenos(params Control[] botoes)
    {
        // A top-down, non-wrapping flow stacks small buttons vertically. The top margin of 6
        // pixels aligns them with the large buttons in neighbouring groups.
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(2, 6, 2, 2), BackColor = Ui.UiTheme.RibbonFundo
        };
        foreach (Control b in botoes) flow.Controls.Add(b);
        return flow;
    }

    // ====== Corpo: cards + grade (preenche o que sobra; fica abaixo da faixa do topo) ======
    private Control ConstruirCorpo()
    {
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Ui.UiTheme.Superficie, Padding = new Padding(16, 14, 16, 12) };

        // ----- Cards KPI (com ícone e destaque) -----
        var kpis = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, BackColor = Ui.UiTheme.Superficie, WrapContents = false, Padding = new Padding(0, 0, 0, 12) };
        _kpiTotal = new Ui.KpiCard("Conhecimentos", Ui.Glyph.Documento, Ui.UiTheme.Accent, "card-conhecimentos");
        _kpiAutorizados = new Ui.KpiCard("Autorizados", Ui.Glyph.Check, Ui.UiTheme.Verde, "card-autorizados");
        _kpiValor = new Ui.KpiCard("Valor autorizado", Ui.Glyph.Calculadora, Color.FromArgb(122, 90, 245), "card-valor");
        _kpiMdfe = new Ui.KpiCard("Manifestos MDF-e", Ui.Glyph.Manifesto, Color.FromArgb(14, 154, 168), "card-mdfe");
        kpis.Controls.AddRange([_kpiTotal, _kpiAutorizados, _kpiValor, _kpiMdfe]);

        // ----- Grade com título + busca -----
        var card = new Ui.SurfaceCard { Dock = DockStyle.Fill };
        var cabecalho = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Ui.UiTheme.Card, Padding = new Padding(16, 0, 16, 0) };
        var titulo = new Label { Text = "Conhecimentos de Transporte", AutoSize = true, Location = new Point(16, 18), Font = new Font("Segoe UI Semibold", 11f), ForeColor = Ui.UiTheme.Texto };
        // The search box is anchored to the right. Its `Left` is also recomputed on every resize
        // of the header, placing it 16 pixels from the right edge, because the header's width is
        // not final while it is being built.
        _busca = new Ui.SearchBox("Pesquisar por número, remetente, destinatário ou chave...  (Ctrl+F)", 380)
            { Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(cabecalho.Width - 396, 11) };
        // Every keystroke reloads the grid from the repository with the typed filter, through
        // `FiltrarGrid` and `CarregarGrid`. The KPI cards are recomputed unfiltered, so they
        // always reflect the whole environment.
        _busca.Caixa.TextChanged += (_, _) => FiltrarGrid(_busca.Caixa.Text);
        cabecalho.Resize += (_, _) => _busca.Left = cabecalho.Width - _busca.Width - 16;
        cabecalho.Controls.Add(titulo);
        cabecalho.Controls.Add(_busca);

        var gridArea = new Panel { Dock = DockStyle.Fill, BackColor = Ui.UiTheme.Card, Padding = new Padding(1, 0, 1, 1) };
        _grid = ConstruirGrid();
        gridArea.Controls.Add(_grid);

        // Faixa de aviso de HOMOLOGAÇÃO — só aparece em homologação
        _bannerHomolog = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(255, 236, 184), Visible = false };
        _bannerHomolog.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "⚠   AMBIENTE DE HOMOLOGAÇÃO — os conhecimentos abaixo são de TESTE, sem valor fiscal",
            ForeColor = Color.FromArgb(122, 74, 0), Font = new Font("Segoe UI Semibold", 10f), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0)
        });

        // Aviso da licença — aparece só faltando 7 dias pra vencer; clicar abre o painel de licença para assinar/renovar.
        _bannerLicenca = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(255, 223, 184), Visible = false, Cursor = Cursors.Hand };
        _lblBannerLicenca = new Label
        {
            Dock = DockStyle.Fill, Text = "", ForeColor = Color.FromArgb(138, 58, 0), Font = new Font("Segoe UI Semibold", 10f), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0), Cursor = Cursors.Hand
        };
        _bannerLicenca.Controls.Add(_lblBannerLicenca);
        // Both the panel and its label handle the click, because the label fills the panel and
        // would otherwise swallow clicks on the banner.
        _bannerLicenca.Click += (_, _) => MostrarLicenca();
        _lblBannerLicenca.Click += (_, _) => MostrarLicenca();

        // Dock order inside the card: the licence banner, added last, sits at the very top, then
        // the homologação banner, then the header, and the grid area fills the rest. Changing the
        // order of these `Add` calls rearranges those strips.
        card.Controls.Add(gridArea);
        card.Controls.Add(cabecalho);
        card.Controls.Add(_bannerHomolog);
        card.Controls.Add(_bannerLicenca);

        corpo.Controls.Add(card);
        corpo.Controls.Add(kpis);
        return corpo;
    }

    /// <summary>Atualiza o banner de licença conforme estado/dias restantes (chamado junto com a status bar).</summary>
    private void AtualizarBannerLicenca()
    {
        // This method is called through `AtualizarStatusBar`, which may run before the banner
        // exists. In that case it returns without doing anything.
        if (_bannerLicenca == null) return;
        var lic = Program.Licenca;
        string? aviso = null;
        // The banner appears only for a trial with 7 or fewer days left, or an activated licence
        // expiring within 7 days. Any other state leaves `aviso` null, and the banner is hidden.
        if (lic.Estado == Licenca.EstadoLicenca.Trial && lic.DiasRestantes <= 7)
        {
            int d = lic.DiasRestantes;
            string quando = d <= 0 ? "termina hoje" : d == 1 ? "termina amanhã" : $"termina em {d} dias";
            aviso = $"⏳   Sua avaliação gratuita {quando} — clique aqui para ASSINAR e continuar usando";
        }
        else if (lic.Estado == Licenca.EstadoLicenca.Ativado && lic.DiasAteVencer <= 7)
        {
            int d = lic.DiasAteVencer;
            string quando = d <= 0 ? "vence hoje" : d == 1 ? "vence amanhã" : $"vence em {d} dias";
            aviso = $"⏳   Sua assinatura {quando} (até {lic.ValidoAte:dd/MM/yyyy}) — clique aqui para RENOVAR";
        }
        _lblBannerLicenca.Text = aviso ?? "";
        _bannerLicenca.Visible = aviso != null;
    }

    private DataGridView ConstruirGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true
        };
        // `colunaSituacao` names the column whose value drives row colouring, so it must match the
        // "Situacao" column added below.
        Ui.GridStyler.Moderno(g, colunaSituacao: "Situacao");   // realce da linha inteira conforme a situação do CT-e
        // Número/Série/Valores alinhados à direita
        Coluna(g, "Numero", "Número", 70, direita: true);
        Coluna(g, "Serie", "Série", 50, direita: true);
        Coluna(g, "DataEmissao", "Emissão", 90);
        Coluna(g, "RemetenteNome", "Remetente", 210);
        Coluna(g, "DestinatarioNome", "Destinatário", 210);
        Coluna(g, "MunicipioFim", "Cidade", 110);
        Coluna(g, "UfFim", "UF", 40);
        Coluna(g, "ValorPrestacao", "Valor", 110, formato: "C2", direita: true);
        Coluna(g, "ValorReceber", "À Receber", 110, formato: "C2", direita: true);
        Coluna(g, "Situacao", "Situação", 130);
        Coluna(g, "Protocolo", "Protocolo", 160);
        // Columns 3 and 4 are Remetente and Destinatário only because of the order of the `Coluna`
        // calls above. Inserting a column before them would make the wrong columns stretch.
        g.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; g.Columns[3].FillWeight = 30; // Remetente ESTICA se sobrar espaço
        g.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; g.Columns[4].FillWeight = 30; // Destinatário idem (mesma folga)
        g.DataSource = _conhecimentos;

        // `RowIndex` is −1 for a header double-click, which is ignored. Drafts and rejected rows
        // open for editing. Every other situation opens the DACTE.
        g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0)
        {
            // CT-e em Digitação/Rejeitada não vale visualizar (não tá autorizado) — abre direto pra corrigir e reemitir
            string? sit = (g.Rows[e.RowIndex].DataBoundItem as CteArmazenado)?.Situacao;
            if (sit is "Em Digitação" or "Rejeitada") EditarConhecimento(); else EmitirDacte();
        } };
        // botão direito seleciona a linha sob o cursor (e a torna a linha atual) antes de abrir o menu de contexto
        g.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = g.HitTest(e.X, e.Y);
            // The clicked row is made current, not just selected, because the menu's `Opening`
            // handler and every action read `_grid.CurrentRow`. Without this, a right-click would
            // act on whichever row was current before.
            if (hit.RowIndex >= 0) { g.ClearSelection(); g.Rows[hit.RowIndex].Selected = true; g.CurrentCell = g.Rows[hit.RowIndex].Cells[0]; }
        };
        g.ContextMenuStrip = ConstruirMenuContexto();
        return g;
    }

    private static void Coluna(DataGridView grid, string prop, string titulo, int largura, string? formato = null, bool direita = false)
    {
        // Automatic sorting works on the bound data. The currency format "C2" and right alignment
        // apply only to the columns that request them.
        var col = new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = titulo, Width = largura, SortMode = DataGridViewColumnSortMode.Automatic };
        if (formato != null) col.DefaultCellStyle.Format = formato;
        if (direita) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.Columns.Add(col);
    }

    /// <summary>Menu de contexto (botão direito na grade): ações sobre o CT-e selecionado, com ícone e atalho,
    /// habilitadas conforme a situação do CT-e.</summary>
    private ContextMenuStrip ConstruirMenuContexto()
    {
        // A bundled icon is preferred. When `Icones.Imagem` finds none for the slug, a glyph is
        // drawn in the given colour at the same 18-pixel size.
        static ToolStripMenuItem Item(string texto, string slug, string glifo, Color cor, Action acao)
        {
            var img = Ui.Icones.Imagem(slug, 18) ?? Ui.RibbonFactory.GlifoParaImagem(glifo, 18, cor);
            return new ToolStripMenuItem(texto, img, (_, _) => acao());
        }
        var menu = new ContextMenuStrip { Font = Ui.UiTheme.FonteBase };
        menu.ShowImageMargin = true;
        menu.ImageScalingSize = new Size(18, 18);
        var miEnviar = Item("Enviar CT-e", "enviar-ct-e", Ui.Glyph.Enviar, Ui.UiTheme.IcoVerde, EnviarCteRascunho);
        var miNovo = Item("Novo Conhecimento", "novo-conhecimento", Ui.Glyph.Novo, Ui.UiTheme.IcoVerde, NovoConhecimento);
        // `ShortcutKeyDisplayString` only displays a hint. The actual keys are handled in
        // `ProcessCmdKey`.
        miNovo.ShortcutKeyDisplayString = "Ctrl+N";
        var miEditar = Item("Editar / Corrigir", "act-editar", Ui.Glyph.Config, Ui.UiTheme.IcoAzul, EditarConhecimento);
        var miVisualizar = Item("Visualizar Conhecimento", "visualizar-conhecimento", Ui.Glyph.Visualizar, Ui.UiTheme.IcoSlate, EmitirDacte);
        var miExcluir = Item("Excluir", "excluir", Ui.Glyph.Excluir, Ui.UiTheme.IcoVermelho, ExcluirCte);
        var miClonar = Item("Clonar", "copiar", Ui.Glyph.Copiar, Ui.UiTheme.IcoSlate, CopiarCte);
        var miSituacao = Item("Consultar Situação do Conhecimento", "consultar-status-sefaz", Ui.Glyph.Nuvem, Ui.UiTheme.IcoAzul, ConsultarSituacaoCte);
        var miHistorico = Item("Consultar Histórico", "conhecimentos-no-periodo", Ui.Glyph.Documento, Ui.UiTheme.IcoIndigo, ConsultarHistorico);
        var miCCe = Item("Carta de Correção - CCe", "carta-de-correcao", Ui.Glyph.Documento, Ui.UiTheme.IcoAmbar, CartaCorrecao);
        var miComplementar = Item("Emitir CT-e Complementar", "act-novo", Ui.Glyph.Novo, Ui.UiTheme.IcoTeal, EmitirComplementar);
        var miSubstituir = Item("Emitir CT-e de Substituição", "act-editar", Ui.Glyph.Config, Ui.UiTheme.IcoRoxo, EmitirSubstituicao);
        var miQualUsar = Item("Qual documento usar? (ajuda)", "carta-de-correcao", Ui.Glyph.Documento, Ui.UiTheme.IcoAzul, MostrarQualUsar);
        var miEventos = Item("Eventos (Entrega / Desacordo…)", "carta-de-correcao", Ui.Glyph.Documento, Ui.UiTheme.IcoTeal, AbrirEventosCte);
        var miCancelar = Item("Cancelar Conhecimento", "cancelar-conhecimento", Ui.Glyph.Cancelar, Ui.UiTheme.IcoVermelho, CancelarCte);
        var miDacte = Item("Emitir DACTE", "emitir-dacte", Ui.Glyph.Imprimir, Ui.UiTheme.IcoAzul, EmitirDacte);
        miDacte.ShortcutKeyDisplayString = "Ctrl+D";
        var miEmail = Item("Enviar E-mail", "enviar-e-mail", Ui.Glyph.Email, Ui.UiTheme.IcoIndigo, EnviarEmail);
        var miPdf = Item("Salvar / Exportar o arquivo em PDF", "salvar-arquivo", Ui.Glyph.Imprimir, Ui.UiTheme.IcoVermelho, SalvarPdf);
        var miXml = Item("Salvar / Exportar o arquivo XML", "exportar-xmls", Ui.Glyph.Salvar, Ui.UiTheme.IcoVerde, SalvarXml);
        var miExcel = Item("Exportar Grade para Excel", "exportar-grade-para-excel", Ui.Glyph.Excel, Ui.UiTheme.IcoVerde, ExportarExcel);
        menu.Items.AddRange(new ToolStripItem[]
        {
            miEnviar, miNovo, miEditar, miVisualizar, miExcluir, new ToolStripSeparator(),
            miClonar, miSituacao, miHistorico, new ToolStripSeparator(),
            miQualUsar, miCCe, miComplementar, miSubstituir, miEventos, miCancelar, new ToolStripSeparator(),
            miDacte, miEmail, new ToolStripSeparator(),
            miPdf, miXml, miExcel
        });

        menu.Opening += (_, e) =>
        {
            // Cancelar/Complementar/Substituir só em CT-e Autorizada; Editar só Em Digitação/Rejeitada
            CteArmazenado? linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
            // Cancelling the opening event means no menu appears when the grid has no current row,
            // for example when it is empty.
            if (linha is null) { e.Cancel = true; return; }
            bool autorizada = linha.Situacao == "Autorizada";
            bool temChave = !string.IsNullOrWhiteSpace(linha.Chave);
            // Rules by situation: Enviar is allowed for anything neither authorised nor cancelled.
            // Editar is allowed only for drafts and rejected rows. CC-e and Cancelar need an
            // authorised row. Complementar and Substituição also need the saved source data.
            // Eventos needs an authorised row with a key. Situação needs only a key.
            miEnviar.Enabled = !autorizada && linha.Situacao != "Cancelada";
            miEditar.Enabled = linha.Situacao is "Em Digitação" or "Rejeitada";
            miExcluir.Enabled = !autorizada;
            miCCe.Enabled = autorizada;
            miComplementar.Enabled = autorizada && linha.TemDadosJson; // precisa dos dados de origem pra montar
            miSubstituir.Enabled = autorizada && linha.TemDadosJson;   // idem
            miCancelar.Enabled = autorizada;
            miEventos.Enabled = autorizada & temChave;
            miSituacao.Enabled = temChave;
        };
        return menu;
    }

    /// <summary>"Salvar / Exportar o arquivo em PDF" — regera o DACTE do CT-e selecionado.</summary>
    private void SalvarPdf()
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        var completo = _cteRepo.ObterCompleto(linha.Id);
        // The authorised XML, which includes the protocol, is preferred. The signed XML is the
        // fallback, so drafts and rejected documents still produce a PDF.
        string? conteudo = string.IsNullOrWhiteSpace(completo?.XmlAutorizado) ? completo?.XmlAssinado : completo!.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(conteudo)) { Ui.ListaUi.Aviso(this, "Este CT-e não possui XML disponível para gerar o DACTE."); return; }
        using var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = $"DACTE-{linha.Numero}-{linha.Serie}.pdf" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // CT-e OS content uses a different layout, so it is rendered by `DacteOsPdf` directly.
            // Ordinary CT-e content is first extracted into `DacteDados`. Any failure is reported
            // without writing a partial file.
            File.WriteAllBytes(sfd.FileName, DacteOsPdf.EhCteOs(conteudo) ? DacteOsPdf.Gerar(conteudo) : DactePdf.Gerar(DacteExtractor.DeConteudo(conteudo)));
            if (MessageBox.Show(this, "PDF salvo. Deseja abri-lo agora?", "Salvar PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Ui.PdfUtil.Abrir(sfd.FileName);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Salvar PDF", ex); }
    }

    /// <summary>"Consultar Situação do Conhecimento" — consulta a situação do CT-e na SEFAZ pela chave.</summary>
    private void ConsultarSituacaoCte()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        if (string.IsNullOrWhiteSpace(linha.Chave)) { Ui.ListaUi.Aviso(this, "Este CT-e não possui chave de acesso."); return; }
        if (!ExigirCertificado()) return;
        try
        {
            UseWaitCursor = true;
            var service = new SefazService(_settings.ParaConfiguracaoEmpresa());
            // The fourth element of the tuple returned by the SEFAZ query is discarded here.
            var (cStat, xMotivo, protocolo, _) = service.ConsultarSituacao(linha.Chave);
            string msg = $"Situação do CT-e nº {linha.Numero}:\n\ncStat: {cStat} - {xMotivo}\n" + (string.IsNullOrWhiteSpace(protocolo) ? "" : $"Protocolo: {protocolo}");
            // The code treats cStat 100 as authorised. Only the upgrade to "Autorizada" is applied
            // locally, together with the cStat, motivo and protocol. Other answers are only shown
            // in the message, and the local row is left as it is.
            if (cStat == 100 && linha.Situacao != "Autorizada")
            {
                // SEFAZ diz Autorizada mas o banco local ainda não marcou — atualiza a grade
                var c = _cteRepo.ObterCompleto(linha.Id)!;
                c.Situacao = "Autorizada"; c.CStat = cStat; c.Motivo = xMotivo; c.Protocolo = protocolo;
                _cteRepo.Atualizar(c);
                CarregarGrid();
            }
            MessageBox.Show(this, msg, "Consultar Situação", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Consultar Situação", ex); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>"Consultar Histórico" — lista os eventos (cancelamento, CCe, etc.) registrados para o CT-e.</summary>
    private void ConsultarHistorico()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // Without a key no events can be looked up, so an empty list is used and the "no events"
        // line is printed.
        var eventos = string.IsNullOrWhiteSpace(linha.Chave) ? new List<EventoArmazenado>() : new List<EventoArmazenado>(_eventoRepo.ListarPorChave(linha.Chave));
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"CT-e nº {linha.Numero}/{linha.Serie}   ·   Situação: {linha.Situacao}");
        if (!string.IsNullOrWhiteSpace(linha.Protocolo)) sb.AppendLine($"Protocolo de autorização: {linha.Protocolo}");
        sb.AppendLine(new string('-', 48));
        if (eventos.Count == 0) { sb.AppendLine("Nenhum evento (cancelamento / carta de correção) registrado."); }
        else foreach (var ev in eventos) sb.AppendLine($"• {ev.TipoEvento} (seq {ev.NSeq}) — {ev.DataHora}\n   cStat {ev.CStat} · prot {ev.Protocolo}\n   {ev.Descricao}");
        MessageBox.Show(this, sb.ToString(), "Histórico do Conhecimento", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void CarregarGrid(string? filtro = null)
    {
        // The environment number filters the list, so homologação and produção documents never mix
        // in the grid. The filter comes from the search box, and null lists everything.
        var itens = _cteRepo.Listar(filtro, (int)_settings.Ambiente);
        Ui.ListaUi.TrocarLista(_conhecimentos, new List<CteArmazenado>(itens));
        AtualizarIndicadores();
    }

    private void AtualizarIndicadores()
    {
        try
        {
            // A second, unfiltered query feeds the cards, so the totals ignore the search text.
            // Any failure, including the MDF-e count, leaves the previous card values in place.
            var itens = _cteRepo.Listar(null, (int)_settings.Ambiente);
            _kpiTotal.Valor = itens.Count.ToString();
            _kpiAutorizados.Valor = itens.Count(c => c.Situacao == "Autorizada").ToString();
            // Only authorised rows add to the value. The "N0" format rounds to whole units with
            // group separators, so R$ 1234.56 shows as "R$ 1,235" or "R$ 1.235", depending on the
            // current culture.
            double valor = itens.Where(c => c.Situacao == "Autorizada").Sum(c => c.ValorPrestacao);
            _kpiValor.Valor = "R$ " + valor.ToString("N0");
            _kpiMdfe.Valor = new Core.Data.MdfeRepositorio().Listar(null, (int)_settings.Ambiente).Count.ToString();
        }
        catch { /* indicadores são secundários */ }
    }

    private void FiltrarGrid(string termo) => CarregarGrid(termo);

    private StatusStrip ConstruirStatusBar()
    {
        var barra = new StatusStrip { BackColor = Ui.UiTheme.StatusFundo, SizingGrip = false };
        _stHora = new ToolStripStatusLabel { Text = "--:--:--" };
        // `Spring = true` makes the environment label take all spare width, which keeps the clock
        // on the left and the certificate label on the right.
        _stAmbiente = new ToolStripStatusLabel { Text = "Ambiente: —", Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _stCertificado = new ToolStripStatusLabel { Text = "Certificado: —" };
        barra.Items.AddRange([_stHora, new ToolStripSeparator(), _stAmbiente, new ToolStripSeparator(), _stCertificado]);
        return barra;
    }

    private void AtualizarRelogio()
    {
        _stHora.Text = DateTime.Now.ToString("HH:mm:ss  dddd, dd/MM/yyyy");
    }

    private void AtualizarStatusBar()
    {
        string ambiente = _settings.Ambiente == TipoAmbiente.Producao ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
        // Na contingência o alerta vem em destaque no lugar do tipo de emissão normal
        string tipoEmissao = _settings.ContingenciaAtiva ? "CONTINGÊNCIA (" + (_settings.ContingenciaSvc == "SVCSP" ? "SVC-SP" : "SVC-RS") + ")" : "NORMAL";
        _stAmbiente.Text = "Tipo de Emissão: " + tipoEmissao + "   —   Ambiente: " + ambiente;
        // Colour priority: red for contingency, otherwise green for Produção and amber for any
        // other environment.
        _stAmbiente.ForeColor = _settings.ContingenciaAtiva
            ? Color.FromArgb(192, 57, 43)
            : (_settings.Ambiente == TipoAmbiente.Producao ? Color.FromArgb(27, 122, 51) : Color.FromArgb(176, 106, 0));
        if (_bannerHomolog != null) _bannerHomolog.Visible = _settings.Ambiente != TipoAmbiente.Producao;
        AtualizarBannerLicenca();
        // "Configured" only means that a certificate file path or a serial/thumbprint is filled
        // in. It is the same test `ExigirCertificado` uses, and it does not check validity.
        bool certOk = !string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) || !string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint);
        _stCertificado.Text = certOk ? "Certificado: configurado" : "Certificado: não configurado";
    }

    private void ConsultarStatus()
    {
        if (!ExigirCertificado()) return;
        // The configuration is built once and captured by the lambda, so every query made from the
        // status dialog uses the certificate settings from the moment it opened.
        var cfg = _settings.ParaConfiguracaoEmpresa();
        using var f = new StatusSefazForm(_settings.Empresa.Uf, _settings.Ambiente == TipoAmbiente.Producao,
            () => new SefazService(cfg).ConsultarStatus());
        f.ShowDialog(this);
    }

    private void AbrirXml()
    {
        using var ofd = new OpenFileDialog { Filter = "XML de CT-e (*.xml)|*.xml|Todos|*.*", Multiselect = true };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        int lidos = 0;
        foreach (string arquivo in ofd.FileNames)
        {
            try
            {
                // Each selected file is read and inserted on its own. A bad file shows a warning
                // and the loop continues, so the other files are still imported.
                var res = CteReader.Ler(arquivo);
                _cteRepo.Inserir(new CteArmazenado
                {
                    Numero = (int)res.Numero, Serie = res.Serie, Chave = res.ChaveAcesso,
                    DataEmissao = res.DataEmissao?.ToString("yyyy-MM-dd") ?? "",
                    RemetenteNome = res.RemNome, DestinatarioNome = res.DestNome,
                    MunicipioFim = res.MunicipioFim, UfFim = res.UfFim,
                    ValorPrestacao = (double)res.ValorPrestacao, ValorReceber = (double)res.ValorReceber,
                    Situacao = res.Protocolo != null ? "Autorizada" : "Importada",
                    Protocolo = res.Protocolo ?? "", XmlAutorizado = File.ReadAllText(arquivo),
                    Ambiente = res.TipoAmbiente == "2" ? (int)TipoAmbiente.Homologacao : (int)TipoAmbiente.Producao
                });
                lidos++;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"{Path.GetFileName(arquivo)}:\n{ex.Message}", "Erro ao ler XML", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // The grid is reloaded only when at least one file was imported.
        if (lidos > 0) CarregarGrid();
    }

    private void EmitirDacte()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha)
        { MessageBox.Show(this, "Selecione um CT-e na grade.", "DACTE", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var completo = _cteRepo.ObterCompleto(linha.Id);
        string? conteudo = string.IsNullOrWhiteSpace(completo?.XmlAutorizado) ? completo?.XmlAssinado : completo!.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(conteudo))
        { MessageBox.Show(this, "Este CT-e não possui XML disponível para gerar o DACTE.", "DACTE", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            // CT-e OS (modelo 67) tem outro leiaute XML — detecta e gera pelo DacteOsPdf
            if (DacteOsPdf.EhCteOs(conteudo))
            {
                // CT-e OS PDFs go into the same DACTE folder as regular ones, with an "OS" infix
                // in the file name. The early return skips the regular extractor, which expects
                // the other layout.
                string pastaOs = Path.Combine(AppSettings.PastaDados, "DACTE");
                Ui.PdfUtil.GravarEAbrir(pastaOs, $"DACTE-OS-{linha.Numero}-{linha.Serie}", DacteOsPdf.Gerar(conteudo));
                return;
            }
            var dados = DacteExtractor.DeConteudo(conteudo);
            // The file name depends only on number and series, so printing the same CT-e again
            // reuses the same name inside the DACTE folder.
            GerarEAbrirDacte(dados, $"DACTE-{linha.Numero}-{linha.Serie}");
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro ao gerar DACTE", ex); }
    }

    private void VisualizarDacteAvulso()
    {
        using var ofd = new OpenFileDialog { Filter = "XML de CT-e (*.xml)|*.xml|Todos|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            string conteudo = File.ReadAllText(ofd.FileName);
            if (DacteOsPdf.EhCteOs(conteudo))
            {
                string pasta = Path.Combine(AppSettings.PastaDados, "DACTE");
                // A standalone file keeps its own base name, and nothing is written to the
                // database.
                Ui.PdfUtil.GravarEAbrir(pasta, Path.GetFileNameWithoutExtension(ofd.FileName), DacteOsPdf.Gerar(conteudo));
                return;
            }
            var dados = DacteExtractor.DeArquivo(ofd.FileName);
            GerarEAbrirDacte(dados, Path.GetFileNameWithoutExtension(ofd.FileName));
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro ao gerar DACTE", ex); }
    }

    /// <summary>Gera o DACTE em PDF na pasta de dados e o abre.</summary>
    private void GerarEAbrirDacte(DacteDados dados, string nomeBase)
    {
        byte[] pdf = DactePdf.Gerar(dados);
        string pasta = Path.Combine(AppSettings.PastaDados, "DACTE");
        Ui.PdfUtil.GravarEAbrir(pasta, nomeBase, pdf);
    }

    private void SalvarXml()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha)
        { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        var completo = _cteRepo.ObterCompleto(linha.Id);
        string? conteudo = string.IsNullOrWhiteSpace(completo?.XmlAutorizado) ? completo?.XmlAssinado : completo!.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(conteudo)) { Ui.ListaUi.Aviso(this, "Este CT-e não possui XML disponível."); return; }
        // The access key names the file when there is one. A draft without a key falls back to
        // "CTe-" plus its number.
        using var sfd = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = (string.IsNullOrWhiteSpace(linha.Chave) ? $"CTe-{linha.Numero}" : linha.Chave) + "-cte.xml" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllText(sfd.FileName, conteudo);
        MessageBox.Show(this, "XML salvo com sucesso.", "Salvar Arquivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExcluirCte()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha)
        { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // Only authorised documents get the longer warning. Deletion is always local:
        // `_cteRepo.Excluir` removes the row, and nothing is sent to SEFAZ.
        string aviso = linha.Situacao == "Autorizada"
            ? "Este CT-e está AUTORIZADO na SEFAZ. Excluir aqui remove apenas do sistema local (o documento continua válido na SEFAZ — use Cancelar para invalidá-lo).\n\nExcluir mesmo assim?"
            : $"Excluir o CT-e {linha.Numero}/{linha.Serie}?";
        if (MessageBox.Show(this, aviso, "Excluir", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _cteRepo.Excluir(linha.Id);
        CarregarGrid();
    }

    /// <summary>Próximo número: o maior entre o do banco e o último registrado nas configurações, mais um.</summary>
    private int ProximoNumeroCte(int serie)
    {
        int ambiente = (int)_settings.Ambiente;
        // The counter stored in the settings counts only for the configured series. Example:
        // series 1, configured series 1, `UltimoNumeroCte` = 50 and highest stored number 47 gives
        // 51. For series 2 it gives the database maximum plus 1.
        int doSettings = serie == _settings.SerieCte ? _settings.UltimoNumeroCte : 0;
        return Math.Max(_cteRepo.MaiorNumero(serie, ambiente), doSettings) + 1;
    }

    private void CopiarCte()
    {
        if (_grid.CurrentRow?.DataBoundItem is not CteArmazenado linha) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // CT-e OS rows are cloned through their own form, and the method stops there.
        if (AbrirCteOsDaGrade(linha, clonar: true)) return;
        var completo = _cteRepo.ObterCompleto(linha.Id);
        if (string.IsNullOrWhiteSpace(completo?.DadosJson)) { Ui.ListaUi.Aviso(this, "Não é possível copiar este CT-e (sem dados de origem). Copie apenas conhecimentos emitidos por este sistema."); return; }
        try
        {
            var emissao = System.Text.Json.JsonSerializer.Deserialize<CteEmissao>(completo.DadosJson)!;
            // The copy gets a fresh number and the current time. `TipoCte` is reset to 0, and the
            // referenced and annulment keys are cleared, so copying a complementary or substitute
            // CT-e produces a plain one.
            emissao.Numero = ProximoNumeroCte(emissao.Serie);
            emissao.DataEmissao = DateTime.Now;
            emissao.TipoCte = 0; emissao.ChaveReferenciada = ""; emissao.ChaveAnulacao = "";
            // The XML is built but not transmitted. It is stored as `XmlAssinado` on a new "Em
            // Digitação" row, which `EnviarCteRascunho` later sends from `DadosJson`.
            var xml = new CteEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs).MontarXml(emissao);
            _cteRepo.Inserir(new CteArmazenado
            {
                Numero = emissao.Numero, Serie = emissao.Serie, DataEmissao = emissao.DataEmissao.ToString("yyyy-MM-dd"),
                TomadorNome = linha.TomadorNome, RemetenteNome = emissao.Remetente.RazaoSocial, DestinatarioNome = emissao.Destinatario.RazaoSocial,
                DestinatarioDoc = emissao.Destinatario.CpfCnpj,
                MunicipioFim = emissao.MunFim, UfFim = emissao.UfFim,
                ValorPrestacao = (double)emissao.ValorTotalPrestacao, ValorReceber = (double)emissao.ValorReceber,
                Situacao = "Em Digitação", XmlAssinado = xml.OuterXml,
                DadosJson = System.Text.Json.JsonSerializer.Serialize(emissao), Ambiente = (int)_settings.Ambiente
            });
            CarregarGrid();
            MessageBox.Show(this, $"Cópia criada como rascunho — CT-e nº {emissao.Numero}. Use \"Enviar CT-e\" para transmitir.", "Copiar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro ao copiar", ex); }
    }

    /// <summary>CT-e de SUBSTITUIÇÃO — abre o formulário de emissão a partir dos dados do CT-e autorizado selecionado.</summary>
    private void EmitirSubstituicao()
    {
        var linha = CteSelecionadoCompleto("CT-e de Substituição");
        // `CteSelecionadoCompleto` already requires an authorised row with a key. The certificate
        // check runs only after that passes.
        if (linha is null || !ExigirCertificado()) return;
        if (string.IsNullOrWhiteSpace(linha.DadosJson))
        { Ui.ListaUi.Aviso(this, "Este CT-e não possui dados de origem para substituir (só CT-e emitidos por este sistema)."); return; }
        // With `substituicao: true` the emission form handles the substitution itself. The grid
        // reloads only when the form closes with OK.
        using var f = new NovoConhecimentoForm(_settings, linha, substituicao: true);
        if (f.ShowDialog(this) == DialogResult.OK) CarregarGrid();
    }

    /// <summary>CT-e Complementar — quando foi cobrado VALOR A MENOR no CT-e original (já autorizado):
    /// cria um novo CT-e Complementar com os dados do original como base, pedindo só o valor a mais e o texto
    /// do complemento; a chave referenciada aponta pro CT-e original.</summary>
    private void EmitirComplementar()
    {
        var linha = CteSelecionadoCompleto("CT-e Complementar");
        if (linha is null || !ExigirCertificado()) return;
        if (string.IsNullOrWhiteSpace(linha.DadosJson))
        { Ui.ListaUi.Aviso(this, "Este CT-e não possui dados de origem para complementar (só CT-e emitidos por este sistema)."); return; }

        // The dialog collects the extra value and its description. Cancelling it leaves everything
        // untouched.
        using var dlg = new ComplementarForm(linha);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            UseWaitCursor = true;
            var emissao = System.Text.Json.JsonSerializer.Deserialize<CteEmissao>(linha.DadosJson)!;
            emissao.TipoCte = 1;                       // Complementar
            emissao.ChaveReferenciada = linha.Chave;   // aponta pro CT-e original
            emissao.Numero = ProximoNumeroCte(emissao.Serie);
            emissao.DataEmissao = DateTime.Now;
            emissao.ValorTotalPrestacao = dlg.Valor;
            emissao.ValorReceber = dlg.Valor;
            // The complement replaces all original value components with one component of the
            // informed amount. The total and the amount receivable both equal that value.
            emissao.Componentes = new List<ComponenteValor> { new() { Nome = dlg.Descricao, Valor = dlg.Valor } };
            var service = new CteEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs);
            int ambiente = (int)_settings.Ambiente;
            var res = service.Emitir(emissao);
            // The same renumbering retry as in `EnviarCteRascunho`: up to 30 further attempts.
            // Each attempt takes the larger of the next number and the database maximum plus one.
            for (int t = 0; (res.CStat == 539 || res.CStat == 204) && t < 30; t++)
            {
                emissao.Numero = Math.Max(emissao.Numero + 1, _cteRepo.MaiorNumero(emissao.Serie, ambiente) + 1);
                emissao.DataEmissao = DateTime.Now;
                res = service.Emitir(emissao);
            }
            // A row is inserted whether SEFAZ authorised it or not. A rejected complement is
            // stored as "Rejeitada" with its cStat and motivo, so it stays visible in the grid.
            _cteRepo.Inserir(new CteArmazenado
            {
                Numero = emissao.Numero, Serie = emissao.Serie, Chave = res.Chave,
                DataEmissao = emissao.DataEmissao.ToString("yyyy-MM-dd"),
                TomadorNome = linha.TomadorNome, RemetenteNome = emissao.Remetente?.RazaoSocial ?? "", DestinatarioNome = emissao.Destinatario?.RazaoSocial ?? "",
                DestinatarioDoc = emissao.Destinatario?.CpfCnpj ?? "",
                MunicipioFim = emissao.MunFim, UfFim = emissao.UfFim,
                ValorPrestacao = (double)emissao.ValorTotalPrestacao, ValorReceber = (double)emissao.ValorReceber,
                Situacao = res.Autorizado ? "Autorizada" : "Rejeitada", CStat = res.CStat, Motivo = res.Motivo,
                Protocolo = res.Protocolo, XmlAssinado = res.XmlAssinado, XmlAutorizado = res.XmlAutorizado,
                DadosJson = System.Text.Json.JsonSerializer.Serialize(emissao), Ambiente = ambiente
            });
            CarregarGrid();
            UseWaitCursor = false;
            if (res.Autorizado) Ui.Dialogo.Sucesso(this, "CT-e Complementar autorizado!", $"O CT-e Complementar nº {emissao.Numero} (R$ {emissao.ValorTotalPrestacao:N2}) foi autorizado.", "Protocolo:  " + res.Protocolo + "\nChave:  " + res.Chave);
            else Ui.Erros.Rejeicao(this, "CT-e Complementar não autorizado", res.CStat, res.Motivo);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Ui.Erros.Excecao(this, "Erro no complementar", ex);
        }
    }

    /// <summary>Transmite o CT-e da grade a partir dos dados salvos; CT-e OS é reaberto no formulário próprio.</summary>
    private void EnviarCteRascunho()
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // Authorised rows are refused before the CT-e OS check, so an authorised CT-e OS is not
        // reopened here either.
        if (linha.Situacao == "Autorizada") { Ui.ListaUi.Aviso(this, "Este CT-e já está autorizado."); return; }
        if (AbrirCteOsDaGrade(linha, clonar: false)) return;

        var rascunho = _cteRepo.ObterCompleto(linha.Id);
        if (string.IsNullOrWhiteSpace(rascunho?.DadosJson))
        { Ui.ListaUi.Aviso(this, "Sem dados para transmitir. Emita pelo botão Novo Conhecimento."); return; }
        if (!ExigirCertificado()) return;

        try
        {
            UseWaitCursor = true;
            // The document is rebuilt from the saved `DadosJson`, not from the stored XML, so
            // corrections saved by the emission form are the ones transmitted.
            var emissao = System.Text.Json.JsonSerializer.Deserialize<CteEmissao>(rascunho.DadosJson)!;
            var service = new CteEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs);
            int ambiente = (int)_settings.Ambiente;
            var res = service.Emitir(emissao);
            // 539/204: a SEFAZ já usou aquele número — pula pro próximo e tenta de novo (até 30 vezes)
            for (int t = 0; (res.CStat == 539 || res.CStat == 204) && t < 30; t++)
            {
                emissao.Numero = Math.Max(emissao.Numero + 1, _cteRepo.MaiorNumero(emissao.Serie, ambiente) + 1);
                emissao.DataEmissao = DateTime.Now;
                res = service.Emitir(emissao);
            }

            // Atualiza o registro (mantém Id) — passa a ser o CT-e transmitido (autorizado ou não)
            rascunho.Numero = emissao.Numero;
            rascunho.DataEmissao = emissao.DataEmissao.ToString("yyyy-MM-dd");
            rascunho.DadosJson = System.Text.Json.JsonSerializer.Serialize(emissao);
            rascunho.Chave = res.Chave; rascunho.CStat = res.CStat; rascunho.Motivo = res.Motivo;
            rascunho.Protocolo = res.Protocolo; rascunho.XmlAssinado = res.XmlAssinado; rascunho.XmlAutorizado = res.XmlAutorizado;
            rascunho.Situacao = res.Autorizado ? "Autorizada" : "Rejeitada";
            _cteRepo.Atualizar(rascunho);

            // The settings counter advances only for an authorised Produção CT-e of the configured
            // series whose number is above it. Homologação tests never move it.
            if (res.Autorizado && ambiente == (int)TipoAmbiente.Producao && emissao.Serie == _settings.SerieCte && emissao.Numero > _settings.UltimoNumeroCte)
            {
                _settings.UltimoNumeroCte = emissao.Numero;
                _settings.Salvar();
            }

            CarregarGrid();
            if (res.Autorizado) Ui.Dialogo.Sucesso(this, "CT-e autorizado!", $"O CT-e nº {emissao.Numero} foi autorizado pela SEFAZ.", "Protocolo:  " + res.Protocolo + "\nChave:  " + res.Chave);
            else Ui.Erros.Rejeicao(this, "CT-e não autorizado", res.CStat, res.Motivo);
        }
        catch (Exception ex)
        {
            Ui.Erros.Excecao(this, "Erro ao enviar o CT-e", ex);
        }
        finally { UseWaitCursor = false; }
    }

    private void EnviarEmail()
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        if (!_settings.Email.Configurado)
        {
            if (MessageBox.Show(this, "O servidor de e-mail (SMTP) ainda não está configurado.\nDeseja configurá-lo agora? (Configurações ▸ E-mail)",
                    "Enviar E-mail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                AbrirConfiguracoes();
            return;
        }
        var completo = _cteRepo.ObterCompleto(linha.Id);
        // The same XML preference as elsewhere applies: authorised first, then signed. Without
        // either, nothing is attached.
        string? xml = string.IsNullOrWhiteSpace(completo?.XmlAutorizado) ? completo?.XmlAssinado : completo!.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { Ui.ListaUi.Aviso(this, "Este CT-e não possui XML disponível."); return; }
        try
        {
            bool os = DacteOsPdf.EhCteOs(xml);   // CT-e OS: o DACTE OS, e o destinatário o usuário informa
            // For CT-e OS an empty `DacteDados` is used. Its e-mails are not filled from the XML,
            // so the recipient box starts empty.
            var dados = os ? new DacteDados() : DacteExtractor.DeConteudo(xml);
            var anexos = new List<EmailService.Anexo>
            {
                new($"CTe-{linha.Numero}-{linha.Chave}.xml", System.Text.Encoding.UTF8.GetBytes(xml)),
                new($"DACTE-{linha.Numero}.pdf", os ? DacteOsPdf.Gerar(xml) : DactePdf.Gerar(dados))
            };
            // The tomador's e-mail is preferred, then the destinatário's. If neither exists, the
            // user types the address in the dialog.
            string destinatario = !string.IsNullOrWhiteSpace(dados.Tomador.Email) ? dados.Tomador.Email
                : (!string.IsNullOrWhiteSpace(dados.Destinatario.Email) ? dados.Destinatario.Email : "");
            string assunto = $"CT-e nº {linha.Numero} — {_settings.Empresa.RazaoSocial}";
            using var dlg = new EnviarEmailForm(_settings.Email, destinatario, assunto, anexos);
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Enviar E-mail", ex); }
    }

    private void CalcularFrete()
    {
        using var f = new FreteForm();
        f.ShowDialog(this);
    }

    private void ConsultarSintegra()
    {
        string uf = _settings.Empresa.Uf;
        // The address comes from the company UF. Nothing is opened unless the user confirms.
        string url = SintegraUrls.Para(uf);
        if (MessageBox.Show(this, $"Abrir a consulta pública de contribuintes (Sintegra/Cadastro) da SEFAZ-{uf} no navegador?\n\n{url}",
                "Consultar Sintegra", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            Ui.PdfUtil.Abrir(url);
    }

    /// <summary>CT-e completo da linha selecionada (necessário pra montar complementar/substituição/eventos). Avisa e
    /// retorna null se não estiver selecionado, não achar no banco, não tiver chave ou (quando
    /// <paramref name="exigirAutorizada"/>) a situação não for "Autorizada".</summary>
    private CteArmazenado? CteSelecionadoCompleto(string acao, bool exigirAutorizada = true)
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { MessageBox.Show(this, "Selecione um CT-e na grade.", acao, MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        // A missing database record returns null without any message. The other failures each show
        // their own message, titled with `acao`.
        var cte = _cteRepo.ObterCompleto(linha.Id);
        if (cte is null) return null;
        if (exigirAutorizada && cte.Situacao != "Autorizada")
        { MessageBox.Show(this, $"Apenas CT-e com situação \"Autorizada\" permite este evento.\nSituação atual: {cte.Situacao}.", acao, MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
        if (string.IsNullOrWhiteSpace(cte.Chave))
        { MessageBox.Show(this, "Este CT-e não possui chave de acesso registrada.", acao, MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
        return cte;
    }

    private void CancelarCte()
    {
        var linha = CteSelecionadoCompleto("Cancelamento");
        if (linha is null || !ExigirCertificado()) return;
        if (string.IsNullOrWhiteSpace(linha.Protocolo))
        { MessageBox.Show(this, "CT-e sem protocolo de autorização — não é possível cancelar.", "Cancelamento", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Vínculo CT-e↔MDF-e: SEFAZ devolve rejeição 528 se está preso em MDF-e autorizado/encerrado
        if (new Core.Data.MdfeRepositorio().ChavesCteVinculadas((int)_settings.Ambiente).Contains(new string((linha.Chave ?? "").Where(char.IsDigit).ToArray())))
        { MessageBox.Show(this, "Este CT-e está vinculado a um MDF-e autorizado/encerrado e não pode ser cancelado (rejeição 528).\n\nCancele ou encerre antes o MDF-e que contém este CT-e e tente de novo.", "Cancelamento", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (PassouPrazoCancelamento(linha, out int dias))
        {
            // Example: 168 hours gives 7 days. With 12 hours, 12 / 24 is 0, which is raised to 1
            // so the message never says "~0 dias".
            int diasLimite = Math.Max(1, _settings.PrazoCancelamentoHoras / 24);
            var resposta = Ui.Dialogo.EscolhaTres(this, "Cancelamento fora do prazo?",
                $"Este CT-e foi autorizado há cerca de {dias} dia(s), e o limite para cancelar é de {_settings.PrazoCancelamentoHoras}h (~{diasLimite} dias). " +
                "Passado esse prazo — ou se a carga já circulou (passou em barreira fiscal) — a SEFAZ costuma REJEITAR o cancelamento (cStat 219).",
                "O caminho correto nesse caso é emitir um CT-e de SUBSTITUIÇÃO — o tomador precisa antes registrar o evento \"Prestação de Serviço em Desacordo\". " +
                "Se você acha que ainda está no prazo e a carga não circulou, pode tentar cancelar assim mesmo.",
                "Tentar cancelar assim mesmo", "Emitir CT-e de Substituição",
                $"Autorização: {linha.DataEmissao}  ·  prazo configurado: {_settings.PrazoCancelamentoHoras}h");
            // Yes sends the user to substitution instead. No means try to cancel anyway. Any other
            // result aborts.
            if (resposta == DialogResult.Yes) { EmitirSubstituicao(); return; }
            if (resposta != DialogResult.No) return;
        }
        string? justificativa = PedirTexto("Cancelamento de CT-e", "Justificativa do cancelamento (mínimo 15 caracteres):", 15);
        if (justificativa == null) return;
        try
        {
            UseWaitCursor = true;
            var svc = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            // The key and protocol were already checked as non-blank above, which justifies the
            // null-forgiving operators. The justification has been trimmed and has at least 15
            // characters.
            var r = svc.Cancelar(linha.Chave!, linha.Protocolo!, justificativa);
            // The event is recorded whether SEFAZ accepted it or not, so rejected attempts also
            // appear in the history. The row is marked "Cancelada" only on success.
            var salvo = SalvarEvento(linha.Chave!, "Cancelamento", 1, justificativa, r);
            if (r.Sucesso) { linha.Situacao = "Cancelada"; _cteRepo.Atualizar(linha); CarregarGrid(); }
            MostrarResultadoEvento(r, "Cancelamento", salvo);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro no cancelamento", ex); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Cancelar CT-e passado do prazo configurado costuma ser rejeitado pela SEFAZ (cStat 219).</summary>
    private bool PassouPrazoCancelamento(CteArmazenado cte, out int dias)
    {
        dias = 0;
        // `DataEmissao` holds only a date, so it parses as midnight of that day. A value that does
        // not parse counts as within the limit, and no warning is shown.
        if (!DateTime.TryParseExact(cte.DataEmissao, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var aut)) return false;
        var decorrido = DateTime.Now - aut;
        dias = Math.Max(0, (int)Math.Floor(decorrido.TotalDays));
        // Example with a 168-hour limit: a CT-e dated 7 days ago is exactly 168 hours old at the
        // current time of day plus whatever has passed since midnight, so it just passes the
        // limit, with `dias` equal to 7.
        return decorrido.TotalHours > _settings.PrazoCancelamentoHoras;
    }

    private void CartaCorrecao()
    {
        var cte = CteSelecionadoCompleto("Carta de Correção");
        if (cte is null || !ExigirCertificado()) return;
        var svc = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
        // The form calls this callback for each correction it sends, passing the corrections and
        // the sequence number it chose. The callback saves the event, shows the result, and
        // returns whether SEFAZ accepted it, so the form can react.
        using var f = new CartaCorrecaoForm(cte, _eventoRepo, (correcoes, nSeq) =>
        {
            try
            {
                var res = svc.CartaCorrecao(cte.Chave!, correcoes, nSeq);
                string desc = string.Join("; ", correcoes.Select(c => $"{c.Grupo} · {c.Campo} = {c.Valor}"));
                var salvo = SalvarEvento(cte.Chave!, "Carta de Correção", nSeq, desc, res);
                MostrarResultadoEvento(res, "Carta de Correção", salvo);
                return res.Sucesso;
            }
            catch (Exception ex) { Ui.Erros.Excecao(this, "Erro na CCe", ex); return false; }
        });
        f.ShowDialog(this);
        CarregarGrid();
    }

    private EventoArmazenado SalvarEvento(string chave, string tipo, int nSeq, string descricao, EventoResultado r)
    {
        // All event details from the SEFAZ result, including the processed XML, are stored next to
        // the CT-e key. `ConsultarHistorico` and the receipt PDF read them back.
        var ev = new EventoArmazenado { ChaveCte = chave, TipoEvento = tipo, NSeq = nSeq, Protocolo = r.Protocolo, DataHora = r.DataHora, CStat = r.CStat, Motivo = r.Motivo, Descricao = descricao, XmlProc = r.XmlProc };
        _eventoRepo.Inserir(ev);
        return ev;
    }

    private void MostrarResultadoEvento(EventoResultado r, string titulo, EventoArmazenado evt)
    {
        var icone = r.Sucesso ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
        string msg = (r.Sucesso ? "Evento REGISTRADO na SEFAZ." : "Evento não registrado.") + "\n\n" +
                     $"cStat: {r.CStat} - {r.Motivo}\n" +
                     (r.Sucesso ? $"Protocolo: {r.Protocolo}\n{r.DataHora}\n\nDeseja abrir o comprovante em PDF?" : "");
        // On success the user may open a PDF receipt, saved under the "Eventos" folder and named
        // by title, key and sequence. On failure `Ui.Erros.EventoRejeitado` decides, by its return
        // value, whether to offer substitution.
        if (r.Sucesso)
        {
            if (MessageBox.Show(this, msg, titulo, MessageBoxButtons.YesNo, icone) == DialogResult.Yes)
            {
                try
                {
                    var pdf = EventoComprovantePdf.Gerar(evt, _settings.Empresa.RazaoSocial);
                    string pasta = Path.Combine(AppSettings.PastaDados, "Eventos");
                    Ui.PdfUtil.GravarEAbrir(pasta, $"{titulo}-{evt.ChaveCte}-{evt.NSeq}", pdf);
                }
                catch (Exception ex) { Ui.Erros.Excecao(this, "Comprovante", ex); }
            }
        }
        else if (Ui.Erros.EventoRejeitado(this, titulo, r.CStat, r.Motivo))
            EmitirSubstituicao();
    }

    /// <summary>Ajuda "Qual documento usar?": explica quando usar Complementar, Substituição, CC-e ou Cancelamento.</summary>
    private void MostrarQualUsar()
    {
        Ui.Dialogo.Info(this, "Qual documento usar?",
            "Escolha conforme o ERRO do CT-e já autorizado:\n\n" +
            "•  Cobrei/tributei a MENOS (faltou valor)\n      →  CT-e COMPLEMENTAR — simples, NÃO precisa de Desacordo.\n\n" +
            "•  Cobrei a MAIS, ou errei participante / valor pra baixo / dados de imposto\n      →  CT-e de SUBSTITUIÇÃO — o tomador precisa registrar o \"Desacordo\".\n\n" +
            "•  Só um TEXTO (não muda valor, imposto, participante nem data)\n      →  CARTA DE CORREÇÃO (CC-e).\n\n" +
            "•  Ainda no prazo (168h) e a carga não circulou\n      →  CANCELAR e refazer.",
            "Regra de ouro: se o valor final vai AUMENTAR → Complementar. Se precisa mudar participante, reduzir valor ou corrigir imposto → Substituição.");
    }

    private string? PedirTexto(string titulo, string mensagem, int minChars)
    {
        using var dlg = new Form { Text = titulo, Width = 520, Height = 240, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Ui.UiTheme.FonteBase };
        var lbl = new Label { Text = mensagem, AutoSize = false, Location = new Point(14, 12), Size = new Size(480, 20) };
        var txt = new TextBox { Location = new Point(14, 36), Size = new Size(480, 90), Multiline = true };
        // The confirm button has no `DialogResult` of its own. Its click handler sets OK only
        // after the length check, so too short a text keeps the dialog open.
        var ok = new Button { Text = "Confirmar", Width = 110, Height = 30, Location = new Point(274, 140), FlatStyle = FlatStyle.System };
        var cancel = new Button { Text = "Cancelar", Width = 110, Height = 30, Location = new Point(392, 140), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
        ok.Click += (_, _) =>
        {
            // The check uses the trimmed text. Leading and trailing spaces therefore do not count
            // toward the minimum, and the returned value is trimmed the same way.
            if (txt.Text.Trim().Length < minChars)
            { MessageBox.Show(dlg, $"Informe ao menos {minChars} caracteres.", titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            dlg.DialogResult = DialogResult.OK;
        };
        dlg.Controls.AddRange([lbl, txt, ok, cancel]); dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    private void AbrirConfiguracoes()
    {
        using var f = new ConfiguracoesForm(_settings);
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            // The form's `Settings` object replaces the field, so anything that captured the
            // previous object keeps it. Nothing changes if the dialog is cancelled.
            _settings = f.Settings;
            _settings.Salvar();
            // A lista de Empresas mostra o nome e o CNPJ que acabaram de ser gravados.
            var reg = Core.Data.RegistroEmpresas.Carregar();
            // The active company profile copies its name and CNPJ from the saved config file,
            // which keeps the company list in step with what was just saved.
            if (reg.Ativa is { } ativa) { Core.Data.EmpresaContexto.PreencherPeloConfig(ativa, Path.Combine(AppSettings.PastaDados, "config.json")); reg.Salvar(); }
            AtualizarStatusBar();
            AtualizarTitulo();
            CarregarGrid();
        }
    }

    /// <summary>
    /// The registration forms open with `false` as their first argument. They are modal, and the
    /// main window does not read any result from them.
    /// </summary>
    private void AbrirClientes() { using var f = new ClientesForm(false); f.ShowDialog(this); }
    private void AbrirVeiculos() { using var f = new VeiculosForm(false); f.ShowDialog(this); }
    private void AbrirMotoristas() { using var f = new MotoristasForm(false); f.ShowDialog(this); }
    private void AbrirSeguradoras() { using var f = new SeguradorasForm(false); f.ShowDialog(this); }
    private void AbrirRef(ReferenciasForm.Tipo tipo) { using var f = new ReferenciasForm(tipo); f.ShowDialog(this); }
    private void AbrirCidades() { using var f = new MunicipioPickerForm(false, null); f.ShowDialog(this); }

    private void AbrirMdfes()
    {
        // MDF-e, GNRE, cadastro and DFe distribution all require a company CNPJ and send the user
        // to configuration when it is blank. None of them checks the certificate here.
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { MessageBox.Show(this, "Configure os dados da empresa emitente antes de emitir MDF-e.", "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning); AbrirConfiguracoes(); return; }
        using var f = new MdfesForm(_settings);
        f.ShowDialog(this);
    }

    private void AbrirGnres()
    {
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { MessageBox.Show(this, "Configure os dados da empresa emitente antes de emitir GNRE.", "GNRE", MessageBoxButtons.OK, MessageBoxIcon.Warning); AbrirConfiguracoes(); return; }
        using var f = new GnresForm(_settings);
        f.ShowDialog(this);
    }

    /// <summary>Eventos de um CT-e autorizado (Entrega, Desacordo etc.) — abre o formulário de eventos.</summary>
    private void AbrirEventosCte()
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        var cte = _cteRepo.ObterCompleto(linha.Id);
        if (cte is null) return;
        // This repeats the rule used when the menu opens, because the handler can also be reached
        // when that enabling was not applied.
        if (cte.Situacao != "Autorizada" || string.IsNullOrWhiteSpace(cte.Chave))
        { Ui.ListaUi.Aviso(this, "Apenas CT-e autorizado permite estes eventos."); return; }
        using var f = new EventoCteForm(_settings, cte);
        f.ShowDialog(this);
    }

    /// <summary>Consultar cadastro de contribuinte direto na SEFAZ.</summary>
    private void AbrirConsultaCadastro()
    {
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { MessageBox.Show(this, "Configure a empresa e o certificado antes de consultar o cadastro.", "Consultar Cadastro", MessageBoxButtons.OK, MessageBoxIcon.Warning); AbrirConfiguracoes(); return; }
        using var f = new ConsultaCadastroForm(_settings);
        f.ShowDialog(this);
    }

    /// <summary>Distribuição DFe — busca na SEFAZ os documentos fiscais emitidos contra o CNPJ da empresa.</summary>
    private void AbrirDistribuicao()
    {
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { MessageBox.Show(this, "Configure a empresa e o certificado antes de usar a Distribuição DFe.", "Distribuição DFe", MessageBoxButtons.OK, MessageBoxIcon.Warning); AbrirConfiguracoes(); return; }
        using var f = new DistribuicaoForm(_settings);
        f.ShowDialog(this);
    }

    /// <summary>Botão "GNRE do CT-e" — emite a GNRE a partir do CT-e selecionado na grade.</summary>
    private void GerarGnreDoCte()
    {
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { MessageBox.Show(this, "Configure os dados da empresa emitente antes de emitir GNRE.", "GNRE", MessageBoxButtons.OK, MessageBoxIcon.Warning); AbrirConfiguracoes(); return; }
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e para gerar a GNRE."); return; }
        // If the full record cannot be loaded, the grid row itself is passed. The GNRE form then
        // receives only the summary fields.
        var completo = _cteRepo.ObterCompleto(linha.Id) ?? linha;
        using var f = new NovaGnreForm(_settings, completo);
        f.ShowDialog(this);
    }

    private void NovoConhecimento()
    {
        // A new CT-e requires only the company CNPJ here. The certificate is not checked at this
        // point.
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        {
            MessageBox.Show(this, "Configure os dados da empresa emitente (Sistema ▸ Configurações) antes de emitir.", "Empresa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AbrirConfiguracoes();
            return;
        }
        using var f = new NovoConhecimentoForm(_settings);
        if (f.ShowDialog(this) == DialogResult.OK) CarregarGrid();
    }

    /// <summary>Abre o conhecimento selecionado no formulário, p/ corrigir (só "Em Digitação"/"Rejeitada").</summary>
    private void EditarConhecimento()
    {
        var linha = _grid.CurrentRow?.DataBoundItem as CteArmazenado;
        if (linha is null) { Ui.ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // The situation is checked on the grid row before anything is loaded. CT-e OS rows are
        // then routed to their own form.
        if (linha.Situacao is not ("Em Digitação" or "Rejeitada"))
        { Ui.ListaUi.Aviso(this, "Só é possível editar CT-e em rascunho ou rejeitado. Este já foi autorizado/cancelado."); return; }
        if (AbrirCteOsDaGrade(linha, clonar: false)) return;
        var cte = _cteRepo.ObterCompleto(linha.Id);
        if (cte is null) return;
        using var f = new NovoConhecimentoForm(_settings, cte);
        if (f.ShowDialog(this) == DialogResult.OK) CarregarGrid();
    }

    private void ExportarExcel()
    {
        // The whole environment is exported from a fresh unfiltered query, not only the rows the
        // search box leaves visible. Fields are separated by semicolons.
        var itens = _cteRepo.Listar(null, (int)_settings.Ambiente);
        if (itens.Count == 0) { MessageBox.Show(this, "Não há conhecimentos na grade para exportar.", "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "conhecimentos.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Numero;Serie;Emissao;Remetente;Destinatario;Cidade;UF;Valor;AReceber;Situacao;Protocolo");
        foreach (var c in itens)
            sb.AppendLine($"{c.Numero};{c.Serie};{c.DataEmissao};{c.RemetenteNome};{c.DestinatarioNome};{c.MunicipioFim};{c.UfFim};{c.ValorPrestacao:N2};{c.ValorReceber:N2};{c.Situacao};{c.Protocolo}");
        File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        MessageBox.Show(this, "Grade exportada com sucesso.", "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Gera um pacote .zip (banco + configuração) para importar na versão Online.</summary>
    private void ExportarParaOnline()
    {
        using var sfd = new SaveFileDialog { Filter = "Pacote CalvaNor Online (*.zip)|*.zip", FileName = $"CalvaNor-para-online-{DateTime.Now:yyyy-MM-dd}.zip" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            UseWaitCursor = true;
            // The wait cursor is cleared on both paths by hand, before any message box is shown.
            Core.Utils.BackupService.ExportarParaOnline(sfd.FileName);
            UseWaitCursor = false;
            MessageBox.Show(this, $"Pacote gerado com sucesso:\n{sfd.FileName}\n\nAbra o CalvaNor Online e importe este .zip (banco + configuração). Os XML autorizados/assinados já vão dentro do banco.",
                "Exportar para o CalvaNor Online", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Ui.Erros.Excecao(this, "Erro ao exportar para o Online", ex);
        }
    }

    private void FazerBackup()
    {
        using var sfd = new SaveFileDialog { Filter = "Backup CalvaNor (*.zip)|*.zip", FileName = $"CalvaNor-backup-{DateTime.Now:yyyy-MM-dd}.zip" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Core.Utils.BackupService.CriarBackup(sfd.FileName);
            MessageBox.Show(this, $"Backup criado com sucesso:\n{sfd.FileName}", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro no backup", ex); }
    }

    private void RestaurarBackup()
    {
        if (MessageBox.Show(this, "A restauração vai SOBRESCREVER todos os dados atuais (CT-e, MDF-e, cadastros) pelos do backup.\n\nDeseja continuar?", "Restaurar Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        using var ofd = new OpenFileDialog { Filter = "Backup CalvaNor (*.zip)|*.zip|Todos|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // After a successful restore the window closes, because the data loaded in memory no
            // longer matches what is on disk.
            Core.Utils.BackupService.RestaurarBackup(ofd.FileName);
            MessageBox.Show(this, "Backup restaurado. O aplicativo será fechado — abra-o novamente para usar os dados restaurados.", "Restaurar Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro na restauração", ex); }
    }

    private void ExportarXmls()
    {
        using var fbd = new FolderBrowserDialog { Description = "Selecione a pasta de destino dos XMLs" };
        if (fbd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // `ExportarTodos` returns how many files it wrote. Zero gets its own message instead
            // of a success count.
            int total = Core.Utils.XmlExportService.ExportarTodos(fbd.SelectedPath);
            MessageBox.Show(this, total == 0 ? "Nenhum XML disponível para exportar." : $"{total} XML(s) exportado(s) para:\n{fbd.SelectedPath}",
                "Exportar XMLs", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Erro ao exportar", ex); }
    }

    private void RelatorioConhecimentos()
    {
        var periodo = PedirPeriodo();
        if (periodo is not ({ } ini, { } fim)) return;
        // Dates are compared by day. Both ends are included. Rows whose date does not parse are
        // left out. If the start date is after the end date, nothing matches and the empty-period
        // notice is shown.
        var itens = _cteRepo.Listar(null, (int)_settings.Ambiente)
            .Where(c => DataDe(c.DataEmissao) is DateTime d && d >= ini.Date && d <= fim.Date).ToList();
        if (itens.Count == 0) { MessageBox.Show(this, "Nenhum conhecimento no período.", "Relatório", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        AbrirPdf(Core.Utils.RelatorioPdf.ConhecimentosPeriodo(itens, ini, fim, NomeEmpresa()), "Conhecimentos-Periodo");
    }

    private void RelatorioClientes()
    {
        var itens = new Core.Data.ClienteRepositorio().Listar(null);
        // Each row is an array of strings in the same order as the headers. The float array gives
        // relative column widths.
        var linhas = itens.Select(c => new[] { c.RazaoSocial, c.Fantasia, c.DocumentoFormatado, c.Telefone, c.CidadeUf });
        AbrirPdf(Core.Utils.RelatorioPdf.Tabela("Relatório de Clientes", NomeEmpresa(),
            new[] { "Razão Social / Nome", "Fantasia", "CNPJ/CPF", "Telefone", "Cidade/UF" }, linhas, new[] { 3f, 2f, 1.6f, 1.3f, 1.8f }), "Clientes");
    }

    private void RelatorioVeiculos()
    {
        var itens = new Core.Data.VeiculoRepositorio().Listar(null);
        var linhas = itens.Select(v => new[] { v.Placa, v.Uf, v.Descricao, v.TipoRodadoDescricao, v.TipoCarroceriaDescricao, v.CapacidadeKg.ToString("N0") });
        AbrirPdf(Core.Utils.RelatorioPdf.Tabela("Relatório de Veículos", NomeEmpresa(),
            new[] { "Placa", "UF", "Descrição", "Rodado", "Carroceria", "Cap. (kg)" }, linhas, new[] { 1.2f, 0.6f, 3f, 1.8f, 1.8f, 1.2f }), "Veiculos");
    }

    /// <summary>Relatório de motoristas do cadastro — mesma ideia dos outros <c>Relatorio*</c> aqui.</summary>
    private void RelatorioMotoristas()
    {
        var itens = new Core.Data.MotoristaRepositorio().Listar(null);
        var linhas = itens.Select(m => new[] { m.Nome, m.CpfFormatado, m.Telefone });
        AbrirPdf(Core.Utils.RelatorioPdf.Tabela("Relatório de Motoristas", NomeEmpresa(),
            new[] { "Nome", "CPF", "Telefone" }, linhas, new[] { 3f, 1.5f, 1.5f }), "Motoristas");
    }

    private (DateTime Ini, DateTime Fim)? PedirPeriodo()
    {
        using var dlg = new Form { Text = "Período do relatório", Width = 340, Height = 190, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Ui.UiTheme.FonteBase };
        var dtIni = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(120, 20), Width = 150, Value = DateTime.Today.AddDays(-30) };
        var dtFim = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(120, 56), Width = 150, Value = DateTime.Today };
        // Unlike `PedirTexto`, OK closes the dialog through its `DialogResult` property. No
        // validation runs, and the picker values are returned as chosen.
        var ok = new Button { Text = "Gerar", Width = 100, Height = 30, Location = new Point(60, 100), FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancelar", Width = 100, Height = 30, Location = new Point(170, 100), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        dlg.Controls.Add(new Label { Text = "Data inicial:", AutoSize = true, Location = new Point(20, 24) });
        dlg.Controls.Add(new Label { Text = "Data final:", AutoSize = true, Location = new Point(20, 60) });
        dlg.Controls.AddRange([dtIni, dtFim, ok, cancel]);
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        return dlg.ShowDialog(this) == DialogResult.OK ? (dtIni.Value, dtFim.Value) : null;
    }

    /// <summary>Grava o relatório em PDF na pasta de dados e o abre no visualizador padrão.</summary>
    private void AbrirPdf(byte[] pdf, string nomeBase)
    {
        try
        {
            string pasta = Path.Combine(AppSettings.PastaDados, "Relatorios");
            Directory.CreateDirectory(pasta);
            // A timestamp down to the second makes each report a new file, so opening an earlier
            // report never conflicts with writing a new one.
            string caminho = Path.Combine(pasta, $"{nomeBase}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
            File.WriteAllBytes(caminho, pdf);
            Ui.PdfUtil.Abrir(caminho);
        }
        catch (Exception ex) { Ui.Erros.Excecao(this, "Relatório", ex); }
    }

    private string NomeEmpresa() => string.IsNullOrWhiteSpace(_settings.Empresa.RazaoSocial) ? "CalvaNor" : _settings.Empresa.RazaoSocial;

    /// <summary>
    /// `DateTime.TryParse` uses the current culture. It still reads the "yyyy-MM-dd" strings stored
    /// by this form, and any other text becomes null.
    /// </summary>
    private static DateTime? DataDe(string? s) => DateTime.TryParse(s, out var d) ? d : null;

    // Atalhos globais de teclado — Ctrl+F foca a busca
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // `ProcessCmdKey` runs before the focused control sees the key, so these shortcuts work
        // even while the search box or the grid has focus. Returning true stops further handling.
        switch (keyData)
        {
            case Keys.Control | Keys.N: NovoConhecimento(); return true;
            case Keys.Control | Keys.M: AbrirMdfes(); return true;
            case Keys.Control | Keys.G: AbrirGnres(); return true;
            case Keys.Control | Keys.F: _busca.Caixa.Focus(); _busca.Caixa.SelectAll(); return true;
            case Keys.F5: CarregarGrid(); return true;
            case Keys.Control | Keys.U: ConsultarStatus(); return true;
            case Keys.Control | Keys.D: EmitirDacte(); return true;
            case Keys.Control | Keys.Shift | Keys.C: AbrirClientes(); return true;
            case Keys.Control | Keys.Shift | Keys.V: AbrirVeiculos(); return true;
            case Keys.Control | Keys.Shift | Keys.O: AbrirMotoristas(); return true;
            case Keys.Control | Keys.Alt | Keys.S: AbrirConfiguracoes(); return true;
            case Keys.Control | Keys.Shift | Keys.E: AbrirEmpresas(); return true;
            case Keys.F1: MostrarAjuda(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void AbrirBackstage()
    {
        static ToolStripMenuItem MI(string texto, string slug, string glifo, Color cor, string atalho, Action acao)
        {
            var img = Ui.Icones.Imagem(slug, 18) ?? Ui.RibbonFactory.GlifoParaImagem(glifo, 18, cor);
            var it = new ToolStripMenuItem(texto, img, (_, _) => acao()) { Padding = new Padding(2) };
            if (!string.IsNullOrEmpty(atalho)) it.ShortcutKeyDisplayString = atalho;
            return it;
        }
        // Each click rebuilds the menu. The previous one, and through its `Disposed` handler the
        // logo bitmap it owns, are released first. Captions such as the contingency toggle are
        // therefore always current.
        _menuPrincipal?.Dispose();
        var menu = _menuPrincipal = new ContextMenuStrip { Font = Ui.UiTheme.FonteBase };
        menu.ShowImageMargin = true;
        menu.ImageScalingSize = new Size(18, 18);
        menu.RenderMode = ToolStripRenderMode.Professional;
        // Logo no topo do menu, reduzido para 18×18
        System.Drawing.Image? logoMenu = null;
        var fonteLogo = Marca.Central ?? Marca.Logo;
        if (fonteLogo is not null)
        {
            // The bitmap goes with the menu: it is disposed when the menu is.
            var bmp = new System.Drawing.Bitmap(18, 18);
            menu.Disposed += (_, _) => bmp.Dispose();
            using (var gr = System.Drawing.Graphics.FromImage(bmp))
            {
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gr.DrawImage(fonteLogo, 0, 0, 18, 18);
            }
            logoMenu = bmp;
        }
        // The title item stays enabled but keeps its grey colour on hover, because `MouseEnter`
        // resets it. Clicking it does nothing, since no action is attached.
        var titulo = new ToolStripMenuItem("CalvaNor", logoMenu) { Enabled = true, ForeColor = Color.Gray, Font = new Font("Segoe UI Semibold", 9.5f) };
        titulo.MouseEnter += (_, _) => titulo.ForeColor = Color.Gray;
        // Menu principal: emissão, cadastros, SEFAZ, empresa, configurações, atualização, ajuda e sair
        menu.Items.AddRange(new ToolStripItem[]
        {
            titulo,
            new ToolStripSeparator(),
            MI("Novo Conhecimento (CT-e)", "novo-conhecimento", Ui.Glyph.Novo, Ui.UiTheme.IcoVerde, "Ctrl+N", NovoConhecimento),
            MI("Manifestos MDF-e", "manifestos-mdf-e", Ui.Glyph.Manifesto, Ui.UiTheme.IcoIndigo, "Ctrl+M", AbrirMdfes),
            MI("GNRE — Guias de Recolhimento", "gnre", Ui.Glyph.Imposto, Ui.UiTheme.IcoAmbar, "Ctrl+G", AbrirGnres),
            new ToolStripSeparator(),
            MI("Clientes", "clientes", Ui.Glyph.Clientes, Ui.UiTheme.IcoAzul, "Ctrl+Shift+C", AbrirClientes),
            MI("Veículos", "veiculos", Ui.Glyph.Documento, Ui.UiTheme.IcoTeal, "Ctrl+Shift+V", AbrirVeiculos),
            MI("Motoristas", "motoristas", Ui.Glyph.Clientes, Ui.UiTheme.IcoRoxo, "Ctrl+Shift+O", AbrirMotoristas),
            MI("Seguradoras", "seguradoras", Ui.Glyph.Imposto, Ui.UiTheme.IcoAmbar, "", AbrirSeguradoras),
            new ToolStripSeparator(),
            MI("Consultar Status da SEFAZ", "consultar-status-sefaz", Ui.Glyph.Nuvem, Ui.UiTheme.IcoAzul, "Ctrl+U", ConsultarStatus),
            MI("Consultar Cadastro (SEFAZ)", "consultar-cadastro", Ui.Glyph.Pesquisar, Ui.UiTheme.IcoAzul, "", AbrirConsultaCadastro),
            MI("Distribuição DFe (documentos contra meu CNPJ)", "distribuicao", Ui.Glyph.Importar, Ui.UiTheme.IcoTeal, "", AbrirDistribuicao),
            MI(_settings.ContingenciaAtiva ? "Desativar contingência" : "Ativar contingência (SVC)", "contingencia", Ui.Glyph.Nuvem,
               Ui.UiTheme.IcoAmbar, "", AlternarContingencia),
            MI("Atualizar lista", "atualizar-lista", Ui.Glyph.Atualizar, Ui.UiTheme.IcoTeal, "F5", () => CarregarGrid()),
            new ToolStripSeparator(),
            MI("Trocar empresa", "hdr-empresa", Ui.Glyph.Clientes, Ui.UiTheme.IcoTeal, "Ctrl+Shift+E", AbrirEmpresas),
            MI("Configurações", "configuracoes", Ui.Glyph.Config, Ui.UiTheme.IcoSlate, "Ctrl+Alt+S", AbrirConfiguracoes),
            MI("Verificar atualização", "verificar-atualizacao", Ui.Glyph.Importar, Ui.UiTheme.IcoIndigo, "", VerificarAtualizacaoManual),
            MI("Central de Ajuda", "central-de-ajuda", Ui.Glyph.Ajuda, Ui.UiTheme.IcoAzul, "F1", MostrarAjuda),
            MI("Suporte (Fale Conosco)", "suporte", Ui.Glyph.Ajuda, Ui.UiTheme.IcoVerde, "", MostrarSuporte),
            MI("Sobre o CalvaNor", "sobre-o-calvanor", Ui.Glyph.Ajuda, Ui.UiTheme.IcoAmbar, "", MostrarSobre),
            new ToolStripSeparator(),
            MI("Sair", "act-fechar", Ui.Glyph.Sair, Ui.UiTheme.IcoVermelho, "Alt+F4", Close)
        });
        // The menu opens at a fixed point in the form's client coordinates, under the "Menu" entry
        // of the ribbon.
        menu.Show(this, new Point(10, 58));
    }

    private void MostrarSobre()
    {
        using var f = new SobreForm();
        f.ShowDialog(this);
    }

    private bool ExigirCertificado()
    {
        // A file path or a serial/thumbprint is enough. Validity is not checked here.
        bool temCert = !string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) || !string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint);
        if (temCert) return true;
        if (MessageBox.Show(this, "Nenhum certificado digital configurado.\nDeseja abrir as Configurações agora?", "Certificado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            AbrirConfiguracoes();
        // This returns false even when the user opened the configuration dialog. The user must
        // start the action again after configuring.
        return false;
    }

    private static string FormatarCnpj(string cnpj)
    {
        string d = Core.Utils.Documentos.Normalizar(cnpj);
        // Only a value that normalises to 14 digits is formatted. Anything else is shown exactly
        // as typed.
        return d.Length == 14 ? Core.Utils.Documentos.FormatarCnpj(d) : cnpj;
    }
}
