namespace CalvaNor.App.Ui;

internal static class Estilo
{
    /// <summary>Dá aos botões de um diálogo simples o visual do app: planos, borda suave e o de confirmar em destaque.</summary>
    public static void Modernizar(Form f)
    {
        foreach (var b in Todos(f).OfType<Button>())
        {
            bool principal = b == f.AcceptButton;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = principal ? UiTheme.Accent : UiTheme.Card;
            b.ForeColor = principal ? Color.White : UiTheme.Texto;
            b.FlatAppearance.BorderColor = principal ? UiTheme.Accent : UiTheme.Borda;
            b.FlatAppearance.MouseOverBackColor = principal ? UiTheme.HeaderAzul : Color.FromArgb(234, 241, 254);
        }
    }

    private static IEnumerable<Control> Todos(Control c)
        => c.Controls.Cast<Control>().SelectMany(x => Todos(x).Prepend(x));
}
