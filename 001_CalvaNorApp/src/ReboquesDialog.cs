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
    private readonly List<Veiculo> _reboques;

    public IReadOnlyList<Veiculo> Reboques => _reboques;
    public List<string> Lacres { get; private set; } = new();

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
        using var dlg = new VeiculosForm(selecionando: true);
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
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToList();
        DialogResult = DialogResult.OK;
    }
}
