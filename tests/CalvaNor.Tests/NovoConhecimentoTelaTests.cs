/*
 * Drives NovoConhecimentoForm the way a user would, against the simulated SEFAZ and an isolated
 * database. Controls are found by caption, by label or by the form's field name through Campo.
 * Respondendo runs an action and returns the text of every window it opens, and its optional
 * handler acts on each of those windows. The first test imports NF-e, fills services, tax and
 * billing, saves a draft, then reopens it and transmits. The second test shows that missing fields
 * block sending. The substitution tests follow the SubstituicaoForm dialog, a 739 rejection, the
 * registration of a Desacordo event and the authorized resend.
 */
using System.Text.Json;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using QuestPDF.Fluent;
using static CalvaNor.Tests.EmissaoTelaTeste;
using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>O Novo Conhecimento (CT-e) e o CT-e de Substituição, usados como um usuário, contra a SEFAZ simulada.</summary>
public class NovoConhecimentoTelaTests
{
    /// <summary>
    /// These names are what Escolher looks up in the client grid, so they must match the clients
    /// inserted in each test.
    /// </summary>
    private static Cliente Rem() => FiscalTeste.Cliente("Industria Alfa SA", "22333444000172", "222333444555", "Campinas", "3509502", "SP");
    private static Cliente Dest() => FiscalTeste.Cliente("Comercio Beta Ltda", "33444555000163", "0623456789", "Belo Horizonte", "3106200", "MG");
    private static Cliente Toma() => FiscalTeste.Cliente("Atacado Delta Ltda", "44555666000181", "333444555666", "Santos", "3548500", "SP");

