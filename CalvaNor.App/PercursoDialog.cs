/*
 * A modal dialog that edits the ordered list of two-letter states a cargo passes through between
 * an origin and a destination. The constructor builds the controls and loads the initial states
 * after cleaning them. The buttons, the list's double-click and the Delete key call Adicionar,
 * Remover, Mover and Sugerir, which change only the ListBox items. The order of those items is the
 * route order. Resultado stays an empty list unless OK runs Confirmar, which copies the items and
 * sets DialogResult to OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CalvaNor.App;

/// <summary>
/// Editor do percurso da carga (estados intermediários) do MDF-e/CT-e.
/// A ordem da lista é a ordem da viagem.
/// </summary>
public sealed class PercursoDialog : Form
{
    private readonly string _ufIni;
    private readonly string _ufFim;
    private readonly ListBox _lista;
    private readonly ComboBox _add;

    public List<string> Resultado { get; private set; } = new();

    public PercursoDialog(string ufIni, string ufFim, IEnumerable<string> inicial)
    {
        // A null origin or destination becomes an empty string. The trimmed, uppercased values
        // appear in the header text and are passed to SugerirPercurso.
        _ufIni = (ufIni ?? "").Trim().ToUpperInvariant();
        _ufFim = (ufFim ?? "").Trim().ToUpperInvariant();
        Text = "Percurso da carga — estados intermediários";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(460, 452);
        Font = Ui.UiTheme.FonteBase;
        BackColor = Ui.UiTheme.Card;

        Add(new Label
        {
            Text = "Percurso da carga", AutoSize = true, Location = new System.Drawing.Point(20, 16),
            Font = new System.Drawing.Font("Segoe UI Semibold", 11f),
            ForeColor = Ui.UiTheme.HeaderAzul,
        });
        Add(new Label
        {
            Text = $"Trajeto: {_ufIni} → {_ufFim}\nInforme os estados por onde a carga passa ENTRE a origem e o destino,\nna ordem da viagem. As pontas (origem/destino) não entram aqui.",
            AutoSize = false, Location = new System.Drawing.Point(20, 44), Size = new System.Drawing.Size(420, 50),
            ForeColor = Ui.UiTheme.TextoSec,
            Font = new System.Drawing.Font("Segoe UI", 8.5f),
        });

        _lista = new ListBox { Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(250, 210), Font = new System.Drawing.Font("Segoe UI", 10f) };
        // SetBounds gives the list its final position, replacing the (0,0) location from the
        // initializer.
        _lista.SetBounds(20, 104, 250, 210);
        _lista.DoubleClick += (_, _) => Remover();
        // Marking the key as handled keeps the Delete press from being processed further after the
        // item is removed.
        _lista.KeyDown += (_, ev) => { if (ev.KeyCode == Keys.Delete) { Remover(); ev.Handled = true; } };
        Add(_lista);

        int bx = 282, bw = 150;
        var bUp = BotaoAcao("↑  Subir", bx, 104, bw, () => Mover(-1));
        var bDown = BotaoAcao("↓  Descer", bx, 146, bw, () => Mover(1));
        var bDel = BotaoAcao("✕  Remover", bx, 188, bw, Remover);
        var bSugere = BotaoAcao("↻  Sugerir rota", bx, 244, bw, Sugerir);
        Add(bUp); Add(bDown); Add(bDel); Add(bSugere);

        Add(new Label { Text = "Adicionar estado:", AutoSize = true, Location = new System.Drawing.Point(20, 326), ForeColor = Ui.UiTheme.TextoSec });
        _add = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 90, Height = 30 };
        foreach (var uf in Ui.ListaUi.Ufs) _add.Items.Add(uf);
        // Preselecting the first state gives Adicionar a value at once. Adicionar reads
        // SelectedItem, not the typed Text.
        if (_add.Items.Count > 0) _add.SelectedIndex = 0;
        Add(new Ui.CampoHost(_add, 90, 30) { Location = new System.Drawing.Point(20, 346) });
        var bAdd = BotaoAcao("Adicionar", 120, 346, 120, Adicionar);
        bAdd.Height = 30;
        Add(bAdd);

        var cancel = new Button { Text = "Cancelar", Width = 110, Height = 34, Top = 406, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        var ok = new Button { Text = "OK", Width = 120, Height = 34, Top = 406, FlatStyle = FlatStyle.Flat };
        ok.Click += (_, _) => Confirmar();
        // The buttons are right-aligned. With a width of 460, OK starts at 320 and ends 20px from
        // the edge, and Cancel starts at 202, leaving an 8px gap.
        cancel.Left = ClientSize.Width - 20 - 120 - 8 - 110;
        ok.Left = ClientSize.Width - 20 - 120;
        Add(cancel);
        Add(ok);
        // Enter runs Confirmar through OK. Escape closes through Cancel's DialogResult and leaves
        // Resultado untouched.
        AcceptButton = ok;
        CancelButton = cancel;

        foreach (var uf in Normalizar(inicial)) _lista.Items.Add(uf);
        Shown += (_, _) => Ui.Estilo.Modernizar(this);
    }

    private T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

    private static Button BotaoAcao(string texto, int x, int y, int w, System.Action onClick)
    {
        var b = new Button
        {
            Text = texto, Width = w, Height = 34, Location = new System.Drawing.Point(x, y),
            FlatStyle = FlatStyle.Flat, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Each entry is trimmed and uppercased, and any value not exactly two characters long is
    /// dropped. Only the first occurrence of a repeated value is kept, in input order. For example,
    /// [" sp", "SP", "mg", "x"] becomes ["SP", "MG"], and a null sequence gives an empty list.
    /// </summary>
    private static List<string> Normalizar(IEnumerable<string> ufs)
    {
        var set = new HashSet<string>();
        var lista = new List<string>();
        foreach (var u in ufs ?? Enumerable.Empty<string>())
        {
            var v = (u ?? "").Trim().ToUpperInvariant();
            if (v.Length != 2) continue;
            if (set.Add(v)) lista.Add(v);
        }
        return lista;
    }

    private void Adicionar()
    {
        var uf = _add.SelectedItem?.ToString() ?? "";
        if (uf.Length != 2) return;
        // A state already in the list is refused with a message, and the list is left unchanged.
        if (_lista.Items.Cast<string>().Contains(uf))
        {
            MessageBox.Show(this, $"O estado {uf} já está no percurso.", "Percurso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The new state is appended at the end and selected.
        var i = _lista.Items.Add(uf);
        _lista.SelectedIndex = i;
    }

    private void Remover()
    {
        var i = _lista.SelectedIndex;
        if (i < 0) return;
        _lista.Items.RemoveAt(i);
        // After a removal, the selection stays at the same index or moves to the new last item.
        // For example, removing index 2 of 3 items selects index Min(2, 1) = 1.
        if (_lista.Items.Count > 0) _lista.SelectedIndex = System.Math.Min(i, _lista.Items.Count - 1);
    }

    private void Mover(int delta)
    {
        var i = _lista.SelectedIndex;
        var j = i + delta;
        // Nothing happens when no item is selected or the move would pass either end. For example,
        // i = 0 with delta -1 gives j = -1.
        if (i < 0 || j < 0 || j >= _lista.Items.Count) return;
        var item = _lista.Items[i];
        _lista.Items.RemoveAt(i);
        // Removing and then inserting at j swaps the item with its neighbour, and the selection
        // follows it.
        _lista.Items.Insert(j, item);
        _lista.SelectedIndex = j;
    }

    /// <summary>Sugere os estados intermediários entre origem e destino, sem as pontas.</summary>
    private void Sugerir()
    {
        // The suggestion replaces the whole list, discarding manual edits. An empty suggestion
        // leaves the list empty and shows a message.
        var sugestao = Core.Fiscal.MdfeEmissaoService.SugerirPercurso(_ufIni, _ufFim);
        _lista.Items.Clear();
        foreach (var uf in sugestao) _lista.Items.Add(uf);
        if (_lista.Items.Count > 0) _lista.SelectedIndex = 0;
        else MessageBox.Show(this, $"Não há percurso intermediário entre {_ufIni} e {_ufFim} (são o mesmo estado ou estados vizinhos).", "Percurso", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Confirmar()
    {
        // Resultado gets a new list holding the items in their displayed order.
        Resultado = _lista.Items.Cast<string>().ToList();
        DialogResult = DialogResult.OK;
    }
}
