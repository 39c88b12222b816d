/*
 * A window that lists DFe distribution documents stored locally for the configured environment. It
 * downloads new ones from SEFAZ by NSU, writes a selected document's XML to a file and opens it,
 * and registers a Prestação em Desacordo event for a selected CT-e. The grid is bound through a
 * BindingSource whose list Recarregar rebuilds from the repository, the search text and the type
 * filter. Recarregar runs on Load, on filter change and after each download. BaixarNovos stores
 * the last NSU in settings, so the next download resumes from it. The footer actions act on the
 * current grid row through Atual.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>Distribuição DFe - documentos emitidos contra o CNPJ da empresa.</summary>
public sealed class DistribuicaoForm : JanelaBase
{
    private readonly AppSettings _settings;
    private readonly DistribuicaoRepositorio _repo = new();
    /// <summary>
    /// Setting DataSource to the type gives the bound grid the DistribuicaoDoc property schema
    /// while no list has been loaded yet.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(DistribuicaoDoc) };
    /// <summary>
    /// These null! fields are assigned during construction: _busca through Cabecalho's out
    /// parameter and _grid in ConstruirGrid.
    /// </summary>
    private TextBox _busca = null!;
    private DataGridView _grid = null!;
    private ComboBox _filtro = null!;

    public DistribuicaoForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Distribuição DFe — documentos contra o meu CNPJ";
        Width = 1060; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase; BackColor = Color.White;
        MinimumSize = new Size(760, 420);

        var topo = ListaUi.Cabecalho("Distribuição DFe", out _busca, Recarregar);
        // Cabecalho already holds Recarregar before _filtro exists, which is why Recarregar reads
        // _filtro with ?. and falls back to index 0.
        _filtro = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        _filtro.Items.AddRange(new object[] { "Todos os documentos", "Somente CT-e", "Somente eventos" });
        _filtro.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set to 0, so the initial selection does
        // not trigger a reload; the first load comes from the Load handler.
        _filtro.SelectedIndexChanged += (_, _) => Recarregar();
        topo.Controls.Add(new Label { Text = "Mostrar:", AutoSize = true, Location = new Point(470, 47), ForeColor = UiTheme.TextoSec });
        topo.Controls.Add(new CampoHost(_filtro, 190, 32) { Location = new Point(532, 38) });

        Controls.Add(ConstruirGrid());
        Controls.Add(topo);
        Controls.Add(ConstruirRodape());
        Load += (_, _) => Recarregar();
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid("Tipo");
        AdicionarColuna("Nsu", "NSU", 90, false); AdicionarColuna("Tipo", "Tipo", 110, false);
        AdicionarColuna("Emitente", "Emitente", 240, false); AdicionarColuna("Chave", "Chave", 330, false);
        AdicionarColuna("Valor", "Valor", 90, true); AdicionarColuna("Resumo", "Resumo", 160, false);
        _grid.DataSource = _fonte;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirXml(); };
        return _grid;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        int x = 12;
        // Btn captures x and advances it by the button width plus an 8-pixel gap, so buttons sit
        // left to right in call order: at 12, then 170 (12+150+8), then 298 (170+120+8).
        Button Btn(string txt, string slug, string glyph, Color cor, Action act, int w)
        {
            var b = new Button { Text = "  " + txt, Image = Icones.Obter(slug, glyph, cor, 18),
                TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, Width = w, Height = 32, Top = 11, Left = x };
            b.Click += (_, _) => act();
            p.Controls.Add(b); x += w + 8;
            return b;
        }
        Btn("Baixar novos", "consultar-status-sefaz", Glyph.Importar, UiTheme.IcoVerde, BaixarNovos, 150);
        Btn("Abrir XML", "salvar-arquivo", Glyph.Documento, UiTheme.IcoAzul, AbrirXml, 120);
        Btn("Prestação em Desacordo", "carta-de-correcao", Glyph.Documento, UiTheme.IcoAmbar, Desacordo, 190);
        var fechar = new Button { Text = "  Fechar", Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, Width = 110, Height = 32, Top = 11, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        fechar.Click += (_, _) => Close();
        p.Controls.Add(fechar);
        // Fechar's Left is recomputed on every resize and once right away, keeping a 12-pixel
        // right margin; with a panel width of 1060 it lands at 938.
        p.Resize += (_, _) => fechar.Left = p.Width - fechar.Width - 12;
        fechar.Left = p.Width - fechar.Width - 12;
        return p;
    }

    private void Recarregar()
    {
        // The environment enum is cast to int, so only documents for the current environment are
        // listed.
        var lista = _repo.Listar(_busca.Text, (int)_settings.Ambiente);
        // Index 1 keeps types starting with "CT-e", index 2 keeps types starting with "Evento",
        // and any other index keeps everything.
        var filtrado = (_filtro?.SelectedIndex ?? 0) switch
        {
            1 => lista.Where(d => d.Tipo.StartsWith("CT-e")),
            2 => lista.Where(d => d.Tipo.StartsWith("Evento")),
            _ => lista.AsEnumerable()
        };
        // The filtered sequence is materialized into a new list before it replaces the binding
        // source contents.
        ListaUi.TrocarLista(_fonte, new List<DistribuicaoDoc>(filtrado));
    }

    /// <summary>
    /// Returns null when no row is current or the bound item is not a DistribuicaoDoc.
    /// </summary>
    private DistribuicaoDoc? Atual() => _grid.CurrentRow?.DataBoundItem as DistribuicaoDoc;

    private void BaixarNovos()
    {
        // Both checks return before any service is built, so nothing is requested without a
        // company CNPJ and some certificate setting.
        if (string.IsNullOrWhiteSpace(_settings.Empresa.Cnpj))
        { ListaUi.Aviso(this, "Configure a empresa emitente antes de baixar."); return; }
        if (string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) && string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint))
        { ListaUi.Aviso(this, "Configure o certificado digital antes de baixar."); return; }
        try
        {
            UseWaitCursor = true;
            var svc = new DistribuicaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            // Resumes from the NSU saved by the previous successful download.
            string nsu = _settings.UltimoNsuDistribuicao;
            int total = 0; string ultimaMsg = ""; int cStat = 0;
            // laco de consultas ate alcançar o MaxNSU
            for (int tentativa = 0; tentativa < 50; tentativa++)
            {
                // At most 50 requests are made, each starting from the UltNSU returned last. The
                // loop stops on an empty batch or when UltNSU reaches MaxNSU, e.g. 120 vs 120
                // stops while 80 vs 120 continues.
                var res = svc.Baixar(nsu);
                cStat = res.CStat; ultimaMsg = res.Motivo;
                // Documents whose NSU already exists for this environment are skipped, so total
                // counts only rows actually inserted.
                foreach (var doc in res.Novos)
                    if (!_repo.ExisteNsu(doc.Nsu, (int)_settings.Ambiente)) { _repo.Inserir(doc); total++; }
                // A blank UltNSU keeps the previous value, so neither the next request nor the
                // saved setting is reset.
                nsu = string.IsNullOrWhiteSpace(res.UltNSU) ? nsu : res.UltNSU;
                // If either NSU fails to parse, only an empty batch or the 50-request cap ends the
                // loop.
                if (res.Novos.Count == 0 || (long.TryParse(res.UltNSU, out var u) && long.TryParse(res.MaxNSU, out var m) && u >= m)) break;
            }
            // The NSU is saved only after the loop. If an exception is thrown midway, inserted
            // rows remain but the old NSU is kept, and the next run's ExisteNsu check skips the
            // repeats.
            _settings.UltimoNsuDistribuicao = nsu; _settings.Salvar();
            // The cursor is reset before the message box is shown; finally resets it again on the
            // error path.
            UseWaitCursor = false; Recarregar();
            // When nothing new arrived, the cStat and reason of the last response are shown.
            MessageBox.Show(this, total > 0 ? $"{total} documento(s) novo(s) baixado(s)."
                : $"Nenhum documento novo.\n\nSEFAZ {cStat}: {ultimaMsg}",
                "Distribuição DFe", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex) { Erros.Excecao(this, "Erro na distribuição", ex); }
        finally { UseWaitCursor = false; }
    }

    private void AbrirXml()
    {
        var d = Atual(); if (d == null) { ListaUi.Aviso(this, "Selecione um documento."); return; }
        // The listed row may not carry the XML, so the full record is loaded by Id.
        var completo = _repo.ObterCompleto(d.Id);
        // Covers both a missing record and a record without XML.
        if (string.IsNullOrWhiteSpace(completo?.Xml)) { ListaUi.Aviso(this, "Documento sem XML (resumo)."); return; }
        try
        {
            var pasta = Path.Combine(AppSettings.PastaDados, "Distribuicao");
            Directory.CreateDirectory(pasta);
            // Files are named by the access key, or by the NSU when there is no key. Exporting the
            // same document again overwrites the earlier file.
            var nome = string.IsNullOrWhiteSpace(completo.Chave) ? completo.Nsu : completo.Chave;
            var arq = Path.Combine(pasta, nome + ".xml");
            File.WriteAllText(arq, completo.Xml!);
            // Opens the file in the program the system associates with .xml.
            PdfUtil.Abrir(arq);
        }
        catch (Exception ex) { Erros.Excecao(this, "Abrir XML", ex); }
    }

    private void Desacordo()
    {
        var d = Atual();
        if (d == null) { ListaUi.Aviso(this, "Selecione um CT-e."); return; }
        // Only CT-e rows whose key has exactly 44 characters can receive the event.
        if (!d.Tipo.StartsWith("CT-e") || d.Chave.Length != 44)
        { ListaUi.Aviso(this, "Selecione um CT-e (com chave) para registrar o desacordo."); return; }
        var motivo = PedirTexto("Prestação de Serviço em Desacordo", "Descreva o desacordo (mín. 15 caracteres):");
        // A null result means the dialog was cancelled.
        if (motivo == null) return;
        try
        {
            UseWaitCursor = true;
            var svc = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            var res = svc.PrestacaoDesacordo(d.Chave, motivo, 1);
            UseWaitCursor = false;
            MessageBox.Show(this, $"{(res.Sucesso ? "Desacordo REGISTRADO." : "Não foi possível registrar.")}\n\ncStat: {res.CStat} - {res.Motivo}",
                "Prestação em Desacordo", MessageBoxButtons.OK,
                res.Sucesso ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex) { Erros.Excecao(this, "Erro no desacordo", ex); }
        finally { UseWaitCursor = false; }
    }

    private string? PedirTexto(string titulo, string msg)
    {
        using var dlg = new Form { Text = titulo, ClientSize = new Size(500, 200), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            Font = UiTheme.FonteBase, BackColor = Color.White };
        dlg.Controls.Add(new Label { Text = msg, AutoSize = true, Location = new Point(16, 14) });
        var txt = new TextBox { Location = new Point(16, 40), Size = new Size(468, 90), Multiline = true, ScrollBars = ScrollBars.Vertical };
        var ok = new Button { Text = "Confirmar", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat,
            Location = new Point(484 - 110 - 120, 150) };
        // DialogResult is set only when the trimmed text has at least 15 characters; otherwise the
        // dialog stays open. Enter goes through the same check because ok is the AcceptButton.
        ok.Click += (_, _) => { if (txt.Text.Trim().Length < 15) { ListaUi.Aviso(dlg, "Mínimo de 15 caracteres."); return; } dlg.DialogResult = DialogResult.OK; };
        var cancel = new Button { Text = "Cancelar", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat,
            Location = new Point(484 - 110, 150), DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { txt, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // Returns the trimmed text, the same value whose length was validated.
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    /// <summary>
    /// The last flag is passed through to ListaUi.Col as is; only the Valor column sets it to true.
    /// </summary>
    private void AdicionarColuna(string p, string t, int w, bool dir = false) => ListaUi.Col(_grid, p, t, w, dir);
}
