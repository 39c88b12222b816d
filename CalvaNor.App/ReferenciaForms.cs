/*
 * Two reference-data pickers share one layout: filter controls on top, a grid bound through a
 * BindingSource, and a footer with Selecionar and Fechar buttons. Every filter change calls
 * Recarregar. Recarregar queries ReferenciaRepositorio with a row cap, 500 for municipalities and
 * 300 for NCMs, and swaps the results into the binding source. Selecionar takes the current grid
 * row, stores it in Selecionado and closes with OK, while Fechar closes with Cancel. The
 * municipality picker can also open in browse-only mode, which has no way to select.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>
/// Seleção de munícipios (IBGE): filtro por nome + UF, lista com
/// <c>Nome · UF · Código IBGE</c>. Em modo seletor, duplo clique devolve o município via
/// <see cref="Selecionado"/>.
/// </summary>
public sealed class MunicipioPickerForm : JanelaBase
{
    private readonly ReferenciaRepositorio _repo = new();
    private readonly BindingSource _fonte = new() { DataSource = typeof(Municipio) };
    /// <summary>
    /// When false, the title changes, double-click does nothing, and the footer has no Selecionar
    /// button or AcceptButton.
    /// </summary>
    private readonly bool _seletor;
    private TextBox _busca = null!;
    private ComboBox _uf = null!;
    private DataGridView _grid = null!;
    public Municipio? Selecionado { get; private set; }

    public MunicipioPickerForm(bool seletor = true, string? ufInicial = null)
    {
        _seletor = seletor;
        Text = seletor ? "Selecionar Município" : "Municípios (IBGE)";
        Width = 620; Height = 520;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase; BackColor = Color.White;
        MinimumSize = new Size(500, 400);

        // Recarregar reads _uf and _busca, which ConstruirTopo creates; the reload is deferred to
        // Load, so the order of these calls does not matter for it.
        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirTopo(ufInicial));
        Controls.Add(ConstruirRodape());
        Load += (_, _) => Recarregar();
    }

    private Panel ConstruirTopo(string? ufInicial)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(12, 10, 12, 6) };
        p.Controls.Add(new Label { Text = "Municípios (IBGE)", AutoSize = true, Location = new Point(12, 6),
            Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.HeaderAzul });
        p.Controls.Add(new Label { Text = "Nome:", AutoSize = true, Location = new Point(14, 44), ForeColor = UiTheme.TextoSec });
        _busca = new TextBox { Width = 320 };
        // Any exception from setting the placeholder is swallowed, leaving the box without a hint
        // text.
        try { _busca.PlaceholderText = "Digite o nome do município…"; } catch { }
        // Each keystroke triggers a new repository query.
        _busca.TextChanged += (_, _) => Recarregar();
        p.Controls.Add(new CampoHost(_busca, 320, 30) { Location = new Point(64, 35) });

        p.Controls.Add(new Label { Text = "UF:", AutoSize = true, Location = new Point(410, 44), ForeColor = UiTheme.TextoSec });
        _uf = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        // "(todas)" sits at index 0 and means no UF filter; Recarregar turns it into null.
        _uf.Items.Add("(todas)");
        foreach (var u in ListaUi.Ufs) _uf.Items.Add(u);
        // An ufInicial that is not among the items leaves SelectedIndex at -1, and the next line
        // resets it to "(todas)".
        _uf.SelectedItem = string.IsNullOrWhiteSpace(ufInicial) ? "(todas)" : ufInicial;
        if (_uf.SelectedIndex < 0) _uf.SelectedIndex = 0;
        // The handler is attached after the initial selection, so choosing the starting UF does
        // not fire an early reload.
        _uf.SelectedIndexChanged += (_, _) => Recarregar();
        p.Controls.Add(new CampoHost(_uf, 80, 30) { Location = new Point(440, 35) });

        p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        return p;
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid();
        ListaUi.Col(_grid, nameof(Municipio.Nome), "Município", 320);
        ListaUi.Col(_grid, nameof(Municipio.Uf), "UF", 50);
        ListaUi.Col(_grid, nameof(Municipio.CodIbge), "Cód. IBGE", 100);
        _grid.DataSource = _fonte;
        // Outside selector mode, double-clicking a row does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _seletor) Selecionar(); };
        return _grid;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(240, 243, 247) };
        var fechar = new Button
        {
            Text = "  Fechar", Width = 120, Height = 30, Top = 10,
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Standard,
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // Fechar is kept 12 pixels from the right edge on every resize; the next line positions it
        // once for the panel's current width.
        p.Resize += (_, _) => fechar.Left = p.Width - fechar.Width - 12;
        fechar.Left = p.Width - fechar.Width - 12;
        p.Controls.Add(fechar);
        if (_seletor)
        {
            var sel = new Button
            {
                Text = "  Selecionar", Width = 130, Height = 30, Top = 10, Left = 12,
                FlatStyle = FlatStyle.Standard,
                Image = Icones.Obter("act-selecionar", Glyph.Novo, Color.SeaGreen, 18),
                TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft
            };
            sel.Click += (_, _) => Selecionar();
            p.Controls.Add(sel);
            // Enter triggers Selecionar only in selector mode, while Esc always maps to Fechar.
            AcceptButton = sel;
        }
        CancelButton = fechar;
        return p;
    }

    private void Recarregar()
    {
        // A null SelectedItem also yields a null uf, which means no UF filter.
        var uf = _uf.SelectedItem?.ToString();
        if (uf == "(todas)") uf = null;
        // At most 500 municipalities are requested for the given name text and UF.
        ListaUi.TrocarLista(_fonte, new List<Municipio>(_repo.Municipios(_busca.Text, uf, 500)));
    }

    private void Selecionar()
    {
        // The pattern fails both when no row is current and when the row is not a Municipio.
        if (_grid.CurrentRow?.DataBoundItem is not Municipio m)
        { CalvaNor.App.Ui.ListaUi.Aviso(this, "Selecione um município."); return; }
        Selecionado = m;
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>
/// Seleção de NCM (Nomenclatura Comum do Mercosul), com busca por código ou descrição;
/// duplo clique seleciona.
/// </summary>
public sealed class NcmPickerForm : JanelaBase
{
    private readonly ReferenciaRepositorio _repo = new();
    private readonly BindingSource _fonte = new() { DataSource = typeof(Ncm) };
    private TextBox _busca = null!;
    private DataGridView _grid = null!;
    public Ncm? Selecionado { get; private set; }

    public NcmPickerForm(string? filtroInicial = null)
    {
        Text = "Selecionar NCM";
        Width = 760; Height = 540;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase; BackColor = Color.White;
        MinimumSize = new Size(560, 420);

        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirTopo(filtroInicial));
        Controls.Add(ConstruirRodape());
        Load += (_, _) => Recarregar();
    }

    private Panel ConstruirTopo(string? filtroInicial)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(12, 10, 12, 6) };
        p.Controls.Add(new Label { Text = "NCM (Nomenclatura Comum do Mercosul)", AutoSize = true, Location = new Point(12, 6),
            Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.HeaderAzul });
        p.Controls.Add(new Label { Text = "Buscar (código ou descrição):", AutoSize = true, Location = new Point(14, 40) });
        // filtroInicial pre-fills the search text; the TextChanged handler is attached on the next
        // line, so the first query still waits for Load.
        _busca = new TextBox { Location = new Point(200, 37), Width = 420, Text = filtroInicial ?? "" };
        _busca.TextChanged += (_, _) => Recarregar();
        p.Controls.AddRange(new Control[]
        {
            _busca,
            new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda },
        });
        return p;
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid();
        ListaUi.Col(_grid, nameof(Ncm.CodigoFormatado), "NCM", 110);
        var c = ListaUi.ColEstica(_grid, nameof(Ncm.Descricao), "Descrição", 400);
        // Wrapping is turned off, so a long description stays on a single line in its row.
        c.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _grid.DataSource = _fonte;
        // Unlike the municipality picker, double-click always selects, because this form has no
        // browse-only mode.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selecionar(); };
        return _grid;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(240, 243, 247) };
        var sel = new Button
        {
            Text = "  Selecionar", Width = 130, Height = 30, Top = 10, Left = 12,
            FlatStyle = FlatStyle.Standard, Image = Icones.Obter("act-selecionar", Glyph.Novo, Color.SeaGreen, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft
        };
        sel.Click += (_, _) => Selecionar();
        var fechar = new Button
        {
            Text = "  Fechar", Width = 120, Height = 30, Top = 10,
            DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard,
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        p.Resize += (_, _) => fechar.Left = p.Width - fechar.Width - 12;
        fechar.Left = p.Width - fechar.Width - 12;
        p.Controls.AddRange(new Control[] { sel, fechar });
        // Enter runs Selecionar, and Esc closes through Fechar with Cancel.
        AcceptButton = sel; CancelButton = fechar;
        return p;
    }

    /// <summary>
    /// The search text goes to the repository as-is, and at most 300 NCMs are requested.
    /// </summary>
    private void Recarregar() => ListaUi.TrocarLista(_fonte, new List<Ncm>(_repo.Ncms(_busca.Text, 300)));

    private void Selecionar()
    {
        // A missing current row, or a row that is not an Ncm, shows a warning and keeps the dialog
        // open.
        if (_grid.CurrentRow?.DataBoundItem is not Ncm n)
        { CalvaNor.App.Ui.ListaUi.Aviso(this, "Selecione um NCM."); return; }
        Selecionado = n;
        DialogResult = DialogResult.OK;
        Close();
    }
}
