/*
 * Read-only lookup window listing either the CFOP table or the country table in a grid, with a
 * search box. The constructor picks the item type and the second column from `Tipo`. `Recarregar`
 * runs on load and is also handed to the header together with the search box, and it swaps the
 * grid's list for the repository results for the current search text.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>Consulta das tabelas de referência: CFOP ou países (código e descrição), com busca.</summary>
public sealed class ReferenciasForm : JanelaBase
{
    public enum Tipo { Cfop, Pais }

    private readonly ReferenciaRepositorio _repo = new();
    private readonly Tipo _tipo;
    private readonly BindingSource _fonte;
    /// <summary>
    /// Assigned through the `out` argument of `ListaUi.Cabecalho` in the constructor, before
    /// `Recarregar` can read it.
    /// </summary>
    private TextBox _busca = null!;

    public ReferenciasForm(Tipo tipo)
    {
        _tipo = tipo;
        // Typing the source before any data exists lets the grid columns bind to the right item
        // type up front.
        _fonte = new BindingSource { DataSource = tipo == Tipo.Cfop ? typeof(Cfop) : typeof(Pais) };
        string titulo = tipo == Tipo.Cfop ? "CFOP" : "Países";
        Text = titulo;
        Width = 760; Height = 540;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(520, 380);

        var grid = ListaUi.Grid();
        ListaUi.Col(grid, "Codigo", "Código", 90);
        // The second column binds to `Descricao` for CFOP and to `Nome` for countries.
        ListaUi.ColEstica(grid, tipo == Tipo.Cfop ? nameof(Cfop.Descricao) : nameof(Pais.Nome), tipo == Tipo.Cfop ? "Descrição" : "País", 300);
        grid.DataSource = _fonte;
        Controls.Add(grid);
        Controls.Add(ListaUi.Cabecalho(titulo, out _busca, Recarregar));
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(240, 243, 247) };
        var fechar = UsuariosForm.Btn("Fechar", Glyph.Cancelar, (_, _) => Close());
        fechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Keeps the close button 12 px from the right edge each time the footer is resized.
        rodape.Resize += (_, _) => fechar.Location = new Point(rodape.Width - fechar.Width - 12, 11);
        rodape.Controls.Add(fechar);
        Controls.Add(rodape);
        Load += (_, _) => Recarregar();
    }

    /// <summary>
    /// The repository results are copied into a new `List` before being swapped into the binding
    /// source.
    /// </summary>
    private void Recarregar() => ListaUi.TrocarLista(_fonte, _tipo == Tipo.Cfop
        ? new List<Cfop>(_repo.Cfops(_busca.Text))
        : new List<Pais>(_repo.Paises(_busca.Text)));
}
