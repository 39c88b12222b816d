/*
 * MotoristasForm lists drivers from MotoristaRepositorio, filtered by the header search text, and
 * edits them through MotoristaEditForm dialogs. After each confirmed insert, update or delete it
 * reloads the grid. MotoristaEditForm copies a Motorista into text boxes, and Gravar writes
 * validated values back into that same instance. The list form then passes that instance to
 * Inserir or Atualizar. In selector mode, Selecionar stores the current row in
 * MotoristaSelecionado and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>Cadastro de motoristas. Com <paramref name="modoSeletor"/> = true, devolve o motorista
/// selecionado em <see cref="MotoristaSelecionado"/>.</summary>
public sealed class MotoristasForm : JanelaBase
{
    private readonly MotoristaRepositorio _repo = new();
    private readonly bool _modoSeletor;
    /// <summary>
    /// Typing the BindingSource with Motorista gives the grid a schema before any rows are loaded,
    /// so columns can bind by property name.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(Motorista) };
    private TextBox _busca = null!;
    private DataGridView _grid = null!;

    /// <summary>Quando aberto em modo seletor, este campo recebe o motorista escolhido ao
    /// fechar com OK; caller deve ler a propriedade após <c>ShowDialog</c>.</summary>
    public Motorista? MotoristaSelecionado { get; private set; }

    public MotoristasForm(bool modoSeletor = false)
    {
        _modoSeletor = modoSeletor;
        Text = "Motoristas";
        Width = 640; Height = 500;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase; BackColor = Color.White;
        MinimumSize = new Size(520, 360);
        Controls.Add(ConstruirGrid());
        // _busca is assigned here through the out parameter, and Recarregar reads its Text, so
        // Recarregar must not run before this line.
        Controls.Add(ListaUi.Cabecalho("Motoristas", out _busca, Recarregar));
        Controls.Add(ListaUi.Rodape(_modoSeletor, Selecionar, Novo, Alterar, Excluir, Close));
        // The first load waits for the Load event, when the grid, search box and footer all exist.
        Load += (_, _) => Recarregar();
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid();
        ListaUi.Col(_grid, nameof(Motorista.Nome), "Nome", 300);
        ListaUi.Col(_grid, nameof(Motorista.CpfFormatado), "CPF", 140);
        ListaUi.Col(_grid, nameof(Motorista.Telefone), "Telefone", 130);
        _grid.DataSource = _fonte;
        // Duplo-clique em modo seletor confirma a escolha; fora dele, abre a alteração.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { if (_modoSeletor) Selecionar(); else Alterar(); } };
        return _grid;
    }

    /// <summary>
    /// Returns null when there is no current row or the row is not bound to a Motorista, and each
    /// caller answers null with a warning.
    /// </summary>
    private Motorista? Atual() => _grid.CurrentRow?.DataBoundItem as Motorista;

    /// <summary>
    /// The repository results are copied into a new List and then handed to TrocarLista, filtered
    /// by whatever text is in the search box.
    /// </summary>
    private void Recarregar() => ListaUi.TrocarLista(_fonte, new List<Motorista>(_repo.Listar(_busca.Text)));

    private void Novo()
    {
        // A blank Motorista is edited; by the time ShowDialog returns OK, Gravar has already
        // filled it in, so it can be inserted directly.
        using var f = new MotoristaEditForm(new Motorista());
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Inserir(f.Motorista); Recarregar(); }
    }

    private void Alterar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um motorista."); return; }
        // Edits start from the stored record fetched by Id, and fall back to the grid's object
        // when ObterPorId returns null.
        using var f = new MotoristaEditForm(_repo.ObterPorId(sel.Id) ?? sel);
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Atualizar(f.Motorista); Recarregar(); }
    }

    private void Excluir()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um motorista."); return; }
        // Deletion by Id happens only on Yes; No leaves the list untouched.
        if (MessageBox.Show(this, $"Excluir o motorista \"{sel.Nome}\"?", "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        { _repo.Excluir(sel.Id); Recarregar(); }
    }

    private void Selecionar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um motorista."); return; }
        // The selection is stored before DialogResult is set, so a caller that sees OK can read
        // MotoristaSelecionado.
        MotoristaSelecionado = sel;
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>Edição de um motorista (nome, CPF, telefone).</summary>
public sealed class MotoristaEditForm : JanelaBase
{
    public Motorista Motorista { get; }
    private readonly TextBox _nome = new() { Width = 320 };
    private readonly TextBox _cpf = new() { Width = 160 };
    private readonly TextBox _telefone = new() { Width = 160 };

    public MotoristaEditForm(Motorista m)
    {
        Motorista = m;
        // Id 0 marks an unsaved driver, which is what Novo passes in.
        Text = m.Id == 0 ? "Novo Motorista" : "Alterar Motorista";
        Width = 520; Height = 260;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = UiTheme.FonteBase; BackColor = Color.White;

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 16, 16, 8) };
        var grade = new ListaUi.Grade(corpo);
        grade.LinhaLonga("Nome:", _nome);
        grade.LinhaLonga("CPF:", _cpf);
        grade.LinhaLonga("Telefone:", _telefone);
        Controls.Add(corpo);
        Controls.Add(ListaUi.RodapeGravar(Gravar));

        _nome.Text = m.Nome;
        _cpf.Text = m.Cpf;
        _telefone.Text = m.Telefone;
    }

    private void Gravar()
    {
        // A blank or whitespace-only name keeps the dialog open and leaves the model unchanged.
        if (string.IsNullOrWhiteSpace(_nome.Text)) { MessageBox.Show(this, "Informe o nome.", "Motorista", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Motorista.Nome = _nome.Text.Trim();
        // CPF armazenado apenas com dígitos.
        Motorista.Cpf = new string(_cpf.Text.Where(char.IsDigit).ToArray());
        Motorista.Telefone = _telefone.Text.Trim();
        // The OK result is what Novo and Alterar test before persisting this.Motorista.
        DialogResult = DialogResult.OK; Close();
    }
}
