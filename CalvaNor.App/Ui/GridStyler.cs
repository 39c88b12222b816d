/*
 * Applies one flat visual style to a DataGridView: colours, sizes, fonts and single-row selection.
 * When a status column is named, it also subscribes two handlers. CellFormatting tints every cell
 * of a row by that row's status value. CellPainting draws the status cell itself as a rounded pill
 * with an icon and the text. Status strings are lowercased and matched against a fixed set, with
 * both accented and unaccented spellings. Unknown values fall back to neutral colours. Each call
 * subscribes another pair of handlers.
 */
using System.Drawing.Drawing2D;

namespace CalvaNor.App.Ui;

/// <summary>
/// Estilo moderno para grades do app: sem bordas duras, header clean,
/// linhas sutis, pills de status arredondados com cor semântica.
/// </summary>
internal static class GridStyler
{
    public static void Moderno(DataGridView g, string? colunaSituacao = null)
    {
        g.EnableHeadersVisualStyles = false;
        g.BackgroundColor = UiTheme.Card;
        g.BorderStyle = BorderStyle.None;
        g.GridColor = UiTheme.GridLinha;
        g.RowHeadersVisible = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToResizeRows = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = false;
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 38;
        g.RowTemplate.Height = 34;
        g.Font = UiTheme.FonteBase;

        g.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.GridHeader;
        g.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.TextoSec;
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.GridHeader;
        g.ColumnHeadersDefaultCellStyle.SelectionForeColor = UiTheme.TextoSec;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 4, 0);
        g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

        g.DefaultCellStyle.BackColor = UiTheme.Card;
        g.DefaultCellStyle.ForeColor = UiTheme.Texto;
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(234, 241, 254);
        g.DefaultCellStyle.SelectionForeColor = UiTheme.Texto;
        g.DefaultCellStyle.Padding = new Padding(8, 0, 4, 0);

        // Alternating rows use the same colour as normal rows, so the grid has no striping and
        // only the status tint sets rows apart.
        g.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.Card;

