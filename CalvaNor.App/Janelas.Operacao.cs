/*
 * Two list windows for day-to-day records: users and vehicles. Each builds a grid bound to a
 * BindingSource and fills it on Load through Recarregar. Footer buttons and double-clicks go to
 * handlers that open modal dialogs, call a repository, then reload the list. UsuariosForm turns
 * user records into private rows with a text status and keeps the selected user across reloads;
 * its static Btn helper builds the icon buttons. VeiculosForm binds vehicle models directly,
 * filters them by a search box and, in selector mode, returns the chosen vehicle through
 * VeiculoSelecionado.
 */
namespace CalvaNor.App;

// Cadastros do dia a dia: Usuários, Veículos.

/// <summary>
/// Cadastro de usuários (Usuários): criar, trocar senha, ativar/inativar, excluir.
/// </summary>
public sealed class UsuariosForm : JanelaBase
{
    /// <summary>
    /// Assigned in ConstruirGrid, which the constructor calls, so it is non-null before any handler
    /// runs.
    /// </summary>
    private DataGridView _grid = null!;
    /// <summary>
    /// Typed with UsuarioLinha so grid columns can bind by property name before data exists;
    /// Recarregar supplies the real list.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(UsuarioLinha) };

    public UsuariosForm()
    {
        Text = "Usuários";
        Width = 780;
        Height = 500;
        StartPosition = FormStartPosition.CenterParent;
        Font = CalvaNor.App.Ui.UiTheme.FonteBase;
        BackColor = Color.White;
        MinimumSize = new Size(700, 380);
        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirCabecalho());
        Controls.Add(ConstruirRodape());
        // Data loads when the window loads, not in the constructor.
        Load += (_, _) => Recarregar();
    }

    private Panel ConstruirCabecalho()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 10, 12, 6) };
        var titulo = new Label
        {
            Text = "Usuários",
            AutoSize = true,
            Location = new Point(12, 8),
            Font = new Font("Segoe UI Semibold", 12,
            FontStyle.Regular),
            ForeColor = CalvaNor.App.Ui.UiTheme.HeaderAzul
        };
        var sub = new Label
        {
            Text = "Quem pode acessar o sistema",
            AutoSize = true,
            Location = new Point(14, 34),
            Font = new Font("Segoe UI", 9, FontStyle.Regular),
            ForeColor = CalvaNor.App.Ui.UiTheme.TextoSec
        };
        var linha = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CalvaNor.App.Ui.UiTheme.Borda };
        header.Controls.AddRange(new Control[] { titulo, sub,  linha });
        return header;
    }

    private DataGridView ConstruirGrid()
    {
        _grid = CalvaNor.App.Ui.ListaUi.Grid("Situacao");
        CalvaNor.App.Ui.ListaUi.Col(_grid, "Login", "Usuário", 200, false);
        CalvaNor.App.Ui.ListaUi.ColEstica(_grid, "Nome", "Nome", 220, false);
        CalvaNor.App.Ui.ListaUi.Col(_grid, "Situacao", "Situação", 110, false);
        _grid.DataSource = _fonte;
        // RowIndex is -1 for the column header, so double-clicking a header does not open the
        // password dialog.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) TrocarSenha(); };
        return _grid;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(240, 243, 247) };
        var acoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12, 11, 0, 8),
            BackColor = p.BackColor
        };
        acoes.Controls.Add(Btn("Novo", CalvaNor.App.Ui.Glyph.Novo, (_, _) => Novo(), true));
        acoes.Controls.Add(Btn("Trocar senha", CalvaNor.App.Ui.Glyph.Config, (_, _) => TrocarSenha()));
        acoes.Controls.Add(Btn("Ativar/Inativar", CalvaNor.App.Ui.Glyph.Check, (_, _) => AlternarAtivo()));
        acoes.Controls.Add(Btn("Excluir", CalvaNor.App.Ui.Glyph.Excluir, (_, _) => Excluir()));
        // Fechar stays out of the left-flowing action panel and is placed by hand at the right
        // edge.
        var fechar = Btn("Fechar", CalvaNor.App.Ui.Glyph.Cancelar, (_, _) => Close());
        fechar.AutoSize = false;
        fechar.Size = new Size(108, 32);
        fechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Example: a panel 764 px wide gives x = 764 - 108 - 12 = 644, a 12 px right margin; y 11
        // matches the action panel's top padding.
        void PosicionarFechar()
            => fechar.Location = new Point(p.Width - fechar.Width - 12,  11);
        p.Resize += (_, _) => PosicionarFechar();
        p.Controls.Add(acoes);
        p.Controls.Add(fechar);
        // Also runs when the handle is created, so the button is placed before any Resize event
        // arrives.
        p.HandleCreated += (_, _) => PosicionarFechar();
        return p;
    }

    /// <summary>
    /// Display row for the grid; AlternarAtivo reads the Situacao text back to decide the new
    /// state.
    /// </summary>
    private sealed class UsuarioLinha
    {
        public int Id { get; set; }
        public string Login { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Situacao { get; set; } = "";
    }

    private void Recarregar()
    {
        // The Id is read before the list is replaced so the same user can be made current again;
        // null when nothing is selected, which skips the reselection.
        var idSel = Selecionado()?.Id;
        CalvaNor.App.Ui.ListaUi.TrocarLista(_fonte, CalvaNor.Core.Auth.UsuarioRepositorio.Listar()
            .Select(u => new UsuarioLinha { Id = u.Id, Login = u.Login, Nome = u.Nome, Situacao = u.Ativo ? "Ativo" : "Inativo" })
            .ToList());
        // Linear scan by Id; if that user is gone, nothing is reselected.
        if (idSel.HasValue)
            for (var i = 0; i < _grid.Rows.Count; i++)
                if ((_grid.Rows[i].DataBoundItem as UsuarioLinha)?.Id == idSel)
                {
                    // Setting CurrentCell moves CurrentRow, which is what Selecionado reads.
                    _grid.CurrentCell = _grid.Rows[i].Cells[0];
                    break;
                }
    }

    /// <summary>
    /// Null when there is no current row; every action returns early in that case.
    /// </summary>
    private UsuarioLinha? Selecionado() => _grid.CurrentRow?.DataBoundItem as UsuarioLinha;
    private void Novo()
    {
        using var d = new UsuarioDialog();
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Values are read only after OK; an exception from Criar goes to Erro and the grid is not
        // reloaded.
        try { CalvaNor.Core.Auth.UsuarioRepositorio.Criar(d.Login, d.Nome, d.Senha); Recarregar(); }
        catch (Exception ex) { Erro(ex); }
    }

    private void TrocarSenha()
    {
        var u = Selecionado(); if (u == null) return;
        using var d = new SenhaDialog(u.Login);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // No reload, since the password is not shown in the grid.
        try { CalvaNor.Core.Auth.UsuarioRepositorio.TrocarSenha(u.Id, d.Senha); }
        catch (Exception ex) { Erro(ex); }
    }

    private void AlternarAtivo()
    {
        var u = Selecionado(); if (u == null) return;
        // The new state is the opposite of the row text: "Ativo" gives false, "Inativo" gives
        // true; the reload then refreshes that text.
        try { CalvaNor.Core.Auth.UsuarioRepositorio.DefinirAtivo(u.Id, u.Situacao != "Ativo"); Recarregar(); }
        catch (Exception ex) { Erro(ex); }
    }

    private void Excluir()
    {
        var u = Selecionado(); if (u == null) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show(this, $"Excluir o usuário \"{u.Login}\"?", "Usuários", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { CalvaNor.Core.Auth.UsuarioRepositorio.Excluir(u.Id); Recarregar(); }
        catch (Exception ex) { Erro(ex); }
    }

    /// <summary>
    /// Shows only the exception message as a warning; the window stays open.
    /// </summary>
    private void Erro(Exception ex) => MessageBox.Show(this, ex.Message,
        "Usuários", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Builds an icon button; internal static, so other classes in the assembly can call it without
    /// a UsuariosForm instance.
    /// </summary>
    internal static Button Btn(string txt, string glyph, EventHandler onClick, bool destaque = false)
    {
        var b = new Button();
        // The spaces widen the caption around the image.
        b.Text = "  " + txt + "   ";
        // The icon is looked up by a slug of the caption plus the glyph, at 18 px; destaque picks
        // SeaGreen instead of HeaderAzul, and here only "Novo" passes true.
        b.Image = CalvaNor.App.Ui.Icones.Obter(CalvaNor.App.Ui.ListaUi.SlugAcao(txt), glyph,
            destaque ? Color.SeaGreen : CalvaNor.App.Ui.UiTheme.HeaderAzul, 18);
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextAlign = ContentAlignment.MiddleCenter;
        b.FlatStyle = FlatStyle.Standard;
        b.AutoSize = true;
        // GrowAndShrink makes the width follow the padded text; the 8 px right margin spaces the
        // buttons in the flow panel.
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Margin = new Padding(0, 0, 8, 0);
        b.Padding = new Padding(4, 5, 8, 5);
        b.Click += onClick;
        return b;
    }

    // Diálogo de novo usuário.
    private sealed class UsuarioDialog : JanelaBase
    {
        private readonly TextBox _login = new();
        private readonly TextBox _nome = new();
        private readonly TextBox _senha = new() { UseSystemPasswordChar = true };
        /// <summary>
        /// Read-only views of the text boxes, meant to be read after ShowDialog returns OK and
        /// before the dialog is disposed.
        /// </summary>
        public string Login => _login.Text;
        public string Nome => _nome.Text;
        public string Senha => _senha.Text;

        public UsuarioDialog()
        {
            Text = "Novo usuário";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            // With scaling off, the absolute pixel positions below are used as written.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(384, 316);
            BackColor = Color.White;
            Font = CalvaNor.App.Ui.UiTheme.FonteBase;
            // Local helper that adds a bold caption at x 22 and the given y.
            void Rot(string t, int y) => Controls.Add(new Label
            {
                Text = t,
                AutoSize = true,
                Location = new Point(22, y),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = CalvaNor.App.Ui.UiTheme.TextoSec
            });
            // Each caption sits 22 px above its field, and fields are 78 px apart (y 44, 122,
            // 200).
            Rot("USUÁRIO", 22); Controls.Add(new CalvaNor.App.Ui.CampoHost(_login, 340, 42) { Location = new Point(22, 44) });
            Rot("NOME", 100); Controls.Add(new CalvaNor.App.Ui.CampoHost(_nome, 340, 42) { Location = new Point(22, 122) });
            Rot("SENHA", 178); Controls.Add(new CalvaNor.App.Ui.CampoHost(_senha, 340, 42) { Location = new Point(22, 200) });
            // Because DialogResult is set, a click closes the dialog with OK at once, without
            // checking the fields.
            var ok = new Button
            {
                Text = "Salvar",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(200, 262, 82, 34),
                BackColor = CalvaNor.App.Ui.UiTheme.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(290, 262, 82, 34) };
            Controls.AddRange(new Control[] { ok, cancelar });
            // Enter triggers Salvar and Esc triggers Cancelar.
            AcceptButton = ok;
            CancelButton = cancelar;
            // Focus is set on Shown, once the box is visible.
            Shown += (_, _) => _login.Focus();
        }
    }

    // Diálogo de nova senha.
    private sealed class SenhaDialog : JanelaBase
    {
        private readonly TextBox _senha = new() { UseSystemPasswordChar = true };
        public string Senha => _senha.Text;

        public SenhaDialog(string login)
        {
            // The login is used only in the title.
            Text = "Trocar senha — " + login;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(384, 196);
            BackColor = Color.White;
            Font = CalvaNor.App.Ui.UiTheme.FonteBase;
            Controls.Add(new Label
            {
                Text = "NOVA SENHA",
                AutoSize = true,
                Location = new Point(22, 24),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = CalvaNor.App.Ui.UiTheme.TextoSec
            });
            Controls.Add(new CalvaNor.App.Ui.CampoHost(_senha, 340, 42) { Location = new Point(22, 46) });
            var ok = new Button
            {
                Text = "Salvar",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(200, 142, 82, 34),
                BackColor = CalvaNor.App.Ui.UiTheme.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(290, 142, 82, 34) };
            Controls.AddRange(new Control[] { ok, cancelar });
            AcceptButton = ok;
            CancelButton = cancelar;
            // Puts the cursor in the only field when the dialog appears.
            Shown += (_, _) => _senha.Focus();
        }
    }
}

/// <summary>
/// Cadastro de veículos (placa, UF, rodado, carroceria, capacidade), com modo seletor.
/// </summary>
public sealed class VeiculosForm : JanelaBase
{
    /// <summary>
    /// Fixed at construction; decides whether double-click and the footer pick a vehicle or edit
    /// one.
    /// </summary>
    private readonly bool _modoSeletor;
    private readonly CalvaNor.Core.Data.VeiculoRepositorio _repo = new();
    /// <summary>
    /// Bound to the model type so columns bind to properties such as TipoRodadoDescricao.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(CalvaNor.Core.Models.Veiculo) };
    /// <summary>
    /// Assigned during the constructor, _busca through the out parameter of Cabecalho, before Load
    /// runs Recarregar, which reads _busca.Text.
    /// </summary>
    private TextBox _busca = null!;
    private DataGridView _grid = null!;

    /// <summary>
    /// Set only by Selecionar and null otherwise; a caller reads it after ShowDialog returns OK.
    /// </summary>
    public CalvaNor.Core.Models.Veiculo? VeiculoSelecionado { get; private set; }

    public VeiculosForm(bool modoSeletor = false)
    {
        _modoSeletor = modoSeletor;
        Text = "Veículos";
        Width = 780;
        Height = 540;
        StartPosition = FormStartPosition.CenterParent;
        Font = CalvaNor.App.Ui.UiTheme.FonteBase;
        BackColor = Color.White;
        MinimumSize = new Size(640, 400);
        Controls.Add(ConstruirGrid());
        // The header receives Recarregar as its callback, which re-runs the filtered query.
        Controls.Add(CalvaNor.App.Ui.ListaUi.Cabecalho("Veículos", out _busca, Recarregar));
        // The footer gets the mode flag and one handler per action, including Selecionar.
        Controls.Add(CalvaNor.App.Ui.ListaUi.Rodape(_modoSeletor, Selecionar, Novo, Alterar, Excluir, () => Close()));
        Load += (_, _) => Recarregar();
    }

    private DataGridView ConstruirGrid()
    {
        _grid = CalvaNor.App.Ui.ListaUi.Grid(null);
        Col("Placa", "Placa", 90);
        Col("Uf", "UF", 45);
        Col("Descricao", "Descrição", 240);
        Col("TipoRodadoDescricao", "Rodado", 150);
        Col("TipoCarroceriaDescricao", "Carroceria", 150);
        // Only the capacity column passes true for the last argument.
        Col("CapacidadeKg", "Cap. (kg)", 80, true);
        _grid.DataSource = _fonte;
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // The same gesture picks in selector mode and edits otherwise.
            if (_modoSeletor) Selecionar(); else Alterar();
        };
        return _grid;
    }

    private CalvaNor.Core.Models.Veiculo? Atual() => _grid.CurrentRow?.DataBoundItem as CalvaNor.Core.Models.Veiculo;

    private void Recarregar()
        => CalvaNor.App.Ui.ListaUi.TrocarLista(_fonte, new List<CalvaNor.Core.Models.Veiculo>(_repo.Listar(_busca.Text)));

    private void Novo()
    {
        // Starts from an empty vehicle; only on OK is the edited form.Veiculo inserted.
        using var form = new VeiculoEditForm(new CalvaNor.Core.Models.Veiculo());
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _repo.Inserir(form.Veiculo);
        Recarregar();
    }

    private void Alterar()
    {
        var sel = Atual();
        if (sel is null) { CalvaNor.App.Ui.ListaUi.Aviso(this, "Selecione um veículo."); return; }
        // Reloads the record by Id so the editor starts from the repository's current data,
        // falling back to the grid's row object if none is found.
        using var form = new VeiculoEditForm(_repo.ObterPorId(sel.Id) ?? sel);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _repo.Atualizar(form.Veiculo);
        Recarregar();
    }

    private void Excluir()
    {
        var sel = Atual();
        if (sel is null) { CalvaNor.App.Ui.ListaUi.Aviso(this, "Selecione um veículo."); return; }
        if (MessageBox.Show(this, $"Excluir o veículo \"{sel.Placa}\"?", "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Deletes by Id, then reloads so the removed row disappears.
        _repo.Excluir(sel.Id);
        Recarregar();
    }

    private void Selecionar()
    {
        var sel = Atual();
        if (sel is null) { CalvaNor.App.Ui.ListaUi.Aviso(this, "Selecione um veículo."); return; }
        // Returns the grid's row object itself, without rereading the repository.
        VeiculoSelecionado = sel;
        // Callers test this OK result; Close then ends the modal loop.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Wrapper that always targets _grid and passes every argument through unchanged.
    /// </summary>
    private void Col(string prop, string titulo, int largura, bool direita = false)
        => CalvaNor.App.Ui.ListaUi.Col(_grid, prop, titulo, largura, direita);
}
