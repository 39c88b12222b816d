/*
 * A panel docked at the top that paints its own header: a title, an optional italic subtitle below
 * it, and a one-pixel border line along the bottom edge.
 */
using System.Drawing.Drawing2D;

namespace CalvaNor.App.Ui;

/// <summary>
/// Faixa de título no topo do form: título semibold + subtítulo com hairline embaixo.
/// </summary>
internal sealed class CabecalhoForm : Panel
{
    private readonly string _titulo;
    private readonly string _subtitulo;

    public CabecalhoForm(string titulo, string subtitulo = "")
    {
        _titulo = titulo;
        _subtitulo = subtitulo;
        Dock = DockStyle.Top;
        // The panel is 44 px tall with no subtitle and 56 px with one, which leaves room for the
        // subtitle drawn at y 33.
        Height = string.IsNullOrEmpty(subtitulo) ? 44 : 56;
        BackColor = UiTheme.Card;
        // Double buffering avoids flicker because OnPaint redraws all the text and the line on
        // every paint.
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using (var fonteTitulo = new Font("Segoe UI Semibold", 12f))
        using (var brushTitulo = new SolidBrush(UiTheme.HeaderAzul))
        {
            g.DrawString(_titulo, fonteTitulo, brushTitulo, 18, 8);
        }

        if (!string.IsNullOrEmpty(_subtitulo))
        {
            using var fonteSub = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            using var brushSub = new SolidBrush(UiTheme.TextoSec);
            g.DrawString(_subtitulo, fonteSub, brushSub, 20, 33);
        }

        // hairline inferior
        using var pen = new Pen(UiTheme.Borda);
        // The line is drawn at Height - 1 because y = Height would fall just outside the panel and
        // not show.
        g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}
