/*
 * Exercises the GNRE list and new-guide screens end to end. Each test resets the database, the
 * simulated portal and the UF configuration cache through Ambiente, builds the forms inside
 * Tela.Rodar, fills controls found by name and presses buttons with PerformClick. Modal windows
 * opened during a click are answered by Modais, whose WinForms timer keeps ticking inside the
 * modal message loop, and Clicar returns their texts for assertions. Results are then checked in
 * GnreRepositorio and against queries to the simulated portal.
 */
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Tests;

/// <summary>
/// As telas da GNRE (lista e Nova GNRE) montadas sob Xvfb e usadas como um usuário, contra o portal
/// GNRE simulado. As janelas modais que abrem no meio são respondidas por um timer, que guarda o texto delas.
/// </summary>
public class GnreTelasTests
{
    /// <summary>
    /// Order matters: Configurar gives the simulated SEFAZ a new folder, and LimparCache drops UF
    /// configurations loaded by an earlier test, so each test sees the portal fresh. The settings
    /// reuse the test certificate and its password.
    /// </summary>
    private static AppSettings Ambiente()
    {
        DadosIsolados.NovoBanco();
        FiscalTeste.Configurar(TipoAmbiente.Homologacao);
        GnreConfigUfService.LimparCache();
        return new AppSettings
        {
            Empresa = FiscalTeste.Emitente(), Ambiente = TipoAmbiente.Homologacao,
            CertificadoArquivo = FiscalTeste.Certificado(), CertificadoSenha = "1234",
        };
    }

    /// <summary>Responde às janelas modais que abrirem enquanto existir: <see cref="Responder"/> ou OK.</summary>
    private sealed class Modais : IDisposable
    {
        /// <summary>
        /// The timer ticks every 50 ms on the UI thread, so it also runs while a modal dialog spins
        /// its own message loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        /// <summary>
        /// Holds the forms already handled; Add returning false keeps a dialog from being recorded
        /// or answered twice.
        /// </summary>
        private readonly HashSet<Form> _vistas = new();
        private readonly List<string> _textos = new();
        /// <summary>
        /// Returns true when it has set the dialog's result itself; otherwise the dialog is closed
        /// with OK.
        /// </summary>
        public Func<Form, bool>? Responder;

