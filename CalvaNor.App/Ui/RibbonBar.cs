namespace CalvaNor.App.Ui;

/// <summary>
/// Faixa de comandos do topo: a faixa escura com o botão de menu e as abas (onde a tela
/// principal desenha a marca e a empresa) e, embaixo, o conteúdo da aba selecionada.
/// </summary>
internal sealed class RibbonBar : Panel
{
    private readonly Panel _conteudo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.RibbonFundo };
    private readonly List<(Label Aba, Control Conteudo)> _abas = new();
    private int _x = 12;

    public Panel FaixaAbas { get; } = new() { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.HeaderAzul };

    /// <summary>Até onde (em x) vão o menu e as abas na faixa escura.</summary>
    public float LarguraAbas => _x;

    public event EventHandler? MenuClicado;

    public RibbonBar()
    {
        Dock = DockStyle.Top;
        Height = 52 + 122;
        Controls.Add(_conteudo);
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        Controls.Add(FaixaAbas);
    }

    public void AdicionarMenu(string texto)
    {
        var menu = NovaAba(texto);
        menu.BackColor = UiTheme.Accent;
        menu.Click += (_, _) => MenuClicado?.Invoke(this, EventArgs.Empty);
    }

    public void AdicionarAba(string titulo, Control conteudo)
    {
        var aba = NovaAba(titulo);
        int indice = _abas.Count;
        aba.Click += (_, _) => Selecionar(indice);
        conteudo.Dock = DockStyle.Fill;
        conteudo.Visible = false;
        _conteudo.Controls.Add(conteudo);
        _abas.Add((aba, conteudo));
    }

    public void Selecionar(int indice)
    {
        for (int i = 0; i < _abas.Count; i++)
        {
            bool sel = i == indice;
            _abas[i].Aba.BackColor = sel ? UiTheme.RibbonFundo : UiTheme.HeaderAzul;
            _abas[i].Aba.ForeColor = sel ? UiTheme.HeaderAzul : Color.White;
            _abas[i].Conteudo.Visible = sel;
        }
    }

    private Label NovaAba(string texto)
    {
        var l = new Label
        {
            Text = texto, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand
        };
        l.Size = new Size(TextRenderer.MeasureText(texto, l.Font).Width + 28, 30);
        l.Location = new Point(_x, FaixaAbas.Height - l.Height);
        _x += l.Width + 2;
        FaixaAbas.Controls.Add(l);
        return l;
    }
}
