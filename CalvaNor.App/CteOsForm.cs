/*
 * Lists the stored model-67 CT-e OS documents for the configured environment in a grid. From each
 * row the user can correct and resend, clone, print the DACTE, query SEFAZ, save the XML, cancel
 * or delete. Recarregar is the hub: it refills the BindingSource from CteRepositorio, rebuilds the
 * summary line and reselects the previous row by Id, and every action that changes data or opens
 * the emission form calls it afterwards. Actions find the row through Atual, then Selecionado
 * reloads that record by Id with ObterCompleto, so they work on what the repository returns at
 * that moment. Status strings such as "Autorizada", "Rejeitada", "Em Digitação" and "Cancelada"
 * decide which actions are allowed, and actions that reach SEFAZ or open the emission form first
 * call ExigirCertificado.
 */
using System.IO.Compression;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.App.Ui;

namespace CalvaNor.App;

/// <summary>CT-e OS emitidos (modelo 67). Reaproveita a infraestrutura do grid (cor pela coluna Situacao,
/// duplo clique corrige se rejeitado / abre o DACTE se autorizado).</summary>
public sealed class CteOsForm : JanelaBase
{
    private AppSettings _settings;
    private readonly CteRepositorio _repo = new();
    private readonly EventoRepositorio _eventos = new();
    /// <summary>
    /// Typing the source with CteArmazenado lets the grid columns bind by property name before any
    /// list is loaded.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(CteArmazenado) };
    /// <summary>
    /// These three are assigned by the construction helpers called from the constructor, before
    /// Load can fire Recarregar.
    /// </summary>
    private TextBox _busca = null!;
    private DataGridView _grid = null!;
    private Label _resumo = null!;

    public CteOsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "CT-e OS emitidos (modelo 67)";
        Width = 1180; Height = 620;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase;
        BackColor = Color.White;
        MinimumSize = new Size(900, 460);

