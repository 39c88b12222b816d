/*
 * Drives the CT-e OS list form and the new CT-e OS form through their buttons, against the
 * simulated SEFAZ, and checks grid rows, window texts, files and stored records. Each test starts
 * from Empresa(), which builds a new database, a new simulated SEFAZ and saved settings with the
 * test certificate. UI work runs inside Rodar. Respondendo clicks a button and passes each window
 * that opens to a handler, and returns the window texts that the assertions search. Preencher
 * fills the fields the emission tests share. Linhas reads the bound grid rows as CteArmazenado,
 * and Selecionar moves the current cell so that the next button acts on a chosen record.
 */
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using static CalvaNor.Tests.EmissaoTelaTeste;
using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>A lista de CT-e OS (CteOsForm) e o Novo CT-e OS, usados como um usuário, contra a SEFAZ simulada.</summary>
public class CteOsTelasTests
{
    [Fact]
    public void NovoCteOs_RejeitadoReabertoPelaListaEAutorizado()
    {
        var s = Empresa();
        // A wrong certificate password makes emission fail before sending, so the first document
        // is kept as rejected with an "Erro antes do envio" reason instead of reaching the SEFAZ.
        s.CertificadoSenha = "errada";
        Rodar(() =>
        {
            using var lista = new CteOsForm(s);
            Abrir(lista);
            // Only the NovoCteOsForm is filled and transmitted; the error message that follows is
            // left alone, and its title ends up in janelas.
            var janelas = Respondendo(() => Botao(lista, "Novo").PerformClick(), j =>
            {
                if (j is NovoCteOsForm f) { Preencher(f); Botao(f, "Transmitir à SEFAZ").PerformClick(); }
            });
            // Exactly one row: the failed emission stays in the list as a rejected document rather
            // than being dropped.
            var rej = Assert.Single(Linhas(lista));
            Assert.Equal("Rejeitada", rej.Situacao);
            Assert.StartsWith("Erro antes do envio", rej.Motivo);
            Assert.Contains(janelas, t => t.StartsWith("Erro na emissão do CT-e OS"));

            // The list was built with this same settings object, and the resend is expected to use
            // the corrected password that Empresa() saved.
            s.CertificadoSenha = "1234";
            string titulo = "";
            // The reopened form already holds the stored data, so Preencher is not called again;
            // the handler only records the title and transmits.
            janelas = Respondendo(() => Botao(lista, "Corrigir / Reenviar").PerformClick(), j =>
            {
                if (j is NovoCteOsForm f) { titulo = f.Text; Botao(f, "Transmitir à SEFAZ").PerformClick(); }
            });
            // A title carrying the rejected number shows that the form opened in correction mode
            // for that record, not as a new document.
            Assert.Equal($"Corrigir CT-e OS nº {rej.Numero}", titulo);
            var aut = Assert.Single(Linhas(lista));
            // The same Id and still a single row prove that the resend updated the rejected record
            // in place instead of inserting another.
            Assert.Equal((rej.Id, "Autorizada", 100), (aut.Id, aut.Situacao, aut.CStat));
            Assert.Equal(44, aut.Chave.Length);
            // The success message must quote the stored protocol, and the assertion also requires
            // that protocol to be 15 characters long.
            Assert.Contains(janelas, t => t.StartsWith("CT-e OS autorizado!") && t.Contains(aut.Protocolo) && aut.Protocolo.Length == 15);
            // The service description comes from the service type chosen in Preencher.
            Assert.Equal("Transporte de Valores", aut.ServicoOs);
        });
    }

