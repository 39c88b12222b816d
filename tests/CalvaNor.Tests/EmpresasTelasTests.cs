/*
 * Exercises the multi-company screen through its buttons and dialogs. One test creates a second
 * company, activates it, renames it, and checks that the active and the principal company refuse
 * deletion. The other deletes companies with and without erasing their data. The form only reports
 * the chosen company through TrocarPara; Trocar repeats what the main screen does with it. The
 * order matters: activate the folder, initialize its database, then record it as active in the
 * registry. Results are checked both on screen and in the reloaded registry, folders and backup
 * files.
 */
using System.IO.Compression;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.Tests;

/// <summary>A tela de Empresas (multi-CNPJ) sob Xvfb, usada como um usuário.</summary>
public class EmpresasTelasTests
{
    /// <summary>O que a tela principal faz com <see cref="EmpresasForm.TrocarPara"/>: ativa a pasta, abre o banco e grava a ativa.</summary>
    private static void Trocar(PerfilEmpresa p)
    {
        EmpresaContexto.Ativar(p.Pasta);
        // The database is initialized only after the folder is activated, so it is created inside
        // the chosen company's folder.
        Db.Inicializar();
        var reg = RegistroEmpresas.Carregar();
        reg.AtivaId = p.Id;
        reg.Salvar();
    }

    private static void Selecionar(EmpresasForm f, string nome)
    {
        var grid = Tela.Todos(f).OfType<DataGridView>().Single();
        // Makes the row with the given name current so that Renomear and Excluir act on that
        // company.
        grid.CurrentCell = Tela.Linha(grid, nome).Cells[0];
    }

    [Fact]
    public void Empresas_CriaSegunda_TrocaParaElaComBancoProprio_Renomeia_AAtivaEAPrincipalNaoSeExcluem()
    {
        DadosIsolados.NovoBanco();
        // The registry is created with the principal company, which already holds one customer.
        EmpresaContexto.Inicializar();
        new ClienteRepositorio().Inserir(new Cliente { RazaoSocial = "Cliente da principal", CpfCnpj = "22333444000172" });
        Tela.Rodar(() =>
        {
            PerfilEmpresa? escolhida;
            using (var f = new EmpresasForm())
            {
                Tela.Abrir(f);
                Tela.Respondendo(() => Tela.Botao(f, "Nova empresa").PerformClick(), j =>
                {
                    if (j.Text != "Nova empresa") return;
                    Tela.Todos(j).OfType<TextBox>().Single().Text = "Filial Sul";
                    Tela.Botao(j, "OK").PerformClick();
                });
                // Two rows: the principal and the newly created company.
                Assert.Equal(2, Tela.Todos(f).OfType<DataGridView>().Single().Rows.Count);
                Tela.Botao(f, "Ativar").PerformClick();
                // Ativar closes the form with OK and does not switch itself; the chosen profile is
                // only exposed through TrocarPara.
                Assert.Equal(DialogResult.OK, f.DialogResult);
                escolhida = f.TrocarPara;
            }
            Assert.Equal("Filial Sul", escolhida!.Nome);
            Trocar(escolhida);
            // The new company's own database is empty, so the principal's customer is not visible
            // there.
            Assert.Empty(new ClienteRepositorio().Listar());
            Assert.True(File.Exists(Path.Combine(escolhida.Pasta, "calvanor.db")));

            using (var f = new EmpresasForm())
            {
                Tela.Abrir(f);
                Selecionar(f, "Filial Sul");
                Tela.Respondendo(() => Tela.Botao(f, "Renomear").PerformClick(), j =>
                {
                    if (j.Text != "Renomear empresa") return;
                    Tela.Todos(j).OfType<TextBox>().Single().Text = "Filial Sul Ltda";
                    Tela.Botao(j, "OK").PerformClick();
                });
                // The renamed company is still the active one, so deleting it is refused.
                var janelas = Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick());
                Assert.Contains(janelas, j => j.Contains("A empresa ativa não pode ser excluída."));
                Selecionar(f, "Empresa principal");
                janelas = Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick());
                Assert.Contains(janelas, j => j.Contains("A empresa principal não pode ser excluída."));
                // Neither refusal goes on to the confirmation dialog.
                Assert.DoesNotContain(janelas, j => j.StartsWith("Excluir empresa"));
                // Nothing was activated in this session, so TrocarPara stays null.
                Assert.Null(f.TrocarPara);
            }
            var reg = RegistroEmpresas.Carregar();
            Assert.Equal(new[] { "Empresa principal", "Filial Sul Ltda" }, reg.Empresas.Select(e => e.Nome));
            Assert.Equal(escolhida.Id, reg.AtivaId);
        });
    }

    [Fact]
    public void Empresas_ApagarDadosSoComONomeExatoEDepoisDeUmBackup_SemMarcarSoSaiDaLista()
    {
        var raiz = DadosIsolados.NovoBanco();
        EmpresaContexto.Inicializar();
        var reg = RegistroEmpresas.Carregar();
        var norte = reg.Adicionar("Filial Norte");
        var leste = reg.Adicionar("Filial Leste");
        // The Norte company gets its own database with one customer, then the root is activated
        // again so the screen opens from the principal.
        EmpresaContexto.Ativar(norte.Pasta);
        Db.Inicializar();
        new ClienteRepositorio().Inserir(new Cliente { RazaoSocial = "Cliente do norte" });
        EmpresaContexto.Ativar(raiz);

        Tela.Rodar(() =>
        {
            using var f = new EmpresasForm();
            Tela.Abrir(f);
            Selecionar(f, "Filial Norte");
            var janelas = Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick(), j =>
            {
                if (j.Text != "Excluir empresa" || !Tela.Todos(j).OfType<CheckBox>().Any()) return;   // não o aviso de mesmo título
                Tela.Campo<CheckBox>(j, "_apagar").Checked = true;
                // A partial name is rejected first with a message; only the exact name then lets
                // the erase go ahead.
                Tela.Campo<TextBox>(j, "_nome").Text = "Filial";
                Tela.Botao(j, "Excluir").PerformClick();
                Tela.Campo<TextBox>(j, "_nome").Text = "Filial Norte";
                Tela.Botao(j, "Excluir").PerformClick();
            });
            Assert.Contains(janelas, j => j.Contains("O nome digitado não confere com o da empresa."));
            Assert.Contains(janelas, j => j.Contains("Os dados de \"Filial Norte\" foram apagados."));

            Selecionar(f, "Filial Leste");
            Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick(), j =>
            {
                // Leste is deleted with the erase box left unchecked, so it only leaves the
                // registry.
                if (j.Text == "Excluir empresa" && Tela.Todos(j).OfType<CheckBox>().Any()) Tela.Botao(j, "Excluir").PerformClick();
            });
        });

        // The erased company's folder is gone, and a zip of it named with its Id and "excluida"
        // was written under Backup first, containing its database.
        Assert.False(Directory.Exists(norte.Pasta));
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(raiz, "Backup"), $"CalvaNor-{norte.Id}-excluida-*.zip"));
        using (var zip = ZipFile.OpenRead(backup))
            Assert.NotNull(zip.GetEntry("calvanor.db"));
        // The folder of the company removed without erasing is still on disk.
        Assert.True(Directory.Exists(leste.Pasta));
        Assert.Equal(new[] { "principal" }, RegistroEmpresas.Carregar().Empresas.Select(e => e.Id));
    }
}
