/*
 * Builds each message box of the app as a throwaway Form that sizes itself around a two-column
 * table: a coloured glyph on the left, stacked text lines on the right, and a button bar spanning
 * the bottom. Info, Aviso, Sucesso and EscolhaTres only choose the type, texts and buttons and
 * forward to Mostrar, which returns the DialogResult of the button used. The type sets both the
 * glyph and the colour used for the icon and the title line.
 */
namespace CalvaNor.App.Ui;

/// <summary>
/// Caixas de mensagem do app: ícone colorido pelo tipo, título, mensagem e um detalhe em cinza
/// (protocolo, chave, dica de solução).
/// </summary>
internal static class Dialogo
{
    public static void Info(IWin32Window dono, string titulo, string mensagem, string detalhe = "")
        => Mostrar(dono, TipoDialogo.Info, titulo, mensagem, detalhe);

    public static void Aviso(IWin32Window dono, string titulo, string mensagem, string detalhe = "")
        => Mostrar(dono, TipoDialogo.Aviso, titulo, mensagem, detalhe);

    public static void Sucesso(IWin32Window dono, string titulo, string mensagem, string detalhe = "")
        => Mostrar(dono, TipoDialogo.Sucesso, titulo, mensagem, detalhe);

    /// <summary>Duas saídas e a desistência: <paramref name="botaoNao"/> devolve No, <paramref name="botaoSim"/> Yes, Cancelar (ou fechar) Cancel.</summary>
    public static DialogResult EscolhaTres(IWin32Window dono, string titulo, string mensagem, string detalhe,
        string botaoNao, string botaoSim, string rodape)
        => Mostrar(dono, TipoDialogo.Aviso, titulo, mensagem, detalhe, rodape,
            ("Cancelar", DialogResult.Cancel), (botaoNao, DialogResult.No), (botaoSim, DialogResult.Yes));

    /// <summary>
    /// Buttons appear left to right in the order given; with none, a single OK button is used.
    /// </summary>
    internal static DialogResult Mostrar(IWin32Window? dono, TipoDialogo tipo, string titulo, string mensagem, string detalhe,
        string rodape = "", params (string Texto, DialogResult Resultado)[] botoes)
    {
        if (botoes.Length == 0) botoes = [("OK", DialogResult.OK)];
        // Any type other than Erro, Aviso and Sucesso falls to the last arm with the accent
        // colour.
        var (glifo, cor) = tipo switch
        {
            TipoDialogo.Erro => (Glyph.Cancelar, UiTheme.Vermelho),
            TipoDialogo.Aviso => ("\uE7BA", UiTheme.Ambar),
            TipoDialogo.Sucesso => (Glyph.Check, UiTheme.Verde),
            _ => ("\uE946", UiTheme.Accent)
        };
        // using disposes the form after ShowDialog returns, since a form shown modally is not
        // disposed by closing.
        using var f = new Form
        {
            Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, Font = UiTheme.FonteBase,
            BackColor = UiTheme.Card, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        var tabela = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 2,
            Padding = new Padding(18, 18, 22, 12)
        };
        tabela.Controls.Add(new PictureBox
        {
            Image = RibbonFactory.GlifoParaImagem(glifo, 40, cor), Size = new Size(40, 40), Margin = new Padding(0, 0, 14, 0)
        }, 0, 0);
        var textos = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty
        };
        void Linha(string t, Font fonte, Color c)
        {
            // Blank texts add no label, so an empty detail or footer leaves no gap.
            if (string.IsNullOrWhiteSpace(t)) return;
            // A maximum height of 0 caps only the width at 460, letting the label grow downward
            // and wrap long messages.
            textos.Controls.Add(new Label
            {
                Text = t, AutoSize = true, MaximumSize = new Size(460, 0), Font = fonte, ForeColor = c,
                Margin = new Padding(0, 0, 0, 8)
            });
        }
        Linha(titulo, new Font("Segoe UI Semibold", 11.5f), cor);
        Linha(mensagem, UiTheme.FonteBase, UiTheme.Texto);
        Linha(detalhe, UiTheme.FonteBase, UiTheme.TextoSec);
        Linha(rodape, new Font("Segoe UI", 8f, FontStyle.Italic), UiTheme.TextoSec);
        tabela.Controls.Add(textos, 1, 0);

        var barra = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Right, Margin = new Padding(0, 8, 0, 0)
        };
        // The bar flows right to left, so adding the buttons in reverse shows them in the order
        // passed: for EscolhaTres, Cancelar, then the No button, then the Yes button, from left to
        // right.
        foreach (var (texto, resultado) in botoes.Reverse())
        {
            // OK and Yes are drawn in the accent style and become the AcceptButton for Enter.
            bool principal = resultado is DialogResult.OK or DialogResult.Yes;
            var b = new Button
            {
                Text = texto, DialogResult = resultado, AutoSize = true, MinimumSize = new Size(96, 32),
                FlatStyle = principal ? FlatStyle.Flat : FlatStyle.Standard, Margin = new Padding(8, 0, 0, 0),
                BackColor = principal ? UiTheme.Accent : SystemColors.Control, ForeColor = principal ? Color.White : UiTheme.Texto
            };
            barra.Controls.Add(b);
            if (principal) f.AcceptButton = b;
            // Escape maps to the Cancel button, or to the only button when there is just one, so
            // Escape on a single-OK box returns OK.
            if (resultado == DialogResult.Cancel || botoes.Length == 1) f.CancelButton = b;
        }
        tabela.Controls.Add(barra, 0, 1);
        tabela.SetColumnSpan(barra, 2);
        f.Controls.Add(tabela);
        // Modal: blocks until a button is pressed or the form is closed.
        return f.ShowDialog(dono);
    }
}