    [Fact]
    public void ListaCteOs_ClonaDacteConsultaSalvaXmlECancela()
    {
        var s = Empresa();
        // The fake xdg-open put first on PATH appends each path it is asked to open to the
        // returned log file, so opening the DACTE can be observed without a PDF viewer.
        var abertos = LeitorDePdf();
        var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        Rodar(() =>
        {
            using var lista = new CteOsForm(s);
            Abrir(lista);
            Respondendo(() => Botao(lista, "Novo").PerformClick(), j =>
            {
                if (j is NovoCteOsForm f) { Preencher(f); Botao(f, "Transmitir à SEFAZ").PerformClick(); }
            });
            var original = Assert.Single(Linhas(lista));

            string titulo = "";
            Respondendo(() => Botao(lista, "Clonar").PerformClick(), j =>
            {
                if (j is NovoCteOsForm f) { titulo = f.Text; Botao(f, "Transmitir à SEFAZ").PerformClick(); }
            });
            Assert.Equal("Novo CT-e OS (cópia)", titulo);
            // The copy is the row whose Id differs. It must be authorized with the next number
            // after the original, e.g. 1 becomes 2, and carry the same service value.
            var copia = Linhas(lista).Single(c => c.Id != original.Id);
            Assert.Equal(("Autorizada", original.Numero + 1, original.ValorPrestacao), (copia.Situacao, copia.Numero, copia.ValorPrestacao));

            // The original is selected so that DACTE, Consultar, XML, Cancelar and Excluir act on
            // it and not on the copy.
            Selecionar(lista, original);
            // Generating the DACTE opens no window in the app; the PDF is handed to xdg-open
            // instead.
            Assert.Empty(Respondendo(() => Botao(lista, "DACTE OS").PerformClick()));
            var arquivo = Path.Combine(AppSettings.PastaDados, "DACTE", $"DACTE-OS-{original.Numero}-{original.Serie}.pdf");
            // The fake reader runs as a separate process, so the test waits for its log to appear
            // before reading it.
            Esperar(() => File.Exists(abertos));
            Assert.Equal(arquivo, File.ReadAllText(abertos).Trim());
            // Spaces are stripped from the extracted page text before searching, so spacing inside
            // the extracted key cannot break the match.
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(arquivo))
                Assert.Contains(original.Chave, string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", ""));

            var janelas = Respondendo(() => Botao(lista, "Consultar").PerformClick());
            Assert.Contains(janelas, t => t.Contains("cStat 100") && t.Contains(original.Protocolo));

            // Every window except the "XML salvo" confirmation is treated as the save dialog and
            // gets the temporary path.
            Respondendo(() => Botao(lista, "XML").PerformClick(), j => { if (j.Text != "XML salvo") EscolherArquivo(j, xml); });
            Assert.Contains("<cteOSProc", File.ReadAllText(xml));
            Assert.Contains(original.Chave, File.ReadAllText(xml));

            janelas = Respondendo(() => Botao(lista, "Cancelar").PerformClick(), j =>
            {
                // Only the justification dialog is answered; the result message and any other
                // window pass through untouched.
                if (j.Text != "Cancelar CT-e OS") return;
                Todos(j).OfType<TextBox>().Single().Text = "Viagem nao realizada pelo cliente";
                Botao(j, "Confirmar").PerformClick();
            });
            Assert.Contains(janelas, t => t.StartsWith("CT-e OS cancelado") && t.Contains("135"));
            Assert.Equal("Cancelada", Linhas(lista).Single(c => c.Id == original.Id).Situacao);
            // Cancelling also stores exactly one event for the key, carrying the typed
            // justification as its description.
            var ev = Assert.Single(new EventoRepositorio().ListarPorChave(original.Chave));
            Assert.Equal(("Cancelamento", 135, "Viagem nao realizada pelo cliente"), (ev.TipoEvento, ev.CStat, ev.Descricao));

            // cancelado tem valor fiscal: não se exclui
            janelas = Respondendo(() => Botao(lista, "Excluir").PerformClick());
            Assert.Contains(janelas, t => t.Contains("não pode ser excluído"));
            // Both rows remain, the cancelled original and the authorized copy.
            Assert.Equal(2, Linhas(lista).Count);
        });
    }

