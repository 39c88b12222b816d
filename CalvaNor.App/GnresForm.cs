/*
 * Shows the GNRE guides that GnreRepositorio returns for the current environment, filtered by the
 * search box, with a summary line of counts and the authorised total. Recarregar rebinds the grid
 * and restores the selection by id. Each action reads the row through Selecionado, which fetches
 * the full record, because the grid rows do not carry the PDF, the XMLs or the digitable line.
 * Actions that change a guide save it through the repository and reload the list. Issuing a new
 * guide is left to NovaGnreForm, whose Aplicar is also used here to merge a portal result into a
 * stored guide.
 */
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.App.Ui;

namespace CalvaNor.App;

/// <summary>GNRE — guias de recolhimento emitidas no ambiente atual (Ctrl+G). Duplo clique abre a guia em PDF.</summary>
public sealed class GnresForm : JanelaBase
{
    /// <summary>
    /// Gives the environment used to filter the list, plus the company data and configuration
    /// passed to the GNRE services.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly GnreRepositorio _repo = new();
    private TextBox _busca = null!;
    private DataGridView _grid = null!;
    private Label _resumo = null!;

    public GnresForm(AppSettings settings)
    {
        _settings = settings;
        Text = "GNRE — Guias de Recolhimento";
        Width = 1180; Height = 620;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        MinimumSize = new Size(900, 460);

        // The Fill grid is added first so that it only takes the space left by the docked summary,
        // header and footer, which WinForms lays out in reverse order of addition.
        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirResumo());
        // Cabecalho hands back the search box through out and calls Recarregar to refresh.
        Controls.Add(ListaUi.Cabecalho("GNRE — Guias de Recolhimento", out _busca, Recarregar));
        Controls.Add(ConstruirRodape());