        public Modais()
        {
            _timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && f.Visible && _vistas.Add(f))
                    {
                        // A dialog without Label controls yields just its title followed by a
                        // newline, which the Excluir assertion in the third test relies on.
                        _textos.Add(f.Text + "\n" + string.Join("\n", Tela.Todos(f).OfType<Label>().Select(l => l.Text)));
                        if (Responder?.Invoke(f) != true) f.DialogResult = DialogResult.OK;
                    }
            };
            _timer.Start();
        }

        /// <summary>
        /// Dialog texts are separated by ---, in the order the dialogs were seen.
        /// </summary>
        public string Tudo => string.Join("\n---\n", _textos);
        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }

    /// <summary>
    /// Single throws when the name or text matches none or several controls, so a renamed or
    /// duplicated control fails the test at once.
    /// </summary>
    private static T Campo<T>(Control f, string nome) where T : Control => Tela.Todos(f).OfType<T>().Single(c => c.Name == nome);
    private static Button Botao(Control f, string texto) => Tela.Todos(f).OfType<Button>().Single(b => b.Text.Trim() == texto);

    /// <summary>
    /// PerformClick runs the handler synchronously. Any dialogs it opens are answered by this
    /// Modais instance, which is disposed only after the click returns.
    /// </summary>
    private static string Clicar(Button b, Func<Form, bool>? responder = null)
    {
        using var m = new Modais { Responder = responder };
        b.PerformClick();
        return m.Tudo;
    }

    private static bool Sim(Form f)
    {
        f.DialogResult = DialogResult.Yes;
        return true;
    }

    private static void Receita(Form f, string codigo)
    {
        var combo = Campo<ComboBox>(f, "receita");
        // Selects by receipt code among the items currently loaded, so the tests set the UF first;
        // a code that is not listed makes Single throw.
        combo.SelectedItem = combo.Items.Cast<GnreReceitaConfig>().Single(r => r.Codigo == codigo);
    }

    private static DataGridViewRow Linha(GnresForm lista, int id)
    {
        var grid = Tela.Todos(lista).OfType<DataGridView>().Single();
        var linha = grid.Rows.Cast<DataGridViewRow>().Single(r => ((GnreArmazenado)r.DataBoundItem).Id == id);
        // Setting CurrentCell makes this row the selection that the list buttons act on.
        grid.CurrentCell = linha.Cells[0];
        return linha;
    }

    [Fact]
    public void GnreDoCte_UfDeInicioIcmsEDestinatarioDoCte_AutorizadaListadaComControle_PdfAbreELinhaDigitavelDoPortal()
    {
        var s = Ambiente();
        var ctes = new CteRepositorio();
        var e = FiscalTeste.Cte(77);
        (e.CodMunIni, e.MunIni, e.UfIni, e.CodMunFim, e.MunFim, e.UfFim) = ("3106200", "Belo Horizonte", "MG", "5208707", "Goiania", "GO");
        var cte = new CteEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa()).Emitir(e);
        string chave = cte.Chave;
        // The CT-e is stored with its serialized data and authorized XML, which NovaGnreForm
        // receives through ObterCompleto. Ambiente 2 is the same value that Listar filters by
        // later.
        int idCte = ctes.Inserir(new CteArmazenado { Numero = 77, Chave = chave, UfFim = "GO", MunicipioFim = "Goiania", Situacao = "Autorizada", Ambiente = 2,
            DadosJson = System.Text.Json.JsonSerializer.Serialize(e), XmlAutorizado = cte.XmlAutorizado! });
        var repo = new GnreRepositorio();
        Tela.Rodar(() =>
        {
            string aviso;
            using (var f = new NovaGnreForm(s, ctes.ObterCompleto(idCte)!))
            {
                f.Show();
                Assert.Equal("MG", Campo<ComboBox>(f, "uf").SelectedItem);
                Receita(f, "100099");
                Assert.Equal(chave, Campo<TextBox>(f, "docOrigem").Text);
                Assert.Equal("22", ((GnreOpcao)Campo<ComboBox>(f, "docTipo").SelectedItem).Codigo);
                // Expected prefill: 180,00 is the CT-e's ICMS value (12% of 1500), and the
                // destination fields come from FiscalTeste.Destinatario, with the CNPJ punctuated.
                Assert.Equal(("180,00", "33.444.555/0001-63", "0623456789", "Comercio Beta Ltda", "3106200"),
                    (Campo<TextBox>(f, "valorPrincipal").Text, Campo<TextBox>(f, "destDoc").Text, Campo<TextBox>(f, "destIe").Text,
                     Campo<TextBox>(f, "destRazao").Text, Campo<TextBox>(f, "destMun").Text));
                aviso = Clicar(Botao(f, "Transmitir GNRE"));
            }

            var g = repo.ObterCompleto(repo.Listar(null, 2).Single().Id)!;
            Assert.Equal(("Autorizada", chave, chave, 180.0), (g.Situacao, g.CteChave, g.DocOrigem, g.Valor));
            // A second query by the stored receipt must return the same control number, digitable
            // line and PDF that were saved.
            var portal = new GnreEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa()).ConsultarResultado(g.Recibo);
            Assert.Equal((portal.NumeroControle, portal.LinhaDigitavel, portal.PdfBase64), (g.NumeroControle, g.LinhaDigitavel, g.PdfBase64));
            Assert.Contains("Linha digitável:  " + portal.LinhaDigitavel, aviso);
            Assert.Contains(chave, g.XmlEnviado);

            using var lista = new GnresForm(s);
            lista.Show();
            Assert.Equal(portal.NumeroControle, Linha(lista, g.Id).Cells["NumeroControle"].Value);
            var pdf = Path.Combine(AppSettings.PastaDados, "GNRE", $"GNRE-MG-{g.NumeroControle}.pdf");
            File.Delete(pdf);   // a transmissão já abriu a guia uma vez
            // Because the file was just deleted, the byte comparison proves the button wrote the
            // portal's PDF again.
            Clicar(Botao(lista, "Abrir guia (PDF)"));
            Assert.Equal(Convert.FromBase64String(portal.PdfBase64), File.ReadAllBytes(pdf));
        });
    }

    [Fact]
    public void GnreAvulsa_SemODestinatarioQueAReceitaExige_RecusadaPeloPortalGravadaEExcluivel()
    {
        var s = Ambiente();
        var repo = new GnreRepositorio();
        Tela.Rodar(() =>
        {
            string aviso;
            using (var f = new NovaGnreForm(s))
            {
                f.Show();
                Campo<ComboBox>(f, "uf").SelectedItem = "MG";
                Receita(f, "100099");
                // só os campos que a receita 100099 exige em MG
                Assert.True(Campo<TextBox>(f, "destDoc").Visible && Campo<TextBox>(f, "docOrigem").Visible);
                Assert.False(Campo<TextBox>(f, "convenio").Visible || Campo<ComboBox>(f, "detalhamento").Visible);
                Campo<TextBox>(f, "docOrigem").Text = "35240122333444000172550010000012341000012345";
                Campo<TextBox>(f, "valorPrincipal").Text = "80,00";
                // The destination fields are left empty, so the portal refuses the guide.
                aviso = Clicar(Botao(f, "Transmitir GNRE"));
            }
            Assert.Contains("campo: contribuinteDestinatario", aviso);

            var g = repo.ObterCompleto(repo.Listar(null, 2).Single().Id)!;
            Assert.Equal("Rejeitada", g.Situacao);
            Assert.Contains("campo: contribuinteDestinatario", g.Motivo);
            // The rejected guide keeps its receipt but has neither a PDF nor a digitable line.
            Assert.NotEqual("", g.Recibo);
            Assert.Equal("", g.PdfBase64 + g.LinhaDigitavel);

            using var lista = new GnresForm(s);
            lista.Show();
            Linha(lista, g.Id);
            // Sim answers the confirmation with Yes, so the row is deleted.
            Clicar(Botao(lista, "Excluir"), Sim);
            Assert.Empty(repo.Listar(null, 2));
        });
    }

    [Fact]
    public void ConsultarResultado_GuiaEmProcessamentoAtualizadaPeloRecibo_EAutorizadaNaoSeExclui()
    {
        var s = Ambiente();
        var r = new GnreEmissaoService(s.Empresa, s.ParaConfiguracaoEmpresa()).Transmitir(new GnreEmissao
        {
            UfFavorecida = "GO", EmitCnpj = s.Empresa.Cnpj, EmitRazao = s.Empresa.RazaoSocial,
            Itens = { new GnreItemEmissao { Receita = "100099", DocOrigemTipo = "10", DocOrigemValor = "35240122333444000172550010000012341000012345", ValorPrincipal = 42m } },
        });
        var repo = new GnreRepositorio();
        // The guide goes through the service first, and the row is then stored as still processing
        // with only the receipt, so the list itself has to fetch the result.
        int id = repo.Inserir(new GnreArmazenado { UfFavorecida = "GO", Receita = "100099", Valor = 42, Situacao = "Em processamento", Recibo = r.Recibo, Ambiente = 2 });
        Tela.Rodar(() =>
        {
            using var lista = new GnresForm(s);
            lista.Show();
            Linha(lista, id);
            var aviso = Clicar(Botao(lista, "Consultar resultado"));

            var linha = Linha(lista, id);
            Assert.Equal(("Autorizada", r.NumeroControle), (linha.Cells["Situacao"].Value, linha.Cells["NumeroControle"].Value));
            var g = repo.ObterCompleto(id)!;
            Assert.Equal((r.LinhaDigitavel, r.CodigoBarras, r.PdfBase64), (g.LinhaDigitavel, g.CodigoBarras, g.PdfBase64));
            Assert.Contains(r.LinhaDigitavel, aviso);

            // um só aviso (MessageBox com o título da lista); se fosse a confirmação, o "Sim" excluiria
            Assert.Equal("GNRE — Guias de Recolhimento\n", Clicar(Botao(lista, "Excluir"), Sim));
            // The authorized guide must still exist, even though Sim would have answered a
            // confirmation with Yes.
            Assert.NotNull(repo.ObterCompleto(id));
        });
    }

    [Fact]
    public void TestarConexao_ListaAsReceitasDaUfEscolhida_OuAMensagemDoErro()
    {
        var s = Ambiente();
        // This responder answers the UF prompt. It acts only on a form with a direct child
        // ComboBox named uf, where it picks the UF and confirms; other dialogs get false and are
        // closed with OK.
        static Func<Form, bool> Uf(string uf) => f =>
        {
            if (f.Controls.OfType<ComboBox>().SingleOrDefault(c => c.Name == "uf") is not { } combo) return false;
            combo.SelectedItem = uf;
            f.DialogResult = DialogResult.OK;
            return true;
        };
        Tela.Rodar(() =>
        {
            using var lista = new GnresForm(s);
            lista.Show();
            var texto = Clicar(Botao(lista, "Testar conexão"), Uf("PE"));
            Assert.Contains("5 receita(s) da UF PE", texto);
            Assert.Contains("100110 — ICMS Substituição Tributária por Apuração", texto);

            // Changing the password on the same settings object makes the next connection test
            // fail, and its message must carry the error instead of a receipt list.
            s.CertificadoSenha = "errada";
            texto = Clicar(Botao(lista, "Testar conexão"), Uf("PE"));
            Assert.DoesNotContain("receita(s)", texto);
            Assert.Contains("credenciar o CNPJ", texto);
        });
    }
}
