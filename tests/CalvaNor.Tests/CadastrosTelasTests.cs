/*
 * Drives the register screens in a live Windows Forms message loop, typing and clicking as a user
 * would and then checking the repositories. Each test calls DadosIsolados.NovoBanco, then runs its
 * body through Tela.Rodar on a pt-BR STA thread. Forms are opened with Tela.Abrir and their
 * private fields are reached by name. Every modal window a click raises goes through
 * Tela.Respondendo, which records its text and closes it, so validation messages are asserted from
 * that record and confirmations are answered by setting DialogResult.
 */
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Dapper;
using CalvaNor.App;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.Tests;

/// <summary>Cadastros (clientes, seguradoras, CFOP e países) nas telas de verdade, sob Xvfb, usadas como um usuário.</summary>
public class CadastrosTelasTests
{
    [Fact]
    public void Clientes_NovoComCpfEComCnpj_BuscaPorNomeEDocumento_AlteraEExclui()
    {
        DadosIsolados.NovoBanco();
        var repo = new ClienteRepositorio();
        Tela.Rodar(() =>
        {
            using var f = new ClientesForm(false);
            Tela.Abrir(f);
            var grid = Tela.Todos(f).OfType<DataGridView>().Single();

            // The first Gravar with a six-character document raises a validation box. The
            // responder ignores anything but ClienteEditForm, so that box is only recorded and
            // closed, and the edit form stays open for the corrected CPF and the second Gravar.
            var janelas = Tela.Respondendo(() => Tela.Botao(f, "Novo").PerformClick(), j =>
            {
                if (j is not ClienteEditForm e) return;
                Tela.Campo<TextBox>(e, "_doc").Text = "123.456";
                Tela.Campo<TextBox>(e, "_nome").Text = "Maria Oliveira";
                Tela.Botao(e, "Gravar").PerformClick();
                Tela.Campo<TextBox>(e, "_doc").Text = "123.456.789-09";
                Tela.Campo<ComboBox>(e, "_uf").SelectedItem = "PA";
                Tela.Campo<TextBox>(e, "_mun").Text = "Belém";
                Tela.Botao(e, "Gravar").PerformClick();
            });
            Assert.Contains(janelas, j => j.Contains("Informe o CPF (11 dígitos) ou o CNPJ (14 caracteres)."));
            Tela.Respondendo(() => Tela.Botao(f, "Novo").PerformClick(), j =>
            {
                if (j is not ClienteEditForm e) return;
                Tela.Campo<TextBox>(e, "_doc").Text = "22.333.444/0001-72";
                Tela.Campo<TextBox>(e, "_ie").Text = "222333444555";
                Tela.Campo<TextBox>(e, "_nome").Text = "Indústria Alfa SA";
                Tela.Campo<CheckBox>(e, "_exped").Checked = true;
                Tela.Botao(e, "Gravar").PerformClick();
            });
            // Lookups pass digits only although masked text was typed. The person type follows the
            // document: the 11-digit CPF gives "F" and the 14-character CNPJ gives "J".
            var pf = repo.ObterPorDocumento("12345678909")!;
            var pj = repo.ObterPorDocumento("22333444000172")!;
            Assert.Equal(("F", "Maria Oliveira", "Belém", "PA"), (pf.TipoPessoa, pf.RazaoSocial, pf.Municipio, pf.Uf));
            Assert.Equal(("J", "Indústria Alfa SA", "222333444555", true), (pj.TipoPessoa, pj.RazaoSocial, pj.InscricaoEstadual, pj.EhExpedidor));
            Assert.Equal(2, grid.Rows.Count);

            var busca = Tela.Campo<TextBox>(f, "_busca");
            // Setting Text filters the grid at once, with no click. The search ignores accents and
            // case ("industria" finds "Indústria") and also accepts a masked partial CPF.
            busca.Text = "industria";
            Assert.Equal("Indústria Alfa SA", Assert.Single(Tela.Linhas<Cliente>(grid)).RazaoSocial);
            busca.Text = "123.456.789";
            Assert.Equal("Maria Oliveira", Assert.Single(Tela.Linhas<Cliente>(grid)).RazaoSocial);

            // After the CPF search only Maria is listed, so row 0 is the record that Alterar and
            // then Excluir act on.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            string docMostrado = "";
            Tela.Respondendo(() => Tela.Botao(f, "Alterar").PerformClick(), j =>
            {
                if (j is not ClienteEditForm e) return;
                docMostrado = Tela.Campo<TextBox>(e, "_doc").Text;
                Tela.Campo<TextBox>(e, "_fone").Text = "(91) 3222-1111";
                Tela.Botao(e, "Gravar").PerformClick();
            });
            Assert.Equal(("123.456.789-09", "(91) 3222-1111"), (docMostrado, repo.ObterPorId(pf.Id)!.Telefone));

            // Any window Excluir opens is answered Yes. Indústria surviving shows that only the
            // current row was deleted.
            Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
            Assert.Equal("Indústria Alfa SA", Assert.Single(repo.Listar()).RazaoSocial);
        });
    }

