/*
 * Drives the MDF-e screens as a user would. NovoMdfeForm is filled through controls found by name
 * or by the label above them, and lists such as vehicles or drivers are answered by selecting a
 * row. Transmission results are read back from the repository, the authorized XML and the
 * generated DAMDFE PDF. Modal dialogs are answered by the nested Modais class, whose timer polls
 * the open forms and hands each new one to the first response registered for its type. Each test
 * calls Ambiente first to seed the registries and get settings, then stores CT-e records with Cte
 * for the manifest to reference.
 */
using System.Windows.Forms;
using System.Xml.Linq;
using CalvaNor.App;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using UglyToad.PdfPig;
using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>
/// As telas do MDF-e (NovoMdfeForm, MdfesForm e os diálogos que elas abrem) dirigidas como um usuário,
/// sob Xvfb, com um A1 de teste e a SEFAZ simulada numa pasta nova.
/// </summary>
public class MdfeTelasTests
{
    /// <summary>
    /// Every element lookup in the authorized XML is qualified with this namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/mdfe";

    // ───────────── ambiente e cadastros ─────────────

    private static AppSettings Ambiente()
    {
        // Takes the issuer from the shared MDF-e setup; the second value it returns is not used
        // here.
        var (emit, _) = MdfeTests.Ambiente();
        emit.Uf = "PA"; emit.Municipio = "Belém"; emit.CodigoMunicipio = "1501402";   // viagem que sai do Pará
        var veiculos = new VeiculoRepositorio();
        // Four vehicles are seeded. ABC1D23 has a RENAVAM and serves as traction in most tests,
        // REB1A23 has no TipoRodado and is picked as a trailer, and XYZ9Z99 and CCC3C33 give
        // separate plates for further manifests.
        veiculos.Inserir(new Veiculo { Placa = "ABC1D23", Renavam = "12345678901", Uf = "PA", Tara = 8000, CapacidadeKg = 25000, TipoRodado = "03", TipoCarroceria = "02", Descricao = "Cavalo" });
        veiculos.Inserir(new Veiculo { Placa = "XYZ9Z99", Uf = "PA", Tara = 7000, CapacidadeKg = 20000, TipoRodado = "01", TipoCarroceria = "01", Descricao = "Truck" });
        veiculos.Inserir(new Veiculo { Placa = "CCC3C33", Uf = "PA", Tara = 7000, CapacidadeKg = 20000, TipoRodado = "01", TipoCarroceria = "01", Descricao = "Truck" });
        veiculos.Inserir(new Veiculo { Placa = "REB1A23", Uf = "PA", Tara = 6000, CapacidadeKg = 30000, TipoCarroceria = "02", Descricao = "Carreta" });
        new MotoristaRepositorio().Inserir(new Motorista { Nome = "José da Silva", Cpf = "12345678909" });
        new MotoristaRepositorio().Inserir(new Motorista { Nome = "Maria Souza", Cpf = "98765432100" });
        new SeguradoraRepositorio().Inserir(new Seguradora { Nome = "Seguradora Boa Viagem", Cnpj = "11222333000181", Apolice = "AP-778899" });
        // The settings carry the issuer and the test A1 certificate with its password, and the
        // forms receive them through their constructors.
        return new AppSettings { Empresa = emit, CertificadoArquivo = FiscalTeste.Certificado(), CertificadoSenha = "1234" };
    }

    /// <summary>Um CT-e autorizado no banco (o que a lista de CT-e do Novo MDF-e mostra).</summary>
    private static string Cte(int numero)
    {
        // The key comes from the shared MDF-e tests. The record is stored as authorized in
        // ambiente 2, the kind the New MDF-e CT-e list shows.
        var chave = MdfeTests.ChaveCte(numero);
        new CteRepositorio().Inserir(new CteArmazenado
        {
            Numero = numero, Chave = chave, Situacao = "Autorizada", Ambiente = 2, CStat = 100, DataEmissao = DateTime.Today.ToString("yyyy-MM-dd"),
            TomadorNome = "Cliente " + numero, RemetenteNome = "Remetente", MunicipioFim = "São Paulo", UfFim = "SP", ValorPrestacao = 1500,
        });
        return chave;
    }