    [Fact]
    public void NovoConhecimento_MontaGravaRascunhoETransmiteAutorizado()
    {
        // s carries the company and its settings. The forms use it, and the last-number check near
        // the end of the test reads it.
        var s = Empresa();
        var clientes = new ClienteRepositorio();
        foreach (var c in new[] { Rem(), Dest(), Toma() }) clientes.Inserir(c);
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvanor-nfe-" + Guid.NewGuid().ToString("N"))).FullName;
        // The two keys differ only in the number. The first is imported from an XML file and the
        // second from a DANFE PDF.
        string ch1 = ChaveNfe("22333444000172", 1234), ch2 = ChaveNfe("22333444000172", 1235);
        File.WriteAllText(Path.Combine(dir, "nfe.xml"), NfeXml(ch1));
        Danfe(Path.Combine(dir, "danfe.pdf"), ch2);
        Rodar(() =>
        {
            var f = new NovoConhecimentoForm(s);
            Abrir(f);
            // Choosing the sender and recipient fills the start and end municipality fields, which
            // are checked next.
            Escolher(Todos(f).OfType<GroupBox>().First(g => g.Text.Trim() == "Remetente"), "Industria Alfa SA");
            Escolher(Todos(f).OfType<GroupBox>().First(g => g.Text.Trim() == "Destinatário"), "Comercio Beta Ltda");
            Assert.Equal(("Campinas", "3509502", "Belo Horizonte", "3106200"),
                (Campo<TextBox>(f, "_munIni").Text, Campo<TextBox>(f, "_codMunIni").Text, Campo<TextBox>(f, "_munFim").Text, Campo<TextBox>(f, "_codMunFim").Text));

            foreach (var arq in new[] { "nfe.xml", "danfe.pdf" })
            {
                // Each import opens a file dialog whose title starts with "Selecione", and the
                // handler picks the file there.
                var janelas = Respondendo(() => Botao(f, "Importar NF-e (XML/PDF)").PerformClick(),
                    j => { if (j.Text.StartsWith("Selecione")) EscolherArquivo(j, Path.Combine(dir, arq)); });
                Assert.Contains(janelas, t => t.Contains("1 nota(s) importada(s)"));
            }
            // Documents are listed in import order: the XML key first, then the DANFE key.
            Assert.Equal(new[] { ch1, ch2 }, Campo<System.ComponentModel.BindingList<DocRef>>(f, "_docs").Select(d => d.Chave));
            // "Autopecas" is the XML item with the higher vProd (25000 over 5000). The cargo value
            // 48.000,00 is the XML vNF 30000 plus the DANFE total 18000. The weight 800,50 comes
            // only from the XML pesoB, because the DANFE has no weight.
            Assert.Equal(("Autopecas", "48.000,00", "800,50"), (Campo<TextBox>(f, "_proPred").Text, Campo<TextBox>(f, "_vCarga").Text, Campo<TextBox>(f, "_peso").Text));
            Assert.Equal(3, Campo<ComboBox>(f, "_tomador").SelectedIndex);   // FOB na DANFE: o destinatário paga

            // Index 4 chooses a third party as payer, which the DACTE later shows as "Outros". The
            // party button then picks Atacado Delta.
            Campo<ComboBox>(f, "_tomador").SelectedIndex = 4;
            Escolher(Campo<Button>(f, "_btnTomadorParty"), "Atacado Delta Ltda");

            var servicos = Selecionar(f, "Serviços");
            // The name box is found by the hint label placed inside it, and the value box by its
            // CampoMoeda type.
            var nome = Todos(servicos).OfType<TextBox>().First(t => t.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Nome")));
            var valor = Todos(servicos).OfType<TextBox>().First(t => t.GetType().Name == "CampoMoeda");
            // The two components add up to 1200 + 300 = 1500, which becomes the service total.
            foreach (var (n, v) in new[] { ("Frete Peso", "1.200,00"), ("Pedagio", "300,00") })
            { nome.Text = n; valor.Text = v; Botao(servicos, "Adicionar").PerformClick(); }
            Assert.Equal("R$ 1.500,00", Campo<Label>(f, "_vTotPrest").Text);

            Selecionar(f, "Tributação");
            // base do ICMS e valor a receber acompanham o total dos dois componentes
            Assert.Equal(("1.500,00", "1.500,00"), (Campo<TextBox>(f, "_icmsBc").Text, Campo<TextBox>(f, "_vRec").Text));
            Campo<TextBox>(f, "_icmsAliq").Text = "12";
            // A 12% rate on the 1.500,00 base gives 180,00.
            Assert.Equal("180,00", Campo<TextBox>(f, "_icmsValor").Text);

            var cobranca = Selecionar(f, "Cobrança");
            Campo<TextBox>(f, "_faturaNum").Text = "FAT-77";
            Campo<TextBox>(f, "_faturaVOrig").Text = Campo<TextBox>(f, "_faturaVLiq").Text = "1.500,00";
            // The installment number box is found by its "ex.: 001" hint.
            Todos(cobranca).OfType<TextBox>().First(t => t.Controls.OfType<Label>().Any(l => l.Text == "ex.: 001")).Text = "001";
            Todos(cobranca).OfType<MaskedTextBox>().Single().Text = DateTime.Today.AddDays(30).ToString("dd/MM/yyyy");
            // The last currency field on the Cobrança tab is the installment value, and one
            // installment is added with it.
            Todos(cobranca).OfType<TextBox>().Last(t => t.GetType().Name == "CampoMoeda").Text = "1.500,00";
            Botao(cobranca, "Adicionar").PerformClick();
            Assert.Single(Campo<System.ComponentModel.BindingList<Duplicata>>(f, "_duplicatas"));

            // Saving a draft closes the form, so IsDisposed must be true afterwards.
            var janelasGravar = Respondendo(() => Botao(f, "Gravar (Rascunho)").PerformClick());
            Assert.Contains(janelasGravar, t => t.Contains("rascunho (Em Digitação)"));
            Assert.True(f.IsDisposed);
        });
        var rascunho = Assert.Single(new CteRepositorio().Listar());
        // The draft has no key yet, and nothing reached the simulated SEFAZ.
        Assert.Equal(("Em Digitação", "", 1500.0), (rascunho.Situacao, rascunho.Chave, rascunho.ValorPrestacao));
        Assert.Empty(SefazSimulada.Sefaz.Registros("documentos"));

        Rodar(() =>
        {
            // Opening the form with the stored record puts it in edit mode, and the third-party
            // payer chosen earlier is shown again.
            var f = new NovoConhecimentoForm(s, new CteRepositorio().ObterCompleto(rascunho.Id)!);
            Abrir(f);
            Assert.Equal($"Editar Conhecimento nº {rascunho.Numero} (rascunho)", f.Text);
            Assert.StartsWith("Atacado Delta Ltda", Campo<Label>(f, "_lblTomadorParty").Text);
            var janelas = Respondendo(() => Botao(f, "Transmitir à SEFAZ").PerformClick());
            Assert.Contains(janelas, t => t.StartsWith("CT-e autorizado!"));
        });
        var cte = Assert.Single(new CteRepositorio().Listar());
        // The Id is unchanged, so transmitting updates the draft row instead of adding a new one.
        // The result has status 100, a 15-character protocol and a 44-character key.
        Assert.Equal((rascunho.Id, "Autorizada", 100, 15, 44), (cte.Id, cte.Situacao, cte.CStat, cte.Protocolo.Length, cte.Chave.Length));
        // After authorization the company's last CT-e number equals the number just used.
        Assert.Equal(cte.Numero, s.UltimoNumeroCte);
        var d = DacteExtractor.DeConteudo(new CteRepositorio().ObterCompleto(cte.Id)!.XmlAutorizado);
        // Only the digits of each NF-e reference are compared, so any formatting the extractor
        // adds does not matter.
        Assert.Equal(new[] { ch1, ch2 }, d.DocumentosNFe.Select(n => new string(n.Where(char.IsDigit).ToArray())));
        Assert.Equal(new[] { "Frete Peso", "Pedagio" }, d.Componentes.Select(c => c.Nome));
        // The authorized XML carries ICMS situation 00 with 180, which matches the 12% set in the
        // form.
        Assert.Equal(("00", 180m, "Outros", "Atacado Delta Ltda"), (d.IcmsSituacao, d.IcmsValor, d.TomadorPapel, d.Tomador.Nome));
        var xml = new CteRepositorio().ObterCompleto(cte.Id)!.XmlAutorizado;
        Assert.Contains("<nFat>FAT-77</nFat>", xml);
        Assert.Contains("44555666000181", xml);
    }

    [Fact]
    public void NovoConhecimento_CampoObrigatorioVazioListadoENadaEnviado()
    {
        // Only sender and recipient are chosen, so the service value and the referenced documents
        // are left empty.
        var s = Empresa();
        var clientes = new ClienteRepositorio();
        foreach (var c in new[] { Rem(), Dest() }) clientes.Inserir(c);
        Rodar(() =>
        {
            var f = new NovoConhecimentoForm(s);
            Abrir(f);
            Escolher(Todos(f).OfType<GroupBox>().First(g => g.Text.Trim() == "Remetente"), "Industria Alfa SA");
            Escolher(Todos(f).OfType<GroupBox>().First(g => g.Text.Trim() == "Destinatário"), "Comercio Beta Ltda");
            // o clique no número travado esconde o cursor pelo user32, que não existe aqui: a tela segue
            typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(Campo<NumericUpDown>(f, "_numero"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            // Transmitting opens a single warning that lists the missing fields, and the form
            // stays open until it is closed by hand.
            var janelas = Respondendo(() => Botao(f, "Transmitir à SEFAZ").PerformClick());
            var aviso = Assert.Single(janelas);
            Assert.StartsWith("Faltam alguns campos", aviso);
            Assert.Contains("Valor da prestação", aviso);
            Assert.Contains("Ao menos um documento referenciado", aviso);
            Assert.False(f.IsDisposed);
            f.Close();
        });
        // Nothing was stored and nothing was sent.
        Assert.Empty(new CteRepositorio().Listar());
        Assert.Empty(SefazSimulada.Sefaz.Registros("documentos"));
    }

    [Fact]
    public void Substituicao_InstrucaoCopiadaRejeita739DepoisDoDesacordoReenviaAutorizado()
    {
        var s = Empresa();
        // The original CT-e number 50 is authorized and stored as the program stores it.
        var original = Autorizado(s, FiscalTeste.Cte(50));
        var clip = "";
        Rodar(() =>
        {
            var f = new NovoConhecimentoForm(s, original, substituicao: true);
            bool visto = false;
            // Esperar holds the action until the handler has seen SubstituicaoForm, which opens
            // while the form is shown.
            var janelas = Respondendo(() => { Abrir(f); Esperar(() => visto); }, j =>
            {
                if (j is not SubstituicaoForm sf) return;
                visto = true;
                // Both buttons start disabled. In the next test, where our company is the payer,
                // the Desacordo button starts enabled.
                Assert.False(Botao(sf, "Continuar").Enabled);
                Assert.False(Botao(sf, "Registrar Desacordo (sou o tomador)").Enabled);
                // The instruction is copied before Continuar is clicked, and its text is kept to
                // check after the UI run.
                Botao(sf, "Copiar instrução p/ o tomador").PerformClick();
                clip = Clipboard.GetText();
                Botao(sf, "Continuar").PerformClick();
            });
            Assert.Contains(janelas, t => t.StartsWith("CT-e de Substituição"));
            janelas = Respondendo(() => Botao(f, "Transmitir à SEFAZ").PerformClick());
            // The substitute is sent before any Desacordo exists for the original, and the
            // expected result is rejection 739.
            Assert.True(janelas.Any(t => t.StartsWith("CT-e não autorizado") && t.Contains("739")), string.Join("\n", janelas));
        });
        Assert.Contains(original.Chave, clip);
        Assert.Contains("Prestação de Serviço em Desacordo", clip);
        var rej = new CteRepositorio().Listar().Single(c => c.Id != original.Id);
        // The rejected substitute is stored with the number following the original's.
        Assert.Equal(("Rejeitada", 739, original.Numero + 1), (rej.Situacao, rej.CStat, rej.Numero));

        // o tomador registra o Desacordo no sistema dele; o mesmo substituto é corrigido e reenviado
        Assert.True(new EventoService(s.Empresa, s.ParaConfiguracaoEmpresa()).PrestacaoDesacordo(original.Chave, "Valor do frete cobrado a maior").Sucesso);
        Rodar(() =>
        {
            var f = new NovoConhecimentoForm(s, new CteRepositorio().ObterCompleto(rej.Id)!);
            bool visto = false;
            // Any window counts as seen here. The form explains the rejection when it opens and
            // asks for correction.
            var janelas = Respondendo(() => { Abrir(f); Esperar(() => visto); }, _ => visto = true);
            Assert.Contains(janelas, t => t.StartsWith("Por que foi rejeitado"));
            Assert.Equal($"CT-e de Substituição nº {rej.Numero} — corrija e reenvie", f.Text);
            janelas = Respondendo(() => Botao(f, "Transmitir à SEFAZ").PerformClick());
            Assert.Contains(janelas, t => t.StartsWith("CT-e autorizado!"));
        });
        // The same row rej.Id is now authorized, with tpCTe 3 and the original key under chCte.
        var sub = new CteRepositorio().ObterCompleto(rej.Id)!;
        Assert.Equal("Autorizada", sub.Situacao);
        Assert.Contains("<tpCTe>3</tpCTe>", sub.XmlAutorizado);
        Assert.Contains($"<chCte>{original.Chave}</chCte>", sub.XmlAutorizado);
    }

    [Fact]
    public void Substituicao_NossaEmpresaTomadoraRegistraODesacordoEAlteraOTomador()
    {
        var s = Empresa();
        var e = FiscalTeste.Cte(60);
        // Tomador 0, with the sender set to the emitter's own CNPJ, makes our company the payer,
        // so the dialog enables Registrar Desacordo.
        e.Tomador = 0;
        e.Remetente = FiscalTeste.Cliente("Transportes Teste Ltda", FiscalTeste.CnpjEmitente, "111222333444", "São Paulo", "3550308", "SP");
        var original = Autorizado(s, e);
        Rodar(() =>
        {
            var f = new NovoConhecimentoForm(s, original, substituicao: true);
            bool visto = false;
            var janelas = Respondendo(() => { Abrir(f); Esperar(() => visto); }, j =>
            {
                if (j is not SubstituicaoForm sf) return;
                visto = true;
                var registrar = Botao(sf, "Registrar Desacordo (sou o tomador)");
                Assert.True(registrar.Enabled);
                Todos(sf).OfType<TextBox>().First(t => t.Multiline).Text = "curto";
                registrar.PerformClick();   // menos de 15 caracteres: só o aviso
                Assert.False(Botao(sf, "Continuar").Enabled);
                Todos(sf).OfType<TextBox>().First(t => t.Multiline).Text = "Remetente informado errado no CT-e";
                registrar.PerformClick();
                // The dialog's only checkbox is ticked before continuing. The authorized XML
                // checked below carries indAlteraToma 1.
                Todos(sf).OfType<CheckBox>().Single().Checked = true;
                Botao(sf, "Continuar").PerformClick();
            });
            // The short text produced only this warning, and Continuar stayed disabled until a
            // valid description was registered.
            Assert.Contains(janelas, t => t.Contains("Descreva o desacordo (mín. 15 caracteres)."));
            janelas = Respondendo(() => Botao(f, "Transmitir à SEFAZ").PerformClick());
            Assert.Contains(janelas, t => t.StartsWith("CT-e autorizado!"));
        });
        // The simulated SEFAZ keeps the event under the original key with suffix 610110, and its
        // XML holds the typed justification.
        var ev = SefazSimulada.Sefaz.Registros("eventos", original.Chave + "_610110").Single();
        Assert.Contains("Remetente informado errado no CT-e", ev.Xml.ToString());
        var sub = new CteRepositorio().Listar().Single(c => c.Id != original.Id);
        var xml = new CteRepositorio().ObterCompleto(sub.Id)!.XmlAutorizado;
        Assert.Equal("Autorizada", sub.Situacao);
        Assert.Contains("<indAlteraToma>1</indAlteraToma>", xml);
    }

    /// <summary>Um CT-e autorizado pela SEFAZ simulada e guardado como o programa guarda.</summary>
    private static CteArmazenado Autorizado(AppSettings s, CteEmissao e)
    {
        // Documentos is built from ChavesNFe before emitting, and the whole CteEmissao, with that
        // list, is serialized into DadosJson below.
        e.Documentos = e.ChavesNFe.Select(c => new DocRef { Tipo = TipoDocRef.NFe, Chave = c }).ToList();   // como a tela guarda
        var r = new CteEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa()).Emitir(e);
        Assert.True(r.Autorizado, r.Motivo);
        // The service value is fixed at 1500, and Ambiente comes from the company settings.
        var c = new CteArmazenado
        {
            Numero = e.Numero, Serie = e.Serie, Chave = r.Chave, DataEmissao = e.DataEmissao.ToString("yyyy-MM-dd"),
            RemetenteNome = e.Remetente!.RazaoSocial, DestinatarioNome = e.Destinatario!.RazaoSocial, ValorPrestacao = 1500,
            Situacao = "Autorizada", CStat = r.CStat, Protocolo = r.Protocolo, XmlAutorizado = r.XmlAutorizado,
            DadosJson = JsonSerializer.Serialize(e), Ambiente = (int)s.Ambiente,
        };
        // Inserir returns the new row Id, which the tests use to tell the original apart from its
        // substitute.
        c.Id = new CteRepositorio().Inserir(c);
        return c;
    }

    /// <summary>Clica a lupa (o botão de <paramref name="onde"/>) e escolhe o cliente na lista de clientes.</summary>
    private static void Escolher(Control onde, string cliente)
    {
        // A Button passed directly is clicked. Otherwise the last button inside the group box is
        // the search button.
        var lupa = onde as Button ?? onde.Controls.OfType<Button>().Last();
        Respondendo(() => lupa.PerformClick(), j =>
        {
            // Other windows are ignored. In the client list, the current cell is moved to the
            // client's row before clicking Selecionar.
            if (j is not ClientesForm c) return;
            var grid = Campo<DataGridView>(c, "_grid");
            grid.CurrentCell = Linha(grid, cliente).Cells[0];
            Botao(c, "Selecionar").PerformClick();
        });
    }

    /// <summary>
    /// Application.DoEvents lets the tab change take effect before the caller touches the tab's
    /// controls.
    /// </summary>
    private static TabPage Selecionar(Form f, string aba)
    {
        var tab = Todos(f).OfType<TabPage>().First(t => t.Text == aba);
        ((TabControl)tab.Parent!).SelectedTab = tab;
        Application.DoEvents();
        return tab;
    }

    /// <summary>
    /// The date, emitter data and numeric code are fixed, so only the number makes two keys differ.
    /// </summary>
    private static string ChaveNfe(string cnpj, int numero)
        => Unimake.Business.DFe.Utility.XMLUtility.MontarChaveDFe(35, new DateTimeOffset(2024, 1, 10, 8, 0, 0, TimeSpan.FromHours(-3)), cnpj, 55, 1, numero, 1, 12345678);

    /// <summary>
    /// These values feed the form assertions: vNF 30000, weight 800.500, the highest item
    /// Autopecas, and modFrete 1.
    /// </summary>
    private static string NfeXml(string chave) => $@"<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><NFe><infNFe Id=""NFe{chave}"" versao=""4.00"">
<det nItem=""1""><prod><xProd>Parafusos</xProd><NCM>73181500</NCM><vProd>5000.00</vProd></prod></det>
<det nItem=""2""><prod><xProd>Autopecas</xProd><NCM>87089990</NCM><vProd>25000.00</vProd></prod></det>
<total><ICMSTot><vNF>30000.00</vNF></ICMSTot></total><transp><modFrete>1</modFrete><vol><pesoB>800.500</pesoB></vol></transp>
</infNFe></NFe></nfeProc>";

    /// <summary>Uma DANFE em PDF com texto (como a que um emissor gera): chave, emitente, destinatário, total e frete.</summary>
    private static void Danfe(string caminho, string chave)
    {
        // The DANFE's total of 18.000,00 is added to the XML value, and "FRETE POR CONTA 1" makes
        // the destinatário the payer.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        Document.Create(d => d.Page(p => p.Content().DefaultTextStyle(t => t.FontSize(7)).Column(c =>   // letra miúda, como numa DANFE
        {
            c.Item().Text("DANFE - DOCUMENTO AUXILIAR DA NOTA FISCAL ELETRONICA");
            c.Item().Text("CHAVE DE ACESSO");
            c.Item().Text(string.Join(" ", Enumerable.Range(0, 11).Select(i => chave.Substring(i * 4, 4))));
            c.Item().Text("EMITENTE INDUSTRIA ALFA SA CNPJ 22.333.444/0001-72");
            c.Item().Text("DESTINATARIO COMERCIO BETA LTDA CNPJ 33.444.555/0001-63");
            c.Item().Text("VALOR TOTAL DA NOTA 18.000,00");
            c.Item().Text("FRETE POR CONTA 1-DESTINATARIO");
        }))).GeneratePdf(caminho);
    }
}