        Load += (_, _) => Recarregar();
        // KeyPreview lets F5 reach the form even while the grid or the search box has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) { Recarregar(); e.Handled = true; } };
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid("Situacao");
        Col("DataEmissao", "Emissão", 90);
        Col("UfFavorecida", "UF", 45);
        Col("Receita", "Receita", 70);
        ListaUi.ColEstica(_grid, "ReceitaDescricao", "Descrição da receita", 180);
        Col("DocOrigem", "Documento de origem", 200);
        // Valor is right-aligned and shown with two decimals.
        Col("Valor", "Valor", 90, true).DefaultCellStyle.Format = "N2";
        Col("DataVencimento", "Vencimento", 90);
        Col("Situacao", "Situação", 120);
        Col("NumeroControle", "Nº de controle", 150);
        Col("Recibo", "Recibo", 100);
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirPdf(); };
        return _grid;
    }

    private Panel ConstruirResumo()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(246, 248, 251) };
        _resumo = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), ForeColor = UiTheme.TextoSec };
        p.Controls.Add(_resumo);
        return p;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        // x is the left edge for the next button; each Btn call moves it by the button width plus
        // an 8 px gap, so the buttons line up in call order.
        int x = 12;
        Btn("Nova GNRE", "novo-conhecimento", Glyph.Novo, UiTheme.IcoVerde, Nova, 124, "Emitir uma nova guia");
        Btn("Abrir guia (PDF)", "emitir-dacte", Glyph.Imprimir, UiTheme.IcoAzul, AbrirPdf, 150, "Abrir / reimprimir a guia autorizada");
        Btn("Consultar resultado", "act-buscar", Glyph.Pesquisar, UiTheme.IcoTeal, ConsultarResultado, 170, "Consulta no portal GNRE o resultado da guia pelo recibo");
        Btn("Testar conexão", "consultar-status-sefaz", Glyph.Nuvem, UiTheme.IcoAmbar, TestarConexao, 140, "Lista as receitas de uma UF no portal GNRE (confirma o credenciamento do CNPJ)");
        Btn("Excluir", "act-excluir", Glyph.Excluir, UiTheme.IcoVermelho, Excluir, 96, "Excluir rascunho ou guia rejeitada");

        var fechar = new Button { Text = "  Fechar", Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat, Width = 110, Height = 32, Top = 11, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        fechar.Click += (_, _) => Close();
        p.Controls.Add(fechar);
        // The lambda reads x after all Btn calls, when it equals 12+132+158+178+148+104 = 732.
        // Below a panel width of 854, Math.Max keeps Fechar at 732 instead of letting it cover the
        // Excluir button.
        p.Resize += (_, _) => fechar.Left = Math.Max(x, p.Width - fechar.Width - 12);
        // Places Fechar for the initial width without waiting for a Resize.
        fechar.Left = Math.Max(x, p.Width - fechar.Width - 12);
        return p;

        void Btn(string txt, string slug, string glyph, Color cor, Action act, int w, string dica)
        {
            var b = new Button { Text = "  " + txt, Image = Icones.Obter(slug, glyph, cor, 18), TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat, Width = w, Height = 32, Top = 11, Left = x };
            b.Click += (_, _) => act();
            p.Controls.Add(b);
            x += w + 8;
            new ToolTip().SetToolTip(b, dica);
        }
    }

    // ─────────────────────────── dados ───────────────────────────

    private void Recarregar()
    {
        // The current id is read before the data source changes, so the same guide can be selected
        // again after the reload.
        int? sel = Atual()?.Id;
        // The Ambiente value is passed as an int to filter the guides by environment.
        var lista = _repo.Listar(_busca.Text, (int)_settings.Ambiente).ToList();
        // A lista vai direto à grade: sob o Mono, um BindingSource que troca de lista depois de ligado
        // mostra as linhas sem os valores.
        _grid.DataSource = lista;
        // Only guides whose Situacao is exactly "Autorizada" go into the total; two authorised
        // guides of 100.00 and 50.50 show 150.50, formatted N2 in the current culture.
        var aut = lista.Where(g => g.Situacao == "Autorizada").ToList();
        _resumo.Text = $"{lista.Count} guia(s)   •   {aut.Count} autorizada(s)   •   {lista.Count(g => g.Situacao == "Em processamento")} em processamento   •   " +
                       $"Total autorizado: R$ {aut.Sum(g => g.Valor):N2}        (duplo clique: abre a guia em PDF)";
        // If the guide that was selected is no longer listed, no row matches and the grid keeps
        // the current row it got from binding.
        if (sel is int s)
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.DataBoundItem is GnreArmazenado g && g.Id == s) { _grid.CurrentCell = r.Cells[0]; break; }
    }

    private GnreArmazenado? Atual() => _grid.CurrentRow?.DataBoundItem as GnreArmazenado;
    /// <summary>
    /// Used by every action: it warns and returns null when nothing is selected, and otherwise
    /// returns the full record from the database.
    /// </summary>
    private GnreArmazenado? Selecionado()
    {
        var g = Atual();
        if (g is null) { ListaUi.Aviso(this, "Selecione uma guia na lista."); return null; }
        // A grade não traz PDF, XMLs nem a linha digitável: o registro completo vem do banco.
        return _repo.ObterCompleto(g.Id);
    }

    // ─────────────────────────── ações ───────────────────────────

    private void Nova()
    {
        using var f = new NovaGnreForm(_settings);
        f.ShowDialog(this);
        // The list is reloaded after the dialog closes, whatever its result.
        Recarregar();
    }

    private void AbrirPdf()
    {
        var g = Selecionado();
        if (g is null) return;
        // Only a guide that carries PdfBase64 can be opened; any other guide is reported together
        // with its current Situacao.
        if (string.IsNullOrWhiteSpace(g.PdfBase64)) { ListaUi.Aviso(this, $"Esta guia está \"{g.Situacao}\" e não tem PDF. Só a guia autorizada tem PDF para pagamento."); return; }
        try
        {
            // The PDF bytes are decoded from Base64 and handed to PdfUtil under the GNRE folder of
            // the data directory, named after the UF and the control number.
            PdfUtil.GravarEAbrir(Path.Combine(AppSettings.PastaDados, "GNRE"), $"GNRE-{g.UfFavorecida}-{g.NumeroControle}", Convert.FromBase64String(g.PdfBase64));
        }
        catch (Exception ex)
        {
            Erros.Excecao(this, "Erro ao abrir a guia", ex);
        }
    }

    private void ConsultarResultado()
    {
        var g = Selecionado();
        if (g is null) return;
        // Without a recibo there is nothing to look up in the portal.
        if (string.IsNullOrWhiteSpace(g.Recibo)) { ListaUi.Aviso(this, "Esta guia não tem recibo (o lote não chegou ao portal GNRE). Emita uma nova."); return; }
        try
        {
            UseWaitCursor = true;
            // The query runs synchronously on the UI thread, so the wait cursor only spans this
            // call and is reset here and again in the catch.
            var r = new GnreEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa()).ConsultarResultado(g.Recibo);
            UseWaitCursor = false;
            // The result is applied to the full record from Selecionado and saved, and the list is
            // reloaded before the message shows the new situation.
            NovaGnreForm.Aplicar(g, r);
            _repo.Atualizar(g);
            Recarregar();
            // The control number and the digitable line are only shown once a control number
            // exists.
            Dialogo.Info(this, $"Resultado da GNRE — recibo {g.Recibo}", $"{g.Situacao}: {g.Motivo}",
                string.IsNullOrWhiteSpace(g.NumeroControle) ? "" : $"Nº de controle:  {g.NumeroControle}\nLinha digitável:  {g.LinhaDigitavel}");
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Erros.Excecao(this, "Consultar resultado da GNRE", ex);
        }
    }

    private void TestarConexao()
    {
        string? uf = PedirUf();
        if (uf is null) return;
        try
        {
            UseWaitCursor = true;
            // An empty list of receitas for the chosen UF is reported as a warning rather than a
            // success.
            var cfg = new GnreConfigUfService().ConsultarSemFallback(uf, _settings.ParaConfiguracaoEmpresa());
            UseWaitCursor = false;
            if (cfg.Receitas.Count == 0) { Dialogo.Aviso(this, "Testar conexão — GNRE", $"O portal GNRE não devolveu receitas para a UF {uf}."); return; }
            Dialogo.Sucesso(this, "Conexão com o portal GNRE OK", $"{cfg.Receitas.Count} receita(s) da UF {uf}:",
                string.Join("\n", cfg.Receitas.Select(r => r.Rotulo)));
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            // Any exception, including a refusal from the portal, is shown as a warning with a
            // hint about enabling the CNPJ.
            Dialogo.Aviso(this, "Testar conexão — GNRE", ex.Message,
                "Uma mensagem da SEFAZ aqui (ex.: CNPJ não habilitado) indica que falta credenciar o CNPJ para o web service no Portal GNRE.");
        }
    }

    private string? PedirUf()
    {
        using var dlg = new Form { Text = "Testar conexão — GNRE", Width = 360, Height = 170, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = UiTheme.FonteBase };
        var lbl = new Label { Text = "UF a consultar no portal GNRE:", AutoSize = true, Location = new Point(14, 20) };
        var uf = new ComboBox { Name = "uf", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(230, 16), Width = 90 };
        uf.Items.AddRange(ListaUi.Ufs);
        // Preselects the company's own UF; if it is not in ListaUi.Ufs, SelectedIndex stays -1 and
        // the next line picks the first UF.
        uf.SelectedItem = _settings.Empresa.Uf;
        if (uf.SelectedIndex < 0) uf.SelectedIndex = 0;
        var ok = new Button { Text = "Consultar", Width = 110, Height = 30, Location = new Point(92, 76), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Voltar", Width = 110, Height = 30, Location = new Point(210, 76), DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { lbl, uf, ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        // A DropDownList with a preselected item always has a selection, so the cast gives a UF
        // whenever the result is OK.
        return dlg.ShowDialog(this) == DialogResult.OK ? (string)uf.SelectedItem! : null;
    }

    private void Excluir()
    {
        var g = Selecionado();
        if (g is null) return;
        // Guia autorizada ou ainda em processamento no portal pode vir a ser paga: fica na lista.
        if (g.Situacao is not ("Rascunho" or "Rejeitada")) { ListaUi.Aviso(this, $"Só é possível excluir rascunho ou guia rejeitada. Esta está \"{g.Situacao}\"."); return; }
        if (MessageBox.Show(this, $"Excluir a GNRE da UF {g.UfFavorecida}, receita {g.Receita} ({g.Situacao})?", "Excluir", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _repo.Excluir(g.Id);
        Recarregar();
    }

    /// <summary>
    /// Shorthand over ListaUi.Col that returns the column, so callers can set a format, as for
    /// Valor.
    /// </summary>
    private DataGridViewTextBoxColumn Col(string p, string t, int w, bool dir = false) => ListaUi.Col(_grid, p, t, w, dir);
}
