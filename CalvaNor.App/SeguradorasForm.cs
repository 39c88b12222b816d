/*
 * Insurer register screen with a companion edit dialog. `SeguradorasForm` lists insurers from the
 * repository, filtered by the search text. It either manages them (new, edit, delete) or, in
 * selector mode, returns the chosen row through `SeguradoraSelecionada`. Every change goes to the
 * repository and is followed by `Recarregar`. `SeguradoraEditForm` only copies validated fields
 * into the object it was given, and the caller decides whether to insert or update it.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;

/// <summary>Cadastro de seguradoras da carga (nome, CNPJ, apólice e descrição). Com <paramref name="modoSeletor"/> = true,
/// devolve a escolhida em <see cref="SeguradoraSelecionada"/> (a lupa da apólice no MDF-e).</summary>
public sealed class SeguradorasForm : JanelaBase
{
    private readonly SeguradoraRepositorio _repo = new();
    private readonly bool _modoSeletor;
    private readonly BindingSource _fonte = new() { DataSource = typeof(Seguradora) };
    private TextBox _busca = null!;
    private DataGridView _grid = null!;

    /// <summary>
    /// Stays null unless `Selecionar` succeeds.
    /// </summary>
    public Seguradora? SeguradoraSelecionada { get; private set; }

    public SeguradorasForm(bool modoSeletor = false)
    {
        _modoSeletor = modoSeletor;
        Text = modoSeletor ? "Selecionar Seguradora" : "Seguradoras";
        Width = 760; Height = 480;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(600, 360);
        Controls.Add(ConstruirGrid());
        Controls.Add(ListaUi.Cabecalho("Seguradoras", out _busca, Recarregar));
        Controls.Add(ListaUi.Rodape(_modoSeletor, Selecionar, Novo, Alterar, Excluir, Close));
        Load += (_, _) => Recarregar();
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid();
        ListaUi.Col(_grid, nameof(Seguradora.Nome), "Seguradora", 220);
        ListaUi.Col(_grid, nameof(Seguradora.Cnpj), "CNPJ", 150);
        ListaUi.Col(_grid, nameof(Seguradora.Apolice), "Apólice", 140);
        ListaUi.ColEstica(_grid, nameof(Seguradora.Descricao), "Descrição", 160);
        _grid.DataSource = _fonte;
        // Header clicks report `RowIndex` −1 and are ignored; a row double-click selects in
        // selector mode and edits otherwise.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { if (_modoSeletor) Selecionar(); else Alterar(); } };
        return _grid;
    }

    /// <summary>
    /// Null when there is no current row or its bound item is not a `Seguradora`.
    /// </summary>
    private Seguradora? Atual() => _grid.CurrentRow?.DataBoundItem as Seguradora;

    private void Recarregar() => ListaUi.TrocarLista(_fonte, new List<Seguradora>(_repo.Listar(_busca.Text)));

    private void Novo()
    {
        // A fresh object with `Id` 0 makes the editor show "Nova Seguradora"; it is inserted only
        // on OK.
        using var f = new SeguradoraEditForm(new Seguradora());
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Inserir(f.Seguradora); Recarregar(); }
    }

    private void Alterar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione uma seguradora."); return; }
        // The editor changes the selected instance itself, and only after validation, so a cancel
        // leaves the row untouched.
        using var f = new SeguradoraEditForm(sel);
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Atualizar(f.Seguradora); Recarregar(); }
    }

    private void Excluir()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione uma seguradora."); return; }
        if (MessageBox.Show(this, $"Excluir a seguradora \"{sel.Nome}\"?", "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        { _repo.Excluir(sel.Id); Recarregar(); }
    }

    private void Selecionar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione uma seguradora."); return; }
        SeguradoraSelecionada = sel;
        // Sets the result and closes explicitly, so the caller sees OK.
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>Edição de uma seguradora; quem chama grava.</summary>
public sealed class SeguradoraEditForm : JanelaBase
{
    public Seguradora Seguradora { get; }
    // xSeg do MDF-e tem no máximo 30 caracteres.
    private readonly TextBox _nome = new() { Width = 300, MaxLength = 30 };
    private readonly CampoCnpj _cnpj = new() { Width = 160 };
    private readonly TextBox _apolice = new() { Width = 200 };
    private readonly TextBox _descricao = new() { Width = 300 };

    /// <summary>
    /// `Id` 0 marks a record not yet stored.
    /// </summary>
    public SeguradoraEditForm(Seguradora s)
    {
        Seguradora = s;
        Text = s.Id == 0 ? "Nova Seguradora" : "Alterar Seguradora";
        Width = 520; Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 16, 16, 8) };
        var grade = new ListaUi.Grade(corpo);
        grade.LinhaLonga("Seguradora:", _nome);
        grade.LinhaLonga("CNPJ:", _cnpj);
        grade.LinhaLonga("Nº da apólice:", _apolice);
        grade.LinhaLonga("Descrição:", _descricao);
        Controls.Add(corpo);
        Controls.Add(ListaUi.RodapeGravar(Gravar));

        // The CNPJ is shown formatted, while `Gravar` stores `_cnpj.Documento` from the field.
        _nome.Text = s.Nome; _cnpj.Text = Documentos.FormatarCnpj(s.Cnpj); _apolice.Text = s.Apolice; _descricao.Text = s.Descricao;
    }

    private void Gravar()
    {
        // A blank or whitespace-only name blocks saving and keeps the dialog open.
        if (string.IsNullOrWhiteSpace(_nome.Text)) { MessageBox.Show(this, "Informe o nome da seguradora.", "Seguradora", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Seguradora.Nome = _nome.Text.Trim();
        Seguradora.Cnpj = _cnpj.Documento;
        Seguradora.Apolice = _apolice.Text.Trim();
        Seguradora.Descricao = _descricao.Text.Trim();
        DialogResult = DialogResult.OK; Close();
    }
}
