/*
 * Owner-drawn panels that give the main window its rounded-card look. PainelRedondo paints the
 * parent's colour behind its corners, then a filled and bordered rounded rectangle; SurfaceCard
 * and KpiCard build on it, KpiCard drawing an icon circle, a title and a value on top. SearchBox
 * wraps a TextBox in a CampoHost frame, and BannerPromo shows a clickable image that opens its
 * link and raises Fechado when its × is clicked.
 */
using System.Drawing.Drawing2D;

namespace CalvaNor.App.Ui;

/// <summary>Cartão branco de cantos arredondados com borda suave sobre o fundo do pai.</summary>
internal class PainelRedondo : Panel
{
    public PainelRedondo()
    {
        DoubleBuffered = true;
        BackColor = UiTheme.Card;
        // Repaints the whole control on every size change, so the rounded border is redrawn at the
        // new corners.
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Filling with the parent's colour first makes the area outside the rounded corners blend
        // with whatever the card sits on; with no parent the surface colour is used.
        using (var fundo = new SolidBrush(Parent?.BackColor ?? UiTheme.Superficie)) e.Graphics.FillRectangle(fundo, ClientRectangle);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the 1 px pen inside the client area, so the right and
        // bottom edges of the border are not cut off.
        using var path = UiTheme.Arredondado(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using var card = new SolidBrush(UiTheme.Card);
        using var borda = new Pen(UiTheme.Borda);
        e.Graphics.FillPath(card, path);
        e.Graphics.DrawPath(borda, path);
    }
}

/// <summary>Cartão da área principal (grade de conhecimentos): o conteúdo fica 1 px dentro da borda.</summary>
internal sealed class SurfaceCard : PainelRedondo
{
    public SurfaceCard() => Padding = new Padding(1);
}

/// <summary>Cartão de indicador: ícone colorido, título e o valor em destaque.</summary>
internal sealed class KpiCard : PainelRedondo
{
    private readonly string _titulo;
    private readonly Color _cor;
    private readonly Image _icone;
    private string _valor = "—";

    public KpiCard(string titulo, string glifo, Color cor, string slug)
    {
        _titulo = titulo;
        _cor = cor;
        // The icon is fetched once here and reused on every paint.
        _icone = Icones.Obter(slug, glifo, Color.White, 22);
        Size = new Size(236, 80);
        Margin = new Padding(0, 0, 12, 0);
    }

    /// <summary>
    /// Write-only; each set repaints the card. The card shows a dash until a value is given.
    /// </summary>
    public string Valor { set { _valor = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // A 42 px circle centred vertically: on the 80 px card its top is at 19, and the 22 px
        // icon is offset by 10 so it sits in the middle.
        var circulo = new Rectangle(16, (Height - 42) / 2, 42, 42);
        using (var b = new SolidBrush(_cor)) g.FillEllipse(b, circulo);
        g.DrawImage(_icone, circulo.X + 10, circulo.Y + 10, 22, 22);
        using var fTit = new Font("Segoe UI", 8.5f);
        using var fVal = new Font("Segoe UI Semibold", 15f);
        using var bTit = new SolidBrush(UiTheme.TextoSec);
        using var bVal = new SolidBrush(UiTheme.Texto);
        g.DrawString(_titulo, fTit, bTit, 70, 14);
        g.DrawString(_valor, fVal, bVal, 68, 32);
    }
}

/// <summary>Caixa de pesquisa arredondada com texto de dica.</summary>
internal sealed class SearchBox : Panel
{
    public TextBox Caixa { get; } = new();

    public SearchBox(string dica, int largura)
    {
        Size = new Size(largura, 34);
        Caixa.PlaceholderText = dica;
        // Caixa is exposed so callers can use the text box directly; the frame fills the whole
        // panel.
        Controls.Add(new CampoHost(Caixa, largura, 34) { Dock = DockStyle.Fill });
    }
}

/// <summary>Banner de destaque (imagem clicável que abre um link), com um × para fechar.</summary>
internal sealed class BannerPromo : Panel
{
    private string _link = "";

    public string? BannerId { get; private set; }

    public event EventHandler? Fechado;

    public BannerPromo()
    {
        Dock = DockStyle.Top;
        Visible = false;
        Cursor = Cursors.Hand;
        BackgroundImageLayout = ImageLayout.Zoom;
        BackColor = UiTheme.Superficie;
        var fechar = new Label
        {
            Text = "×", Dock = DockStyle.Right, Width = 30, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 14f), ForeColor = UiTheme.TextoSec, BackColor = Color.Transparent
        };
        // Closing only hides the banner and raises Fechado; BannerId still holds the id of the
        // banner that was shown.
        fechar.Click += (_, _) => { Visible = false; Fechado?.Invoke(this, EventArgs.Empty); };
        Controls.Add(fechar);
        Click += (_, _) =>
        {
            // A click with a blank link does nothing, and a failure to open is ignored.
            if (string.IsNullOrWhiteSpace(_link)) return;
            try { PdfUtil.Abrir(_link); }
            catch { /* sem navegador */ }
        };
    }

    public void Mostrar(Image img, string link, int altura, string id)
    {
        BackgroundImage = img;
        _link = link;
        BannerId = id;
        // A positive height wins; zero or a negative value uses the image's own height.
        Height = altura > 0 ? altura : img.Height;
        Visible = true;
    }
}
