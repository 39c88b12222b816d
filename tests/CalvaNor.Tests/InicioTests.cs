/*
 * Runs the real Program.Main through reflection on a fresh installation and plays the user with a
 * WinForms timer. Each new visible window is reported once, and the login is filled in and
 * submitted. When no new window has appeared for a while, the topmost one is closed so Main can
 * finish. The first test inspects the trial license, the logged user and the main window contents;
 * the second checks which window each command-line argument opens after login.
 */
using System.Reflection;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.App.Licenca;
using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>A abertura do programa (Program.Main) numa instalação nova: splash, avaliação, login e a janela de cada argumento.</summary>
public class InicioTests
{
    /// <summary>
    /// The type is looked up by name, and its Main, Licenca and UsuarioLogado members are read
    /// through reflection.
    /// </summary>
    internal static readonly Type Programa = typeof(MainForm).Assembly.GetType("CalvaNor.App.Program")!;

    /// <summary>
    /// Roda Program.Main(args) até o fim, como um usuário: no login entra com admin/admin; cada outra janela, na ordem
    /// em que aparece, vai a <paramref name="ver"/>; quando nada mais abre por um instante, fecha a de cima (a
    /// principal por último). Devolve as janelas vistas.
    /// </summary>
    private static List<Form> Iniciar(string[] args, Action<Form>? ver = null)
    {
        var vistas = new List<Form>();
        int parado = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Only visible, live windows count, and the splash is ignored, so it is neither
            // reported nor closed.
            var abertas = Application.OpenForms.Cast<Form>().Where(j => j.Visible && !j.IsDisposed && j is not SplashForm).ToList();
            var nova = abertas.FirstOrDefault(j => !vistas.Contains(j));
            if (nova != null)
            {
                vistas.Add(nova);
                parado = 0;
                // The work is queued with BeginInvoke, so the tick handler returns before ver runs
                // and before the login button is clicked.
                nova.BeginInvoke(new Action(() =>
                {
                    ver?.Invoke(nova);
                    if (nova is not LoginForm) return;
                    nova.Controls.Find("txtUsuario", true)[0].Text = "admin";
                    nova.Controls.Find("txtSenha", true)[0].Text = "admin";
                    ((Button)nova.Controls.Find("btnEntrar", true)[0]).PerformClick();
                }));
            }
            else if (abertas.Count > 0 && ++parado >= 8)
            {
                // Eight quiet ticks of 50 ms, about 400 ms with no new window, close the last form
                // in Application.OpenForms. The counter then restarts, so the next window waits
                // again.
                parado = 0;
                var topo = abertas.Last();
                topo.BeginInvoke(new Action(topo.Close));
            }
        };
        timer.Start();
        // The collection expression wraps args in an object array, so the string array is passed
        // as Main's single parameter. Any exception from Main is rethrown unwrapped, with its
        // original stack trace.
        try { Programa.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args]); }
        catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException!).Throw(); }
        timer.Stop();
        return vistas;
    }

    [Fact]
    public void Inicio_InstalacaoNova_AvaliacaoLoginETelaPrincipalQueAbreAsConfiguracoes()
    {
        DadosIsolados.NovaRaiz();
        Rodar(() =>
        {
            bool splashNoLogin = true;
            string titulo = "", status = "";
            string[] abas = [], colunas = [], kpis = [];
            var vistas = Iniciar([], j =>
            {
                // This is recorded when the login appears, because the splash must already be
                // closed by then.
                if (j is LoginForm) splashNoLogin = Application.OpenForms.OfType<SplashForm>().Any();
                if (j is not MainForm m) return;
                titulo = m.Text;
                // Ribbon tabs and KPI cards are found by type name, and only visible cards are
                // read.
                abas = Todos(m).OfType<Label>().Where(l => l.Parent?.Parent?.GetType().Name == "RibbonBar").Select(l => l.Text).ToArray();
                kpis = Todos(m).Where(k => k.GetType().Name == "KpiCard" && k.Visible).Select(k => Campo<string>(k, "_titulo") + " " + Campo<string>(k, "_valor")).ToArray();
                colunas = Campo<DataGridView>(m, "_grid").Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray();
                status = string.Join(" | ", Todos(m).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));
            });

            // A fresh installation opens the settings window right after the main window.
            Assert.Equal(["LoginForm", "MainForm", "ConfiguracoesForm"], vistas.Select(j => j.GetType().Name));
            Assert.False(splashNoLogin);
            var licenca = (LicencaManager)Programa.GetProperty("Licenca")!.GetValue(null)!;
            // A new installation starts in trial with 7 days, which the main window title must
            // also show.
            Assert.Equal((EstadoLicenca.Trial, 7), (licenca.Estado, licenca.DiasRestantes));
            Assert.EndsWith("Avaliação: 7 dia(s) restantes", titulo);
            Assert.Equal("admin", ((CalvaNor.Core.Auth.Usuario)Programa.GetProperty("UsuarioLogado")!.GetValue(null)!).Login);
            Assert.Equal(["Menu", "Cadastros", "Geral", "Sistema", "Relatórios"], abas);
            Assert.Equal(["Conhecimentos 0", "Autorizados 0", "Valor autorizado R$ 0", "Manifestos MDF-e 0"], kpis);
            Assert.Contains("Situação", colunas);
            Assert.Contains("Tipo de Emissão: NORMAL", status);
            Assert.Contains("Certificado: não configurado", status);
        });
    }

    [Fact]
    public void Argumentos_AbremSuaJanelaDepoisDoLogin_DesconhecidoAbreATelaPrincipal()
    {
        DadosIsolados.NovaRaiz();
        var esperado = new (string Arg, Type Janela)[]
        {
            ("clientes", typeof(ClientesForm)), ("veiculos", typeof(VeiculosForm)), ("motoristas", typeof(MotoristasForm)),
            ("novo", typeof(NovoConhecimentoForm)), ("cteos", typeof(NovoCteOsForm)), ("listacteos", typeof(CteOsForm)),
            ("cce", typeof(NovaCorrecaoForm)), ("mdfe", typeof(MdfesForm)), ("novomdfe", typeof(NovoMdfeForm)),
            ("gnre", typeof(GnresForm)), ("novagnre", typeof(NovaGnreForm)), ("cadastro", typeof(ConsultaCadastroForm)),
            ("distribuicao", typeof(DistribuicaoForm)), ("cidades", typeof(MunicipioPickerForm)), ("CFOP", typeof(ReferenciasForm)),
            ("frete", typeof(FreteForm)), ("usuarios", typeof(UsuariosForm)), ("relatorio", typeof(MainForm)),
        };
        // Each argument gets a whole program run of its own. The login must come first and the
        // expected window second, and the failure message lists the windows seen.
        foreach (var (arg, janela) in esperado)
        {
            List<string> vistas = [];
            Rodar(() => vistas = Iniciar([arg]).Select(j => j.GetType().Name).ToList());
            Assert.True(vistas.Count >= 2 && vistas[0] == "LoginForm" && vistas[1] == janela.Name, $"{arg}: {string.Join(", ", vistas)}");
        }
    }
}
