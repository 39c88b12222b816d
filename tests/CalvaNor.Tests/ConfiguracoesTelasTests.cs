/*
 * Drives the settings, SEFAZ status and about dialogs through the Tela helpers inside Tela.Rodar,
 * reading and setting controls by their field names. The CNPJ test uses the shared
 * ConsultasWebTests.Substituto fixture, pointing CnpjUrl at its Url. The settings test saves
 * values in the root company, then activates a new branch folder and expects blank fields there,
 * then activates the root again and expects the saved values back. Those assertions rely on
 * AppSettings.Carregar giving different results after each EmpresaContexto.Ativar, so the order of
 * those steps matters.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.App.Licenca;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Tests;

/// <summary>Telas do Sistema (Configurações, Status da SEFAZ, Sobre) sob Xvfb, usadas como um usuário.</summary>
public class ConfiguracoesTelasTests : IClassFixture<ConsultasWebTests.Substituto>
{
    /// <summary>
    /// Holds the shared stub process; only its Url is used, in the CNPJ lookup test.
    /// </summary>
    private readonly ConsultasWebTests.Substituto _web;

    public ConfiguracoesTelasTests(ConsultasWebTests.Substituto web) => _web = web;

    [Fact]
    public void Configuracoes_GravadasERelidasPorEmpresa_CertificadoInstaladoEmailEIbsCbs()
    {
        // The root path is kept so the test can return to this company after visiting the branch.
        var raiz = DadosIsolados.NovoBanco();
        EmpresaContexto.Inicializar();
        // The certificate goes into the current user's personal store so that the _certInstalado
        // combo can list it.
        var cert = new X509Certificate2(FiscalTeste.Certificado(), "1234");
        using (var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            loja.Open(OpenFlags.ReadWrite);
            loja.Add(cert);
        }
        // Settings hold 40 as the last number, but a stored CT-e has number 57. The form is
        // expected to show 57, so the field follows the stored CT-e rather than the saved setting.
        new AppSettings { UltimoNumeroCte = 40 }.Salvar();
        new CteRepositorio().Inserir(new CteArmazenado { Numero = 57, Serie = 1, Ambiente = (int)TipoAmbiente.Homologacao });
        // Adicionar returns the branch whose Pasta is activated later to check that it starts
        // empty.
        var filial = RegistroEmpresas.Carregar().Adicionar("Filial");

        Tela.Rodar(() =>
        {
            using (var f = new ConfiguracoesForm(AppSettings.Carregar()))
            {
                Tela.Abrir(f);
                Assert.Equal(57m, Tela.Campo<NumericUpDown>(f, "_ultimo").Value);
                Tela.Campo<TextBox>(f, "_cnpj").Text = "11.222.333/0001-81";
                Tela.Campo<TextBox>(f, "_razao").Text = "Transportes Modelo Ltda";
                Tela.Campo<ComboBox>(f, "_uf").SelectedItem = "SP";
                // Index 1 is read back as TipoAmbiente.Producao in the assertion on the reloaded
                // settings.
                Tela.Campo<ComboBox>(f, "_ambiente").SelectedIndex = 1;
                var certs = Tela.Campo<ComboBox>(f, "_certInstalado");
                // The item is chosen by its text prefix; Single fails if no installed certificate,
                // or more than one, matches.
                certs.SelectedItem = certs.Items.Cast<object>().Single(i => i.ToString()!.StartsWith("TRANSPORTES-TESTE"));
                Tela.Campo<TextBox>(f, "_smtp").Text = "smtp.transportadora.test";
                Tela.Campo<NumericUpDown>(f, "_porta").Value = 465;
                Tela.Campo<TextBox>(f, "_remetente").Text = "cte@transportadora.test";
                Tela.Campo<CheckBox>(f, "_ibsUsar").Checked = true;
                Tela.Campo<NumericUpDown>(f, "_aliqCbs").Value = 0.9m;
                Tela.Botao(f, "Gravar").PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
                // Without this call, the reload below would not see the values entered on the
                // form.
                f.Settings.Salvar();   // como a tela principal faz com o OK
            }

            // In the branch, company name and SMTP are empty, IBS is unchecked and the certificate
            // combo sits at index 0.
            EmpresaContexto.Ativar(filial.Pasta);
            using (var f = new ConfiguracoesForm(AppSettings.Carregar()))
            {
                Tela.Abrir(f);
                Assert.Equal(("", "", false, 0), (Tela.Campo<TextBox>(f, "_razao").Text, Tela.Campo<TextBox>(f, "_smtp").Text,
                    Tela.Campo<CheckBox>(f, "_ibsUsar").Checked, Tela.Campo<ComboBox>(f, "_certInstalado").SelectedIndex));
            }

            EmpresaContexto.Ativar(raiz);
            var lidas = AppSettings.Carregar();
            Assert.True(lidas.ConfiguracaoConcluida);
            // Choosing an installed certificate stores its thumbprint and leaves
            // CertificadoArquivo empty. Index 1 became Producao, and 57 was kept as the last
            // number.
            Assert.Equal((cert.Thumbprint, "", TipoAmbiente.Producao, 57), (lidas.CertificadoSerialOuThumbprint, lidas.CertificadoArquivo, lidas.Ambiente, lidas.UltimoNumeroCte));
            using (var f = new ConfiguracoesForm(lidas))
            {
                Tela.Abrir(f);
                // Reopening with the saved settings must select the same installed certificate
                // again.
                Assert.StartsWith("TRANSPORTES-TESTE", Tela.Campo<ComboBox>(f, "_certInstalado").SelectedItem!.ToString());
                Assert.Equal(("Transportes Modelo Ltda", "11.222.333/0001-81", "smtp.transportadora.test", 465m, true, 0.9m),
                    (Tela.Campo<TextBox>(f, "_razao").Text, Tela.Campo<TextBox>(f, "_cnpj").Text, Tela.Campo<TextBox>(f, "_smtp").Text,
                     Tela.Campo<NumericUpDown>(f, "_porta").Value, Tela.Campo<CheckBox>(f, "_ibsUsar").Checked, Tela.Campo<NumericUpDown>(f, "_aliqCbs").Value));
            }
        });
    }

    [Fact]
    public void Configuracoes_ConsultaDoCnpjPreencheAEmpresa_CnpjDesconhecidoAvisado()
    {
        DadosIsolados.NovoBanco();
        // The {0} placeholder receives the CNPJ being looked up.
        new AppSettings { CnpjUrl = _web.Url + "api/cnpj/v1/{0}" }.Salvar();
        Tela.Rodar(() =>
        {
            using var f = new ConfiguracoesForm(AppSettings.Carregar());
            Tela.Abrir(f);
            var cnpj = Tela.Campo<TextBox>(f, "_cnpj");
            var botao = Tela.Botao(f, "Consultar CNPJ");
            cnpj.Text = "11.222.333/0001-81";
            botao.PerformClick();
            // The test waits for the button to be enabled again and treats that as the end of the
            // lookup before reading the fields.
            Tela.Esperar(() => botao.Enabled);
            // The street joins the stub's type and name ("AVENIDA" + "PAULISTA"), and the phone
            // comes from ddd_telefone_1.
            Assert.Equal(("TRANSPORTES MODELO LTDA", "AVENIDA PAULISTA", "1000", "BELA VISTA", "01310100", "SP", "SAO PAULO", "3550308", "1133334444"),
                (Tela.Campo<TextBox>(f, "_razao").Text, Tela.Campo<TextBox>(f, "_lgr").Text, Tela.Campo<TextBox>(f, "_nro").Text,
                 Tela.Campo<TextBox>(f, "_bairro").Text, Tela.Campo<TextBox>(f, "_cep").Text, Tela.Campo<ComboBox>(f, "_uf").SelectedItem,
                 Tela.Campo<TextBox>(f, "_mun").Text, Tela.Campo<TextBox>(f, "_codMun").Text, Tela.Campo<TextBox>(f, "_fone").Text));

            // This CNPJ is absent from the stub's data file.
            cnpj.Text = "99.888.777/0001-66";
            var janelas = Tela.Respondendo(() => { botao.PerformClick(); Tela.Esperar(() => botao.Enabled); });
            Assert.Contains(janelas, j => j.Contains("Não foi possível consultar o CNPJ: CNPJ não encontrado na Receita."));
            // A failed lookup leaves the fields filled by the previous successful one unchanged.
            Assert.Equal("TRANSPORTES MODELO LTDA", Tela.Campo<TextBox>(f, "_razao").Text);
        });
    }

    [Fact]
    public void StatusSefaz_MostraAResposta_EFalhaDaConsulta()
    {
        var cfg = FiscalTeste.Configurar();
        Tela.Rodar(() =>
        {
            // The form starts the query itself and shows "Consultando…" until the delegate
            // returns.
            using (var f = new StatusSefazForm("SP", true, () => new SefazService(cfg).ConsultarStatus()))
            {
                Tela.Abrir(f);
                var situacao = Tela.Campo<Label>(f, "_situacao");
                Tela.Esperar(() => situacao.Text != "Consultando…");
                Assert.Equal("●  Serviço em operação", situacao.Text);
                // The detail line begins with the cStat code and the SEFAZ reason.
                Assert.StartsWith("cStat 107 — Serviço em Operação", Tela.Campo<Label>(f, "_detalhe").Text);
            }
            // The test never creates this file, so building the SOAP request must fail for lack of
            // a certificate.
            var semCertificado = new ConfiguracaoEmpresa { CertificadoArquivo = Path.Combine(Path.GetTempPath(), "nao-existe.pfx") };
            using (var f = new StatusSefazForm("SP", false, () => new SefazService(semCertificado).ConsultarStatus()))
            {
                Tela.Abrir(f);
                var situacao = Tela.Campo<Label>(f, "_situacao");
                Tela.Esperar(() => situacao.Text != "Consultando…");
                Assert.Equal("●  Não foi possível consultar", situacao.Text);
                // Any non-empty detail is accepted, whatever error text the failure produced.
                Assert.NotEqual("", Tela.Campo<Label>(f, "_detalhe").Text);
            }
        });
    }

    [Fact]
    public void Sobre_MostraVersaoESituacaoDaLicenca()
    {
        Tela.Rodar(() =>
        {
            // Sets up the installation's licence state before the form reads it.
            MainFormTests.LicencaDaInstalacao();
            using var f = new SobreForm();
            Tela.Abrir(f);
            // Finds a label by its Name among all controls on the form; Single fails if none or
            // several match.
            string Texto(string nome) => Tela.Todos(f).OfType<Label>().Single(l => l.Name == nome).Text;
            // The version shows three components, e.g. "Versão 1.2.3".
            Assert.Equal("Versão " + AtualizacaoService.VersaoAtual.ToString(3), Texto("versao"));
            var lic = new LicencaManager();
            Assert.Equal(EstadoLicenca.Trial, lic.Estado);
            // The text is built from DiasRestantes of a fresh LicencaManager, so it matches
            // whatever count the trial has left.
            Assert.Equal($"Avaliação: {lic.DiasRestantes} dia(s) restantes", Texto("licenca"));
        });
    }
}
