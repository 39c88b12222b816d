/*
 * Lists the companies held in the registry loaded by RegistroEmpresas and lets the user activate,
 * add, rename or remove one. Each action reads the current row through Atual and changes the
 * profiles in _registro, saving where shown. It then calls Recarregar, which loads the registry
 * again and rebuilds the rows, so the grid shows what was stored. Activating switches nothing
 * itself: it sets TrocarPara, closes with OK and leaves the switch to the caller. Removing can
 * also zip and delete the company folder, but only after ExclusaoDialog confirms the typed name.
 */
using System.IO.Compression;
using CalvaNor.App.Ui;
using CalvaNor.Core.Data;

namespace CalvaNor.App;

/// <summary>
/// Empresas desta estação (multi-CNPJ): ativar, nova empresa (pasta própria), renomear e excluir — só
/// da lista, ou também os dados, depois de digitar o nome exato e com um backup antes. A principal e a
/// ativa não se excluem. Quem chama faz a troca para <see cref="TrocarPara"/>.
/// </summary>
public sealed class EmpresasForm : JanelaBase
{
    /// <summary>
    /// Typed with Linha so the grid knows its columns before any data is bound; Recarregar swaps
    /// the rows in later.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(Linha) };
    private DataGridView _grid = null!;
    /// <summary>
    /// Replaced on every Recarregar; the profiles shown in the grid belong to this instance, so
    /// editing one and calling _registro.Salvar stores the change.
    /// </summary>
    private RegistroEmpresas _registro = RegistroEmpresas.Carregar();

    /// <summary>A empresa escolhida em Ativar (null se nada muda).</summary>
    public PerfilEmpresa? TrocarPara { get; private set; }

    /// <summary>
    /// Read-only view of one profile for the grid; Situacao is fixed when the row is built, so a
    /// change of active company only shows after a new Recarregar.
    /// </summary>
    private sealed class Linha(PerfilEmpresa p, bool ativa)
    {
        public PerfilEmpresa Perfil { get; } = p;
        public string Nome => Perfil.Nome;
        public string Cnpj => Perfil.CnpjFormatado;
        public string Pasta => Perfil.Pasta;
        public string Situacao { get; } = ativa ? "Ativa" : "";
    }

    public EmpresasForm()
    {
        Text = "Empresas";
        Width = 820; Height = 480;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 360);