        // Pinta a coluna de situação como pill + fundo da linha.
        if (colunaSituacao != null)
        {
            // CellFormatting fires for every cell, not just the status column, so the whole row
            // takes the status tint and its selection colour.
            g.CellFormatting += (s, e) =>
            {
                // A RowIndex of -1 is the header row. Those calls, and calls without a cell style,
                // are ignored.
                if (e.RowIndex < 0 || e.RowIndex >= g.Rows.Count || e.CellStyle == null) return;
                var situacao = SituacaoDaLinha(g, g.Rows[e.RowIndex], colunaSituacao);
                // An empty status, or a named column the grid does not have, leaves the row's
                // default style in place.
                if (string.IsNullOrEmpty(situacao)) { return; }
                e.CellStyle.BackColor = CorLinha(situacao);
                e.CellStyle.SelectionBackColor = CorSelecao(situacao);
                e.CellStyle.SelectionForeColor = UiTheme.Texto;
            };

            g.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var coluna = g.Columns[e.ColumnIndex];
                // colunaSituacao may match either the column's DataPropertyName or its Name. Every
                // other column keeps the default painting.
                if (coluna.DataPropertyName != colunaSituacao && coluna.Name != colunaSituacao) return;

                DesenharPill(e);
            };
        }
    }

    private static string SituacaoDaLinha(DataGridView g, DataGridViewRow row, string coluna)
    {
        foreach (DataGridViewColumn c in g.Columns)
        {
            if (c.DataPropertyName == coluna || c.Name == coluna)
            {
                // A null cell value becomes an empty string, which the callers treat as "no
                // status".
                return row.Cells[c.Index].Value?.ToString() ?? "";
            }
        }
        return "";
    }

    private static Color CorLinha(string s) => s.ToLowerInvariant() switch
    {
        "autorizada" or "autorizado" or "ativa" => Color.FromArgb(241, 250, 245),
        "rejeitada" or "rejeitado" => Color.FromArgb(253, 243, 243),
        "em digitação" or "em digitacao" => Color.FromArgb(255, 250, 238),
        "cancelada" or "cancelado" => Color.FromArgb(250, 241, 241),
        "encerrado" => Color.FromArgb(241, 246, 254),
        "importada" => Color.FromArgb(246, 248, 252),
        _ => UiTheme.Card
    };

    private static void DesenharPill(DataGridViewCellPaintingEventArgs e)
    {
        // The background is painted first and includes the row tint set in CellFormatting. A blank
        // status then stops here and shows only that background.
        e.PaintBackground(e.CellBounds, true);
        var texto = e.FormattedValue?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(texto)) { e.Handled = true; return; }

        var (fundo, frente) = CoresSituacao(texto);
        var icone = IconeSituacao(texto);

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var fonte = new Font("Segoe UI Semibold", 8f);
        var textSize = g.MeasureString(texto, fonte);

        // The width is 26 px for the left padding, the icon and the gap, then the text, then 11 px
        // on the right. For example, a text 50.3 px wide rounds up to 51, giving 88 px.
        var pillWidth = (int)(26 + Math.Ceiling(textSize.Width) + 11);
        // The width is capped at the cell width minus 12: the 8 px left offset plus a 4 px margin.
        pillWidth = Math.Min(pillWidth, e.CellBounds.Width - 12);
        // The pill is 22 px tall and centred vertically. In a 34 px row its top sits at Y + 6.
        var rect = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y + (e.CellBounds.Height - 22) / 2, pillWidth, 22);

        // A radius of 11, half the 22 px height, is passed for the rounded shape.
        using (var path = UiTheme.Arredondado(rect, 11))
        using (var brush = new SolidBrush(fundo))
        {
            g.FillPath(brush, path);
        }

        using (var iconFont = UiTheme.FonteIcone(12f))
        using (var brushIcon = new SolidBrush(frente))
        {
            using var iconFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(icone, iconFont, brushIcon,
                new RectangleF(rect.X + 9 - 1, rect.Y, 15, rect.Height), iconFmt);
        }

        using (var brushTexto = new SolidBrush(frente))
        {
            using var fmt = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
            // The text starts 26 px into the pill, the same amount reserved in the width formula.
            // When the width is capped, the ellipsis trimming below shortens the text.
            var textLeft = rect.X + 9 + 12 + 5;
            g.DrawString(texto, fonte, brushTexto,
                new RectangleF(textLeft, rect.Y, rect.Right - textLeft - 4, rect.Height), fmt);
        }

        // Marking the event handled stops the grid from painting its default text over the pill.
        e.Handled = true;
    }

    /// <summary>
    /// "ativa" has row and pill colours but no icon entry here, so it gets the fallback glyph.
    /// </summary>
    private static string IconeSituacao(string s) => s.ToLowerInvariant() switch
    {
        "autorizada" or "autorizado" => Glyph.Check,
        "rejeitada" or "rejeitado" => "\uE7BA",
        "cancelada" or "cancelado" => Glyph.Cancelar,
        "em digitação" or "em digitacao" => Glyph.Editar,
        "encerrado" => "\uE7C1",
        "importada" => "\uE896",
        _ => "\uE946"
    };

    private static Color CorSelecao(string s) => s.ToLowerInvariant() switch
    {
        "autorizada" or "autorizado" or "ativa" => Color.FromArgb(197, 234, 211),
        "rejeitada" or "rejeitado" => Color.FromArgb(246, 206, 206),
        "cancelada" or "cancelado" => Color.FromArgb(240, 199, 199),
        "em digitação" or "em digitacao" => Color.FromArgb(250, 227, 180),
        "encerrado" => Color.FromArgb(206, 224, 251),
        "importada" => Color.FromArgb(220, 226, 236),
        _ => Color.FromArgb(220, 226, 236)
    };

    /// <summary>
    /// Each status gives a pale fill for the pill and a stronger colour shared by the icon and the
    /// text. Unknown values get neutral grey.
    /// </summary>
    private static (Color fundo, Color frente) CoresSituacao(string s) => s.ToLowerInvariant() switch
    {
        "autorizada" or "autorizado" => (Color.FromArgb(230, 246, 238), UiTheme.Verde),
        "rejeitada" or "rejeitado" => (Color.FromArgb(251, 233, 233), UiTheme.Vermelho),
        "cancelada" or "cancelado" => (Color.FromArgb(243, 232, 232), Color.FromArgb(155, 44, 44)),
        "ativa" => (Color.FromArgb(230, 246, 238), UiTheme.Verde),
        "em digitação" or "em digitacao" => (Color.FromArgb(251, 239, 214), UiTheme.Ambar),
        "encerrado" => (Color.FromArgb(234, 241, 254), UiTheme.Accent),
        "importada" => (Color.FromArgb(238, 241, 246), UiTheme.TextoSec),
        _ => (Color.FromArgb(238, 241, 246), UiTheme.TextoSec)
    };
}