        // WinForms docks controls from the last added to the first, so the footer, header and
        // summary claim their edges first and the grid, added first, gets the space left over.
        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirResumo());
        // Cabecalho fills _busca through the out parameter and gets Recarregar as its refresh
        // callback. Recarregar reads _busca.Text, so this must run before Load.
        Controls.Add(ListaUi.Cabecalho("CT-e OS — Outros Serviços", out _busca, Recarregar));
        Controls.Add(ConstruirRodape());

        // The first load waits for Load so that every control above already exists when Recarregar
        // runs.
        Load += (_, _) => Recarregar();
        // KeyPreview lets the form see F5 and Enter before the focused control handles them.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F5) { Recarregar(); e.Handled = true; return; }
            // SuppressKeyPress stops the grid from also handling Enter itself, so only the default
            // action runs.
            if (e.KeyCode == Keys.Enter && _grid.Focused) { AcaoPadrao(); e.Handled = e.SuppressKeyPress = true; }
        };
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid("Situacao");
        // The true argument is the same right-aligned flag that ColDireita passes, used here for
        // the numeric Número and Série columns.
        Col("Numero", "Número", 70, true); Col("Serie", "Série", 50, true);
        Col("DataEmissao", "Emissão", 90);
        Col("TomadorNome", "Tomador", 190);
        Col("ServicoOs", "Serviço", 130);
        Col("DestinatarioNome", "Descrição", 150);
        Col("MunicipioFim", "Destino", 120);
        // ColDireita returns the column, so the N2 two-decimal format can be set on it directly.
        ColDireita("ValorPrestacao", "Valor", 90).DefaultCellStyle.Format = "N2";
        Col("Situacao", "Situação", 95);
        ListaUi.ColEstica(_grid, "Motivo", "Retorno da SEFAZ / motivo", 160);
        _grid.DataSource = _fonte;
        // RowIndex is -1 for the header row, so double-clicking a header does not trigger the
        // default action.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AcaoPadrao(); };

        var menu = new ContextMenuStrip { Font = UiTheme.FonteBase };
        menu.Items.Add("Corrigir e reenviar", null, (_, _) => Editar());
        menu.Items.Add("Clonar (novo CT-e OS igual)", null, (_, _) => Clonar());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Visualizar DACTE OS", null, (_, _) => Dacte());
        menu.Items.Add("Consultar situação na SEFAZ", null, (_, _) => Consultar());
        menu.Items.Add("Salvar XML…", null, (_, _) => SalvarXml());
        menu.Items.Add("Ver retorno completo", null, (_, _) => VerRetorno());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Cancelar na SEFAZ…", null, (_, _) => Cancelar());
        menu.Items.Add("Excluir", null, (_, _) => Excluir());
        _grid.ContextMenuStrip = menu;
        // A right click first moves the current cell to the clicked row, so the context menu acts
        // on the row under the pointer. Math.Max turns the row-header column index of -1 into 0.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };

        DataGridViewTextBoxColumn ColDireita(string p, string t, int w) => ListaUi.Col(_grid, p, t, w, true);
        return _grid;
    }

    private Panel ConstruirResumo()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(246, 248, 251) };
        _resumo = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0), ForeColor = UiTheme.TextoSec
        };
        p.Controls.Add(_resumo);
        return p;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        // x is the running left offset shared with the local Btn function. Each button is placed
        // at x, then x moves right by its width plus an 8-pixel gap.
        int x = 12;
        Btn("Novo", "novo-conhecimento", Glyph.Novo, UiTheme.IcoVerde, Novo, 92, "Emitir um novo CT-e OS");
        Btn("Corrigir / Reenviar", "act-editar", Glyph.Editar, UiTheme.IcoAzul, Editar, 170,
            "Abre o CT-e OS rejeitado ou rascunho com tudo preenchido para corrigir e transmitir de novo");
        Btn("Clonar", "act-clonar", Glyph.Copiar, UiTheme.IcoRoxo, Clonar, 92, "Cria um CT-e OS novo com os mesmos dados (número novo)");
        Btn("DACTE OS", "emitir-dacte", Glyph.Imprimir, UiTheme.IcoAzul, Dacte, 112, "Visualizar / imprimir o DACTE OS");
        Btn("Consultar", "act-buscar", Glyph.Pesquisar, UiTheme.IcoTeal, Consultar, 112, "Consulta a situação do CT-e OS na SEFAZ");
        Btn("XML", "salvar-arquivo", Glyph.Salvar, UiTheme.IcoSlate, SalvarXml, 80, "Salvar o XML");
        Btn("Cancelar", "cancelar-conhecimento", Glyph.Cancelar, UiTheme.IcoVermelho, Cancelar, 108, "Cancelar na SEFAZ (CT-e OS autorizado)");
        Btn("Excluir", "act-excluir", Glyph.Excluir, UiTheme.IcoVermelho, Excluir, 96, "Excluir rascunho ou rejeitado");

        var fechar = new Button { Text = "  Fechar", Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat, Width = 110, Height = 32, Top = 11, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        fechar.Click += (_, _) => Close();
        p.Controls.Add(fechar);
        // Fechar follows the right edge but never moves left of x, so it cannot cover the last
        // button. The buttons end at 12 + 862 + 8×8 = 938, so on a panel about 884 wide, p.Width −
        // 122 = 762 and Fechar stays at 938.
        p.Resize += (_, _) => fechar.Left = Math.Max(x, p.Width - fechar.Width - 12);
        // This sets the starting position, because the Resize handler only runs once the panel
        // changes size.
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
            // Each button gets its own ToolTip instance holding its hint text.
            new ToolTip().SetToolTip(b, dica);
        }
    }

    // ─────────────────────────── dados ───────────────────────────

    private void Recarregar()
    {
        // The selected Id is read before the list is replaced, so the same document can be found
        // again after rebinding.
        int? sel = Atual()?.Id;
        // The search text, the environment from settings (cast to int) and the model number 67
        // together filter the list.
        var lista = _repo.Listar(_busca.Text, (int)_settings.Ambiente, 67).ToList();
        ListaUi.TrocarLista(_fonte, lista);
        // Drafts and rejected documents are counted together, since both can still be corrected
        // and resent.
        int rej = lista.Count(c => c.Situacao is "Rejeitada" or "Em Digitação");
        // Only authorized documents count toward the total; for example, 150.00 authorized plus
        // 80.00 rejected shows "R$ 150,00" under a Portuguese culture.
        _resumo.Text = $"{lista.Count} CT-e OS   •   {lista.Count(c => c.Situacao == "Autorizada")} autorizado(s)   •   {rej} rejeitado(s)/rascunho(s) para corrigir   •   " +
                       $"Total autorizado: R$ {lista.Where(c => c.Situacao == "Autorizada").Sum(c => c.ValorPrestacao):N2}        (duplo clique: corrige se rejeitado, abre o DACTE se autorizado)";
        // If the earlier Id is no longer in the list, for example after deletion or filtering, the
        // loop finds no match and the selection stays wherever the rebinding put it.
        if (sel is int s)
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.DataBoundItem is CteArmazenado c && c.Id == s) { _grid.CurrentCell = r.Cells[0]; break; }
    }

    /// <summary>
    /// Returns null when the grid has no current row or that row is not bound to a CteArmazenado.
    /// </summary>
    private CteArmazenado? Atual() => _grid.CurrentRow?.DataBoundItem as CteArmazenado;
    private CteArmazenado? Selecionado()
    {
        var c = Atual();
        if (c is null) { ListaUi.Aviso(this, "Selecione um CT-e OS na lista."); return null; }
        // Every caller checks the result for null before going on.
        return _repo.ObterCompleto(c.Id);
    }

    /// <summary>Reconstrói o objeto de emissão de um CT-e OS armazenado — o JSON se disponível, caso
    /// contrário lê o XML autorizado. Usado por <c>Editar</c> e <c>Clonar</c>.</summary>
    public static CteOsEmissao? DadosDe(CteArmazenado c)
    {
        // Saved JSON comes first. A null result or a deserialization error falls through to
        // reading the XML.
        if (!string.IsNullOrWhiteSpace(c.DadosJson))
        {
            try
            {
                var e = System.Text.Json.JsonSerializer.Deserialize<CteOsEmissao>(c.DadosJson);
                if (e is not null) return e;
            }
            catch
            {
                // JSON malformado — cairá no XML abaixo.
            }
        }
        // The authorized XML is used when present; otherwise the signed XML is read.
        return CteOsXmlLeitor.Ler(string.IsNullOrWhiteSpace(c.XmlAutorizado) ? c.XmlAssinado : c.XmlAutorizado);
    }

    /// <summary>
    /// Unlike Selecionado, this shows no warning when nothing is selected and uses the row as
    /// listed.
    /// </summary>
    private void AcaoPadrao()
    {
        var c = Atual();
        if (c is null) return;
        if (c.Situacao is "Rejeitada" or "Em Digitação") Editar();
        else Dacte();
    }

    private bool ExigirCertificado()
    {
        // Either a certificate file or a serial or thumbprint is enough to count as configured.
        bool ok = !string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) || !string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint);
        if (!ok) ListaUi.Aviso(this, "Nenhum certificado digital configurado. Configure em Configurações.");
        return ok;
    }

    // ─────────────────────────── ações ───────────────────────────

    private void Novo()
    {
        if (!ExigirCertificado()) return;
        // Three null arguments open the emission form empty, for a brand-new document.
        using var f = new NovoCteOsForm(_settings, null, null, null);
        f.ShowDialog(this);
        Recarregar();
    }

    private void Editar()
    {
        var c = Selecionado();
        if (c is null) return;
        // Only rejected documents and drafts may be reopened for correction.
        if (c.Situacao is not ("Rejeitada" or "Em Digitação"))
        {
            ListaUi.Aviso(this, $"Este CT-e OS está \"{c.Situacao}\" e não pode mais ser alterado.\n\nPara emitir outro igual, use \"Clonar\".");
            return;
        }
        // The saved data is checked before the certificate, so a document with nothing to reopen
        // gets that specific warning first.
        var dados = DadosDe(c);
        if (dados is null) { ListaUi.Aviso(this, "Não há dados salvos deste CT-e OS para reabrir. Use \"Novo\"."); return; }
        if (!ExigirCertificado()) return;
        // Passing c.Id ties the form to the existing record. Clonar makes the same call with null
        // in that place.
        using var f = new NovoCteOsForm(_settings, dados, c.Id, c.TomadorNome);
        f.ShowDialog(this);
        Recarregar();
    }

    private void Clonar()
    {
        var c = Selecionado();
        if (c is null) return;
        var dados = DadosDe(c);
        if (dados is null) { ListaUi.Aviso(this, "Não há dados deste CT-e OS para clonar."); return; }
        if (!ExigirCertificado()) return;
        // The only difference from Editar's call is the null record Id; Clonar also accepts
        // documents in any status.
        using var f = new NovoCteOsForm(_settings, dados, null, c.TomadorNome);
        f.ShowDialog(this);
        Recarregar();
    }

    private void Dacte()
    {
        var c = Selecionado();
        if (c is null) return;
        // If there is no authorized XML, the signed XML is used, so a signed but unauthorized
        // document can still be rendered.
        string xml = string.IsNullOrWhiteSpace(c.XmlAutorizado) ? c.XmlAssinado : c.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { ListaUi.Aviso(this, "Este CT-e OS não tem XML (não chegou a ser assinado). Corrija e transmita para gerar o DACTE."); return; }
        try
        {
            byte[] pdf = DacteOsPdf.Gerar(xml, null);
            // The PDF goes to a DACTE folder under PastaDados, named from the number and series,
            // for example "DACTE-OS-42-1".
            PdfUtil.GravarEAbrir(Path.Combine(AppSettings.PastaDados, "DACTE"), $"DACTE-OS-{c.Numero}-{c.Serie}", pdf);
        }
        catch (Exception ex)
        {
            Erros.Excecao(this, "Erro ao gerar o DACTE OS", ex);
        }
    }

    private void Consultar()
    {
        var c = Selecionado();
        if (c is null) return;
        // Without an access key there is nothing to query, so the user is told to correct and
        // transmit instead.
        if (string.IsNullOrWhiteSpace(c.Chave)) { ListaUi.Aviso(this, "Este CT-e OS não tem chave de acesso (não chegou à SEFAZ). Corrija e transmita."); return; }
        if (!ExigirCertificado()) return;
        try
        {
            // UseWaitCursor is turned off both after the call and in the catch block, so a failed
            // query does not leave the wait cursor on.
            UseWaitCursor = true;
            var svc = new SefazService(_settings.ParaConfiguracaoEmpresa());
            var (cStat, motivo, prot, _) = svc.ConsultarSituacao(c.Chave);
            UseWaitCursor = false;
            // Code 100 marks the document authorized and stores the new cStat, reason and
            // protocol. The record is only written when the status actually changes.
            if (cStat == 100 && c.Situacao != "Autorizada")
            {
                c.Situacao = "Autorizada"; c.CStat = cStat; c.Motivo = motivo; c.Protocolo = prot;
                _repo.Atualizar(c); Recarregar();
            }
            else if ((cStat is 101 or 135) && c.Situacao != "Cancelada")
            {
                c.Situacao = "Cancelada";
                _repo.Atualizar(c); Recarregar();
            }
            // The result dialog is shown for every code, including ones that change nothing
            // locally.
            Dialogo.Info(this, $"Situação do CT-e OS nº {c.Numero}", $"cStat {cStat} — {motivo}" + (string.IsNullOrWhiteSpace(prot) ? "" : $"\n\nProtocolo: {prot}"));
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Erros.Excecao(this, "Consultar situação", ex);
        }
    }

    private void VerRetorno()
    {
        var c = Selecionado();
        if (c is null) return;
        // Each part appears only when present: cStat only when above 0, a placeholder when no
        // reason is stored, and the key and protocol only when filled in.
        Dialogo.Info(this, $"CT-e OS nº {c.Numero} — {c.Situacao}",
            (c.CStat > 0 ? $"cStat {c.CStat}\n" : "") + (string.IsNullOrWhiteSpace(c.Motivo) ? "(sem retorno gravado)" : c.Motivo) +
            (string.IsNullOrWhiteSpace(c.Chave) ? "" : $"\n\nChave: {c.Chave}") +
            (string.IsNullOrWhiteSpace(c.Protocolo) ? "" : $"\nProtocolo: {c.Protocolo}"));
    }

    private void SalvarXml()
    {
        var c = Selecionado();
        if (c is null) return;
        string xml = string.IsNullOrWhiteSpace(c.XmlAutorizado) ? c.XmlAssinado : c.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { ListaUi.Aviso(this, "Este CT-e OS não possui XML."); return; }
        // The suggested name uses the access key when there is one; for example, number 42 with no
        // key gives "CTeOS-42-cteos.xml".
        using var dlg = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = (string.IsNullOrWhiteSpace(c.Chave) ? $"CTeOS-{c.Numero}" : c.Chave) + "-cteos.xml" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllText(dlg.FileName, xml);
        Dialogo.Sucesso(this, "XML salvo", dlg.FileName, "");
    }

    private void Cancelar()
    {
        var c = Selecionado();
        if (c is null) return;
        // Both the authorized status and a stored protocol are required, because the cancel
        // request sends that protocol.
        if (c.Situacao != "Autorizada" || string.IsNullOrWhiteSpace(c.Protocolo)) { ListaUi.Aviso(this, "Só é possível cancelar CT-e OS AUTORIZADO."); return; }
        if (!ExigirCertificado()) return;
        string? just = PedirJustificativa();
        // A null justification means the user closed the dialog, so nothing is sent.
        if (just is null) return;
        try
        {
            UseWaitCursor = true;
            var svc = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            EventoResultado r = svc.Cancelar(c.Chave, c.Protocolo, just);
            UseWaitCursor = false;
            // The event is stored before success is checked, so rejected cancellation attempts are
            // recorded too, always with sequence number 1.
            _eventos.Inserir(new EventoArmazenado
            {
                ChaveCte = c.Chave, TipoEvento = "Cancelamento", NSeq = 1,
                Protocolo = r.Protocolo, DataHora = r.DataHora, CStat = r.CStat, Motivo = r.Motivo,
                Descricao = just, XmlProc = r.XmlProc
            });
            // Only a successful event changes the document's status to cancelled.
            if (r.Sucesso)
            {
                c.Situacao = "Cancelada"; _repo.Atualizar(c); Recarregar();
                Dialogo.Sucesso(this, "CT-e OS cancelado", $"cStat {r.CStat} — {r.Motivo}", "Protocolo: " + r.Protocolo);
            }
            else Erros.EventoRejeitado(this, "Cancelamento do CT-e OS", r.CStat, r.Motivo);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Erros.Excecao(this, "Erro no cancelamento", ex);
        }
    }

    private string? PedirJustificativa()
    {
        using var dlg = new Form { Text = "Cancelar CT-e OS", Width = 520, Height = 240, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = UiTheme.FonteBase };
        var lbl = new Label { Text = "Justificativa do cancelamento (mínimo 15 caracteres):", AutoSize = false, Location = new Point(14, 12), Size = new Size(480, 20) };
        var txt = new TextBox { Location = new Point(14, 36), Size = new Size(480, 90), Multiline = true };
        var ok = new Button { Text = "Confirmar", Width = 110, Height = 30, Location = new Point(274, 140) };
        var cancel = new Button { Text = "Voltar", Width = 110, Height = 30, Location = new Point(392, 140), DialogResult = DialogResult.Cancel };
        // The Confirmar button has no DialogResult of its own. It closes the dialog only when the
        // trimmed text has at least 15 characters; otherwise it warns and leaves the dialog open.
        ok.Click += (_, _) => { if (txt.Text.Trim().Length < 15) { ListaUi.Aviso(dlg, "Informe ao menos 15 caracteres."); return; } dlg.DialogResult = DialogResult.OK; };
        dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        // The text is returned trimmed, the same value that was length-checked.
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    private void Excluir()
    {
        var c = Selecionado();
        if (c is null) return;
        // Authorized and cancelled documents are blocked. Any other status can be deleted after
        // the user confirms.
        if (c.Situacao is "Autorizada" or "Cancelada") { ListaUi.Aviso(this, "CT-e OS com valor fiscal (autorizado/cancelado) não pode ser excluído. Para invalidar um autorizado, use Cancelar."); return; }
        if (MessageBox.Show(this, $"Excluir o CT-e OS nº {c.Numero} ({c.Situacao})?", "Excluir", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _repo.Excluir(c.Id);
        Recarregar();
    }

    /// <summary>
    /// dir is passed as ListaUi.Col's last argument and defaults to false; ColDireita passes true.
    /// </summary>
    private void Col(string p, string t, int w, bool dir = false) => ListaUi.Col(_grid, p, t, w, dir);
}
