/*
 * Drives the App's Windows Forms screens the way a user would, through the statically imported
 * Tela helpers. Rodar runs each scenario and Abrir shows the form. Campo fetches a form field by
 * name and Botao fetches a button by caption. Respondendo performs an action while an optional
 * handler answers each modal that opens, and returns the captured text of those windows. Tests
 * that touch data start from DadosIsolados.NovoBanco, fiscal tests get their settings from Fiscal,
 * and SmtpLocal receives the mail that the e-mail screen sends.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core;
using CalvaNor.Core.Auth;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;

using static CalvaNor.Tests.Tela;

namespace CalvaNor.Tests;

/// <summary>
/// As telas do kit montadas de verdade (sob Xvfb) e usadas como um usuário: campos preenchidos,
/// botões clicados. As janelas modais que abrem no meio (avisos, editores, seletores) são
/// respondidas por um timer, que guarda o título e o texto de cada uma.
/// </summary>
public class TelasTests
{
    /// <summary>
    /// A 44-digit access key reused as NF-e key, CT-e key and event key; the referenced-document
    /// form fills series 1 and number 1234 from it.
    /// </summary>
    private const string ChaveNfe = "35240112345678000195550010000012341123456789";

    [Fact]
    public void CentralDeAjuda_ArvoreBuscaEArtigo()
    {
        Rodar(() =>
        {
            using var f = new AjudaForm();
            Abrir(f);
            var arvore = Campo<TreeView>(f, "_arvore");
            var texto = Campo<RichTextBox>(f, "_texto");
            // Counts only second-level nodes, the articles under each top-level group.
            int total = Artigos(arvore).Count;
            Assert.True(total > 20);
            Assert.StartsWith("Bem-vindo ao CalvaNor", texto.Text.TrimStart());

            Campo<TextBox>(f, "_busca").Text = "gnre";
            var achados = Artigos(arvore);
            // Searching "gnre" must leave at least two articles but fewer than all of them, and
            // must select the first match. Choosing another match shows a text that starts with
            // that article's title.
            Assert.InRange(achados.Count, 2, total - 1);
            Assert.Same(achados[0], arvore.SelectedNode);
            arvore.SelectedNode = achados[1];
            Assert.StartsWith(achados[1].Text, texto.Text.TrimStart());
            Assert.Contains("GNRE", texto.Text, StringComparison.OrdinalIgnoreCase);
        });
    }

    [Fact]
    public void FreteMinimo_DistanciaVezesCcdMaisCcVezesOperacoes()
    {
        Rodar(() =>
        {
            using var f = new FreteForm();
            Abrir(f);
            Campo<ComboBox>(f, "_eixos").SelectedItem = 5;
            Campo<TextBox>(f, "_distancia").Text = "100";
            Campo<NumericUpDown>(f, "_nOper").Value = 2;
            var resultado = Campo<Label>(f, "_resultado");
            // With 5 axles, 100 km and 2 operations: 100 × 5.0728 + 2 × 517.20 = 507.28 + 1034.40
            // = 1541.68, shown as currency.
            Assert.Equal((100 * 5.0728m + 517.20m * 2).ToString("C2"), resultado.Text);
            Campo<CheckBox>(f, "_soVeiculo").Checked = true;
            // Checking the option drops the per-operation part, leaving 100 × 5.0728 = 507.28.
            Assert.Equal((100 * 5.0728m).ToString("C2"), resultado.Text);
        });
    }

    [Fact]
    public void Motoristas_IncluiBuscaAlteraExcluiERecusaSemNome()
    {
        // Fresh database holding one driver, so the grid starts with a known row.
        DadosIsolados.NovoBanco();
        var repo = new MotoristaRepositorio();
        repo.Inserir(new Motorista { Nome = "Ana Souza", Cpf = "11122233344" });
        Rodar(() =>
        {
            using var f = new MotoristasForm();
            Abrir(f);
            var grid = Todos(f).OfType<DataGridView>().Single();
            Assert.Equal(new[] { "Ana Souza" }, Celulas(grid, "Nome"));

            // The first Gravar, with an empty name, must warn and keep the editor open, so the
            // handler can then fill the fields and save again.
            var janelas = Respondendo(() => Botao(f, "Novo").PerformClick(), j =>
            {
                if (j is not MotoristaEditForm e) return;
                Botao(e, "Gravar").PerformClick();
                Campo<TextBox>(e, "_nome").Text = "Bruno Lima";
                // Typed with punctuation; the assertions below expect only digits to be stored.
                Campo<TextBox>(e, "_cpf").Text = "555.666.777-88";
                Botao(e, "Gravar").PerformClick();
            });
            Assert.Contains(janelas, j => j.Contains("Informe o nome."));
            Assert.Equal(new[] { "Ana Souza", "Bruno Lima" }, repo.Listar().Select(m => m.Nome));
            Assert.Equal("55566677788", repo.Listar("Bruno").Single().Cpf);

            Campo<TextBox>(f, "_busca").Text = "bru";
            Assert.Equal(new[] { "Bruno Lima" }, Celulas(grid, "Nome"));
            // Alterar and Excluir act on the current row, so a row is selected first.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            Respondendo(() => Botao(f, "Alterar").PerformClick(), j =>
            {
                if (j is not MotoristaEditForm e) return;
                Campo<TextBox>(e, "_telefone").Text = "(91) 98888-7777";
                Botao(e, "Gravar").PerformClick();
            });
            Assert.Equal("(91) 98888-7777", repo.Listar("Bruno").Single().Telefone);

            Respondendo(() => Botao(f, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
            Assert.Equal("Ana Souza", Assert.Single(repo.Listar()).Nome);
            // The grid keeps the "bru" filter after the delete, so it is empty while Ana Souza
            // remains in the repository.
            Assert.Empty(Celulas(grid, "Nome"));
        });
    }

    [Fact]
    public void Veiculos_IncluiBuscaAlteraExcluiERecusaSemPlaca()
    {
        DadosIsolados.NovoBanco();
        var repo = new VeiculoRepositorio();
        repo.Inserir(new Veiculo { Placa = "AAA1A11", Uf = "PA", Descricao = "Cavalo" });
        Rodar(() =>
        {
            using var f = new VeiculosForm();
            Abrir(f);
            var grid = Todos(f).OfType<DataGridView>().Single();
            Assert.Equal(new[] { "AAA1A11" }, Celulas(grid, "Placa"));

            var janelas = Respondendo(() => Botao(f, "Novo").PerformClick(), j =>
            {
                if (j is not VeiculoEditForm e) return;
                // Clicking Gravar with no plate triggers the warning before the fields are filled.
                Botao(e, "Gravar").PerformClick();
                // Lower-case plate with a hyphen; it is stored as BBB2B22, and carroceria index 2
                // is stored as "02".
                Campo<TextBox>(e, "_placa").Text = "bbb-2b22";
                Campo<ComboBox>(e, "_uf").SelectedItem = "MG";
                Campo<ComboBox>(e, "_carroceria").SelectedIndex = 2;
                Campo<TextBox>(e, "_tara").Text = "7500";
                Campo<TextBox>(e, "_capKg").Text = "30000";
                Botao(e, "Gravar").PerformClick();
            });
            Assert.Contains(janelas, j => j.Contains("Informe a placa."));
            var novo = repo.Listar("BBB").Single();
            Assert.Equal(("BBB2B22", "MG", "02", 7500, 30000), (novo.Placa, novo.Uf, novo.TipoCarroceria, novo.Tara, novo.CapacidadeKg));

            Campo<TextBox>(f, "_busca").Text = "bbb";
            Assert.Equal(new[] { "BBB2B22" }, Celulas(grid, "Placa"));
            grid.CurrentCell = grid.Rows[0].Cells[0];
            Respondendo(() => Botao(f, "Alterar").PerformClick(), j =>
            {
                if (j is not VeiculoEditForm e) return;
                Campo<TextBox>(e, "_descricao").Text = "Carreta baú";
                Botao(e, "Gravar").PerformClick();
            });
            // The edit changes the description and keeps the tare set at creation.
            Assert.Equal(("Carreta baú", 7500), (repo.ObterPorId(novo.Id)!.Descricao, repo.ObterPorId(novo.Id)!.Tara));

            Respondendo(() => Botao(f, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
            Assert.Equal("AAA1A11", Assert.Single(repo.Listar()).Placa);
        });
    }

    [Fact]
    public void Usuarios_CriaTrocaSenhaInativaEExclui()
    {
        DadosIsolados.NovoBanco();
        // Prepares the users table; the grid is then expected to hold an admin row.
        UsuarioRepositorio.Inicializar();
        Rodar(() =>
        {
            using var f = new UsuariosForm();
            Abrir(f);
            var grid = Todos(f).OfType<DataGridView>().Single();
            int antes = grid.Rows.Count;

            Respondendo(() => Botao(f, "Novo").PerformClick(), j =>
            {
                // The handler sees every modal, so the user editor is recognised by its window
                // title.
                if (j.Text != "Novo usuário") return;
                Campo<TextBox>(j, "_login").Text = "abel";
                Campo<TextBox>(j, "_nome").Text = "Abel Prado";
                Campo<TextBox>(j, "_senha").Text = "abc123";
                Botao(j, "Salvar").PerformClick();
            });
            Assert.Equal(antes + 1, grid.Rows.Count);
            Assert.Same(Linha(grid, "admin"), grid.CurrentRow);   // "abel" entra antes dele: a linha atual segue sendo a do admin
            Assert.NotNull(UsuarioRepositorio.Autenticar("abel", "abc123"));

            // Trocar senha acts on the current row, so abel is selected.
            grid.CurrentCell = Linha(grid, "abel").Cells[0];
            Respondendo(() => Botao(f, "Trocar senha").PerformClick(), j =>
            {
                if (!j.Text.StartsWith("Trocar senha")) return;
                Campo<TextBox>(j, "_senha").Text = "nova456";
                Botao(j, "Salvar").PerformClick();
            });
            Assert.NotNull(UsuarioRepositorio.Autenticar("abel", "nova456"));

            // Toggles the current row, still abel, with no confirmation window; an inactive user
            // no longer authenticates.
            Botao(f, "Ativar/Inativar").PerformClick();
            Assert.Equal("Inativo", Linha(grid, "abel").Cells["Situacao"].Value);
            Assert.Null(UsuarioRepositorio.Autenticar("abel", "nova456"));

            // Selects abel again before the delete, rather than relying on where the current row
            // sits after the toggle.
            grid.CurrentCell = Linha(grid, "abel").Cells[0];
            Respondendo(() => Botao(f, "Excluir").PerformClick(), j => j.DialogResult = DialogResult.Yes);
            Assert.Equal(antes, grid.Rows.Count);
            Assert.DoesNotContain(UsuarioRepositorio.Listar(), u => u.Login == "abel");
        });
    }

    [Fact]
    public void Cidades_DigitarParteDoNomeListaAsDaUfEDevolveAEscolhida()
    {
        DadosIsolados.NovoBanco();   // com as referências que o programa leva (Data/referencias.db)
        Rodar(() =>
        {
            using var f = new MunicipioPickerForm(true, "PA");
            Abrir(f);
            var grid = Todos(f).OfType<DataGridView>().Single();
            var uf = Campo<ComboBox>(f, "_uf");
            Campo<TextBox>(f, "_busca").Text = "bel";
            // The picker opens filtered to PA, so "bel" matches only Belém; "(todas)" widens the
            // search to every UF.
            Assert.Equal(new[] { "Belém" }, Celulas(grid, "Nome"));
            uf.SelectedItem = "(todas)";
            Assert.Equal(new[] { "Belém", "Belo Horizonte" }, Celulas(grid, "Nome"));
            uf.SelectedItem = "PA";

            // Back on PA, the only row is Belém; Selecionar closes the picker with OK and exposes
            // the chosen municipality.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            Botao(f, "Selecionar").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal(("Belém", "1501402"), (f.Selecionado!.Nome, f.Selecionado.CodIbge));
        });
    }

    [Fact]
    public void DocumentoReferenciado_TiposChavePreencheSerieNumeroEChaveInvalidaRecusada()
    {
        Rodar(() =>
        {
            using var f = new DocumentoReferenciadoForm();
            Abrir(f);
            var tipo = Campo<ComboBox>(f, "_cboTipo");
            var dados = Campo<GroupBox>(f, "_grpDados");
            var abas = Campo<TabControl>(f, "_tabs");
            var avulsa = Campo<TabPage>(f, "_tabAvulsa");
            var visiveis = new List<string>();
            // For each document type in the combo, records the visible panels and the selected tab
            // as one comma-joined string.
            for (int i = 0; i < tipo.Items.Count; i++)
            {
                tipo.SelectedIndex = i;
                visiveis.Add(string.Join(",", new[]
                {
                    dados.Visible ? "dados" : null, abas.TabPages.Contains(avulsa) && abas.Visible ? "avulsa" : null,
                    abas.Visible ? abas.SelectedTab!.Text : null,
                    Campo<GroupBox>(f, "_grpCompl").Visible ? "compl" : null, Campo<GroupBox>(f, "_grpSubst").Visible ? "subst" : null,
                }.Where(s => s != null)));
            }
            // Seven types: three show the data group with the avulsa and NF-e/CT-e tabs, two show
            // the Transporte Anterior tab, one shows only the complement group and one only the
            // substitution group.
            Assert.Equal(new[]
            {
                "dados,avulsa,NF-e/CT-e", "dados,avulsa,NF-e/CT-e", "dados,avulsa,NF-e/CT-e",
                "dados,Transporte Anterior", "dados,Transporte Anterior", "compl", "subst"
            }, visiveis);

            tipo.SelectedIndex = 0;
            var chave = Campo<TextBox>(f, "_chave");
            // A partial key is refused with a warning and leaves Resultado null.
            chave.Text = "3524 0112 3456";
            var janelas = Respondendo(() => Botao(f, "Gravar").PerformClick());
            Assert.Contains(janelas, j => j.Contains("A chave de acesso da NF-e deve ter 44 dígitos."));
            Assert.Null(f.Resultado);

            // Typing the full key fills series and number by itself.
            chave.Text = ChaveNfe;
            Assert.Equal(("1", "1234"), (Campo<TextBox>(f, "_serie").Text, Campo<TextBox>(f, "_num").Text));
            Campo<TextBox>(f, "_valor").Text = "1234.56";   // ponto como marca decimal
            // Weight in Brazilian format; both styles must parse, giving 1234.56 and 1234.5.
            Campo<TextBox>(f, "_peso").Text = "1.234,5";
            Botao(f, "Gravar").PerformClick();
            Assert.Equal((TipoDocRef.NFe, ChaveNfe, "1234", 1234.56m, 1234.5m),
                (f.Resultado!.Tipo, f.Resultado.Chave, f.Resultado.Numero, f.Resultado.Valor, f.Resultado.PesoKg));
        });
    }

    [Fact]
    public void Complementar_ExigeValorMaiorQueZero()
    {
        Rodar(() =>
        {
            using var f = new ComplementarForm(new CteArmazenado { Numero = 10, Serie = 1, Chave = ChaveNfe });
            Abrir(f);
            // With the value still empty, the click only warns and the dialog stays open.
            var janelas = Respondendo(() => Botao(f, "Emitir Complementar").PerformClick());
            Assert.Contains(janelas, j => j.Contains("Informe um valor complementar maior que zero."));
            Assert.Equal(DialogResult.None, f.DialogResult);

            // The value box is found by its runtime type name, CampoMoeda, rather than by field
            // name.
            var valor = Todos(f).OfType<TextBox>().First(t => t.GetType().Name == "CampoMoeda");
            // "1.250,5" in Brazilian format parses as 1250.5.
            valor.Text = "1.250,5";
            Botao(f, "Emitir Complementar").PerformClick();
            Assert.Equal((DialogResult.OK, 1250.5m), (f.DialogResult, f.Valor));
        });
    }

    [Fact]
    public void Percurso_SugereAsUfsEntreAsPontasEDevolveNaOrdemDaViagem()
    {
        Rodar(() =>
        {
            // The origin is given in lower case, and the dialog starts with no intermediate UFs.
            using var f = new PercursoDialog("pa", "SP", []);
            Abrir(f);
            var lista = Todos(f).OfType<ListBox>().Single();
            Botao(f, "↻  Sugerir rota").PerformClick();
            // The suggested route between PA and SP goes through MT and MS.
            Assert.Equal(new[] { "MT", "MS" }, lista.Items.Cast<string>());
            Todos(f).OfType<ComboBox>().Single().SelectedItem = "GO";
            // GO is appended after MS and then moved up one place. The second Adicionar, with GO
            // still chosen in the combo, is refused as a duplicate.
            Botao(f, "Adicionar").PerformClick();
            Botao(f, "↑  Subir").PerformClick();
            var janelas = Respondendo(() => Botao(f, "Adicionar").PerformClick());
            Assert.Contains(janelas, j => j.Contains("O estado GO já está no percurso."));
            Botao(f, "OK").PerformClick();
            // The result keeps the order shown in the list.
            Assert.Equal(new[] { "MT", "GO", "MS" }, f.Resultado);
        });
    }

    [Fact]
    public void FreteAutonomo_CiotExigeResponsavelMotoristaEValePedagioCompleto()
    {
        Rodar(() =>
        {
            using var f = new FreteAutonomoDialog(new FreteAutonomoDialog.Dados());
            Abrir(f);
            Campo<TextBox>(f, "_ciot").Text = "123456789012";
            // A CIOT without the responsible party's document is refused.
            var janelas = Respondendo(() => Botao(f, "OK").PerformClick());
            Assert.Contains(janelas, j => j.Contains("Informe o CPF/CNPJ do responsável pelo CIOT."));

            Campo<TextBox>(f, "_respCiot").Text = "12.345.678/0001-95";
            Campo<TextBox>(f, "_prestCpf").Text = "111.222.333-44";
            Campo<TextBox>(f, "_forn").Text = "98.765.432/0001-10";
            // A toll-voucher supplier with no value leaves the voucher incomplete, so the dialog
            // stays open.
            janelas = Respondendo(() => Botao(f, "OK").PerformClick());
            Assert.Contains(janelas, j => j.Contains("Complete o vale-pedágio"));
            Assert.Equal(DialogResult.None, f.DialogResult);

            Campo<TextBox>(f, "_valor").Text = "85,40";
            Botao(f, "OK").PerformClick();
            var r = f.Resultado;
            Assert.Equal(DialogResult.OK, f.DialogResult);
            // Documents come back as digits only, and "85,40" comes back as 85.40.
            Assert.Equal(("12345678000195", "11122233344", "98765432000110", 85.40m),
                (r.DocRespCiot, r.PrestadorCpf, r.ValePedForn, r.ValePedValor));
        });
    }

    [Fact]
    public void ReboquesELacres_ReboquesDoCadastroSemPlacaRepetidaELacresEmLista()
    {
        DadosIsolados.NovoBanco();
        var repo = new VeiculoRepositorio();
        // Three vehicles in the registry; the dialog starts with no trailers and the single seal
        // L9.
        foreach (var p in new[] { "AAA1A11", "BBB2B22", "CCC3C33" }) repo.Inserir(new Veiculo { Placa = p, Uf = "SP" });
        Rodar(() =>
        {
            using var f = new ReboquesDialog([], ["L9"]);
            Abrir(f);
            // Builds a handler that, when the vehicle registry opens as a picker, selects the row
            // with the given plate and confirms it.
            Action<Form> escolher(string placa) => j =>
            {
                if (j is not VeiculosForm v) return;
                var g = Todos(v).OfType<DataGridView>().Single();
                g.CurrentCell = Linha(g, placa).Cells[0];
                Botao(v, "Selecionar").PerformClick();
            };
            Respondendo(() => Botao(f, "Adicionar reboque…").PerformClick(), escolher("BBB2B22"));
            // Picking BBB2B22 a second time is refused.
            var janelas = Respondendo(() => Botao(f, "Adicionar reboque…").PerformClick(), escolher("BBB2B22"));
            Assert.Contains(janelas, j => j.Contains("Esse reboque já foi adicionado."));
            Respondendo(() => Botao(f, "Adicionar reboque…").PerformClick(), escolher("CCC3C33"));

            // Seals separated by comma, semicolon and spaces. The repeated L2 is dropped, and L9
            // is gone because the text was replaced.
            Campo<TextBox>(f, "_lacres").Text = "L1, L2;L3  L2";
            Botao(f, "OK").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal(new[] { "BBB2B22", "CCC3C33" }, f.Reboques.Select(r => r.Placa));
            Assert.Equal(new[] { "L1", "L2", "L3" }, f.Lacres);
        });
    }

    [Fact]
    public void CartaCorrecao_HistoricoENovaCartaComDuasCorrecoesVaiParaATransmissao()
    {
        DadosIsolados.NovoBanco();
        var eventos = new EventoRepositorio();
        // An existing correction letter with sequence 1 gives the history its first row.
        Evento(eventos, 1);
        var transmitidas = new List<(IReadOnlyList<Correcao> Correcoes, int NSeq)>();
        var mostradas = new List<string>();
        Rodar(() =>
        {
            var cte = new CteArmazenado { Numero = 77, Serie = 1, Chave = ChaveNfe, Protocolo = "135240000000001" };
            // The callback receives the corrections and the sequence number and records them. It
            // stores the matching event so the history can reload it, and returns true.
            using var f = new CartaCorrecaoForm(cte, eventos, (correcoes, nSeq) =>
            {
                transmitidas.Add((correcoes, nSeq));
                Evento(eventos, nSeq);
                return true;
            });
            Abrir(f);
            var historico = Campo<DataGridView>(f, "_historico");
            Assert.Equal(1, historico.Rows.Count);

            Respondendo(() => Botao(f, "Novo").PerformClick(), j =>
            {
                if (j is not NovaCorrecaoForm n) return;
                var grupo = Campo<ComboBox>(n, "_grupo");
                var campo = Campo<ComboBox>(n, "_campo");
                // Picks a group and a field by their displayed text, types the value and adds the
                // correction to the editor's grid.
                void Adicionar(string g, string c, string valor)
                {
                    grupo.SelectedItem = grupo.Items.Cast<object>().First(i => i.ToString() == g);
                    campo.SelectedItem = campo.Items.Cast<object>().First(i => i.ToString() == c);
                    Campo<TextBox>(n, "_valor").Text = valor;
                    Botao(n, "Adicionar").PerformClick();
                }
                Adicionar("Endereço do Destinatário", "Logradouro", "Rua das Palmeiras");
                Adicionar("Informações Complementares", "Observações Gerais", "Entrega no período da manhã");
                Adicionar("Informações Complementares", "Placa do Veículo", "BBB2B22");
                mostradas = Celulas(Campo<DataGridView>(n, "_grid"), "Campo").Cast<string>().ToList();
                Botao(n, "Gravar e Transmitir").PerformClick();
            });
            Assert.Equal(["Logradouro", "Observações Gerais", "Placa do Veículo"], mostradas);
            // Exactly one transmission, with sequence 2, the next after the existing letter.
            var (correcoes, seq) = Assert.Single(transmitidas);
            Assert.Equal(2, seq);
            // The street and the general observations are sent under tag names (enderDest/xLgr,
            // compl/xObs), while the vehicle plate keeps its displayed group and field names.
            Assert.Equal(new[] { "enderDest|xLgr|Rua das Palmeiras", "compl|xObs|Entrega no período da manhã", "Informações Complementares|Placa do Veículo|BBB2B22" },
                correcoes.Select(c => $"{c.Grupo}|{c.Campo}|{c.Valor}"));
            // The history reloads and now shows both letters.
            Assert.Equal(2, historico.Rows.Count);
        });
    }

    [Fact]
    public void Email_EnviaComAnexosPeloSmtpEMostraARecusaDoServidor()
    {
        // Local SMTP server on a free port, used without SSL, so the form goes through a real
        // send.
        using var smtp = new SmtpLocal();
        var cfg = new ConfiguracaoEmail { Servidor = "127.0.0.1", Porta = smtp.Porta, Ssl = false, Remetente = "cte@transportadora.com.br" };
        var anexos = new[] { new EmailService.Anexo("CTe-77.xml", "<cteProc/>"u8.ToArray()), new EmailService.Anexo("DACTE-77.pdf", [0x25, 0x50, 0x44, 0x46]) };
        Rodar(() =>
        {
            // The initial recipient is one that the local server refuses.
            using var f = new EnviarEmailForm(cfg, "naoexiste@cliente.com.br", "CT-e nº 77", anexos);
            Abrir(f);
            var janelas = Respondendo(() => Botao(f, "Enviar").PerformClick());
            // The server's 550 for that address appears in a window titled Enviar E-mail, and the
            // form stays open.
            Assert.Contains(janelas, j => j.StartsWith("Enviar E-mail") && j.Contains("recusou o destinatário naoexiste@cliente.com.br"));
            Assert.Equal(DialogResult.None, f.DialogResult);

            // Two recipients separated by a semicolon go into a single message.
            Campo<TextBox>(f, "_para").Text = "financeiro@cliente.com.br; compras@cliente.com.br";
            janelas = Respondendo(() => Botao(f, "Enviar").PerformClick());
            Assert.Contains(janelas, j => j.Contains("E-mail enviado com sucesso!"));
            Assert.Equal(DialogResult.OK, f.DialogResult);
        });
        // Checked after Rodar returns. The raw DATA text holds the subject, both attachment names
        // and the body text.
        var msg = Assert.Single(smtp.Mensagens);
        Assert.Equal(new[] { "financeiro@cliente.com.br", "compras@cliente.com.br" }, msg.Para);
        Assert.Contains("CT-e", msg.Dados);
        Assert.Contains("CTe-77.xml", msg.Dados);
        Assert.Contains("DACTE-77.pdf", msg.Dados);
        Assert.Contains("Segue em anexo o XML e o DACTE", msg.Dados);
    }

    [Fact]
    public void ConsultaCadastro_MostraOContribuinteQueASefazConhece()
    {
        var settings = Fiscal();
        // First emits CT-e 41 and requires it to be authorized.
        Assert.True(new CteEmissaoService(settings.Empresa, settings.ParaConfiguracaoEmpresa()).Emitir(FiscalTeste.Cte(41)).Autorizado);
        Rodar(() =>
        {
            using var f = new ConsultaCadastroForm(settings);
            Abrir(f);
            Campo<ComboBox>(f, "_uf").SelectedItem = "MG";
            Campo<TextBox>(f, "_cnpj").Text = "33.444.555/0001-63";
            Respondendo(() => Botao(f, "Consultar").PerformClick());
            var resultado = Campo<Label>(f, "_resultado").Text;
            Assert.Contains("Comercio Beta Ltda", resultado);
            Assert.Contains("0623456789", resultado);
            // The status line ends with CR LF, so the label's lines are joined that way.
            Assert.Contains("Credenciamento CT-e:  Credenciado\r\n", resultado);
        });
    }

    [Fact]
    public void Distribuicao_BaixaOCteEmQueSomosTomador()
    {
        DadosIsolados.NovoBanco();
        var settings = Fiscal();
        var outra = FiscalTeste.Emitente();
        outra.Cnpj = "44555666000154"; outra.RazaoSocial = "Outra Transportadora SA";
        // CT-e 900 is issued by another carrier with this company as recipient, so distribution
        // has one document addressed to us.
        var cte = FiscalTeste.Cte(900);
        var nos = settings.Empresa;
        cte.Destinatario = FiscalTeste.Cliente(nos.RazaoSocial, nos.Cnpj, nos.InscricaoEstadual, nos.Municipio, nos.CodigoMunicipio, "SP");
        var recebido = new CteEmissaoService(outra, settings.ParaConfiguracaoEmpresa()).Emitir(cte);
        Rodar(() =>
        {
            using var f = new DistribuicaoForm(settings);
            Abrir(f);
            var janelas = Respondendo(() => Botao(f, "Baixar novos").PerformClick());
            Assert.Contains(janelas, j => j.Contains("1 documento(s) novo(s) baixado(s)."));
            var grid = Todos(f).OfType<DataGridView>().Single();
            // The downloaded document is listed by its key and by the issuer's name.
            Assert.Equal(new[] { recebido.Chave }, Celulas(grid, "Chave"));
            Assert.Equal(new[] { "Outra Transportadora SA" }, Celulas(grid, "Emitente"));
        });
    }

    [Fact]
    public void EventoCte_DesacordoCurtoRecusadoECompletoRegistrado()
    {
        var settings = Fiscal();
        var cte = new CteEmissaoService(settings.Empresa, settings.ParaConfiguracaoEmpresa()).Emitir(FiscalTeste.Cte(55));
        Rodar(() =>
        {
            using var f = new EventoCteForm(settings, new CteArmazenado { Numero = 55, Chave = cte.Chave, Protocolo = cte.Protocolo });
            Abrir(f);
            var obs = Campo<TextBox>(f, "_obs");
            // "Valor errado" has 12 characters, below the minimum of 15, so it is refused. The
            // longer description is registered and the form closes with OK.
            obs.Text = "Valor errado";
            var janelas = Respondendo(() => Botao(f, "Registrar evento").PerformClick());
            Assert.Contains(janelas, j => j.Contains("Descreva o desacordo (mín. 15 caracteres)."));
            obs.Text = "Valor do frete diverge do contratado";
            janelas = Respondendo(() => Botao(f, "Registrar evento").PerformClick());
            Assert.Contains(janelas, j => j.Contains("Evento REGISTRADO."));
            Assert.Equal(DialogResult.OK, f.DialogResult);
        });
    }

    // ---------------------------------------------------------------------------------------

    /// <summary>A empresa de teste com o certificado A1 de teste, diante da SEFAZ simulada numa pasta nova.</summary>
    private static AppSettings Fiscal()
    {
        FiscalTeste.Configurar();
        return new AppSettings
        {
            Empresa = FiscalTeste.Emitente(), Ambiente = Unimake.Business.DFe.Servicos.TipoAmbiente.Producao,
            CertificadoArquivo = FiscalTeste.Certificado(), CertificadoSenha = "1234"
        };
    }

    /// <summary>
    /// Stores a correction-letter event for ChaveNfe with sequence nSeq; the protocol ends with
    /// that sequence number.
    /// </summary>
    private static void Evento(EventoRepositorio repo, int nSeq) => repo.Inserir(new EventoArmazenado
    {
        ChaveCte = ChaveNfe, TipoEvento = "Carta de Correção", NSeq = nSeq, Protocolo = "13524000000000" + nSeq,
        DataHora = "2024-01-10T10:00:00-03:00", CStat = 135, Motivo = "Evento registrado e vinculado a CT-e"
    });

    /// <summary>O que a coluna mostra, linha a linha.</summary>
    private static List<object> Celulas(DataGridView g, string coluna) => g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[coluna].Value).ToList();

    private static List<TreeNode> Artigos(TreeView arvore)
        => arvore.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).ToList();

    /// <summary>
    /// Servidor SMTP mínimo em 127.0.0.1 (porta livre): guarda as mensagens recebidas e recusa
    /// com 550 o destinatário cujo endereço começa com "naoexiste".
    /// </summary>
    private sealed class SmtpLocal : IDisposable
    {
        /// <summary>
        /// The accepted recipients and the raw text received for one DATA command.
        /// </summary>
        public sealed record Mensagem(List<string> Para, string Dados);

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; Porta reads back the port actually bound.
        /// </summary>
        private readonly TcpListener _escuta = new(IPAddress.Loopback, 0);
        public List<Mensagem> Mensagens { get; } = new();
        public int Porta => ((IPEndPoint)_escuta.LocalEndpoint).Port;

        public SmtpLocal()
        {
            _escuta.Start();
            // A background thread, so a blocked accept does not keep the test process alive.
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            try
            {
                while (true)
                {
                    // Serves one connection at a time, and each connection starts with a fresh
                    // recipient list.
                    using var cliente = _escuta.AcceptTcpClient();
                    using var s = cliente.GetStream();
                    var ler = new StreamReader(s);
                    var escrever = new StreamWriter(s) { AutoFlush = true, NewLine = "\r\n" };
                    var para = new List<string>();
                    escrever.WriteLine("220 smtp.local pronto");
                    for (string? linha; (linha = ler.ReadLine()) != null;)
                    {
                        // Commands are matched upper-cased, while the address is cut from the
                        // original line so it keeps its case.
                        var cmd = linha.ToUpperInvariant();
                        if (cmd.StartsWith("EHLO") || cmd.StartsWith("HELO")) escrever.WriteLine("250 smtp.local");
                        else if (cmd.StartsWith("MAIL FROM")) escrever.WriteLine("250 2.1.0 Ok");
                        else if (cmd.StartsWith("RCPT TO"))
                        {
                            // Takes the text after the colon and strips spaces and angle brackets,
                            // so "RCPT TO:<a@b>" gives "a@b".
                            var end = linha.Substring(linha.IndexOf(':') + 1).Trim(' ', '<', '>');
                            // A refused address gets 550 and is not added, so the client sees the
                            // rejection.
                            if (end.StartsWith("naoexiste")) { escrever.WriteLine("550 5.1.1 Caixa postal inexistente"); continue; }
                            para.Add(end);
                            escrever.WriteLine("250 2.1.5 Ok");
                        }
                        else if (cmd == "DATA")
                        {
                            escrever.WriteLine("354 Termine com <CRLF>.<CRLF>");
                            var dados = new System.Text.StringBuilder();
                            // Reads message lines until the lone dot that ends DATA, or until the
                            // stream closes.
                            for (string? d; (d = ler.ReadLine()) != null && d != ".";) dados.AppendLine(d);
                            // Locked because the test thread reads Mensagens.
                            lock (Mensagens) Mensagens.Add(new Mensagem(para, dados.ToString()));
                            escrever.WriteLine("250 2.0.0 Ok: aceita");
                        }
                        else if (cmd == "QUIT") { escrever.WriteLine("221 2.0.0 Tchau"); break; }
                        else if (cmd == "RSET") { para = new List<string>(); escrever.WriteLine("250 Ok"); }
                        else escrever.WriteLine("502 Comando não implementado");
                    }
                }
            }
            catch (Exception) { /* escuta encerrada */ }
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw; the catch in Atender absorbs it
        /// and the thread ends.
        /// </summary>
        public void Dispose() => _escuta.Stop();
    }
}
