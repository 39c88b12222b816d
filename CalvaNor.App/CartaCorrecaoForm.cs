/*
 * Shows a dialog for one stored CT-e that lists its earlier correction-letter events and lets the
 * user send a new one. The constructor builds the summary, history grid and footer, then fills the
 * grid from the event repository. The "Novo" button asks the repository for the next sequence
 * number and opens a NovaCorrecaoForm with it. If that dialog returns OK, its corrections and
 * sequence go to the injected transmit delegate. The history is reloaded only when that delegate
 * returns true.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>
/// Carta de Correção Eletrônica do CT-e: lista o histórico de CCes do
/// CT-e e permite incluir uma nova.
/// </summary>
public sealed class CartaCorrecaoForm : JanelaBase
{
    private readonly CteArmazenado _cte;
    private readonly EventoRepositorio _eventoRepo;
    /// <summary>
    /// Receives the corrections and the sequence number chosen in the new-correction dialog. A true
    /// result is what triggers the history reload in NovaCorrecao.
    /// </summary>
    private readonly Func<IReadOnlyList<Correcao>, int, bool> _transmitir;
    /// <summary>
    /// Assigned in ConstruirHistorico, which the constructor runs before CarregarHistorico reads
    /// this field.
    /// </summary>
    private DataGridView _historico = null!;

    public CartaCorrecaoForm(CteArmazenado cte, EventoRepositorio eventoRepo,
                              Func<IReadOnlyList<Correcao>, int, bool> transmitir)
    {
        _cte = cte;
        _eventoRepo = eventoRepo;
        _transmitir = transmitir;

        Text = $"CCe — Carta de Correção Eletrônica — CT-e {cte.Numero}";
        Width = 720; Height = 600;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Font = UiTheme.FonteBase;
        BackColor = UiTheme.Card;

        // The Fill panel is added first, so the docked panels added after it keep their space and
        // the grid takes whatever area is left.
        Controls.Add(ConstruirHistorico());
        Controls.Add(ConstruirResumo());
        Controls.Add(ConstruirRodape());
        Controls.Add(new CabecalhoForm("Carta de Correção Eletrônica",
            "A última CCe substitui todas as anteriores enviadas para este CT-e") { Padding = new Padding(0) });

        CarregarHistorico();
    }

    // ── Dados do CT-e em destaque (número, valor, chave) ───────────────────
    private Panel ConstruirResumo()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 274, BackColor = UiTheme.Card, Padding = new Padding(18, 10, 18, 6) };

        const int l = 18;
        // Usable field width inside the panel padding. With Width 720 this gives 720 - 36 - 18 =
        // 666, and the right-hand fields on each row are sized from it.
        int w = Width - 36 - 18;

        var dhRecbto = EntreTags(_cte.XmlAutorizado, "dhRecbto");
        // If the receipt timestamp from the authorized XML does not parse, the raw tag text is
        // shown instead, or "" when the tag is absent.
        if (DateTime.TryParse(dhRecbto, out var dhRecbtoDt)) dhRecbto = dhRecbtoDt.ToString("dd/MM/yyyy HH:mm:ss");
        var tomadorNome = ResolverTomador(_cte);

        // Each row is 52 pixels below the previous one: an 18-pixel caption, then a 24-pixel
        // read-only box, plus spacing.
        int y = 6;
        Campo(panel, "Número", _cte.Numero.ToString(), l, y, 110);
        Campo(panel, "Série", _cte.Serie.ToString(), l + 120, y, 70);
        // Same fallback as the receipt time: an unparseable emission date is shown exactly as
        // stored.
        var dtEmi = DateTime.TryParse(_cte.DataEmissao, out var dtEmiDt) ? dtEmiDt.ToString("dd/MM/yyyy") : _cte.DataEmissao;
        Campo(panel, "Data de Emissão", dtEmi, l + 200, y, 160);
        Campo(panel, "Valor da Nota", _cte.ValorPrestacao.ToString("N2"), l + 370, y, w - 370, destaque: true);

        y += 52;
        Campo(panel, "Razão Social / Nome", tomadorNome, l, y, w);
        y += 52;
        Campo(panel, "Cidade", _cte.MunicipioFim, l, y, w - 90);
        Campo(panel, "UF", _cte.UfFim, l + w - 72, y, 72);

        y += 52;
        Campo(panel, "Chave de Acesso", Formatar(_cte.Chave), l, y, w, monoespaco: true);

        y += 52;
        Campo(panel, "Protocolo de Autorização", _cte.Protocolo, l, y, 320);
        Campo(panel, "Data e Hora", dhRecbto, l + 340, y, w - 340);

        return panel;
    }

    private static void Campo(Panel host, string label, string valor, int x, int y, int w,
                                 bool destaque = false, bool monoespaco = false)
    {
        // The caption sits at (x, y) and the value box 18 pixels below it. A null value is shown
        // as an empty box.
        host.Controls.Add(new Label
        {
            Text = label, AutoSize = true, Location = new Point(x, y),
            Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = UiTheme.TextoSec
        });
        host.Controls.Add(new TextBox
        {
            Text = valor ?? "",
            ReadOnly = true,
            Location = new Point(x, y + 18),
            Width = w,
            Height = 24,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(242, 245, 249),
            ForeColor = destaque ? UiTheme.HeaderAzul : UiTheme.Texto,
            TabStop = false,
            Font = monoespaco ? new Font("Consolas", 9.5f)
                              : destaque ? new Font("Segoe UI Semibold", 10f)
                                         : UiTheme.FonteBase,
            TextAlign = destaque ? HorizontalAlignment.Right : HorizontalAlignment.Left
        });
    }

    private Panel ConstruirHistorico()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(18, 4, 18, 8) };
        card.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 22,
            Text = "Cartas de Correção já enviadas para este CT-e",
            Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = UiTheme.TextoSec
        });
        _historico = ListaUi.Grid(null);
        _historico.Dock = DockStyle.Fill;
        ListaUi.Col(_historico, "DataHora", "Data / Hora", 170, false);
        ListaUi.Col(_historico, "Protocolo", "Protocolo", 220, false);
        ListaUi.ColEstica(_historico, "Motivo", "Situação", 200, false);
        ListaUi.Col(_historico, "NSeq", "Seq.", 60, true);
        card.Controls.Add(_historico);
        _historico.BringToFront();
        // Index 0 is the front of the z-order. WinForms docks back-to-front, so the caption takes
        // its top strip first and the grid fills the rest.
        card.Controls.SetChildIndex(_historico, 0);
        return card;
    }

    private void CarregarHistorico()
    {
        // Keeps only this CT-e's correction-letter events, in sequence order. The projected
        // property names match the column names given in ConstruirHistorico.
        var eventos = _eventoRepo.ListarPorChave(_cte.Chave)
            .Where(e => e.TipoEvento == "Carta de Correção")
            .OrderBy(e => e.NSeq)
            .Select(e => new
            {
                e.DataHora,
                e.Protocolo,
                e.Motivo,
                e.NSeq
            })
            .ToList();
        _historico.DataSource = eventos;
        // The monospaced font is applied again after every rebind, and only if a "Protocolo"
        // column exists.
        if (_historico.Columns.Contains("Protocolo"))
            _historico.Columns["Protocolo"]!.DefaultCellStyle.Font = new Font("Consolas", 9f);
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var novo = new Button
        {
            Text = "  Novo",
            Width = 150,
            Height = 34,
            Top = 10,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Image = Icones.Obter("novo-conhecimento", Glyph.Novo, UiTheme.IcoVerde, 20),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft
        };
        novo.Click += (_, _) => NovaCorrecao();
        var fechar = new Button
        {
            Text = "  Fechar",
            Width = 120,
            Height = 34,
            Top = 10,
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft
        };
        novo.Left = 18;
        fechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Keeps the close button 134 pixels from the right edge (120 width plus 14 margin). It
        // runs once now and again on every resize of the footer.
        void Reposicionar() => fechar.Left = p.Width - 134;
        p.Resize += (_, _) => Reposicionar();
        Reposicionar();
        p.Controls.AddRange(new Control[] { novo, fechar });
        // Escape presses this button, and its DialogResult of Cancel closes the dialog.
        CancelButton = fechar;
        return p;
    }

    private void NovaCorrecao()
    {
        // The next sequence number is fetched before the dialog opens, so the dialog can show it.
        int proximoNSeq = _eventoRepo.ProximoNSeq(_cte.Chave, "Carta de Correção");
        using var f = new NovaCorrecaoForm(proximoNSeq);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The wait cursor is cleared in the finally block even if the delegate throws. A false
        // result leaves the grid unchanged.
        try
        {
            UseWaitCursor = true;
            if (_transmitir(f.Correcoes, f.NSequencia))
                CarregarHistorico();
        }
        finally { UseWaitCursor = false; }
    }

    // Tomador remetente (0) ou destinatário (3); nos demais casos cai no
    // destinatário/remetente e, sem nenhum deles, no próprio texto gravado.
    private static string ResolverTomador(CteArmazenado c)
    {
        var nome = (c.TomadorNome ?? "").Trim();
        // Example: with TomadorNome "3", DestinatarioNome "" and RemetenteNome "X", the first pick
        // is "". The fallback then skips the blank recipient and returns "X". If both names are
        // blank, the trimmed stored text is returned.
        var tomador = nome.StartsWith("0") ? c.RemetenteNome
                    : nome.StartsWith("3") ? c.DestinatarioNome
                    : "";
        if (string.IsNullOrWhiteSpace(tomador))
            tomador = !string.IsNullOrWhiteSpace(c.DestinatarioNome) ? c.DestinatarioNome : c.RemetenteNome;
        return string.IsNullOrWhiteSpace(tomador) ? nome : tomador;
    }

    private static string EntreTags(string xml, string tag)
    {
        if (string.IsNullOrEmpty(xml)) return "";
        // The lazy match with Singleline returns only the first occurrence of the tag, even when
        // its content spans line breaks. An empty string comes back when there is no match.
        var m = System.Text.RegularExpressions.Regex.Match(xml, $"<{tag}>(.*?)</{tag}>",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static string Formatar(string ch)
    {
        ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
        // Drops every non-digit and then splits the rest into groups of four. For "1234567890",
        // (10 + 3) / 4 = 3 groups, giving "1234 5678 90". Empty input gives zero groups and "".
        return string.Join(" ", Enumerable.Range(0, (ch.Length + 3) / 4).Select(i => ch.Substring(i * 4, Math.Min(4, ch.Length - i * 4))));
    }
}
