/*
 * Editable combo box that searches clients as the text changes and raises Escolhido when one is
 * picked. Listar refills the items from ClienteRepositorio on each change, and Escolher writes the
 * chosen name back into the box; both change Text themselves, so the _preenchendo flag stops those
 * writes from starting another search. Down opens the list, and Enter or a committed selection
 * makes the choice.
 */
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.App.Ui;

/// <summary>
/// Busca de cliente enquanto se digita (nome, CNPJ/CPF ou cidade): ↓ abre a lista, Enter ou o clique
/// escolhe e dispara <see cref="Escolhido"/>.
/// </summary>
internal sealed class BuscaClienteBox : ComboBox
{
    private readonly ClienteRepositorio _repo = new();
    /// <summary>
    /// True while the control is changing its own Text or items; Listar returns at once while it is
    /// set.
    /// </summary>
    private bool _preenchendo;

    public event Action<Cliente>? Escolhido;

    public BuscaClienteBox()
    {
        DropDownStyle = ComboBoxStyle.DropDown;
        TextChanged += (_, _) => Listar();
        SelectionChangeCommitted += (_, _) => Escolher(SelectedItem as Item);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && !DroppedDown && Items.Count > 0) DroppedDown = true;
            else if (e.KeyCode == Keys.Enter)
            {
                // Enter with nothing highlighted still picks when exactly one result is listed;
                // with zero or several, nothing is chosen. The key is marked handled in every
                // case.
                Escolher(SelectedItem as Item ?? (Items.Count == 1 ? (Item)Items[0] : null));
                e.Handled = e.SuppressKeyPress = true;
            }
        };
    }

    public void Limpar()
    {
        _preenchendo = true;
        Items.Clear();
        Text = "";
        _preenchendo = false;
    }

    private void Listar()
    {
        if (_preenchendo) return;
        string termo = Text;
        _preenchendo = true;
        Items.Clear();
        // Fewer than two non-blank characters just leave the list empty; otherwise at most 30
        // matches are loaded for the untrimmed term.
        if (termo.Trim().Length >= 2)
            foreach (var c in _repo.Buscar(termo, 30)) Items.Add(new Item(c));
        // The typed term is put back after the items are refilled and the caret moved to its end,
        // so typing continues where it was.
        Text = termo;
        SelectionStart = termo.Length;
        _preenchendo = false;
    }

    private void Escolher(Item? item)
    {
        if (item is null) return;
        _preenchendo = true;
        Text = item.Cliente.RazaoSocial;
        _preenchendo = false;
        Escolhido?.Invoke(item.Cliente);
    }

    private sealed record Item(Cliente Cliente)
    {
        public override string ToString() => $"{Cliente.RazaoSocial}  —  {Cliente.DocumentoFormatado}  —  {Cliente.CidadeUf}";
    }
}
