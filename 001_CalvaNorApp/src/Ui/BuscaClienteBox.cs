using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.App.Ui;

/// <summary>
/// Busca de cliente enquanto se digita (nome, CNPJ/CPF ou cidade): a lista abre embaixo da
/// caixa; ↓ entra nela, Enter ou clique escolhe, Esc fecha.
/// </summary>
internal sealed class BuscaClienteBox : TextBox
{
    private readonly ListBox _lista = new() { Visible = false, IntegralHeight = false };
    private List<Cliente> _achados = new();

    public event Action<Cliente>? Escolhido;

    public BuscaClienteBox()
    {
        this.PlaceholderText = "Digite parte do nome, do CNPJ/CPF ou da cidade…";
        TextChanged += (_, _) => Buscar();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && _lista.Visible) { _lista.Focus(); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter && _achados.Count > 0) { Escolher(_lista.SelectedIndex < 0 ? 0 : _lista.SelectedIndex); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) _lista.Visible = false;
        };
        _lista.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Escolher(_lista.SelectedIndex); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { _lista.Visible = false; Focus(); }
        };
        _lista.MouseClick += (_, _) => Escolher(_lista.SelectedIndex);
        // Conferido depois que o foco chega ao destino: indo para a lista, ela continua aberta.
        Leave += (_, _) => BeginInvoke(new Action(() => { if (!_lista.Focused) _lista.Visible = false; }));
        _lista.Leave += (_, _) => _lista.Visible = false;
    }

    /// <summary>Apaga o texto e fecha a lista.</summary>
    public void Limpar()
    {
        Clear();
        _lista.Visible = false;
    }

    private void Buscar()
    {
        var termo = Text.Trim();
        _achados = termo.Length < 2 ? new() : new ClienteRepositorio().Buscar(termo, 12).ToList();
        _lista.Items.Clear();
        foreach (var c in _achados) _lista.Items.Add($"{c.RazaoSocial}   ·   {c.DocumentoFormatado}   ·   {c.CidadeUf}");
        var janela = FindForm();
        if (_achados.Count == 0 || janela is null) { _lista.Visible = false; return; }
        // A lista fica na própria janela, logo abaixo da moldura da caixa, por cima dos outros campos.
        var moldura = Parent ?? this;
        if (_lista.Parent != janela) janela.Controls.Add(_lista);
        var canto = janela.PointToClient(moldura.PointToScreen(new Point(0, moldura.Height)));
        _lista.SetBounds(canto.X, canto.Y + 2, Math.Max(moldura.Width, 360), Math.Min(_achados.Count, 8) * _lista.ItemHeight + 6);
        _lista.SelectedIndex = 0;
        _lista.Visible = true;
        _lista.BringToFront();
    }

    private void Escolher(int i)
    {
        if (i < 0 || i >= _achados.Count) return;
        var c = _achados[i];
        _lista.Visible = false;
        Focus();
        Escolhido?.Invoke(c);
    }
}
