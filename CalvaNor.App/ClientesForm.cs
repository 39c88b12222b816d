/*
 * Two dialogs for client records. ClientesForm loads clients from ClienteRepositorio into a grid
 * bound through a typed BindingSource, filtered by the header's search box. It either manages
 * records or, in selector mode, returns the chosen row in ClienteSelecionado. ClienteEditForm only
 * copies a Cliente into its fields and, after validation, back into the same object; it never
 * calls the repository. The list form therefore inserts or updates after an OK result, and each
 * change path ends in Recarregar, which replaces the grid's list.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;

/// <summary>Cadastro de clientes (remetentes, destinatários, tomadores...). Com <paramref name="selecionarParaLancamento"/>
/// = true, devolve o cliente escolhido em <see cref="ClienteSelecionado"/>.</summary>
public sealed class ClientesForm : JanelaBase
{
    /// <summary>
    /// Each list form creates its own repository.
    /// </summary>
    private readonly ClienteRepositorio _repo = new();
    /// <summary>
    /// Decides what a double-click does and is passed to the footer builder.
    /// </summary>
    private readonly bool _modoSeletor;
    // Tipada desde o início: sob o Mono, uma fonte ligada vazia e preenchida depois mostra as linhas sem os valores.
    private readonly BindingSource _fonte = new() { DataSource = typeof(Cliente) };
    /// <summary>
    /// Assigned through the out parameter of ListaUi.Cabecalho in the constructor. Recarregar reads
    /// its Text, so it must exist before Load.
    /// </summary>
    private TextBox _busca = null!;
    /// <summary>
    /// Assigned in ConstruirGrid, which the constructor calls before anything reads the grid.
    /// </summary>
    private DataGridView _grid = null!;

    /// <summary>
    /// Stays null until Selecionar succeeds. It holds the grid row's object, not a fresh copy from
    /// the repository.
    /// </summary>
    public Cliente? ClienteSelecionado { get; private set; }

    public ClientesForm(bool selecionarParaLancamento = false)
    {
        _modoSeletor = selecionarParaLancamento;
        Text = selecionarParaLancamento ? "Selecionar Cliente" : "Clientes";
        Width = 900; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(700, 400);
        Controls.Add(ConstruirGrid());
        // Recarregar is passed as the header's callback, and the search box comes back through
        // out.
        Controls.Add(ListaUi.Cabecalho("Clientes", out _busca, Recarregar));
        Controls.Add(ListaUi.Rodape(_modoSeletor, Selecionar, Novo, Alterar, Excluir, Close));
        // The first fill happens on Load, after every control and _busca exist.
        Load += (_, _) => Recarregar();
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid();
        // Columns are bound by property name through nameof, so a renamed Cliente property keeps
        // its column in step.
        ListaUi.ColEstica(_grid, nameof(Cliente.RazaoSocial), "Nome / Razão Social", 260);
        ListaUi.Col(_grid, nameof(Cliente.DocumentoFormatado), "CPF/CNPJ", 150);
        ListaUi.Col(_grid, nameof(Cliente.InscricaoEstadual), "IE", 110);
        ListaUi.Col(_grid, nameof(Cliente.CidadeUf), "Cidade/UF", 170);
        ListaUi.Col(_grid, nameof(Cliente.Telefone), "Telefone", 120);
        _grid.DataSource = _fonte;
        // RowIndex ≥ 0 skips double-clicks on the column header row, which reports −1.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { if (_modoSeletor) Selecionar(); else Alterar(); } };
        return _grid;
    }

    /// <summary>
    /// Returns null when there is no current row or its bound item is not a Cliente; every action
    /// checks for that.
    /// </summary>
    private Cliente? Atual() => _grid.CurrentRow?.DataBoundItem as Cliente;

    /// <summary>Busca por nome, fantasia, cidade ou documento (com ou sem máscara); vazia lista todos.</summary>
    private void Recarregar() => ListaUi.TrocarLista(_fonte, new List<Cliente>(string.IsNullOrWhiteSpace(_busca.Text)
        ? _repo.Listar() : _repo.Buscar(_busca.Text, 500)));

    /// <summary>
    /// An empty Cliente is edited and inserted only when the dialog returns OK. Cancel discards it.
    /// </summary>
    private void Novo()
    {
        using var f = new ClienteEditForm(new Cliente());
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Inserir(f.Cliente); Recarregar(); }
    }

    private void Alterar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um cliente."); return; }
        // Reloads the record by Id so the editor starts from stored data. It falls back to the
        // grid's object if the lookup returns null.
        using var f = new ClienteEditForm(_repo.ObterPorId(sel.Id) ?? sel);
        if (f.ShowDialog(this) == DialogResult.OK) { _repo.Atualizar(f.Cliente); Recarregar(); }
    }

    private void Excluir()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um cliente."); return; }
        // Deletion needs an explicit Yes; any other answer leaves the record.
        if (MessageBox.Show(this, $"Excluir o cliente \"{sel.RazaoSocial}\"?", "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        { _repo.Excluir(sel.Id); Recarregar(); }
    }

    private void Selecionar()
    {
        var sel = Atual(); if (sel is null) { ListaUi.Aviso(this, "Selecione um cliente."); return; }
        // The result is set before DialogResult so the caller can read it once ShowDialog returns
        // OK.
        ClienteSelecionado = sel;
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>Edição de um cliente (documento, IE, nome, endereço, contato e papéis no CT-e); quem chama grava.</summary>
public sealed class ClienteEditForm : JanelaBase
{
    /// <summary>
    /// The very instance passed in. Gravar writes into it in place, and the caller persists it.
    /// </summary>
    public Cliente Cliente { get; }
    private readonly CampoCpfCnpj _doc = new() { Width = 170 };
    private readonly TextBox _ie = new() { Width = 150 };
    private readonly ComboBox _indIe = new() { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _nome = new() { Width = 500 };
    private readonly TextBox _fantasia = new() { Width = 520 };
    private readonly TextBox _lgr = new() { Width = 340 };
    private readonly TextBox _nro = new() { Width = 80 };
    private readonly TextBox _compl = new() { Width = 170 };
    private readonly TextBox _bairro = new() { Width = 240 };
    /// <summary>
    /// CEP accepts up to 8 digits and the IBGE city code up to 7.
    /// </summary>
    private readonly CampoDigitos _cep = new() { Width = 100, MaxLength = 8 };
    private readonly TextBox _mun = new() { Width = 200 };
    private readonly CampoDigitos _codMun = new() { Width = 100, MaxLength = 7 };
    private readonly ComboBox _uf = new() { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _fone = new() { Width = 170 };
    private readonly TextBox _email = new() { Width = 280 };
    private readonly CheckBox _rem = new() { Text = "Remetente", AutoSize = true };
    private readonly CheckBox _dest = new() { Text = "Destinatário", AutoSize = true };
    private readonly CheckBox _tom = new() { Text = "Tomador", AutoSize = true };
    private readonly CheckBox _exped = new() { Text = "Expedidor", AutoSize = true };
    private readonly CheckBox _receb = new() { Text = "Recebedor", AutoSize = true };

    /// <summary>
    /// The combo's index maps to this array's position, so the items added from it must keep this
    /// order. Codes: 1, 2, 9.
    /// </summary>
    private static readonly (int Codigo, string Texto)[] IndicadoresIe =
        [(1, "1 - Contribuinte"), (2, "2 - Isento"), (9, "9 - Não contribuinte")];

    public ClienteEditForm(Cliente c)
    {
        Cliente = c;
        // Id 0 is treated as a record not yet stored.
        Text = c.Id == 0 ? "Novo Cliente" : "Alterar Cliente";
        Width = 700; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        _uf.Items.AddRange(ListaUi.Ufs);
        _indIe.Items.AddRange(IndicadoresIe.Select(i => (object)i.Texto).ToArray());
        var buscarMun = new Button { Text = "…", Size = new Size(32, 30) };
        buscarMun.Click += (_, _) => EscolherMunicipio();

        var corpo = new Panel { Dock = DockStyle.Fill };
        // Each Linha call adds one row of labelled controls to corpo, in call order.
        var linhas = new LinhasCampos(corpo);
        linhas.Linha(("CPF/CNPJ:", _doc), ("IE:", _ie), ("", _indIe));
        linhas.Linha(("Nome / Razão Social:", _nome));
        linhas.Linha(("Nome Fantasia:", _fantasia));
        linhas.Linha(("Logradouro:", _lgr), ("Número:", _nro));
        linhas.Linha(("Complemento:", _compl), ("Bairro:", _bairro));
        linhas.Linha(("CEP:", _cep), ("UF:", _uf), ("Município:", _mun), ("", buscarMun));
        linhas.Linha(("Cód. IBGE:", _codMun));
        linhas.Linha(("Telefone:", _fone), ("E-mail:", _email));
        linhas.Linha(("", _rem), ("", _dest), ("", _tom), ("", _exped), ("", _receb));
        Controls.Add(corpo);
        // The footer's save button calls Gravar, which validates and closes.
        Controls.Add(ListaUi.RodapeGravar(Gravar));

        // The document is shown formatted. Gravar reads _doc.Documento rather than Text.
        _doc.Text = c.DocumentoFormatado; _ie.Text = c.InscricaoEstadual;
        // FindIndex returns −1 for an unlisted code and Math.Max turns it into 0. A stored 0, for
        // example, shows "1 - Contribuinte" and is saved as 1.
        _indIe.SelectedIndex = Math.Max(0, Array.FindIndex(IndicadoresIe, i => i.Codigo == c.IndicadorIE));
        _nome.Text = c.RazaoSocial; _fantasia.Text = c.Fantasia;
        _lgr.Text = c.Logradouro; _nro.Text = c.Numero; _compl.Text = c.Complemento; _bairro.Text = c.Bairro;
        // The CEP is reduced to digits so a masked value fits MaxLength 8.
        _cep.Text = Documentos.SoDigitos(c.Cep); _uf.SelectedItem = c.Uf; _mun.Text = c.Municipio; _codMun.Text = c.CodMunicipio;
        _fone.Text = c.Telefone; _email.Text = c.Email;
        _rem.Checked = c.EhRemetente; _dest.Checked = c.EhDestinatario; _tom.Checked = c.EhTomador;
        _exped.Checked = c.EhExpedidor; _receb.Checked = c.EhRecebedor;
    }

    /// <summary>
    /// Opens the picker for the current UF, or null when none is selected. On OK it fills the name,
    /// IBGE code and UF.
    /// </summary>
    private void EscolherMunicipio()
    {
        using var f = new MunicipioPickerForm(true, _uf.SelectedItem as string);
        // Cancel and a null Selecionado both leave the fields as they were.
        if (f.ShowDialog(this) != DialogResult.OK || f.Selecionado is not { } m) return;
        _mun.Text = m.Nome; _codMun.Text = m.CodIbge; _uf.SelectedItem = m.Uf;
    }

    private void Gravar()
    {
        var doc = _doc.Documento;
        // Only lengths 11 and 14 pass. A CNPJ therefore needs exactly 14.
        if (doc.Length is not (11 or 14)) { Aviso("Informe o CPF (11 dígitos) ou o CNPJ (14 caracteres).", _doc); return; }
        if (string.IsNullOrWhiteSpace(_nome.Text)) { Aviso("Informe o nome ou a razão social.", _nome); return; }
        Cliente.CpfCnpj = doc;
        // The person type is derived from the length: 11 gives "F" and 14 gives "J".
        Cliente.TipoPessoa = doc.Length == 11 ? "F" : "J";
        Cliente.InscricaoEstadual = _ie.Text.Trim();
        // Math.Max guards against SelectedIndex −1.
        Cliente.IndicadorIE = IndicadoresIe[Math.Max(0, _indIe.SelectedIndex)].Codigo;
        Cliente.RazaoSocial = _nome.Text.Trim(); Cliente.Fantasia = _fantasia.Text.Trim();
        Cliente.Logradouro = _lgr.Text.Trim(); Cliente.Numero = _nro.Text.Trim(); Cliente.Complemento = _compl.Text.Trim();
        Cliente.Bairro = _bairro.Text.Trim(); Cliente.Cep = _cep.Text.Trim();
        // No UF selected is stored as an empty string.
        Cliente.Uf = _uf.SelectedItem as string ?? ""; Cliente.Municipio = _mun.Text.Trim(); Cliente.CodMunicipio = _codMun.Text.Trim();
        Cliente.Telefone = _fone.Text.Trim(); Cliente.Email = _email.Text.Trim();
        Cliente.EhRemetente = _rem.Checked; Cliente.EhDestinatario = _dest.Checked; Cliente.EhTomador = _tom.Checked;
        Cliente.EhExpedidor = _exped.Checked; Cliente.EhRecebedor = _receb.Checked;
        // Reached only after both checks pass, so every field has already been copied.
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// Shows the warning, then moves focus to the field that failed.
    /// </summary>
    private void Aviso(string msg, Control foco)
    {
        MessageBox.Show(this, msg, "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        foco.Focus();
    }
}