    [Fact]
    public void Clientes_ModoSeletorDevolveOEscolhido()
    {
        DadosIsolados.NovoBanco();
        var repo = new ClienteRepositorio();
        repo.Inserir(new Cliente { RazaoSocial = "Comércio Beta Ltda", CpfCnpj = "33444555000163", Municipio = "Belo Horizonte", Uf = "MG" });
        repo.Inserir(new Cliente { RazaoSocial = "Atacado Gama Ltda", CpfCnpj = "44555666000154" });
        Tela.Rodar(() =>
        {
            using var f = new ClientesForm(selecionarParaLancamento: true);
            Tela.Abrir(f);
            var grid = Tela.Todos(f).OfType<DataGridView>().Single();
            // The row is found by its cell value rather than its position, so the check does not
            // depend on list order.
            grid.CurrentCell = Tela.Linha(grid, "Comércio Beta Ltda").Cells[0];
            Tela.Botao(f, "Selecionar").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal(("Comércio Beta Ltda", "33444555000163", "Belo Horizonte"),
                (f.ClienteSelecionado!.RazaoSocial, f.ClienteSelecionado.CpfCnpj, f.ClienteSelecionado.Municipio));
        });
    }

    [Fact]
    public void Clientes_BuscaQueEncolheALista_AbaixoDaLinhaSelecionada_MantemAJanela()
    {
        DadosIsolados.NovoBanco();
        var repo = new ClienteRepositorio();
        foreach (var nome in new[] { "Alfa Ltda", "Beta Ltda", "Gama Ltda" }) repo.Inserir(new Cliente { RazaoSocial = nome });
        Tela.Rodar(() =>
        {
            using var f = new ClientesForm();
            Tela.Abrir(f);
            var grid = Tela.Todos(f).OfType<DataGridView>().Single();
            // The third row is made current, then the filter shrinks the list to one row, removing
            // the current row from under the grid. DoEvents lets queued handlers run; the body
            // must finish without an exception, with row 0 current.
            grid.CurrentCell = grid.Rows[2].Cells[0];
            Tela.Campo<TextBox>(f, "_busca").Text = "alfa";
            Application.DoEvents();
            Assert.Equal("Alfa Ltda", Assert.Single(Tela.Linhas<Cliente>(grid)).RazaoSocial);
            Assert.Equal(0, grid.CurrentCell.RowIndex);
        });
    }

