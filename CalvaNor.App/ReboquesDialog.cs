/*
 * A modal dialog that edits a working copy of a trailer list and a free-text list of seals. The
 * constructor copies the incoming trailers into _reboques and joins the incoming seals into one
 * text box. Adicionar and Remover change the copy and then call Redesenhar to rebuild the list
 * box. Confirmar, reached from OK or Enter, turns the text into Lacres and closes the dialog with
 * OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>
/// Editor da composição do conjunto do MDF-e: reboques e lacres de segurança.
/// Reboques saem da frota (Veículos).
/// </summary>
public sealed class ReboquesDialog : Form
{
    private readonly ListBox _lista;
    private readonly TextBox _lacres;
    /// <summary>
    /// This is a new list, so adding or removing trailers never changes the caller's sequence.
    /// </summary>
    private readonly List<Veiculo> _reboques;

    /// <summary>
    /// This exposes the live working list, so it shows additions and removals even when the dialog
    /// was cancelled.
    /// </summary>
    public IReadOnlyList<Veiculo> Reboques => _reboques;
    /// <summary>
    /// This stays empty until Confirmar runs, so after Cancel it does not hold the seals passed in.
    /// </summary>
    public List<string> Lacres { get; private set; } = new();

    public ReboquesDialog(IEnumerable<Veiculo> reboques, IEnumerable<string> lacres)
    {
        // A null sequence is treated as empty.
        _reboques = new List<Veiculo>(reboques ?? Enumerable.Empty<Veiculo>());
        Text = "Reboques e lacres";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(460, 400);
        Font = Ui.UiTheme.FonteBase;
        BackColor = Ui.UiTheme.Card;

        Add(new Label
        {
            Text = "Reboques do conjunto", AutoSize = true, Location = new System.Drawing.Point(20, 16),
            Font = new System.Drawing.Font("Segoe UI Semibold", 11f), ForeColor = Ui.UiTheme.HeaderAzul,
        });
        Add(new Label
        {
            Text = "Os reboques vêm do cadastro de Veículos.", AutoSize = true,
            Location = new System.Drawing.Point(20, 44), ForeColor = Ui.UiTheme.TextoSec,
        });
        _lista = Add(new ListBox { Location = new System.Drawing.Point(20, 70), Size = new System.Drawing.Size(250, 170) });
        // Marking the key as handled stops any further processing of Delete by the list box.
        _lista.KeyDown += (_, ev) => { if (ev.KeyCode == Keys.Delete) { Remover(); ev.Handled = true; } };
        var bAdd = Add(new Button { Text = "Adicionar reboque…", Location = new System.Drawing.Point(282, 70), Size = new System.Drawing.Size(158, 34), FlatStyle = FlatStyle.Flat });
        bAdd.Click += (_, _) => Adicionar();
        var bDel = Add(new Button { Text = "Remover", Location = new System.Drawing.Point(282, 112), Size = new System.Drawing.Size(158, 34), FlatStyle = FlatStyle.Flat });
        bDel.Click += (_, _) => Remover();

        Add(new Label
        {
            Text = "Lacres (separe por vírgula, ponto e vírgula ou espaço):", AutoSize = true,
            Location = new System.Drawing.Point(20, 256), ForeColor = Ui.UiTheme.TextoSec,
        });
        // The seals are joined with ", " so Confirmar can split them back: ["A1", "B2"] shows as
        // "A1, B2" and parses back to A1 and B2.
        _lacres = new TextBox { Text = string.Join(", ", lacres ?? Enumerable.Empty<string>()) };
        Add(new Ui.CampoHost(_lacres, 420, 30) { Location = new System.Drawing.Point(20, 276) });

        var cancel = Add(new Button { Text = "Cancelar", Width = 110, Height = 34, Top = 350, Left = 202, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat });
        // No DialogResult is set here, so the dialog only closes when Confirmar sets it after
        // parsing.
        var ok = Add(new Button { Text = "OK", Width = 120, Height = 34, Top = 350, Left = 320, FlatStyle = FlatStyle.Flat });
        ok.Click += (_, _) => Confirmar();
        AcceptButton = ok;
        CancelButton = cancel;
        Redesenhar();
        // Styling runs on Shown, after every control has been added.
        Shown += (_, _) => Ui.Estilo.Modernizar(this);
    }

    private T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

    private void Redesenhar()
    {
        // Rebuilding the list keeps row indexes equal to _reboques indexes, which Remover depends
        // on.
        _lista.Items.Clear();
        foreach (var r in _reboques)
            _lista.Items.Add($"{r.Placa} — {(string.IsNullOrWhiteSpace(r.Descricao) ? r.Uf : r.Descricao)}");
    }

    private void Adicionar()
    {
        using var dlg = new VeiculosForm(modoSeletor: true);
        // Nothing changes if the picker is not closed with OK or returns no vehicle.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.VeiculoSelecionado == null) return;
        var r = dlg.VeiculoSelecionado;
        // Duplicates are detected by plate, ignoring case.
        if (_reboques.Any(x => string.Equals(x.Placa, r.Placa, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Esse reboque já foi adicionado.", "Reboques", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _reboques.Add(r);
        Redesenhar();
    }

    private void Remover()
    {
        int i = _lista.SelectedIndex;
        // The upper bound also guards against a list that has drifted out of step with _reboques.
        if (i < 0 || i >= _reboques.Count) return;
        _reboques.RemoveAt(i);
        Redesenhar();
    }

    private void Confirmar()
    {
        // Seals may be separated by comma, semicolon or space; empty pieces are dropped, and exact
        // duplicates are removed while first-seen order is kept.
        Lacres = (_lacres.Text ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }
}