    // ───────────── o usuário ─────────────

    private static T PeloNome<T>(Control raiz, string nome) where T : Control => raiz.Controls.Find(nome, true).OfType<T>().First();
    /// <summary>
    /// Builds the window title followed by every label's text, one per line; this is what Modais
    /// records for each window.
    /// </summary>
    private static string Texto(Control f) => string.Join("\n", new[] { f.Text }.Concat(Todos(f).OfType<Label>().Select(l => l.Text)));

    /// <summary>Abre a aba pelo título (só o que está na aba aberta se deixa clicar).</summary>
    private static void Aba(Form f, string titulo)
    {
        // Uses the first tab control found in the window.
        var abas = Todos(f).OfType<TabControl>().First();
        abas.SelectedTab = abas.TabPages.Cast<TabPage>().First(t => t.Text == titulo);
    }

    /// <summary>Numa lista (Veículos, Motoristas, Seguradoras...), põe o cursor na linha e clica Selecionar.</summary>
    private static void Escolher<T>(Form lista, Func<T, bool> qual)
    {
        var grid = Todos(lista).OfType<DataGridView>().First();
        // Rows are matched through their bound item, so the predicate sees the model object, e.g.
        // a Veiculo with its Placa.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.DataBoundItem is T t && qual(t)).Cells[0];
        Botao(lista, "Selecionar").PerformClick();
    }

    private static void Linha(MdfesForm lista, int numero)
    {
        var grid = PeloNome<DataGridView>(lista, "grid");
        // Grid rows are expected to be bound to MdfeArmazenado; the cast fails otherwise.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => ((MdfeArmazenado)r.DataBoundItem).Numero == numero).Cells[0];
    }

    private static string SituacaoNaLista(MdfesForm lista, int numero)
        => PeloNome<DataGridView>(lista, "grid").Rows.Cast<DataGridViewRow>()
            .Select(r => (MdfeArmazenado)r.DataBoundItem).First(m => m.Numero == numero).Situacao;

    /// <summary>
    /// Responde às janelas modais que as telas abrirem: um temporizador, na fila de mensagens da tela, acha
    /// cada janela nova em Application.OpenForms, guarda o que ela diz e a entrega à primeira resposta pedida
    /// para o tipo dela (sem resposta, a janela é fechada). Só o mais recente de vários em uso responde.
    /// </summary>
    private sealed class Modais : IDisposable
    {
        /// <summary>
        /// Stack of live instances. Only the last one created reacts, so a Modais created inside a
        /// response takes over until it is disposed.
        /// </summary>
        private static readonly List<Modais> Ativos = new();
        private readonly List<(Type Tipo, Action<Form> Acao)> _respostas = new();
        /// <summary>
        /// Forms already open when the instance is created count as seen, so only windows that
        /// appear later are handled.
        /// </summary>
        private readonly HashSet<Form> _vistas = new(Application.OpenForms.Cast<Form>());
        /// <summary>
        /// A WinForms timer ticks through the UI message queue, so it also fires while a modal
        /// dialog's message loop is running.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
        public List<string> Textos { get; } = new();

        public Modais()
        {
            Ativos.Add(this);
            _timer.Tick += (_, _) => Procurar();
            _timer.Start();
        }

        public Modais Quando<T>(Action<T> acao) where T : Form
        {
            _respostas.Add((typeof(T), f => acao((T)f)));
            return this;
        }

        private void Procurar()
        {
            // An older instance stays idle while a newer one exists and resumes once Dispose
            // removes the newer one.
            if (Ativos[^1] != this) return;
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                // HashSet.Add returns false for a form already handled, so each window is
                // processed once. Invisible forms are skipped without being marked and are picked
                // up when they are shown.
                if (!f.Visible || !_vistas.Add(f)) continue;
                Textos.Add(Texto(f));
                // Matches on the exact runtime type, so a response for Form only fits plain Form
                // dialogs. Each response is removed after use, so two dialogs of one type need two
                // registrations.
                int i = _respostas.FindIndex(r => r.Tipo == f.GetType());
                Action<Form> acao = i < 0 ? x => x.Close() : _respostas[i].Acao;
                if (i >= 0) _respostas.RemoveAt(i);
                // BeginInvoke defers the response until after this tick, so it runs inside the
                // dialog's own message loop.
                f.BeginInvoke(new Action(() => acao(f)));
            }
        }