        _grid = ListaUi.Grid("Situacao");
        ListaUi.Col(_grid, "Nome", "Empresa", 240);
        ListaUi.Col(_grid, "Cnpj", "CNPJ", 150);
        ListaUi.ColEstica(_grid, "Pasta", "Pasta dos dados", 220);
        ListaUi.Col(_grid, "Situacao", "Situação", 90);
        _grid.DataSource = _fonte;
        // RowIndex is -1 for a header double click, which must not activate anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Ativar(); };
        Controls.Add(_grid);
        Controls.Add(new CabecalhoForm("Empresas", "Cada empresa tem pasta, banco de dados e certificado próprios"));

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(240, 243, 247) };
        var acoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(12, 11, 0, 8), BackColor = rodape.BackColor
        };
        acoes.Controls.Add(UsuariosForm.Btn("Ativar", Glyph.Check, (_, _) => Ativar(), true));
        acoes.Controls.Add(UsuariosForm.Btn("Nova empresa", Glyph.Novo, (_, _) => Nova()));
        acoes.Controls.Add(UsuariosForm.Btn("Renomear", Glyph.Editar, (_, _) => Renomear()));
        acoes.Controls.Add(UsuariosForm.Btn("Excluir", Glyph.Excluir, (_, _) => Excluir()));
        var fechar = UsuariosForm.Btn("Fechar", Glyph.Cancelar, (_, _) => Close());
        fechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Fechar sits outside the flow panel, so it is placed by hand 12 px from the right edge.
        // It is placed again on every Resize and once the handle exists, because the panel width
        // is not final while the form is being built.
        void Posicionar() => fechar.Location = new Point(rodape.Width - fechar.Width - 12, 11);
        rodape.Resize += (_, _) => Posicionar();
        rodape.HandleCreated += (_, _) => Posicionar();
        rodape.Controls.Add(acoes);
        rodape.Controls.Add(fechar);
        Controls.Add(rodape);
        // The first fill runs on Load, after the grid is bound to _fonte.
        Load += (_, _) => Recarregar();
    }

    /// <summary>
    /// Nova and Renomear pass the profile id so the new or renamed company stays selected after the
    /// reload; Excluir passes none.
    /// </summary>
    private void Recarregar(string? selecionarId = null)
    {
        _registro = RegistroEmpresas.Carregar();
        // Only the profile whose id equals AtivaId gets the "Ativa" label.
        ListaUi.TrocarLista(_fonte, _registro.Empresas.Select(p => new Linha(p, p.Id == _registro.AtivaId)).ToList());
        foreach (DataGridViewRow r in _grid.Rows)
            if ((r.DataBoundItem as Linha)?.Perfil.Id == selecionarId) _grid.CurrentCell = r.Cells[0];
    }

    /// <summary>
    /// Warns and returns null when no row is current, so every action can simply return on null.
    /// </summary>
    private PerfilEmpresa? Atual()
    {
        var p = (_grid.CurrentRow?.DataBoundItem as Linha)?.Perfil;
        if (p is null) ListaUi.Aviso(this, "Selecione uma empresa.");
        return p;
    }

    private void Ativar()
    {
        if (Atual() is not { } p) return;
        if (p.Id == _registro.AtivaId) { ListaUi.Aviso(this, $"\"{p.Nome}\" já é a empresa ativa."); return; }
        // A mesma regra da abertura do sistema: só se abre empresa coberta pelo plano (zero = ilimitado).
        int limite = new Licenca.LicencaManager().EmpresasPermitidas;
        // A limit of zero means no limit. Otherwise the company must be among the ids
        // IdsDentroDoPlano returns for that limit; with a limit of 2 and three companies, the one
        // not returned is refused here.
        if (limite > 0 && !_registro.IdsDentroDoPlano(limite).Contains(p.Id))
        { ListaUi.Aviso(this, $"Seu plano cobre {limite} empresa(s) e \"{p.Nome}\" está além desse limite. Para usá-la, renove ou adicione empresa ao plano."); return; }
        // TrocarPara together with DialogResult OK is how the caller learns which company to
        // switch to.
        TrocarPara = p;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Nova()
    {
        var nome = PedirTexto("Nova empresa", "Nome da nova empresa:", "");
        if (nome is null) return;
        var p = _registro.Adicionar(nome);
        Recarregar(p.Id);
    }

    private void Renomear()
    {
        if (Atual() is not { } p) return;
        var nome = PedirTexto("Renomear empresa", "Novo nome da empresa:", p.Nome);
        if (nome is null) return;
        // The profile is changed in place, the whole registry is saved, and the reload shows the
        // stored name.
        p.Nome = nome;
        _registro.Salvar();
        Recarregar(p.Id);
    }

    private void Excluir()
    {
        if (Atual() is not { } p) return;
        // The main company is recognised by the id "principal" or by having the data root itself
        // as its folder, so a profile pointing at the root is refused before anything below it
        // could be deleted.
        if (p.Id == "principal" || p.Pasta == EmpresaContexto.RaizDados)
        { ListaUi.Aviso(this, "A empresa principal não pode ser excluída."); return; }
        // The active company cannot be removed here; the user must activate another one first.
        if (p.Id == _registro.AtivaId)
        { ListaUi.Aviso(this, "A empresa ativa não pode ser excluída. Ative outra empresa antes."); return; }

        using var d = new ExclusaoDialog(p.Nome);
        // ExclusaoDialog only returns OK when the typed name matches, or when deleting the data
        // was not ticked.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Without ApagarDados, or when the folder no longer exists, only the list entry is
            // removed and the files stay where they are.
            if (d.ApagarDados && Directory.Exists(p.Pasta))
            {
                // Antes de apagar, a pasta inteira (banco, config.json, certificados) vai para um .zip.
                var pastaBackup = Path.Combine(EmpresaContexto.RaizDados, "Backup");
                Directory.CreateDirectory(pastaBackup);
                // The company id and a timestamp to the second keep backups of different companies
                // and repeated removals apart, following the pattern
                // CalvaNor-<id>-excluida-<timestamp>.zip.
                var zip = Path.Combine(pastaBackup, $"CalvaNor-{p.Id}-excluida-{DateTime.Now:yyyy-MM-dd-HHmmss}.zip");
                // If the zip cannot be created, the exception jumps to the catch before
                // Directory.Delete, so the folder is never deleted without its backup.
                ZipFile.CreateFromDirectory(p.Pasta, zip);
                // Uma conexão guardada no pool (a empresa esteve ativa nesta sessão) prenderia o banco.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                Directory.Delete(p.Pasta, true);
                Dialogo.Info(this, "Empresa excluída", $"Os dados de \"{p.Nome}\" foram apagados.", "Backup salvo em: " + zip);
            }
            // The entry leaves the registry only after the files are gone, so a failed delete
            // leaves the company listed.
            _registro.Empresas.Remove(p);
            _registro.Salvar();
            Recarregar();
        }
        catch (Exception ex) { Erros.Excecao(this, "Não foi possível excluir a empresa", ex); }
    }

    /// <summary>Caixa com um texto de uma linha; null se cancelada ou vazia.</summary>
    private string? PedirTexto(string titulo, string rotulo, string inicial)
    {
        // OK and Cancelar close the dialog through their DialogResult, and AcceptButton and
        // CancelButton map Enter and Esc to them.
        using var dlg = new JanelaBase
        {
            Text = titulo, ClientSize = new Size(420, 130), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var txt = new TextBox { Text = inicial, Width = 370 };
        dlg.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(16, 14), ForeColor = UiTheme.TextoSec });
        dlg.Controls.Add(new CampoHost(txt, 388, 32) { Location = new Point(16, 36) });
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(226, 86, 86, 30) };
        var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(318, 86, 86, 30) };
        dlg.Controls.AddRange([ok, cancelar]);
        dlg.AcceptButton = ok; dlg.CancelButton = cancelar;
        Estilo.Modernizar(dlg);
        // Input that is empty or only whitespace counts as cancelled, so callers never receive an
        // empty name.
        return dlg.ShowDialog(this) == DialogResult.OK && txt.Text.Trim().Length > 0 ? txt.Text.Trim() : null;
    }

    /// <summary>Confirmação da exclusão: só remover da lista (padrão) ou apagar os dados, com o nome exato digitado.</summary>
    private sealed class ExclusaoDialog : JanelaBase
    {
        private readonly CheckBox _apagar = new() { Text = "Apagar também os dados (banco, configurações e certificados)", AutoSize = true, Location = new Point(16, 62) };
        /// <summary>
        /// Starts disabled and is enabled only while _apagar is ticked, through the CheckedChanged
        /// handler below.
        /// </summary>
        private readonly TextBox _nome = new() { Width = 370, Enabled = false };
        public bool ApagarDados => _apagar.Checked;

        public ExclusaoDialog(string nomeEmpresa)
        {
            Text = "Excluir empresa";
            ClientSize = new Size(440, 220);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(new Label
            {
                Text = $"Remover \"{nomeEmpresa}\" da lista de empresas? Os arquivos dela ficam na pasta.",
                Bounds = new Rectangle(16, 14, 408, 40)
            });
            Controls.Add(_apagar);
            Controls.Add(new Label { Text = "Para apagar, digite o nome exato da empresa:", AutoSize = true, Location = new Point(16, 92), ForeColor = UiTheme.TextoSec });
            Controls.Add(new CampoHost(_nome, 388, 32) { Location = new Point(16, 114) });
            _apagar.CheckedChanged += (_, _) => _nome.Enabled = _apagar.Checked;
            // Excluir has no DialogResult of its own, so its Click handler decides whether the
            // dialog closes.
            var ok = new Button { Text = "Excluir", Bounds = new Rectangle(246, 172, 86, 30) };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(338, 172, 86, 30) };
            ok.Click += (_, _) =>
            {
                // The typed name is trimmed and then compared exactly, including case. When only
                // the list entry is removed, no name is checked.
                if (_apagar.Checked && _nome.Text.Trim() != nomeEmpresa)
                { MessageBox.Show(this, "O nome digitado não confere com o da empresa.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange([ok, cancelar]);
            CancelButton = cancelar;
            Estilo.Modernizar(this);
        }
    }
}