    [Fact]
    public void Seguradoras_NovaAlteraBuscaExcluiESelecionaParaOMdfe()
    {
        DadosIsolados.NovoBanco();
        var repo = new SeguradoraRepositorio();
        repo.Inserir(new Seguradora { Nome = "Seguros Rota Norte", Cnpj = "55666777000145", Apolice = "RCTRC-2024-1" });
        Tela.Rodar(() =>
        {
            using (var f = new SeguradorasForm(false))
            {
                Tela.Abrir(f);
                var grid = Tela.Todos(f).OfType<DataGridView>().Single();
                var janelas = Tela.Respondendo(() => Tela.Botao(f, "Novo").PerformClick(), j =>
                {
                    if (j is not SeguradoraEditForm e) return;
                    // Gravar is clicked once on the empty form to raise the required-name message
                    // before the fields are filled.
                    Tela.Botao(e, "Gravar").PerformClick();
                    Tela.Campo<TextBox>(e, "_nome").Text = "Carga Segura SA";
                    Tela.Campo<TextBox>(e, "_cnpj").Text = "66.777.888/0001-36";
                    Tela.Campo<TextBox>(e, "_apolice").Text = "APL-777";
                    Tela.Botao(e, "Gravar").PerformClick();
                });
                Assert.Contains(janelas, j => j.Contains("Informe o nome da seguradora."));
                // The CNPJ typed with its mask comes back from the repository as digits only.
                Assert.Equal(("66777888000136", "APL-777"), (repo.Listar("Carga").Single().Cnpj, repo.Listar("Carga").Single().Apolice));

                // The search also matches the policy number, in any case.
                Tela.Campo<TextBox>(f, "_busca").Text = "apl-7";
                Assert.Equal("Carga Segura SA", Assert.Single(Tela.Linhas<Seguradora>(grid)).Nome);
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Tela.Respondendo(() => Tela.Botao(f, "Alterar").PerformClick(), j =>
                {
                    if (j is not SeguradoraEditForm e) return;
                    Tela.Campo<TextBox>(e, "_descricao").Text = "Apólice anual da frota";
                    Tela.Botao(e, "Gravar").PerformClick();
                });
                Assert.Equal("Apólice anual da frota", repo.Listar("Carga").Single().Descricao);

                Tela.Campo<TextBox>(f, "_busca").Text = "norte";
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Tela.Respondendo(() => Tela.Botao(f, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
                Assert.Equal("Carga Segura SA", Assert.Single(repo.Listar()).Nome);
            }

            // After the delete only Carga Segura is left. Selecionar is clicked without choosing a
            // row, so the grid's default current row must be that record.
            using var seletor = new SeguradorasForm(true);
            Tela.Abrir(seletor);
            Tela.Botao(seletor, "Selecionar").PerformClick();
            Assert.Equal((DialogResult.OK, "APL-777"), (seletor.DialogResult, seletor.SeguradoraSelecionada!.Apolice));
        });
    }

    [Fact]
    public void Referencias_CfopEPaisesListadosEFiltradosPelaBusca()
    {
        DadosIsolados.NovoBanco();
        using (var cn = Db.Abrir())
        {
            // Sem o arquivo de referências no ambiente de teste as tabelas começam vazias.
            if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Cfops") == 0)
                cn.Execute("INSERT INTO Cfops (Codigo, Descricao) VALUES (@c, @d)", new[]
                {
                    new { c = "5353", d = "Prestação de serviço de transporte a estabelecimento comercial" },
                    new { c = "6353", d = "Prestação de serviço de transporte a estabelecimento comercial" },
                    new { c = "5102", d = "Venda de mercadoria adquirida ou recebida de terceiros" },
                });
            if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Paises") == 0)
                cn.Execute("INSERT INTO Paises (Codigo, Nome) VALUES (@c, @n)", new[]
                {
                    new { c = "1058", n = "BRASIL" }, new { c = "0639", n = "ARGENTINA" }, new { c = "5860", n = "PARAGUAI" },
                });
        }
        Tela.Rodar(() =>
        {
            using (var f = new ReferenciasForm(ReferenciasForm.Tipo.Cfop))
            {
                Tela.Abrir(f);
                var grid = Tela.Todos(f).OfType<DataGridView>().Single();
                int todos = grid.Rows.Count;
                Tela.Campo<TextBox>(f, "_busca").Text = "transporte a estabelecimento comercial";
                var achados = Tela.Linhas<Cfop>(grid);
                // At least 5353 and 6353 match the description. The upper bound of all rows minus
                // one proves the filter dropped at least one row.
                Assert.InRange(achados.Count, 2, todos - 1);
                // Cells["Descricao"] needs a grid column with that name. Tela.Linha throws,
                // listing every cell, if no cell holds exactly "6353".
                Assert.Equal("Prestação de serviço de transporte a estabelecimento comercial", Tela.Linha(grid, "6353").Cells["Descricao"].Value);
            }
            using (var f = new ReferenciasForm(ReferenciasForm.Tipo.Pais))
            {
                Tela.Abrir(f);
                var grid = Tela.Todos(f).OfType<DataGridView>().Single();
                Assert.True(grid.Rows.Count >= 3);
                Tela.Campo<TextBox>(f, "_busca").Text = "argentina";
                // Codes are compared as strings, so the leading zero of 0639 has to survive.
                Assert.Equal("0639", Assert.Single(Tela.Linhas<Pais>(grid)).Codigo);
            }
        });
    }
}

/// <summary>
/// Usar uma tela como um usuário: abrir sob Xvfb numa thread de interface (pt-BR), achar campos e
/// botões, e responder às janelas modais que abrirem no meio (um timer as entrega ao teste e as fecha).
/// </summary>
internal static class Tela
{
    /// <summary>
    /// Reads a private instance field by name through reflection, so only fields declared on the
    /// form's own runtime class are found. A wrong name fails with a NullReferenceException rather
    /// than a clear message.
    /// </summary>
    public static T Campo<T>(object form, string nome)
        => (T)form.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Walks the control tree depth first, giving each child before its own descendants; the root
    /// itself is not included.
    /// </summary>
    public static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => Todos(x).Prepend(x));

    public static Button Botao(Control raiz, string texto) => Todos(raiz).OfType<Button>().First(b => b.Text.Trim() == texto);

    /// <summary>
    /// Reads the bound objects back from the rows, so the grid must be data-bound to items of type
    /// T.
    /// </summary>
    public static List<T> Linhas<T>(DataGridView g) => g.Rows.Cast<DataGridViewRow>().Select(r => (T)r.DataBoundItem).ToList();

    /// <summary>
    /// Matches with object.Equals, so a cell holding a number never equals the string. The
    /// exception lists every cell value to show what the grid did hold.
    /// </summary>
    public static DataGridViewRow Linha(DataGridView g, string texto)
        => g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells.Cast<DataGridViewCell>().Any(c => Equals(c.Value, texto)))
           ?? throw new InvalidOperationException($"Nenhuma linha com \"{texto}\" em: " + string.Join(" | ", g.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));

