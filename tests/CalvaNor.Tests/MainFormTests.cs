/*
 * Exercises the main window end to end as a user would. Helpers reach private fields and protected
 * methods by reflection to click ribbon tabs, the main menu, the grid's context menu and keyboard
 * shortcuts. Respondendo gathers the titles and texts of the windows each action opens and can
 * answer them through a callback. Each test saves company settings with Configurada, seeds records
 * through the repositories, then runs its steps inside Rodar against a MainForm opened by
 * Principal. Assertions read grid cells, KPI values, the status strip, files on disk and the
 * repositories, so steps inside a test depend on what earlier steps sent or created.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.App.Licenca;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using static CalvaNor.Tests.EmissaoTelaTeste;
using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>A tela principal usada como um usuário: faixa de comandos, menu principal, menu da grade e atalhos, contra a SEFAZ simulada.</summary>
public class MainFormTests
{
    /// <summary>Program.Licenca como a abertura a carrega: a licença desta instalação (numa nova, a avaliação).</summary>
    internal static void LicencaDaInstalacao() => InicioTests.Programa.GetProperty("Licenca")!.SetValue(null, new LicencaManager());

    /// <summary>Empresa configurada (A1 de teste, produção), sem a verificação de atualização ao abrir.</summary>
    private static AppSettings Configurada(Action<AppSettings>? ajustar = null)
    {
        // Saving happens after the optional adjustment, so whatever the callback changes is part
        // of what gets persisted.
        var s = Empresa();
        s.VerificarAtualizacaoAoIniciar = false;
        ajustar?.Invoke(s);
        s.Salvar();
        return s;
    }

    private static MainForm Principal()
    {
        // The license is set before the form is constructed, so anything the constructor reads
        // from Program.Licenca already sees it.
        LicencaDaInstalacao();
        var f = new MainForm();
        Abrir(f);
        return f;
    }

    /// <summary>Rascunho de CT-e gravado como a tela de emissão grava ("Em Digitação", com os dados para transmitir).</summary>
    private static int Rascunho(int numero)
    {
        // Uses the shared fiscal test data and stores it twice: as summary columns for the grid
        // and as serialized JSON in DadosJson. Returns the new row id from Inserir, which tests
        // use to reload the record.
        var e = FiscalTeste.Cte(numero);
        return new CteRepositorio().Inserir(new CteArmazenado
        {
            Numero = numero, Serie = e.Serie, DataEmissao = e.DataEmissao.ToString("yyyy-MM-dd"),
            RemetenteNome = e.Remetente.RazaoSocial, DestinatarioNome = e.Destinatario.RazaoSocial, MunicipioFim = e.MunFim, UfFim = e.UfFim,
            ValorPrestacao = (double)e.ValorTotalPrestacao, ValorReceber = (double)e.ValorReceber, Situacao = "Em Digitação",
            DadosJson = System.Text.Json.JsonSerializer.Serialize(e), Ambiente = 1,
        });
    }

    private static DataGridView Grade(MainForm f) => Campo<DataGridView>(f, "_grid");

    private static object? Celula(MainForm f, int numero, string propriedade)
    {
        var g = Grade(f);
        // Columns are looked up by their bound property rather than by position; Single fails if
        // two columns bind the same property.
        var coluna = g.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == propriedade).Index;
        int col = g.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == "Numero").Index;
        // Equals compares boxed values, so the Numero cell must hold a value equal to the int
        // passed, e.g. Celula(f, 1, ...) matches the row whose Numero is 1. Single fails if the
        // number is absent or appears twice.
        return g.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[col].Value, numero)).Cells[coluna].Value;
    }

    private static void Selecionar(MainForm f, int numero)
    {
        var g = Grade(f);
        // Setting CurrentCell moves the grid's current row, which the grid and ribbon commands in
        // these tests then act on.
        g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => ((CteArmazenado)r.DataBoundItem).Numero == numero).Cells[0];
    }

    /// <summary>Botão direito na linha do CT-e e o item do menu (habilitado), com as janelas que abrir.</summary>
    private static List<string> NoMenu(MainForm f, int numero, string item, Action<Form>? responder = null)
    {
        Selecionar(f, numero);
        var g = Grade(f);
        // Showing the grid's own context menu at a point inside the grid stands in for a
        // right-click, so the menu's Opening event runs before the item's Enabled state is
        // checked.
        var menu = g.ContextMenuStrip!;
        menu.Show(g, new Point(40, 60));
        var it = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item);
        // Passing the item text as the message makes a failure name the item that was disabled for
        // the selected document.
        Assert.True(it.Enabled, item);
        return Respondendo(it.PerformClick, responder);   // o clique fecha o menu
    }

    /// <summary>
    /// Control.OnClick is protected, so reflection is used to raise Click on labels, such as tab
    /// headers, that have no PerformClick.
    /// </summary>
    private static void Clicar(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>Clica na aba da faixa de comandos e devolve o botão dela, que tem de estar à vista na janela.</summary>
    private static Button NaFaixa(MainForm f, string aba, string texto)
    {
        // Reads the ribbon's private list of tab label and content pairs. Clicking the label
        // should bring its content forward, and the visibility check below verifies that the
        // button can be seen.
        var abas = Campo<List<(Label Aba, Control Conteudo)>>(Campo<Control>(f, "_ribbon"), "_abas");
        var (rotulo, conteudo) = abas.Single(a => a.Aba.Text == aba);
        Clicar(rotulo);
        var b = Botao(conteudo, texto);
        // Converts the button's client area to screen coordinates and then to the form's client
        // coordinates. A button that layout pushed outside the window fails with its caption in
        // the message.
        Assert.True(f.ClientRectangle.Contains(f.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))), texto + ": fora da janela");
        return b;
    }

    /// <summary>Clica em "Menu" e devolve o item do menu principal que abriu.</summary>
    private static ToolStripMenuItem NoMenuPrincipal(MainForm f, string item)
    {
        // The Menu label opens a context menu that no field of the form exposes, so the next steps
        // locate it through ToolStripManager.
        Clicar(Todos(Campo<Control>(f, "_ribbon")).OfType<Label>().Single(l => l.Text == "Menu"));
        // ToolStripManager keeps a private static list of weak references to tool strips; this
        // reads it by reflection.
        var barras = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The open main menu is the last visible context menu that has a Sair item. Dead weak
        // references give null targets, which OfType drops.
        var aberto = barras.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible && m.Items.OfType<ToolStripMenuItem>().Any(i => i.Text == "Sair"));
        var it = aberto.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item);
        // The menu is closed before the item is returned, so the caller's PerformClick runs with
        // no menu open.
        aberto.Close();
        return it;
    }

    private static void Tecla(MainForm f, Keys teclas)
        => typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, [new Message(), teclas]);

    /// <summary>
    /// Joins the texts of all status strip items with " | ", so a test can search for one label
    /// such as the emission type.
    /// </summary>
    private static string Status(MainForm f) => string.Join(" | ", Todos(f).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));

    /// <summary>
    /// Each KPI tile keeps its displayed value in a private _valor field, which is read here by
    /// reflection.
    /// </summary>
    private static string Kpi(MainForm f, string campo) => Campo<string>(Campo<Control>(f, campo), "_valor");

    private static string TextoPdf(string arquivo)
    {
        // Concatenates the extracted text of every page with no separator, so assertions check for
        // substrings rather than whole lines.
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(arquivo);
        return string.Concat(pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void Rascunho_EnviadoConsultadoClonadoEComplementado()
    {
        Configurada();
        Rascunho(1);
        Rodar(() =>
        {
            using var f = Principal();
            // A freshly saved draft must show its sender and the "Em Digitação" state before
            // anything is sent.
            Assert.Equal(("Industria Alfa SA", "Em Digitação"), (Celula(f, 1, "RemetenteNome"), Celula(f, 1, "Situacao")));

            Selecionar(f, 1);
            // Sending acts on the current row, which is why Selecionar comes first.
            var janelas = Respondendo(NaFaixa(f, "Cadastros", "Enviar\nCT-e").PerformClick);
            Assert.Contains(janelas, t => t.StartsWith("CT-e autorizado!") && t.Contains("O CT-e nº 1 foi autorizado"));
            Assert.Equal("Autorizada", Celula(f, 1, "Situacao"));
            // Only the length of the protocol returned by the simulated authority is checked, 15
            // characters.
            Assert.Equal(15, ((string)Celula(f, 1, "Protocolo")!).Length);
            // With one authorized document worth 1500, the total, authorized-count and value tiles
            // read 1, 1 and R$ 1.500.
            Assert.Equal(("1", "1", "R$ 1.500"), (Kpi(f, "_kpiTotal"), Kpi(f, "_kpiAutorizados"), Kpi(f, "_kpiValor")));

            janelas = NoMenu(f, 1, "Consultar Situação do Conhecimento");
            Assert.Contains(janelas, t => t.StartsWith("Consultar Situação") && t.Contains("cStat: 100"));

            // Cloning document 1 creates number 2 as a new draft that keeps the same sender.
            janelas = NoMenu(f, 1, "Clonar");
            Assert.Contains(janelas, t => t.Contains("Cópia criada como rascunho — CT-e nº 2"));
            Assert.Equal(("Industria Alfa SA", "Em Digitação"), (Celula(f, 2, "RemetenteNome"), Celula(f, 2, "Situacao")));

            // The callback acts only on the complementary form and returns without doing anything
            // for any other window.
            janelas = NoMenu(f, 1, "Emitir CT-e Complementar", j =>
            {
                if (j is not ComplementarForm c) return;
                Campo<TextBox>(c, "_valor").Text = "250,00";
                Campo<TextBox>(c, "_desc").Text = "Pedagio extra";
                Botao(c, "Emitir Complementar").PerformClick();
            });
            Assert.Contains(janelas, t => t.StartsWith("CT-e Complementar autorizado!") && t.Contains("nº 3 (R$ 250,00)"));
            // The complement, number 3, is reloaded in full so that its stored JSON can be
            // inspected.
            var original = new CteRepositorio().Listar(null, 1).Single(c => c.Numero == 1);
            var comp = new CteRepositorio().ObterCompleto(new CteRepositorio().Listar(null, 1).Single(c => c.Numero == 3).Id)!;
            var dados = System.Text.Json.JsonSerializer.Deserialize<CteEmissao>(comp.DadosJson)!;
            // The complement must be authorized for 250, carry TipoCte 1 in its JSON and reference
            // the original document's key.
            Assert.Equal(("Autorizada", 250.0, 1, original.Chave), (comp.Situacao, comp.ValorPrestacao, dados.TipoCte, dados.ChaveReferenciada));
            Assert.Equal("Autorizada", Celula(f, 3, "Situacao"));
        });
    }

    [Fact]
    public void Cancelar_ForaDoPrazoPerguntaSubstituicaoOuCancela_HistoricoMostraOEvento()
    {
        Configurada();
        int id = Rascunho(5);
        Rodar(() =>
        {
            using var f = Principal();
            Selecionar(f, 5);
            Respondendo(NaFaixa(f, "Cadastros", "Enviar\nCT-e").PerformClick);
            var repo = new CteRepositorio();
            var cte = repo.ObterCompleto(id)!;
            Assert.Equal("Autorizada", cte.Situacao);
            cte.DataEmissao = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");   // autorizado há 10 dias
            repo.Atualizar(cte);
            // F5 is pressed so the grid reloads the record whose date was just changed in the
            // repository.
            Tecla(f, Keys.F5);

            var janelas = NoMenu(f, 5, "Cancelar Conhecimento", j =>
            {
                // First pass: the deadline warning is answered by choosing substitution instead of
                // cancelling.
                if (j.Text == "Cancelamento fora do prazo?") Botao(j, "Emitir CT-e de Substituição").PerformClick();
                if (j is SubstituicaoForm) j.Owner!.BeginInvoke(new Action(j.Owner.Close));   // a tela do CT-e a abriu ao aparecer
            });
            // The deadline warning is the first window shown, and it states the age worked out
            // from the emission date set ten days back.
            Assert.StartsWith("Cancelamento fora do prazo?: ", janelas[0]);
            Assert.Contains("há cerca de 10 dia(s)", janelas[0]);
            Assert.Contains(janelas, t => t.StartsWith("CT-e de Substituição — substitui o nº 5/1"));
            // Choosing substitution leaves the original document authorized.
            Assert.Equal("Autorizada", Celula(f, 5, "Situacao"));

            // Second pass: the user insists on cancelling, types the reason into the cancellation
            // dialog's only text box and confirms.
            janelas = NoMenu(f, 5, "Cancelar Conhecimento", j =>
            {
                if (j.Text == "Cancelamento fora do prazo?") Botao(j, "Tentar cancelar assim mesmo").PerformClick();
                if (j.Text != "Cancelamento de CT-e") return;
                Todos(j).OfType<TextBox>().Single().Text = "Frete lancado em duplicidade";
                Botao(j, "Confirmar").PerformClick();
            });
            // cStat 135 marks the event as registered, after which the grid shows the row as
            // cancelled.
            Assert.Contains(janelas, t => t.StartsWith("Cancelamento: Evento REGISTRADO na SEFAZ.") && t.Contains("cStat: 135"));
            Assert.Equal("Cancelada", Celula(f, 5, "Situacao"));

            // The history must list the cancellation as sequence 1, together with the reason typed
            // above.
            janelas = NoMenu(f, 5, "Consultar Histórico");
            Assert.Contains(janelas, t => t.StartsWith("Histórico do Conhecimento") && t.Contains("Situação: Cancelada")
                && t.Contains("• Cancelamento (seq 1)") && t.Contains("Frete lancado em duplicidade"));
        });
    }

    [Fact]
    public void ImportarXml_ExportarGradeERelatoriosEmPdf()
    {
        var s = Configurada();
        // Number 21 is emitted directly through the service, outside the UI, to get an authorized
        // XML file to import.
        var res = new CteEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa(), s.IbsCbs).Emitir(FiscalTeste.Cte(21));
        Assert.True(res.Autorizado);
        // A unique folder under the temp path keeps this run's XML and CSV files apart from those
        // of other runs.
        var pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvanor-testes", Guid.NewGuid().ToString("N"))).FullName;
        string xml = Path.Combine(pasta, "cte-21.xml"), csv = Path.Combine(pasta, "grade.csv");
        File.WriteAllText(xml, res.XmlAutorizado);
        // One client, driver and vehicle are seeded so that each registry report has a row to
        // find.
        new ClienteRepositorio().Inserir(FiscalTeste.Remetente);
        new MotoristaRepositorio().Inserir(new Motorista { Nome = "Joao Pereira", Cpf = "12345678909" });
        new VeiculoRepositorio().Inserir(new Veiculo { Placa = "ABC1D23", Uf = "SP", Descricao = "Truck bau" });
        // abertos is a file whose lines are read below as the paths of opened documents, one line
        // per document.
        var abertos = LeitorDePdf();
        Rodar(() =>
        {
            using var f = Principal();
            // The file dialog is given the XML path. The imported row must then show the
            // recipient, the authorized state and the protocol from the emission result.
            Respondendo(NaFaixa(f, "Cadastros", "Importar\nCT-e | XML").PerformClick, j => EscolherArquivo(j, xml));
            Assert.Equal(("Comercio Beta Ltda", "Autorizada", res.Protocolo), (Celula(f, 21, "DestinatarioNome"), Celula(f, 21, "Situacao"), Celula(f, 21, "Protocolo")));

            // The window titled Exportar is left alone, and any other window, the save dialog,
            // gets the CSV path.
            var janelas = Respondendo(NaFaixa(f, "Relatórios", "Exportar Grade\npara Excel").PerformClick, j => { if (j.Text != "Exportar") EscolherArquivo(j, csv); });
            Assert.Contains(janelas, t => t.Contains("Grade exportada com sucesso."));
            Assert.Equal($"21;1;{DateTime.Today:yyyy-MM-dd};Industria Alfa SA;Comercio Beta Ltda;Belo Horizonte;MG;1.500,00;1.500,00;Autorizada;{res.Protocolo}",
                File.ReadAllLines(csv)[1]);

            var relatorios = new (string Botao, string Contem)[]
            {
                ("Conhecimentos\nno Período", "Comercio Beta Ltda"), ("Clientes", "Industria Alfa SA"),
                ("Motoristas", "Joao Pereira"), ("Veículos", "ABC1D23"),
            };
            foreach (var (botao, contem) in relatorios)
            {
                // The period dialog is answered with Gerar, and no window titled with Relatório
                // may appear.
                janelas = Respondendo(NaFaixa(f, "Relatórios", botao).PerformClick, j => { if (j.Text == "Período do relatório") Botao(j, "Gerar").PerformClick(); });
                Assert.DoesNotContain(janelas, t => t.StartsWith("Relatório"));
                // Waits until the opened-documents file has one line per report so far, the index
                // of the current tuple plus one, e.g. 3 after the Motoristas report.
                Esperar(() => File.Exists(abertos) && File.ReadAllLines(abertos).Length == Array.IndexOf(relatorios, (botao, contem)) + 1);
                var pdf = File.ReadAllLines(abertos).Last();
                // Reports must be written under the Relatorios subfolder of the data folder.
                Assert.StartsWith(Path.Combine(AppSettings.PastaDados, "Relatorios"), pdf);
                Assert.Contains(contem, TextoPdf(pdf));
            }
        });
    }

    [Fact]
    public void CteOs_DaFaixaParaAGrade_PdfSalvoEEmailLevamODacteOs()
    {
        // The mail server is pointed at the loopback address and a sender address is set before
        // the window opens.
        Configurada(s => { s.Email.Servidor = "127.0.0.1"; s.Email.Remetente = "cte@transportesteste.com.br"; });
        var pdf = Path.Combine(Path.GetTempPath(), "calvanor-testes", Guid.NewGuid().ToString("N") + ".pdf");
        var abertos = LeitorDePdf();
        Rodar(() =>
        {
            using var f = Principal();
            // The CT-e OS form is filled by the helper from the OS screen tests and then
            // transmitted.
            Respondendo(NaFaixa(f, "Cadastros", "Novo CT-e OS\n(modelo 67)").PerformClick, j =>
            {
                if (j is NovoCteOsForm os) { CteOsTelasTests.Preencher(os); Botao(os, "Transmitir à SEFAZ").PerformClick(); }
            });
            Assert.Equal(("CT-e OS — Transporte de Valores", "Autorizada"), (Celula(f, 1, "RemetenteNome"), Celula(f, 1, "Situacao")));

            // The confirmation titled Salvar PDF is answered Yes, and every other window, the save
            // dialog, gets the chosen path.
            var janelas = NoMenu(f, 1, "Salvar / Exportar o arquivo em PDF", j => { if (j.Text == "Salvar PDF") j.DialogResult = DialogResult.Yes; else EscolherArquivo(j, pdf); });
            Assert.Contains(janelas, t => t.StartsWith("Salvar PDF: PDF salvo."));
            Assert.Contains("DACTE OSDocumento Auxiliar do CT-e para Outros Serviços", TextoPdf(pdf));
            Esperar(() => File.Exists(abertos));
            // The path recorded as opened must be exactly the PDF that was just saved.
            Assert.Equal(pdf, File.ReadAllText(abertos).Trim());

            IReadOnlyList<CalvaNor.Core.Servicos.EmailService.Anexo> anexos = [];
            // Captures the e-mail form's private attachment list when the form appears. The XML
            // attachment is named from the stored key and the PDF from the document number.
            NoMenu(f, 1, "Enviar E-mail", j => { if (j is EnviarEmailForm e) anexos = Campo<IReadOnlyList<CalvaNor.Core.Servicos.EmailService.Anexo>>(e, "_anexos"); });
            Assert.Equal(["CTe-1-" + new CteRepositorio().Listar(null, 1).Single().Chave + ".xml", "DACTE-1.pdf"], anexos.Select(a => a.Nome));
            // The in-memory PDF attachment is written over the saved file so its text can be
            // extracted with the same helper.
            File.WriteAllBytes(pdf, anexos[1].Conteudo);
            Assert.Contains("DACTE OS", TextoPdf(pdf));
        });
    }

    [Fact]
    public void Contingencia_LigadaEDesligadaPeloMenu()
    {
        Configurada();
        Rodar(() =>
        {
            using var f = Principal();
            Respondendo(NoMenuPrincipal(f, "Ativar contingência (SVC)").PerformClick, j =>
            {
                if (j.Text != "Ativar contingência") return;
                // Index 1 of the service combo is the entry that the status text and the stored
                // value below show as SVC-SP.
                Todos(j).OfType<ComboBox>().Single().SelectedIndex = 1;
                Botao(j, "Ativar").PerformClick();
            });
            Assert.Contains("Tipo de Emissão: CONTINGÊNCIA (SVC-SP)", Status(f));
            var s = AppSettings.Carregar();
            Assert.Equal((true, "SVCSP"), (s.ContingenciaAtiva, s.ContingenciaSvc));
            // The stored flag must also change the emission type handed to the fiscal library.
            Assert.NotEqual(Unimake.Business.DFe.Servicos.TipoEmissao.Normal, s.ParaConfiguracaoEmpresa().TipoEmissao);

            // Deactivating asks for confirmation in a window titled Contingência, which is
            // answered Yes.
            Respondendo(NoMenuPrincipal(f, "Desativar contingência").PerformClick, j => { if (j.Text == "Contingência") j.DialogResult = DialogResult.Yes; });
            Assert.Contains("Tipo de Emissão: NORMAL", Status(f));
            Assert.False(AppSettings.Carregar().ContingenciaAtiva);
        });
    }

    /// <summary>Publica versao.json, banner.json e banner.png em 127.0.0.1 (porta livre) enquanto o teste roda.</summary>
    private static (HttpListener Servidor, string Base) Publicacao()
    {
        // Binding to port 0 lets the OS pick a free port, which is then released so HttpListener
        // can take it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        string raiz = $"http://127.0.0.1:{porta}/";
        // A blank 600x60 bitmap encoded as PNG serves as the banner image.
        using var bmp = new Bitmap(600, 60);
        using var png = new MemoryStream();
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // Paths are matched exactly against the request's AbsolutePath, and any other path gets
        // 404.
        var arquivos = new Dictionary<string, byte[]>
        {
            ["/versao.json"] = Encoding.UTF8.GetBytes($"{{\"versao\": \"v99.1.0\", \"url\": \"{raiz}baixar\", \"notas\": \"Novo leiaute do DACTE.\"}}"),
            ["/banner.json"] = Encoding.UTF8.GetBytes("{\"id\": \"promo-7\", \"imagem\": \"banner.png\", \"link\": \"\", \"altura\": 70, \"ativo\": true}"),
            ["/banner.png"] = png.ToArray(),
        };
        var servidor = new HttpListener();
        servidor.Prefixes.Add(raiz);
        servidor.Start();
        // Serves requests on a background task until the listener stops. GetContext throws once
        // Stop is called, and the empty catch lets the loop go on to see IsListening as false.
        _ = Task.Run(() =>
        {
            while (servidor.IsListening)
            {
                try
                {
                    var c = servidor.GetContext();
                    if (arquivos.TryGetValue(c.Request.Url!.AbsolutePath, out var corpo)) c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
                catch { }
            }
        });
        // The caller owns the listener and must stop it, as the test below does in finally.
        return (servidor, raiz);
    }

    [Fact]
    public void Atualizacao_EBanner_DeEnderecosDestaMaquina()
    {
        var (servidor, raiz) = Publicacao();
        try
        {
            // Both URLs point at the local server, and the update check on start is turned back
            // on, which Configurada turns off by default.
            Configurada(s => { s.AtualizacaoUrl = raiz + "versao.json"; s.BannerUrl = raiz + "banner.json"; s.VerificarAtualizacaoAoIniciar = true; });
            Rodar(() =>
            {
                LicencaDaInstalacao();
                using var f = new MainForm();
                f.Show();   // ao abrir, verifica a atualização e busca o banner em segundo plano
                var banner = Campo<Panel>(f, "_bannerPromo");
                bool aviso = false;
                // The callback only sets a flag when the update notice appears. The wait below
                // ends once the banner is visible and the flag is set.
                void Aviso(Form j) => aviso |= j.Text == "Atualização disponível";
                var janelas = Respondendo(() => Esperar(() => banner.Visible && aviso), Aviso);
                Assert.Contains(janelas, t => t.StartsWith("Atualização disponível") && t.Contains("Nova versão disponível: v99.1.0") && t.Contains("Novo leiaute do DACTE."));
                // The banner takes its height of 70 from the published banner.json.
                Assert.Equal((true, 70), (banner.Visible, banner.Height));
                Assert.NotNull(banner.BackgroundImage);

                // The flag is reset so that the wait after the manual check needs a new notice,
                // not the one shown at start-up.
                aviso = false;
                janelas = Respondendo(() => { NoMenuPrincipal(f, "Verificar atualização").PerformClick(); Esperar(() => aviso); }, Aviso);
                Assert.Contains(janelas, t => t.StartsWith("Atualização disponível") && t.Contains("v99.1.0"));

                var fechar = Todos(banner).OfType<Label>().Single(l => l.Text == "×");
                // Closing the banner must hide it and persist the id of the closed banner,
                // promo-7.
                Clicar(fechar);
                Assert.False(banner.Visible);
                Assert.Equal("promo-7", AppSettings.Carregar().BannerFechadoId);
            });
        }
        finally { servidor.Stop(); }
    }

    [Fact]
    public void ConsultarSintegra_SimAbreOEnderecoDaUfDaEmpresa()
    {
        Configurada();
        var abertos = LeitorDePdf();
        Rodar(() =>
        {
            using var f = Principal();
            // Every window is answered Yes. The address opened is recorded in the same file used
            // for PDFs and must be the single URL given for SP.
            Respondendo(NaFaixa(f, "Geral", "Consultar\nSintegra").PerformClick, j => j.DialogResult = DialogResult.Yes);
            Esperar(() => File.Exists(abertos));
            Assert.Equal([SintegraUrls.Para("SP")], File.ReadAllLines(abertos));
        });
    }

    [Fact]
    public void Configuracoes_NomeECnpjGravadosAparecemEmEmpresas()
    {
        Configurada();
        // Set up before the window opens; the companies window reached later must list the saved
        // name and CNPJ as its only row.
        EmpresaContexto.Inicializar();
        Rodar(() =>
        {
            using var f = Principal();
            Respondendo(NaFaixa(f, "Sistema", "Configurações").PerformClick, j =>
            {
                if (j is not ConfiguracoesForm c) return;
                Campo<TextBox>(c, "_razao").Text = "Transportes Serra Azul Ltda";
                Campo<TextBox>(c, "_cnpj").Text = "22.333.444/0001-72";
                Botao(c, "Gravar").PerformClick();
            });
            var linhas = new List<string>();
            Respondendo(NaFaixa(f, "Sistema", "Empresas\n(trocar)").PerformClick, j =>
            {
                // Joins each grid row's Nome and Cnpj cells into one string for comparison.
                if (j is EmpresasForm e) linhas.AddRange(Todos(e).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Nome"].Value} {r.Cells["Cnpj"].Value}"));
            });
            Assert.Equal(["Transportes Serra Azul Ltda 22.333.444/0001-72"], linhas);
        });
    }

    [Fact]
    public void FaixaMenuPrincipalMenuDaGradeEAtalhos_AbremSuasJanelas()
    {
        Configurada();
        Rascunho(9);
        var abertos = LeitorDePdf();
        Rodar(() =>
        {
            using var f = Principal();
            // a primeira janela que abriu: o tipo da tela, ou o título de uma mensagem ou diálogo de arquivo
            string Nome(List<Form> js) => js.Count == 0 ? "(nenhuma)"
                : js[0].GetType().Name is "Form" or "MessageBoxForm" or "DialogForm" ? js[0].Text : js[0].GetType().Name;
            // Primeira records every window an action opens and reports the name of the first one;
            // NaGrade does the same for a grid menu item on document 9.
            string Primeira(Action acao) { var js = new List<Form>(); Respondendo(acao, js.Add); return Nome(js); }
            string NaGrade(string item) { var js = new List<Form>(); NoMenu(f, 9, item, js.Add); return Nome(js); }

            var faixa = new (string Aba, string Botao, string Janela)[]
            {
                ("Cadastros", "Clientes", "ClientesForm"), ("Cadastros", "Veículos", "VeiculosForm"), ("Cadastros", "Motoristas", "MotoristasForm"),
                ("Cadastros", "Seguradoras", "SeguradorasForm"), ("Cadastros", "Novo\nConhecimento", "NovoConhecimentoForm"),
                ("Cadastros", "Novo CT-e OS\n(modelo 67)", "NovoCteOsForm"), ("Cadastros", "CT-e OS\nemitidos", "CteOsForm"),
                ("Cadastros", "Manifestos\nMDF-e", "MdfesForm"), ("Cadastros", "GNRE", "GnresForm"), ("Cadastros", "Calcular\nFrete Mínimo", "FreteForm"),
                ("Geral", "Consultar\nStatus SEFAZ", "StatusSefazForm"), ("Geral", "CFOP", "ReferenciasForm"), ("Geral", "Países", "ReferenciasForm"),
                ("Geral", "Cidades (IBGE)", "MunicipioPickerForm"), ("Sistema", "Configurações", "ConfiguracoesForm"), ("Sistema", "Usuários", "UsuariosForm"),
                ("Sistema", "Empresas\n(trocar)", "EmpresasForm"), ("Sistema", "Central de\nAjuda", "AjudaForm"), ("Sistema", "Suporte\n(Fale Conosco)", "SuporteForm"),
                ("Sistema", "Sobre o\nCalvaNor", "SobreForm"), ("Sistema", "Assinatura /\nAtivação", "AtivacaoForm"),
            };
            // Each ribbon button must be visible on its tab and open the expected window first.
            // Putting the caption into both tuples makes a failure name the button.
            foreach (var (aba, botao, janela) in faixa)
                Assert.Equal((botao, janela), (botao, Primeira(NaFaixa(f, aba, botao).PerformClick)));

            var menu = new (string Item, string Janela)[]
            {
                ("Novo Conhecimento (CT-e)", "NovoConhecimentoForm"), ("Manifestos MDF-e", "MdfesForm"), ("GNRE — Guias de Recolhimento", "GnresForm"),
                ("Clientes", "ClientesForm"), ("Veículos", "VeiculosForm"), ("Motoristas", "MotoristasForm"), ("Seguradoras", "SeguradorasForm"),
                ("Consultar Status da SEFAZ", "StatusSefazForm"), ("Consultar Cadastro (SEFAZ)", "ConsultaCadastroForm"),
                ("Distribuição DFe (documentos contra meu CNPJ)", "DistribuicaoForm"), ("Trocar empresa", "EmpresasForm"),
                ("Configurações", "ConfiguracoesForm"), ("Central de Ajuda", "AjudaForm"), ("Suporte (Fale Conosco)", "SuporteForm"), ("Sobre o CalvaNor", "SobreForm"),
            };
            // Same check for the main menu items, one at a time, each reopening the menu.
            foreach (var (item, janela) in menu)
                Assert.Equal((item, janela), (item, Primeira(NoMenuPrincipal(f, item).PerformClick)));

            var atalhos = new (Keys Teclas, string Janela)[]
            {
                (Keys.Control | Keys.N, "NovoConhecimentoForm"), (Keys.Control | Keys.M, "MdfesForm"), (Keys.Control | Keys.G, "GnresForm"),
                (Keys.Control | Keys.U, "StatusSefazForm"), (Keys.Control | Keys.Shift | Keys.C, "ClientesForm"), (Keys.Control | Keys.Shift | Keys.V, "VeiculosForm"),
                (Keys.Control | Keys.Shift | Keys.O, "MotoristasForm"), (Keys.Control | Keys.Alt | Keys.S, "ConfiguracoesForm"),
                (Keys.Control | Keys.Shift | Keys.E, "EmpresasForm"), (Keys.F1, "AjudaForm"),
            };
            // Same check for the shortcuts, sent through ProcessCmdKey.
            foreach (var (teclas, janela) in atalhos)
                Assert.Equal((teclas, janela), (teclas, Primeira(() => Tecla(f, teclas))));

            // menu da grade num rascunho e, depois de enviado, no autorizado
            Assert.Equal("NovoConhecimentoForm", NaGrade("Editar / Corrigir"));
            // While document 9 is still a draft, the ribbon's CT-e GNRE button must open the new
            // GNRE form.
            Assert.Equal("NovaGnreForm", Primeira(() => NaFaixa(f, "Cadastros", "GNRE\ndo CT-e").PerformClick()));
            Selecionar(f, 9);
            // Sending authorizes document 9, and the grid menu items below are then checked on the
            // authorized document.
            Respondendo(NaFaixa(f, "Cadastros", "Enviar\nCT-e").PerformClick);
            // Message boxes and file dialogs are identified by their titles, e.g. Save As for both
            // export items.
            var grade = new (string Item, string Janela)[]
            {
                ("Novo Conhecimento", "NovoConhecimentoForm"), ("Carta de Correção - CCe", "CartaCorrecaoForm"),
                ("Qual documento usar? (ajuda)", "Qual documento usar?"), ("Eventos (Entrega / Desacordo…)", "EventoCteForm"),
                ("Enviar E-mail", "Enviar E-mail"), ("Salvar / Exportar o arquivo XML", "Save As"),
                ("Exportar Grade para Excel", "Save As"),
            };
            foreach (var (item, janela) in grade)
                Assert.Equal((item, janela), (item, NaGrade(item)));
            Assert.Equal("Autorizada", Celula(f, 9, "Situacao"));

            // The DACTE for number 9, series 1, is expected in the DACTE folder of the data
            // directory.
            var dacte = Path.Combine(AppSettings.PastaDados, "DACTE", "DACTE-9-1.pdf");
            // Viewing from the grid and Ctrl+D open no window and instead open the same PDF file.
            Assert.Equal("(nenhuma)", NaGrade("Visualizar Conhecimento"));
            Assert.Equal("(nenhuma)", Primeira(() => Tecla(f, Keys.Control | Keys.D)));
            // Two opens of the same file leave its path twice in the record.
            Esperar(() => File.Exists(abertos) && File.ReadAllLines(abertos).Length == 2);
            Assert.Equal([dacte, dacte], File.ReadAllLines(abertos));
            Assert.Contains("Comercio Beta Ltda", TextoPdf(dacte));
        });
    }

    [Fact]
    public void AssinaturaAtivacao_ServidorDeLicencasRecusa_AvaliacaoContinua()
    {
        Configurada();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // Starts the license server on that port and points online activation at it through the
        // environment variable, whose previous value is restored in finally.
        var servidor = LicencaServidor.ServidorLicencas.Iniciar(porta);
        var antes = Environment.GetEnvironmentVariable(AtivacaoOnline.VariavelServidor);
        Environment.SetEnvironmentVariable(AtivacaoOnline.VariavelServidor, $"http://127.0.0.1:{porta}");
        try
        {
            Rodar(() =>
            {
                using var f = Principal();
                string resultado = "", fechar = "";
                Respondendo(NaFaixa(f, "Sistema", "Assinatura /\nAtivação").PerformClick, j =>
                {
                    if (j is not AtivacaoForm a) return;
                    // Controls are found by name on the activation form.
                    a.Controls.Find("txtEmail", true)[0].Text = "financeiro@transportadora.com.br";
                    var botao = (Button)a.Controls.Find("btnAtivarOnline", true)[0];
                    botao.PerformClick();
                    // Waiting for the button to be enabled again is how the test knows the request
                    // has finished and the result label is filled.
                    Esperar(() => botao.Enabled);
                    resultado = a.Controls.Find("lblResultado", true)[0].Text;
                    fechar = a.Controls.Find("btnFechar", true)[0].Text;
                });
                // With no subscription for the e-mail, the server refuses, and the close button
                // offers to continue the evaluation.
                Assert.StartsWith("Ativação recusada pelo servidor: Nenhuma assinatura ativa para financeiro@transportadora.com.br", resultado);
                Assert.Equal("Continuar avaliação", fechar);
                var lic = (LicencaManager)InicioTests.Programa.GetProperty("Licenca")!.GetValue(null)!;
                // The license stays in trial with 7 days left and no serial, and the window title
                // ends with the same count.
                Assert.Equal((EstadoLicenca.Trial, 7, null), (lic.Estado, lic.DiasRestantes, lic.Serial));
                Assert.EndsWith("Avaliação: 7 dia(s) restantes", f.Text);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable(AtivacaoOnline.VariavelServidor, antes);
            servidor.Stop();
        }
    }
}
