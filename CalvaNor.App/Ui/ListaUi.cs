namespace CalvaNor.App.Ui;

/// <summary>Peças comuns das telas de cadastro: grade, colunas, cabeçalho com busca e rodapés de ações.</summary>
internal static class ListaUi
{
    public static readonly string[] Ufs =
    [
        "AC", "AL", "AM", "AP", "BA", "CE", "DF", "ES", "GO", "MA", "MG", "MS", "MT", "PA",
        "PB", "PE", "PI", "PR", "RJ", "RN", "RO", "RR", "RS", "SC", "SE", "SP", "TO"
    ];

    /// <summary>Grade somente leitura no estilo do app; <paramref name="colunaSituacao"/> ganha pills de situação.</summary>
    public static DataGridView Grid(string? colunaSituacao = null)
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToDeleteRows = false
        };
        GridStyler.Moderno(g, colunaSituacao);
        return g;
    }

    /// <summary>Coluna ligada à propriedade (o nome da coluna é o da propriedade).</summary>
    public static DataGridViewTextBoxColumn Col(DataGridView g, string propriedade, string titulo, int largura, bool direita = false)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = propriedade, DataPropertyName = propriedade, HeaderText = titulo, Width = largura,
            SortMode = DataGridViewColumnSortMode.Automatic
        };
        if (direita) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        g.Columns.Add(c);
        return c;
    }

    /// <summary>Coluna que ocupa a largura que sobrar, sem ficar menor que <paramref name="larguraMinima"/>.</summary>
    public static DataGridViewTextBoxColumn ColEstica(DataGridView g, string propriedade, string titulo, int larguraMinima, bool direita = false)
    {
        var c = Col(g, propriedade, titulo, larguraMinima, direita);
        c.MinimumWidth = larguraMinima;
        c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        return c;
    }

    /// <summary>Título da lista com a caixa de busca à direita; cada letra digitada chama <paramref name="recarregar"/>.</summary>
    public static Panel Cabecalho(string titulo, out TextBox busca, Action recarregar)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Card };
        p.Controls.Add(new Label
        {
            Text = titulo, AutoSize = true, Location = new Point(12, 16),
            Font = new Font("Segoe UI Semibold", 12f), ForeColor = UiTheme.HeaderAzul
        });
        var caixa = new TextBox { Name = "busca", PlaceholderText = "Pesquisar…" };
        caixa.TextChanged += (_, _) => recarregar();
        var host = new CampoHost(caixa, 260, 32) { Anchor = AnchorStyles.Top | AnchorStyles.Right };
        void Posicionar() => host.Location = new Point(p.Width - host.Width - 12, 13);
        p.Resize += (_, _) => Posicionar();
        Posicionar();
        p.Controls.Add(host);
        p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        busca = caixa;
        return p;
    }

    /// <summary>Rodapé de cadastro: Novo, Alterar, Excluir (e Selecionar em modo seletor) à esquerda, Fechar à direita.</summary>
    public static Panel Rodape(bool modoSeletor, Action selecionar, Action novo, Action alterar, Action excluir, Action fechar)
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(240, 243, 247) };
        var acoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
            Padding = new Padding(12, 11, 0, 8), BackColor = p.BackColor
        };
        if (modoSeletor) acoes.Controls.Add(UsuariosForm.Btn("Selecionar", Glyph.Check, (_, _) => selecionar(), true));
        acoes.Controls.Add(UsuariosForm.Btn("Novo", Glyph.Novo, (_, _) => novo(), !modoSeletor));
        acoes.Controls.Add(UsuariosForm.Btn("Alterar", Glyph.Editar, (_, _) => alterar()));
        acoes.Controls.Add(UsuariosForm.Btn("Excluir", Glyph.Excluir, (_, _) => excluir()));
        var botaoFechar = UsuariosForm.Btn("Fechar", Glyph.Cancelar, (_, _) => fechar());
        botaoFechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        void Posicionar() => botaoFechar.Location = new Point(p.Width - botaoFechar.Width - 12, 11);
        p.Resize += (_, _) => Posicionar();
        p.HandleCreated += (_, _) => Posicionar();
        p.Controls.Add(acoes);
        p.Controls.Add(botaoFechar);
        return p;
    }

    /// <summary>Rodapé de edição: Gravar (chama <paramref name="gravar"/>, que valida e fecha) e Cancelar.</summary>
    public static Panel RodapeGravar(Action gravar)
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(240, 243, 247) };
        var acoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
            Padding = new Padding(0, 11, 4, 8), BackColor = p.BackColor
        };
        var cancelar = UsuariosForm.Btn("Cancelar", Glyph.Cancelar, (_, _) => { });
        cancelar.DialogResult = DialogResult.Cancel;
        acoes.Controls.Add(UsuariosForm.Btn("Gravar", Glyph.Salvar, (_, _) => gravar(), true));
        acoes.Controls.Add(cancelar);
        p.Controls.Add(acoes);
        return p;
    }

    /// <summary>
    /// Entrega a lista nova à fonte da grade. Sob o Mono, a grade lê a posição antiga da fonte ao receber uma lista
    /// menor e derruba a janela (ArgumentOutOfRangeException): antes da troca, a seleção vai a uma linha que a lista nova tem.
    /// </summary>
    public static void TrocarLista(BindingSource fonte, System.Collections.IList lista)
    {
        fonte.Position = Math.Min(fonte.Position, lista.Count - 1);
        fonte.DataSource = lista;
    }

    /// <summary>Aviso simples (ex.: "Selecione um registro."), com o título da janela dona.</summary>
    public static void Aviso(IWin32Window dono, string mensagem)
        => MessageBox.Show(dono, mensagem, (dono as Form)?.Text ?? "CalvaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Slug do ícone de uma ação de rodapé: "Trocar senha" vira "act-trocar-senha".</summary>
    public static string SlugAcao(string texto) => "act-" + Icones.Slug(texto);

    /// <summary>Formulário de edição em linhas: rótulo à esquerda, campo à direita, uma linha a cada 40 px.</summary>
    public sealed class Grade(Panel painel)
    {
        private int _y = painel.Padding.Top;

        public void LinhaLonga(string rotulo, Control campo)
        {
            int x = painel.Padding.Left;
            painel.Controls.Add(new Label
            {
                Text = rotulo, AutoSize = true, Location = new Point(x, _y + 8), ForeColor = UiTheme.TextoSec
            });
            painel.Controls.Add(new CampoHost(campo, campo.Width + 16, 32) { Location = new Point(x + 110, _y) });
            _y += 40;
        }
    }
}