    [Fact]
    public void ListaCteOs_RascunhoSalvoEExcluido()
    {
        var s = Empresa();
        Rodar(() =>
        {
            using var lista = new CteOsForm(s);
            Abrir(lista);
            Respondendo(() => Botao(lista, "Novo").PerformClick(), j =>
            {
                // Saving a draft instead of transmitting leaves the record "Em Digitação" without
                // contacting the SEFAZ.
                if (j is NovoCteOsForm f) { Preencher(f); Botao(f, "Salvar rascunho").PerformClick(); }
            });
            var rascunho = Assert.Single(Linhas(lista));
            Assert.Equal(("Em Digitação", "Banco Gama SA"), (rascunho.Situacao, rascunho.TomadorNome));
            // The simulated SEFAZ has no entries under "documentos", so saving a draft sent
            // nothing.
            Assert.Empty(SefazSimulada.Sefaz.Registros("documentos"));

            // The confirmation is answered Yes, and its text must name the draft's number.
            var janelas = Respondendo(() => Botao(lista, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
            Assert.Contains(janelas, t => t.Contains($"Excluir o CT-e OS nº {rascunho.Numero}"));
            Assert.Empty(Linhas(lista));
            // The record is gone from the database as well, not only from the grid.
            Assert.Null(new CteRepositorio().ObterCompleto(rascunho.Id));
        });
    }

    /// <summary>
    /// Fills the form's private fields by name with one taker, one destination, the description,
    /// value and plate. The value uses a comma as decimal separator, and the taker name is what the
    /// draft test later reads back as TomadorNome.
    /// </summary>
    internal static void Preencher(NovoCteOsForm f)
    {
        Campo<ComboBox>(f, "_tpServ").SelectedIndex = 2;   // Transporte de Valores
        Campo<TextBox>(f, "_tomDoc").Text = "22333444000172";
        Campo<TextBox>(f, "_tomIe").Text = "222333444555";
        Campo<TextBox>(f, "_tomNome").Text = "Banco Gama SA";
        Campo<TextBox>(f, "_tomLgr").Text = "Avenida Paulista";
        Campo<TextBox>(f, "_tomNro").Text = "1000";
        Campo<TextBox>(f, "_tomBairro").Text = "Bela Vista";
        Campo<ComboBox>(f, "_tomUf").SelectedItem = "SP";
        Campo<TextBox>(f, "_tomMun").Text = "São Paulo";
        Campo<TextBox>(f, "_tomCodMun").Text = "3550308";
        Campo<TextBox>(f, "_destMun").Text = "Campinas";
        Campo<TextBox>(f, "_destCodMun").Text = "3509502";
        Campo<TextBox>(f, "_desc").Text = "TRANSPORTE DE MALOTES";
        Campo<TextBox>(f, "_valor").Text = "850,00";
        Campo<TextBox>(f, "_placa").Text = "ABC1D23";
    }

    /// <summary>
    /// The grid is bound to CteArmazenado objects, so the rows are read back as the stored records.
    /// </summary>
    private static List<CteArmazenado> Linhas(CteOsForm lista) => Linhas<CteArmazenado>(Campo<DataGridView>(lista, "_grid"));

    private static void Selecionar(CteOsForm lista, CteArmazenado c)
    {
        var g = Campo<DataGridView>(lista, "_grid");
        // Finds the row whose bound record has the same Id and makes its first cell current; First
        // throws when no row matches.
        g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => ((CteArmazenado)r.DataBoundItem).Id == c.Id).Cells[0];
    }
    [Fact]
    public void NovoCteOs_CepDoTomadorPeloSubstituto_CepDesconhecidoAvisado()
    {
        var s = Empresa();
        // A local substitute web server answers the CEP lookups; {0} in CepUrl takes the CEP, and
        // Salvar persists the URL before the form is opened.
        using var sub = new ConsultasWebTests.Substituto();
        s.CepUrl = sub.Url + "ws/{0}/json/";
        s.Salvar();
        Rodar(() =>
        {
            using var f = new NovoCteOsForm(s);
            Abrir(f);
            var cep = Campo<TextBox>(f, "_tomCep");
            cep.Text = "01001000";
            // The lookup completes after the click returns, so the test waits until the
            // municipality field is filled before checking the address fields.
            Respondendo(() => { Campo<Button>(f, "_btnCep").PerformClick(); Esperar(() => Campo<TextBox>(f, "_tomMun").Text != ""); });
            Assert.Equal(("Praça da Sé", "Sé", "São Paulo", "3550308"),
                (Campo<TextBox>(f, "_tomLgr").Text, Campo<TextBox>(f, "_tomBairro").Text, Campo<TextBox>(f, "_tomMun").Text, Campo<TextBox>(f, "_tomCodMun").Text));

            cep.Text = "99999999";
            // An unknown CEP fills nothing, so completion is detected by the lookup button
            // becoming enabled again.
            var janelas = Respondendo(() => { Campo<Button>(f, "_btnCep").PerformClick(); Esperar(() => Campo<Button>(f, "_btnCep").Enabled); });
            Assert.Contains(janelas, j => j.Contains("Não foi possível consultar o CEP: CEP não encontrado."));
        });
    }
}
