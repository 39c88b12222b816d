using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace CalvaNor.App.Ui;

/// <summary>Peças da faixa de comandos: grupos com título, botões grandes (ícone sobre o texto) e pequenos.</summary>
internal static class RibbonFactory
{
    private static readonly Color Realce = Color.FromArgb(234, 241, 254);

    /// <summary>Itens lado a lado com o título embaixo e um filete à direita separando do próximo grupo.</summary>
    public static Control Grupo(string titulo, params Control[] itens)
    {
        // Coluna de cima para baixo (não TableLayoutPanel: no Mono, numa faixa de FlowLayoutPanel, o primeiro se estica à faixa toda).
        var grupo = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = UiTheme.RibbonFundo, Margin = new Padding(0, 0, 6, 0), Padding = new Padding(4, 2, 8, 0)
        };
        var linha = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = UiTheme.RibbonFundo, Margin = new Padding(0)
        };
        linha.Controls.AddRange(itens);
        grupo.Controls.Add(linha);
        grupo.Controls.Add(new Label
        {
            Text = titulo, Dock = DockStyle.Fill, Height = 20, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.TextoSec, Font = new Font("Segoe UI", 8f), Margin = new Padding(0)
        });
        grupo.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.Borda);
            e.Graphics.DrawLine(pen, grupo.Width - 1, 8, grupo.Width - 1, grupo.Height - 8);
        };
        return grupo;
    }

    /// <summary>Botão alto da faixa: ícone de 32 px sobre o texto (que pode ter \n); <paramref name="tamanho"/> é a largura.</summary>
    public static Button BotaoGrande(string texto, string glifo, EventHandler clique, Color cor, int tamanho = 84)
    {
        var b = Plano(texto, clique);
        b.Size = new Size(tamanho, 86);
        b.Image = Icones.Obter(Icones.Slug(texto), glifo, cor, 32);
        b.TextImageRelation = TextImageRelation.ImageAboveText;
        b.ImageAlign = ContentAlignment.TopCenter;
        b.TextAlign = ContentAlignment.TopCenter;
        b.Padding = new Padding(0, 6, 0, 0);
        return b;
    }

    /// <summary>Botão de uma linha (ícone de 18 px à esquerda do texto), para empilhar em colunas.</summary>
    public static Button BotaoPequeno(string texto, string glifo, EventHandler clique, Color cor, int largura)
    {
        var b = Plano(texto, clique);
        b.Size = new Size(largura, 28);
        b.Text = "  " + texto;
        b.Image = Icones.Obter(Icones.Slug(texto), glifo, cor, 18);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextAlign = ContentAlignment.MiddleLeft;
        return b;
    }

    /// <summary>
    /// Desenha o glifo na cor pedida num quadrado de <paramref name="tamanho"/> px. Sem a fonte de
    /// ícones instalada, desenha um marcador redondo na mesma cor.
    /// </summary>
    public static Image GlifoParaImagem(string glifo, int tamanho, Color cor)
    {
        var bmp = new Bitmap(tamanho, tamanho);
        using var g = Graphics.FromImage(bmp);
        using var fonte = UiTheme.FonteIcone(tamanho * 0.8f);
        using var pincel = new SolidBrush(cor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        if (fonte.Name != "Segoe MDL2 Assets")
        {
            float m = tamanho * 0.2f;
            g.FillEllipse(pincel, m, m, tamanho - 2 * m, tamanho - 2 * m);
            return bmp;
        }
        var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(glifo, fonte, pincel, new RectangleF(0, 0, tamanho, tamanho), fmt);
        return bmp;
    }

    private static Button Plano(string texto, EventHandler clique)
    {
        var b = new Button
        {
            Text = texto, FlatStyle = FlatStyle.Flat, BackColor = UiTheme.RibbonFundo, ForeColor = UiTheme.Texto,
            Font = new Font("Segoe UI", 8.5f), Margin = new Padding(1), Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Realce;
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(214, 228, 252);
        b.Click += clique;
        return b;
    }
}