    public static void Abrir(Form f)
    {
        f.Show();
        // A few message-pump passes let Load, Shown and layout handlers run before the test
        // touches the controls.
        for (int i = 0; i < 5; i++) Application.DoEvents();
    }

    /// <summary>Processa mensagens até <paramref name="pronto"/> ou 20 s.</summary>
    public static void Esperar(Func<bool> pronto)
    {
        var limite = DateTime.Now.AddSeconds(20);
        // On timeout it simply returns, so the caller has to check its own condition afterwards.
        while (!pronto() && DateTime.Now < limite) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// Roda a ação; cada janela que abrir enquanto isso vai ao <paramref name="responder"/> e, se
    /// continuar aberta, é fechada. Devolve "título: textos" de cada uma; uma falha do responder sobe
    /// depois da ação. O timer só acha a janela:
    /// a resposta vai como mensagem à parte, para o timer seguir achando as que ela abrir (o do Mono
    /// não dispara enquanto o próprio Tick está em andamento).
    /// </summary>
    public static List<string> Respondendo(Action acao, Action<Form>? responder = null)
    {
        // Windows already open, including the form under test, are excluded, so only windows
        // raised by the action get answered.
        var antes = Application.OpenForms.Cast<Form>().ToList();
        // A window stays in the open list across many ticks; HashSet.Add returning false keeps it
        // from being recorded or answered twice.
        var vistas = new HashSet<Form>();
        var janelas = new List<string>();
        Exception? falha = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 30 };
        // This timer ticks on the UI thread, so it fires only while acao is pumping messages, for
        // example inside the modal loop of a dialog or MessageBox that it opened.
        timer.Tick += (_, _) =>
        {
            foreach (var j in Application.OpenForms.Cast<Form>().Except(antes).Where(j => j.Visible && vistas.Add(j)).ToList())
            {
                // A MessageBox do Mono desenha o texto (campo msgbox_text); as telas usam Labels.
                var msg = j.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(j);
                // When the window is not a Mono MessageBox, msg is null and string.Join writes it
                // as empty, which leaves a space before the label texts.
                janelas.Add(j.Text + ": " + string.Join(" ", Todos(j).OfType<Label>().Select(l => l.Text).Prepend(msg as string)));
                j.BeginInvoke(new Action(() =>
                {
                    // Only the first responder failure is kept. The window is still closed, so its
                    // modal loop returns and acao can finish.
                    try { responder?.Invoke(j); }
                    catch (Exception ex) { falha ??= ex; }
                    if (!j.IsDisposed && j.Visible) j.Close();
                }));
            }
        };
        timer.Start();
        acao();
        timer.Stop();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the responder
        // failure.
        if (falha != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(falha).Throw();
        return janelas;
    }

    /// <summary>Roda o corpo numa thread STA de interface, em pt-BR, e devolve a falha dele.</summary>
    public static void Rodar(Action corpo)
    {
        Exception? erro = null;
        var t = new Thread(() =>
        {
            // Both cultures are set, so culture-dependent formatting on this thread is pt-BR
            // whatever the machine's settings.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
            // O WindowsFormsSynchronizationContext do Mono entrega as continuações (await) a um controle
            // estático, criado na primeira thread de interface do processo; cada teste tem a sua thread.
            var controle = new Control();
            // CreateControl makes the handle on this thread, so continuations posted through it
            // run on the test's own UI thread. The ?. quietly skips the assignment where the
            // static field does not exist.
            controle.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, controle);
            try { corpo(); } catch (Exception ex) { erro = ex; }
        });
        // Windows Forms needs a single-threaded apartment on its UI thread, and the apartment has
        // to be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // Join, then rethrow, moves the body's failure to the xUnit thread with its original
        // stack.
        if (erro != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(erro).Throw();
    }
}
