/*
 * Modal dialog that collects a positive complementary amount and an optional short note for a
 * complementary CT-e that references an already stored one. The constructor builds the layout: a
 * body with the referenced number, series and key, a footer with the OK and Cancel buttons, and a
 * header. The OK handler checks the amount, stores it in Valor and closes the dialog with
 * DialogResult.OK. After ShowDialog returns OK, the caller reads Valor and Descricao.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalvaNor.App.Ui;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>Coleta valor e observação para um CT-e Complementar (ex.: frete cobrado a menos).</summary>
public sealed class ComplementarForm : JanelaBase
{
    /// <summary>
    /// Set only by the OK handler after a positive amount passes the check, so it stays 0 when the
    /// dialog is cancelled.
    /// </summary>
    public decimal Valor { get; private set; }
    /// <summary>
    /// Read from the text box on each access. Empty or whitespace-only text falls back to
    /// "Complemento", and any other text is trimmed.
    /// </summary>
    public string Descricao => !string.IsNullOrWhiteSpace(_desc.Text) ? _desc.Text.Trim() : "Complemento";
    private readonly CampoMoeda _valor = new() { Width = 160 };
    private readonly TextBox _desc = new() { Width = 320, Text = "Complemento", MaxLength = 15 };

    public ComplementarForm(CteArmazenado baseCte)
    {
        Text = "Emitir CT-e Complementar";
        Width = 520; Height = 384; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = UiTheme.FonteBase; BackColor = UiTheme.Card;

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(22, 14, 22, 8) };
        var fLbl = new Font("Segoe UI Semibold", 8.5f);

        corpo.Controls.Add(new Label { Text = $"CT-e complementado:  nº {baseCte.Numero}/{baseCte.Serie}", AutoSize = true, Location = new Point(22, 6), Font = new Font("Segoe UI Semibold", 10f), ForeColor = UiTheme.Texto });
        // Shows the referenced key as digit groups in a monospaced font so the groups line up.
        corpo.Controls.Add(new Label { Text = Formatar(baseCte.Chave), AutoSize = true, Location = new Point(22, 30), Font = new Font("Consolas", 9f), ForeColor = UiTheme.TextoSec });
        Lbl("Valor complementar (R$), maior que zero:", 66, true);
        _valor.Location = new Point(22, 86); _valor.Font = new Font("Segoe UI", 12f);
        Lbl("Observação (opcional, máx. 15):", 122); _desc.Location = new Point(22, 142);
        corpo.Controls.Add(new Label { Text = "O CT-e Complementar acrescenta valor a um CT-e já autorizado (ex.: frete cobrado a menos). Ele referencia o original e carrega só a diferença.",
            AutoSize = false, Location = new Point(22, 184), Size = new Size(460, 44), ForeColor = UiTheme.Ambar, Font = new Font("Segoe UI", 8.5f) });
        corpo.Controls.AddRange(new Control[] { _valor, _desc });

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var ok = new Button { Text = "  Emitir Complementar", Width = 190, Height = 34, Top = 10, FlatStyle = FlatStyle.Standard, Font = new Font("Segoe UI Semibold", 9.5f),
            Image = Icones.Obter("act-transmitir", Glyph.Enviar, UiTheme.IcoVerde, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft };
        var cancel = new Button { Text = "  Cancelar", Width = 120, Height = 34, Top = 10, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard,
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft };
        ok.Anchor = cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Keeps the buttons right-aligned in the footer. Cancel (width 120) ends 14 px from the
        // right edge, and OK (width 190) ends 142 px from it, which leaves an 8 px gap between
        // them.
        void Reposicionar()
        {
            cancel.Left = rodape.Width - 134;
            ok.Left = rodape.Width - 332;
        }
        rodape.Resize += (_, _) => Reposicionar();
        // Runs once now so the buttons are placed correctly before the first resize event.
        Reposicionar();
        ok.Click += (_, _) =>
        {
            // An amount of 0 or less shows a warning and returns focus to the amount field. The
            // dialog stays open, and Valor keeps its previous value.
            if (!TentarValor(out var v) || v <= 0)
            {
                MessageBox.Show(this, "Informe um valor complementar maior que zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _valor.Focus();
                return;
            }
            Valor = v;
            DialogResult = DialogResult.OK;
            Close();
        };
        rodape.Controls.AddRange(new Control[] { ok, cancel });
        // Enter triggers OK's validation. Esc and Cancel close the dialog through Cancel's
        // DialogResult.Cancel.
        AcceptButton = ok;
        CancelButton = cancel;

        // WinForms docks the last-added control first. The header therefore takes the top, the
        // footer takes the bottom, and the body fills the space left between them.
        Controls.Add(corpo);
        Controls.Add(rodape);
        Controls.Add(new CabecalhoForm("CT-e Complementar", "Acrescenta valor a um CT-e autorizado") { Padding = new Padding(0) });

        Label Lbl(string t, int y, bool req = false)
        {
            var l = new Label
            {
                Text = t,
                AutoSize = true,
                Location = new Point(22, y),
                Font = fLbl,
                ForeColor = UiTheme.TextoSec
            };
            corpo.Controls.Add(l);
            if (req)
            {
                // The asterisk sits just past the label text, which is measured with the same
                // font. It is shifted 4 px left and 1 px up, and BringToFront keeps it drawn above
                // the label where they overlap.
                var asterisco = new Label
                {
                    Text = "*",
                    AutoSize = true,
                    ForeColor = Color.Firebrick,
                    Font = new Font("Segoe UI Semibold", 9f),
                    BackColor = Color.Transparent,
                    Location = new Point(22 + TextRenderer.MeasureText(t, fLbl).Width - 4, y - 1)
                };
                corpo.Controls.Add(asterisco);
                asterisco.BringToFront();
            }
            return l;
        }
    }

    /// <summary>
    /// Reads the current amount from the currency field and reports whether it is positive.
    /// </summary>
    private bool TentarValor(out decimal v)
    {
        v = _valor.Valor;
        return v > 0;
    }
    /// <summary>
    /// Keeps only digits and splits them into groups of four, with a shorter last group. For
    /// example, 10 digits give (10+3)/4 = 3 groups of 4, 4 and 2. A null key gives an empty string.
    /// </summary>
    private static string Formatar(string ch) { ch = new string((ch ?? "").Where(char.IsDigit).ToArray()); return string.Join(" ", Enumerable.Range(0, (ch.Length + 3) / 4).Select(i => ch.Substring(i * 4, Math.Min(4, ch.Length - i * 4)))); }
}