        /// <summary>
        /// All recorded texts joined with --- between them, for substring assertions.
        /// </summary>
        public string Tudo => string.Join("\n---\n", Textos);

        /// <summary>
        /// The timer stops before the instance leaves the stack, so no further tick handles
        /// windows.
        /// </summary>
        public void Dispose() { _timer.Stop(); _timer.Dispose(); Ativos.Remove(this); }
    }

    /// <summary>A viagem básica: veículo do cadastro, condutor digitado, descarregamento em SP, os CT-e marcados e a carga.</summary>
    private static void Preencher(NovoMdfeForm f, string? placa, params string[] ctes)
    {
        // A null plate skips choosing the vehicle so a test can check the refusal for a missing
        // vehicle.
        if (placa != null) EscolherVeiculo(f, placa);
        PeloNome<TextBox>(f, "condutorNome").Text = "José da Silva";
        PeloNome<TextBox>(f, "condutorCpf").Text = "123.456.789-09";
        PeloNome<ComboBox>(f, "ufFim").SelectedItem = "SP";
        PeloNome<TextBox>(f, "munDescarga").Text = "São Paulo";
        PeloNome<TextBox>(f, "codMunDescarga").Text = "3550308";
        var lista = PeloNome<CheckedListBox>(f, "ctes");
        // Ticks every CT-e whose list text ends with one of the given keys.
        for (int i = 0; i < lista.Items.Count; i++)
            if (ctes.Any(c => lista.Items[i].ToString()!.EndsWith(c))) lista.SetItemChecked(i, true);
        PeloNome<TextBox>(f, "produto").Text = "Carga geral";
        PeloNome<TextBox>(f, "valorCarga").Text = "85.000,00";
        PeloNome<TextBox>(f, "peso").Text = "18000";
    }

    private static void EscolherVeiculo(NovoMdfeForm f, string placa)
    {
        // The vehicle list opened by the button is answered by selecting the plate. The using
        // disposes the helper before the next step.
        using (new Modais().Quando<VeiculosForm>(v => Escolher<Veiculo>(v, x => x.Placa == placa)))
            PeloNome<Button>(f, "btnVeiculo").PerformClick();
    }

    /// <summary>O campo do diálogo que fica sob o rótulo (rótulo em cima, campo na moldura logo abaixo).</summary>
    private static T PeloRotulo<T>(Control raiz, string rotulo) where T : Control
    {
        var l = Todos(raiz).OfType<Label>().First(x => x.Text == rotulo);
        // Picks the sibling whose location is exactly 18 pixels below the label at the same left
        // edge, then the single control of the requested type inside that frame.
        return l.Parent!.Controls.Cast<Control>().First(c => c != l && c.Location == new System.Drawing.Point(l.Left, l.Top + 18)).Controls.OfType<T>().Single();
    }

    /// <summary>Transmite e fecha o aviso que vier; devolve o que ele dizia.</summary>
    private static string Transmitir(NovoMdfeForm f, Modais? modais = null)
    {
        // A helper passed in with responses already registered is used and disposed here. Without
        // one, a fresh helper closes whatever window appears.
        using var m = modais ?? new Modais();
        PeloNome<Button>(f, "btnTransmitir").PerformClick();
        return m.Tudo;
    }

    private static MdfeArmazenado Gravado(int numero)
    {
        var repo = new MdfeRepositorio();
        // Finds the ambiente 2 record with that number and reloads it in full, including the
        // authorized XML.
        return repo.ObterCompleto(repo.Listar(null, 2).Single(m => m.Numero == numero).Id)!;
    }

    /// <summary>Um MDF-e autorizado pela tela, com o veículo e os CT-e dados.</summary>
    private static MdfeArmazenado Emitir(AppSettings s, string placa, params string[] ctes)
    {
        using var f = new NovoMdfeForm(s);
        f.Show();
        Preencher(f, placa, ctes);
        Transmitir(f);
        // Takes the highest number in the store as the manifest just emitted.
        return Gravado(new MdfeRepositorio().Listar(null, 2).Max(m => m.Numero));
    }

    /// <summary>
    /// Removing all whitespace makes the PDF checks independent of how words were split, hence
    /// expected values like PA›TO›GO›MG›SP.
    /// </summary>
    private static string SemEspacos(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    // ───────────── os trabalhos ─────────────

    [Fact]
    public void NovoMdfe_DoisCteReboqueLacreCondutorSeguroERota_AutorizadoListadoEDamdfe()
    {
        var s = Ambiente();
        // Three authorized CT-e are stored but only the first two are ticked, so the manifest must
        // count two.
        string cte1 = Cte(101), cte2 = Cte(102);
        Cte(103);

        using var f = new NovoMdfeForm(s);
        f.Show();
        Preencher(f, "ABC1D23", cte1, cte2);
        // The typed driver name is cleared before a driver is chosen from the registry instead.
        PeloNome<TextBox>(f, "condutorNome").Text = "";
        using (new Modais().Quando<MotoristasForm>(m => Escolher<Motorista>(m, x => x.Nome == "José da Silva")))
            PeloNome<Button>(f, "btnMotorista").PerformClick();
        using (new Modais().Quando<PercursoDialog>(p =>
               {
                   // Adds TO, GO and MG in order; the route text then runs from the issuer's state
                   // through them to the unloading state SP.
                   foreach (var uf in new[] { "TO", "GO", "MG" })
                   {
                       Todos(p).OfType<ComboBox>().Single().SelectedItem = uf;
                       Botao(p, "Adicionar").PerformClick();
                   }
                   Botao(p, "OK").PerformClick();
               }))
            PeloNome<Button>(f, "btnPercurso").PerformClick();
        // Two responses are registered. The trailer dialog clicks the add button, whose vehicle
        // list is answered by the second response, then types the seal and confirms.
        using (new Modais()
               .Quando<ReboquesDialog>(r =>
               {
                   Botao(r, "Adicionar reboque…").PerformClick();
                   Todos(r).OfType<TextBox>().Single().Text = "LAC-0001";
                   Botao(r, "OK").PerformClick();
               })
               .Quando<VeiculosForm>(v => Escolher<Veiculo>(v, x => x.Placa == "REB1A23")))
            PeloNome<Button>(f, "btnReboques").PerformClick();
        // The insurer button sits on the cargo tab, so that tab is selected first.
        Aba(f, "Carga e seguro");
        using (new Modais().Quando<SeguradorasForm>(g => Escolher<Seguradora>(g, x => x.Nome == "Seguradora Boa Viagem")))
            PeloNome<Button>(f, "btnSeguradora").PerformClick();
        PeloNome<TextBox>(f, "averbacao").Text = "AV-1";
        Assert.Equal("PA › TO › GO › MG › SP", PeloNome<TextBox>(f, "percurso").Text);

        var aviso = Transmitir(f);

        Assert.Contains("MDF-e autorizado", aviso);
        var m = Gravado(1);
        Assert.Equal(("Autorizado", 2, "ABC1D23"), (m.Situacao, m.QtdCte, m.Placa));
        // The authorized XML must list the crossed states and carry the insurer's policy and CNPJ.
        var xml = XDocument.Parse(m.XmlAutorizado);
        Assert.Equal(new[] { "TO", "GO", "MG" }, xml.Descendants(Ns + "UFPer").Select(e => e.Value));
        Assert.Equal("AP-778899", xml.Descendants(Ns + "nApol").Single().Value);
        Assert.Equal("11222333000181", xml.Descendants(Ns + "infSeg").Single().Element(Ns + "CNPJ")!.Value);

        var abertos = EmissaoTelaTeste.LeitorDePdf();
        using var lista = new MdfesForm(s);
        lista.Show();
        Assert.Equal("Autorizado", SituacaoNaLista(lista, 1));
        Linha(lista, 1);
        // A helper with no responses closes and records any message shown while the DAMDFE is
        // generated, and none may appear.
        using (var erros = new Modais())
        {
            Botao(lista, "DAMDFE").PerformClick();
            Assert.Empty(erros.Textos);
        }
        // Polls up to 100 times at 50 ms, about five seconds, for the opened-files record to
        // appear.
        for (int i = 0; i < 100 && !File.Exists(abertos); i++) Thread.Sleep(50);
        var pdf = File.ReadAllLines(abertos).Single();
        Assert.EndsWith("DAMDFE-1-1.pdf", pdf);
        using var doc = PdfDocument.Open(pdf);
        var texto = SemEspacos(string.Concat(doc.GetPages().Select(p => p.Text)));
        // Each expected value is written without spaces to match the stripped PDF text.
        foreach (var esperado in new[] { m.Chave, m.Protocolo, "ABC1D23", "REB1A23", "LAC-0001", "JosédaSilva", "SeguradoraBoaViagem", "AP-778899", "PA›TO›GO›MG›SP", cte1, cte2 })
            Assert.Contains(esperado, texto);
    }

    [Fact]
    public void Eventos_IncluiCondutorEncerraCancelaNaoEncerradosEEncerradoRecusaCancelar()
    {
        var s = Ambiente();
        // Three manifests on distinct plates give one to add a driver to and close, one to cancel
        // and one to leave open.
        var a = Emitir(s, "ABC1D23", Cte(1));
        var b = Emitir(s, "XYZ9Z99", Cte(2));
        var c = Emitir(s, "CCC3C33", Cte(3));
        using var lista = new MdfesForm(s);
        lista.Show();

        Linha(lista, a.Numero);
        // The plain Form dialog chooses a driver from the registry, which the driver-list response
        // answers, and then confirms.
        using (var m = new Modais()
               .Quando<Form>(d =>
               {
                   Botao(d, "Do cadastro…").PerformClick();
                   Botao(d, "Confirmar").PerformClick();
               })
               .Quando<MotoristasForm>(mf => Escolher<Motorista>(mf, x => x.Nome == "Maria Souza")))
        {
            Botao(lista, "Incluir Condutor").PerformClick();
            Assert.Contains("Condutor incluído", m.Tudo);
        }
        var inclusao = new EventoRepositorio().ListarPorChave(a.Chave).Single();
        // Status 135 marks the event as registered.
        Assert.Equal(("Inclusão de Condutor", 135), (inclusao.TipoEvento, inclusao.CStat));
        Assert.Contains("<xNome>Maria Souza</xNome><CPF>98765432100</CPF>", inclusao.XmlProc);

        // Closes the same manifest; the event XML must carry the unloading municipality code typed
        // by Preencher.
        using (var m = new Modais().Quando<Form>(d => Botao(d, "Confirmar").PerformClick()))
        {
            Botao(lista, "Encerrar").PerformClick();
            Assert.Contains("MDF-e encerrado", m.Tudo);
        }
        Assert.Equal("Encerrado", SituacaoNaLista(lista, a.Numero));
        Assert.Contains("<cMun>3550308</cMun>", new EventoRepositorio().ListarPorChave(a.Chave).First(e => e.TipoEvento == "Encerramento").XmlProc);

        Linha(lista, b.Numero);
        using (new Modais().Quando<Form>(d => { PeloNome<TextBox>(d, "texto").Text = "Cliente desistiu da viagem"; Botao(d, "Confirmar").PerformClick(); }))
            Botao(lista, "Cancelar").PerformClick();
        Assert.Equal("Cancelado", SituacaoNaLista(lista, b.Numero));

        // The list of open manifests must name only the third one; the closed and the cancelled
        // manifests are left out.
        using (var m = new Modais())
        {
            Botao(lista, "Não encerrados").PerformClick();
            Assert.Contains($"Nº {c.Numero}  ·  placa CCC3C33", m.Tudo);
            Assert.Contains(c.Chave, m.Tudo);
            Assert.DoesNotContain(a.Chave, m.Tudo);
            Assert.DoesNotContain(b.Chave, m.Tudo);
        }

        // Cancelling the closed manifest is refused with status 609, and the list keeps it as
        // Encerrado.
        Linha(lista, a.Numero);
        using (var m = new Modais().Quando<Form>(d => { PeloNome<TextBox>(d, "texto").Text = "Tentativa de cancelar o encerrado"; Botao(d, "Confirmar").PerformClick(); }))
        {
            Botao(lista, "Cancelar").PerformClick();
            Assert.Contains("cStat 609 — Rejeição: MDF-e já está encerrado na base de dados da SEFAZ", m.Tudo);
        }
        Assert.Equal("Encerrado", SituacaoNaLista(lista, a.Numero));
    }

    [Fact]
    public void SemVeiculoOuSemDocumento_RecusadoAntesDeEnviarComOCampoNomeado_RascunhoReabertoETransmitido()
    {
        var s = Ambiente();
        var cte = Cte(1);
        using (var f = new NovoMdfeForm(s))
        {
            f.Show();
            Preencher(f, null, cte);
            // Validation refuses to transmit and names the missing field before anything is sent.
            Assert.Contains("Informe o veículo de tração", Transmitir(f));
            EscolherVeiculo(f, "ABC1D23");
            // Unticking the only CT-e triggers the refusal for a missing document.
            PeloNome<CheckedListBox>(f, "ctes").SetItemChecked(0, false);
            Assert.Contains("Marque ao menos um CT-e (ou informe uma NF-e)", Transmitir(f));
            // Neither the simulated service nor the store has received anything at this point.
            Assert.Empty(SefazSimulada.Sefaz.Registros("mdfe"));
            Assert.Empty(new MdfeRepositorio().Listar());

            // Saves a draft while a helper closes whatever message appears.
            using (new Modais()) PeloNome<Button>(f, "btnRascunho").PerformClick();
        }
        Assert.Equal("Em Digitação", Gravado(1).Situacao);

        using var lista = new MdfesForm(s);
        lista.Show();
        Linha(lista, 1);
        // Corrigir / Reenviar reopens the draft in a NovoMdfeForm whose vehicle field shows plate,
        // state and description. Ticking the CT-e again and transmitting authorizes the same
        // record, so the store still holds one manifest.
        using (new Modais().Quando<NovoMdfeForm>(f =>
               {
                   Assert.Equal("ABC1D23 — PA — Cavalo", PeloNome<TextBox>(f, "placa").Text);
                   PeloNome<CheckedListBox>(f, "ctes").SetItemChecked(0, true);
                   Transmitir(f);
               }))
            Botao(lista, "Corrigir / Reenviar").PerformClick();
        Assert.Equal("Autorizado", SituacaoNaLista(lista, 1));
        Assert.Single(new MdfeRepositorio().Listar());
    }

    [Fact]
    public void AutonomoEPagamentoDoFrete_ChegamAoXml()
    {
        var s = Ambiente();
        var cte = Cte(1);
        using var f = new NovoMdfeForm(s);
        f.Show();
        Preencher(f, "ABC1D23", cte);
        using (new Modais().Quando<FreteAutonomoDialog>(d =>
               {
                   // These dialog fields are located by the label above them.
                   PeloRotulo<TextBox>(d, "Número do CIOT").Text = "123456789012";
                   PeloRotulo<TextBox>(d, "Responsável (CPF/CNPJ)").Text = "987.654.321-00";
                   PeloRotulo<TextBox>(d, "Fornecedor (CNPJ)").Text = "33.444.555/0001-66";
                   PeloRotulo<TextBox>(d, "Nº do comprovante").Text = "998877";
                   PeloRotulo<TextBox>(d, "Valor (R$)").Text = "250,50";
                   PeloRotulo<ComboBox>(d, "Tipo").SelectedItem = "Cartão";
                   PeloRotulo<ComboBox>(d, "Categoria (eixos)").SelectedItem = "5 eixos";
                   PeloRotulo<TextBox>(d, "Nome do motorista").Text = "Pedro Autônomo";
                   PeloRotulo<TextBox>(d, "CPF").Text = "987.654.321-00";
                   Botao(d, "OK").PerformClick();
               }))
            PeloNome<Button>(f, "btnAutonomo").PerformClick();
        using (new Modais().Quando<PagamentoFreteDialog>(d =>
               {
                   Assert.Equal("85.000,00", PeloNome<TextBox>(d, "valorContrato").Text);   // sugere o valor da carga
                   PeloNome<TextBox>(d, "valorContrato").Text = "3.000,00";
                   PeloNome<RadioButton>(d, "aPrazo").Checked = true;
                   PeloNome<TextBox>(d, "chavePix").Text = "pix@autonomo.com";
                   PeloNome<NumericUpDown>(d, "qtdParcelas").Value = 3;
                   PeloNome<DateTimePicker>(d, "primeiroVencimento").Value = new DateTime(2027, 1, 31);
                   Botao(d, "OK").PerformClick();
               }))
            PeloNome<Button>(f, "btnPagamento").PerformClick();

        Assert.Contains("MDF-e autorizado", Transmitir(f));

        var antt = XDocument.Parse(Gravado(1).XmlAutorizado).Descendants(Ns + "infANTT").Single();
        string V(XElement? e, string nome) => e?.Element(Ns + nome)?.Value ?? "";
        var ciot = antt.Element(Ns + "infCIOT");
        // Formatted documents reach the XML as digits only.
        Assert.Equal(("123456789012", "98765432100"), (V(ciot, "CIOT"), V(ciot, "CPF")));
        var disp = antt.Element(Ns + "valePed")!.Element(Ns + "disp");
        // The decimal comma becomes a dot, e.g. 250,50 is written as 250.50.
        Assert.Equal(("33444555000166", "998877", "250.50"), (V(disp, "CNPJForn"), V(disp, "nCompra"), V(disp, "vValePed")));
        // The category "5 eixos" must be written as code 07.
        Assert.Equal("07", V(antt.Element(Ns + "valePed"), "categCombVeic"));
        var pag = antt.Element(Ns + "infPag")!;
        // The "a prazo" choice must appear as indPag 1, and the contract value typed as 3.000,00
        // as 3000.00.
        Assert.Equal(("Pedro Autônomo", "98765432100", "3000.00", "1"), (V(pag, "xNome"), V(pag, "CPF"), V(pag, "vContrato"), V(pag, "indPag")));
        Assert.Equal("pix@autonomo.com", V(pag.Element(Ns + "infBanc"), "PIX"));
        // 3.000,00 split into three installments gives 1000.00 each, numbered 001 to 003. After
        // the first due date, each installment falls on the last day of the following month.
        Assert.Equal(new[] { "001 2027-01-31 1000.00", "002 2027-02-28 1000.00", "003 2027-03-31 1000.00" },
            pag.Elements(Ns + "infPrazo").Select(p => $"{V(p, "nParcela")} {V(p, "dVenc")} {V(p, "vParcela")}"));
    }

    [Fact]
    public void Transmitir_Duplicidade539Renumera_E611OfereceEncerrarOAnteriorETransmiteDeNovo()
    {
        var s = Ambiente();
        // o nº 1 já foi autorizado (noutro computador): a tela propõe 1, a SEFAZ recusa (539) e ela segue no 2
        new Core.Fiscal.MdfeEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa()).Emitir(MdfeTests.Manifesto(1, "XYZ9Z99", MdfeTests.ChaveCte(900)));
        var a = Emitir(s, "ABC1D23", Cte(1));
        Assert.Equal((2, "Autorizado"), (a.Numero, a.Situacao));

        var cte = Cte(2);
        using var f = new NovoMdfeForm(s);
        f.Show();
        Preencher(f, "ABC1D23", cte);
        // The helper answers the open-manifest warning by choosing to close the previous manifest
        // and transmit.
        var avisos = Transmitir(f, new Modais().Quando<Form>(d => Botao(d, "Encerrar e transmitir").PerformClick()));

        Assert.Contains("a placa ABC1D23 ainda tem um MDF-e aberto — o nº 2", avisos);
        Assert.Contains("MDF-e autorizado", avisos);
        // Manifest 2 ends closed by a registered event, and the new manifest is authorized as
        // number 3.
        Assert.Equal("Encerrado", Gravado(2).Situacao);
        Assert.Equal("Autorizado", Gravado(3).Situacao);
        Assert.Equal(135, new EventoRepositorio().ListarPorChave(a.Chave).Single(e => e.TipoEvento == "Encerramento").CStat);
    }
}
