/*
 * Manages the MDF-e manifests of the current environment. A grid bound through _fonte lists them,
 * and buttons, a context menu, double click and Enter run actions on the selected row. Actions
 * fetch the full record through Selecionado and check its situation, and for SEFAZ calls also the
 * certificate. Events are sent through MdfeEventoService inside Evento, which stores each returned
 * result in the event table under the manifest chave. A successful closure or cancellation is
 * written by Marcar, after which the list is reloaded. Emission and correction go through
 * NovoMdfeForm, which is rebuilt from the DadosJson saved with the manifest. Small dialogs at the
 * end collect closure data, the driver, the justification and free text.
 */
using System.Text.Json;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.App.Ui;

namespace CalvaNor.App;

/// <summary>Manifestos MDF-e do ambiente atual: emissão, correção, DAMDFE e os eventos (encerramento,
/// cancelamento, inclusão de condutor e de NF-e, confirmação do serviço) e a consulta dos não encerrados.</summary>
public sealed class MdfesForm : JanelaBase
{
    private readonly AppSettings _settings;
    private readonly MdfeRepositorio _repo = new();
    /// <summary>
    /// Used here only to read the next sequence number of an event type for a chave.
    /// </summary>
    private readonly EventoRepositorio _eventos = new();
    /// <summary>
    /// Typed with MdfeArmazenado so the columns exist before Recarregar swaps in the first list.
    /// </summary>
    private readonly BindingSource _fonte = new() { DataSource = typeof(MdfeArmazenado) };
    private TextBox _busca = null!;
    private DataGridView _grid = null!;
    private Label _resumo = null!;

    public MdfesForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Manifestos MDF-e (modelo 58)";
        Width = 1280; Height = 620;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        MinimumSize = new Size(960, 460);

        Controls.Add(ConstruirGrid());
        Controls.Add(ConstruirResumo());
        Controls.Add(ListaUi.Cabecalho("Manifestos MDF-e", out _busca, Recarregar));
        Controls.Add(ConstruirRodape());

        Load += (_, _) => Recarregar();
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F5) { Recarregar(); e.Handled = true; return; }
            // Enter on the grid runs the default action, and SuppressKeyPress keeps the grid from
            // also moving down a row.
            if (e.KeyCode == Keys.Enter && _grid.Focused) { AcaoPadrao(); e.Handled = e.SuppressKeyPress = true; }
        };
    }

    private DataGridView ConstruirGrid()
    {
        _grid = ListaUi.Grid("Situacao");
        _grid.Name = "grid";
        Col("Numero", "Número", 70, true); Col("Serie", "Série", 50, true);
        Col("DataEmissao", "Emissão", 90);
        Col("Placa", "Placa", 85);
        Col("Condutor", "Condutor", 170);
        Col("UfIni", "Início", 55); Col("UfFim", "Fim", 50);
        Col("QtdCte", "CT-e", 50, true); Col("QtdNfe", "NF-e", 50, true);
        // Called directly because the local Col returns nothing, and the column is needed to set
        // the N2 format.
        ListaUi.Col(_grid, "ValorCarga", "Valor carga", 100, true).DefaultCellStyle.Format = "N2";
        Col("Situacao", "Situação", 105);
        ListaUi.ColEstica(_grid, "Motivo", "Retorno da SEFAZ / motivo", 160);
        _grid.DataSource = _fonte;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AcaoPadrao(); };

        var menu = new ContextMenuStrip { Font = UiTheme.FonteBase };
        menu.Items.Add("Corrigir e reenviar", null, (_, _) => Editar());
        menu.Items.Add("Visualizar DAMDFE", null, (_, _) => Damdfe());
        menu.Items.Add("Salvar XML…", null, (_, _) => SalvarXml());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Encerrar…", null, (_, _) => Encerrar());
        menu.Items.Add("Incluir condutor…", null, (_, _) => IncluirCondutor());
        menu.Items.Add("Incluir NF-e (DF-e)…", null, (_, _) => IncluirNfe());
        menu.Items.Add("Confirmar serviço de transporte", null, (_, _) => ConfirmarServico());
        menu.Items.Add("Cancelar na SEFAZ…", null, (_, _) => Cancelar());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Excluir", null, (_, _) => Excluir());
        _grid.ContextMenuStrip = menu;
        // A right click first moves the current cell to the clicked row, so the context menu acts
        // on that row; Math.Max maps the row header column (-1) to the first cell.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };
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
        int x = 12;
        Btn("Novo", "novo-mdfe", Glyph.Novo, UiTheme.IcoVerde, Novo, 84, "Emitir um novo MDF-e");
        Btn("Corrigir / Reenviar", "act-editar", Glyph.Editar, UiTheme.IcoAzul, Editar, 166, "Abre o MDF-e rejeitado ou rascunho com tudo preenchido para corrigir e transmitir de novo");
        Btn("DAMDFE", "emitir-damdfe", Glyph.Imprimir, UiTheme.IcoAzul, Damdfe, 100, "Visualizar / imprimir o DAMDFE");
        Btn("Encerrar", "act-encerrar", Glyph.Check, UiTheme.IcoTeal, Encerrar, 100, "Encerrar o MDF-e ao fim da viagem (obrigatório)");
        Btn("Cancelar", "cancelar-mdfe", Glyph.Cancelar, UiTheme.IcoVermelho, Cancelar, 100, "Cancelar na SEFAZ (antes de iniciar a viagem)");
        Btn("Incluir Condutor", "act-incluir-condutor", Glyph.Motorista, UiTheme.IcoRoxo, IncluirCondutor, 146, "Incluir um motorista na viagem em andamento");
        Btn("Não encerrados", "act-nao-encerrados", Glyph.Pesquisar, UiTheme.IcoAmbar, NaoEncerrados, 140, "Consulta na SEFAZ os MDF-e autorizados e ainda não encerrados");
        Btn("XML", "salvar-arquivo", Glyph.Salvar, UiTheme.IcoSlate, SalvarXml, 70, "Salvar o XML");
        Btn("Excluir", "act-excluir", Glyph.Excluir, UiTheme.IcoVermelho, Excluir, 90, "Excluir rascunho ou rejeitado");

        var fechar = new Button { Text = "  Fechar", Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat, Width = 100, Height = 32, Top = 11, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        fechar.Click += (_, _) => Close();
        p.Controls.Add(fechar);
        // After the nine Btn calls, x is 1080, so with a panel narrower than 1192 Fechar stays at
        // 1080 instead of covering the Excluir button.
        p.Resize += (_, _) => fechar.Left = Math.Max(x, p.Width - fechar.Width - 12);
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
        int? sel = Atual()?.Id;
        var lista = _repo.Listar(_busca.Text, (int)_settings.Ambiente).ToList();
        ListaUi.TrocarLista(_fonte, lista);
        // Rejected manifests and drafts are counted together as the ones waiting for correction.
        int rej = lista.Count(m => m.Situacao is "Rejeitado" or "Em Digitação");
        // Autorizado counts manifests that are still open, because a closure changes the situation
        // to Encerrado through Marcar.
        _resumo.Text = $"{lista.Count} MDF-e   •   {lista.Count(m => m.Situacao == "Autorizado")} autorizado(s) em aberto   •   {lista.Count(m => m.Situacao == "Encerrado")} encerrado(s)   •   " +
                       $"{rej} rejeitado(s)/rascunho(s) para corrigir        (duplo clique: corrige se rejeitado, abre o DAMDFE se autorizado)";
        if (sel is int s)
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.DataBoundItem is MdfeArmazenado m && m.Id == s) { _grid.CurrentCell = r.Cells[0]; break; }
    }

    private MdfeArmazenado? Atual() => _grid.CurrentRow?.DataBoundItem as MdfeArmazenado;
    private MdfeArmazenado? Selecionado()
    {
        var m = Atual();
        if (m is null) { ListaUi.Aviso(this, "Selecione um MDF-e na lista."); return null; }
        // The grid row is not used for actions; the full record is read again by its id.
        return _repo.ObterCompleto(m.Id);
    }

    /// <summary>Os dados de emissão gravados com o manifesto (DadosJson), ou null.</summary>
    public static MdfeEmissao? DadosDe(MdfeArmazenado m)
    {
        // A manifest with no saved JSON, or with JSON that cannot be deserialised, gives null, and
        // Editar and IncluirNfe then refuse to continue.
        if (string.IsNullOrWhiteSpace(m.DadosJson)) return null;
        try { return JsonSerializer.Deserialize<MdfeEmissao>(m.DadosJson); }
        catch { return null; }
    }

    /// <summary>Grava o evento (homologado ou recusado) como os do CT-e: tabela Eventos, pela chave.</summary>
    internal static void GuardarEvento(string chave, string tipo, int nSeq, string descricao, EventoResultado r)
        => new EventoRepositorio().Inserir(new EventoArmazenado
        {
            ChaveCte = chave, TipoEvento = tipo, NSeq = nSeq, Protocolo = r.Protocolo, DataHora = r.DataHora,
            CStat = r.CStat, Motivo = r.Motivo, Descricao = descricao, XmlProc = r.XmlProc
        });

    /// <summary>A situação do manifesto segue o evento homologado.</summary>
    internal static void Marcar(MdfeArmazenado m, string situacao)
    {
        m.Situacao = situacao;
        // Encerrado follows the situation, so marking any other situation clears it; the whole
        // record is then saved through a new repository.
        m.Encerrado = situacao == "Encerrado";
        new MdfeRepositorio().Atualizar(m);
    }

    private void AcaoPadrao()
    {
        var m = Atual();
        if (m is null) return;
        // Double click and Enter correct a rejected manifest or a draft, and show the DAMDFE for
        // anything else.
        if (m.Situacao is "Rejeitado" or "Em Digitação") Editar();
        else Damdfe();
    }

    private bool ExigirCertificado()
    {
        // Either a certificate file or a serial or thumbprint counts as configured; the
        // certificate itself is not opened here.
        bool ok = !string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) || !string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint);
        if (!ok) ListaUi.Aviso(this, "Nenhum certificado digital configurado. Configure em Configurações.");
        return ok;
    }

    private MdfeArmazenado? SelecionadoAutorizado(string acao, bool aceitaEncerrado = false)
    {
        var m = Selecionado();
        if (m is null) return null;
        // The manifest must be Autorizado, or Encerrado when aceitaEncerrado is set as Cancelar
        // does, and it must have a protocol. The certificate check comes last.
        if (!(m.Situacao == "Autorizado" || aceitaEncerrado && m.Situacao == "Encerrado") || string.IsNullOrWhiteSpace(m.Protocolo))
        { ListaUi.Aviso(this, $"{acao}: só para MDF-e autorizado. Situação atual: {m.Situacao}."); return null; }
        return ExigirCertificado() ? m : null;
    }

    /// <summary>
    /// A new service is built for each event from the current company settings.
    /// </summary>
    private MdfeEventoService Eventos() => new(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());

    // ─────────────────────────── ações ───────────────────────────

    private void Novo()
    {
        if (!ExigirCertificado()) return;
        using var f = new NovoMdfeForm(_settings);
        f.ShowDialog(this);
        Recarregar();
    }

    private void Editar()
    {
        var m = Selecionado();
        if (m is null) return;
        if (m.Situacao is not ("Rejeitado" or "Em Digitação"))
        { ListaUi.Aviso(this, $"Este MDF-e está \"{m.Situacao}\" e não pode mais ser alterado."); return; }
        // Reopening needs the saved emission data, which is passed to NovoMdfeForm along with the
        // manifest Id.
        var dados = DadosDe(m);
        if (dados is null) { ListaUi.Aviso(this, "Não há dados salvos deste MDF-e para reabrir. Use \"Novo\"."); return; }
        if (!ExigirCertificado()) return;
        using var f = new NovoMdfeForm(_settings, dados, m.Id);
        f.ShowDialog(this);
        Recarregar();
    }

    private void Damdfe()
    {
        var m = Selecionado();
        if (m is null) return;
        // The authorised XML is preferred, and a manifest that is only signed still gets a DAMDFE
        // from its signed XML.
        string xml = string.IsNullOrWhiteSpace(m.XmlAutorizado) ? m.XmlAssinado : m.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { ListaUi.Aviso(this, "Este MDF-e não tem XML (não chegou a ser assinado). Corrija e transmita para gerar o DAMDFE."); return; }
        try
        {
            PdfUtil.GravarEAbrir(Path.Combine(AppSettings.PastaDados, "DAMDFE"), $"DAMDFE-{m.Numero}-{m.Serie}", DamdfePdf.Gerar(xml));
        }
        catch (Exception ex) { Erros.Excecao(this, "Erro ao gerar o DAMDFE", ex); }
    }

    private void SalvarXml()
    {
        var m = Selecionado();
        if (m is null) return;
        string xml = string.IsNullOrWhiteSpace(m.XmlAutorizado) ? m.XmlAssinado : m.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { ListaUi.Aviso(this, "Este MDF-e não possui XML."); return; }
        // The file is named after the chave when there is one, and otherwise after the number, as
        // in MDFe-12-mdfe.xml.
        using var dlg = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = (string.IsNullOrWhiteSpace(m.Chave) ? $"MDFe-{m.Numero}" : m.Chave) + "-mdfe.xml" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllText(dlg.FileName, xml);
        Dialogo.Sucesso(this, "XML salvo", dlg.FileName, "");
    }

    private void Excluir()
    {
        var m = Selecionado();
        if (m is null) return;
        // Only drafts and rejected manifests can be deleted; anything with fiscal value is
        // refused.
        if (m.Situacao is not ("Rejeitado" or "Em Digitação"))
        { ListaUi.Aviso(this, "MDF-e com valor fiscal (autorizado, encerrado ou cancelado) não pode ser excluído. Para invalidar um autorizado, use Cancelar."); return; }
        if (MessageBox.Show(this, $"Excluir o MDF-e nº {m.Numero} ({m.Situacao})?", "Excluir", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _repo.Excluir(m.Id);
        Recarregar();
    }

    /// <summary>Envia o evento, grava-o e mostra o resultado; devolve o resultado, ou null se deu erro antes.</summary>
    private EventoResultado? Evento(string titulo, MdfeArmazenado m, string tipo, int nSeq, string descricao, Func<EventoResultado> enviar)
    {
        // Every result that comes back, accepted or refused, is stored. Only an exception skips
        // storage and returns null, which callers treat as already reported.
        try
        {
            UseWaitCursor = true;
            var r = enviar();
            UseWaitCursor = false;
            GuardarEvento(m.Chave, tipo, nSeq, descricao, r);
            return r;
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Erros.Excecao(this, "Erro no evento: " + titulo, ex);
            return null;
        }
    }

    private void Encerrar()
    {
        var m = SelecionadoAutorizado("Encerramento");
        if (m is null) return;
        var d = DadosDe(m);
        // The dialog is prefilled with the manifest's final UF and with the unloading municipality
        // from the saved data when there is any; cancelling returns null and stops here.
        if (PedirEncerramento(m.UfFim, d?.MunDescarga ?? "", d?.CodMunDescarga ?? "") is not { } enc) return;
        var (data, uf, mun, codMun) = enc;
        // Closure always uses sequence number 1.
        var r = Evento("Encerramento", m, "Encerramento", 1, $"{mun}/{uf} em {data:dd/MM/yyyy}",
            () => Eventos().Encerrar(m.Chave, m.Protocolo, data, uf, codMun));
        if (r is null) return;
        // 631: o encerramento já estava registrado na SEFAZ (gravado em outro momento); a linha acompanha.
        if (r.Sucesso || r.CStat == 631)
        {
            Marcar(m, "Encerrado"); Recarregar();
            // For cStat 631 the date comes from DataDoEventoDuplicado reading the refusal message,
            // and stays blank if none is found there.
            var quando = r.Sucesso ? r.DataHora : MdfeEventoService.DataDoEventoDuplicado(r.Motivo)?.ToString("dd/MM/yyyy HH:mm:ss") ?? "";
            Dialogo.Sucesso(this, "MDF-e encerrado", r.Sucesso ? $"cStat {r.CStat} — {r.Motivo}" : "O encerramento já estava registrado na SEFAZ.",
                (r.Sucesso ? "Protocolo: " + r.Protocolo + "\n" : "") + "Encerrado em " + quando);
        }
        else Erros.EventoRejeitado(this, "Encerramento do MDF-e", r.CStat, r.Motivo);
    }

    private void Cancelar()
    {
        var m = SelecionadoAutorizado("Cancelamento", aceitaEncerrado: true);
        if (m is null) return;
        string? just = PedirJustificativa();
        if (just is null) return;
        // Cancellation also uses sequence 1 and, unlike the other events, accepts a manifest that
        // is already closed.
        var r = Evento("Cancelamento", m, "Cancelamento", 1, just, () => Eventos().Cancelar(m.Chave, m.Protocolo, just));
        if (r is null) return;
        if (r.Sucesso)
        {
            Marcar(m, "Cancelado"); Recarregar();
            Dialogo.Sucesso(this, "MDF-e cancelado", $"cStat {r.CStat} — {r.Motivo}", "Protocolo: " + r.Protocolo);
        }
        else Erros.EventoRejeitado(this, "Cancelamento do MDF-e", r.CStat, r.Motivo);
    }

    private void IncluirCondutor()
    {
        var m = SelecionadoAutorizado("Inclusão de condutor");
        if (m is null) return;
        if (PedirCondutor() is not { } condutor) return;
        var (nome, cpf) = condutor;
        // Inclusions can be repeated, so the next number for this chave and event type is read
        // from the stored events. The same nSeq goes to the service and to the stored record.
        int nSeq = _eventos.ProximoNSeq(m.Chave, "Inclusão de Condutor");
        var r = Evento("Inclusão de condutor", m, "Inclusão de Condutor", nSeq, $"{nome} (CPF {cpf})",
            () => Eventos().IncluirCondutor(m.Chave, nome, cpf, nSeq));
        if (r is null) return;
        // Adding a driver does not change the manifest situation, so nothing is marked or
        // reloaded.
        if (r.Sucesso) Dialogo.Sucesso(this, "Condutor incluído", $"{nome} foi incluído no MDF-e nº {m.Numero}.", $"cStat {r.CStat} — {r.Motivo}\nProtocolo: {r.Protocolo}");
        else Erros.EventoRejeitado(this, "Inclusão de condutor", r.CStat, r.Motivo);
    }

    private void IncluirNfe()
    {
        var m = SelecionadoAutorizado("Inclusão de NF-e");
        if (m is null) return;
        var d = DadosDe(m);
        // The loading and unloading municipalities sent with the event come only from the saved
        // emission data.
        if (d is null) { ListaUi.Aviso(this, "Não há os dados de carregamento/descarregamento deste MDF-e neste computador."); return; }
        var chaves = PedirTexto("Incluir NF-e no MDF-e", "Chaves das NF-e (44 dígitos, uma por linha):", multilinha: true);
        if (chaves is null) return;
        // Keys may be separated by line breaks, spaces, commas or semicolons, and empty pieces are
        // dropped; "A, B;C" gives three keys.
        var lista = chaves.Split(new[] { '\r', '\n', ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        int nSeq = _eventos.ProximoNSeq(m.Chave, "Inclusão de DF-e");
        var r = Evento("Inclusão de NF-e", m, "Inclusão de DF-e", nSeq, string.Join(", ", lista),
            () => Eventos().IncluirDFe(m.Chave, m.Protocolo, d.CodMunCarrega, d.MunCarrega, d.CodMunDescarga, d.MunDescarga, lista, nSeq));
        if (r is null) return;
        if (r.Sucesso) Dialogo.Sucesso(this, "NF-e incluída(s)", $"cStat {r.CStat} — {r.Motivo}", "Protocolo: " + r.Protocolo);
        else Erros.EventoRejeitado(this, "Inclusão de NF-e", r.CStat, r.Motivo);
    }

    private void ConfirmarServico()
    {
        var m = SelecionadoAutorizado("Confirmação do serviço");
        if (m is null) return;
        // Uses the next sequence number for confirmations on this chave, as the inclusions do.
        int nSeq = _eventos.ProximoNSeq(m.Chave, "Confirmação de Serviço");
        var r = Evento("Confirmação do serviço", m, "Confirmação de Serviço", nSeq, "Confirmação do serviço de transporte",
            () => Eventos().ConfirmarServico(m.Chave, m.Protocolo, nSeq));
        if (r is null) return;
        if (r.Sucesso) Dialogo.Sucesso(this, "Serviço confirmado", $"cStat {r.CStat} — {r.Motivo}", "Protocolo: " + r.Protocolo);
        else Erros.EventoRejeitado(this, "Confirmação do serviço", r.CStat, r.Motivo);
    }

    private void NaoEncerrados()
    {
        if (!ExigirCertificado()) return;
        try
        {
            UseWaitCursor = true;
            var r = new MdfeConsultaService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa()).NaoEncerrados();
            UseWaitCursor = false;
            // Fetched without a search filter so that each key returned by SEFAZ can be matched to
            // a local manifest; keys not stored on this computer are listed by key alone.
            var locais = _repo.Listar(null, (int)_settings.Ambiente);
            var linhas = r.Chaves.Select(ch => locais.FirstOrDefault(m => m.Chave == ch) is { } m
                ? $"Nº {m.Numero}  ·  placa {m.Placa}  ·  {m.UfIni} → {m.UfFim}  ·  emitido {m.DataEmissao}\n{ch}"
                : $"(não está neste computador)\n{ch}");
            // With no keys returned, only the status line is shown, with no details.
            Dialogo.Info(this, "MDF-e não encerrados", $"cStat {r.CStat} — {r.Motivo}",
                r.Chaves.Count == 0 ? "" : string.Join("\n\n", linhas) + "\n\nEncerre-os ao fim da viagem (botão Encerrar).");
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Erros.Excecao(this, "Consulta dos não encerrados", ex);
        }
    }

    // ─────────────────────────── diálogos ───────────────────────────

    private static Form NovaJanela(string titulo, int altura)
        => new() { Text = titulo, Width = 540, Height = altura, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = UiTheme.FonteBase, BackColor = UiTheme.Card };

    /// <summary>
    /// Confirmar has no DialogResult, so each dialog validates in its own Click handler and sets OK
    /// itself; Voltar cancels directly.
    /// </summary>
    private static (Button Ok, Button Voltar) Botoes(Form dlg, int y)
    {
        var ok = new Button { Name = "btnConfirmar", Text = "Confirmar", Width = 110, Height = 30, Location = new Point(284, y) };
        var voltar = new Button { Text = "Voltar", Width = 110, Height = 30, Location = new Point(402, y), DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { ok, voltar });
        dlg.AcceptButton = ok; dlg.CancelButton = voltar;
        return (ok, voltar);
    }

    private static void Rotulo(Form dlg, string texto, int x, int y)
        => dlg.Controls.Add(new Label { Text = texto, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextoSec });

    /// <summary>Data, UF e município (com o código IBGE) do encerramento.</summary>
    private (DateTime Data, string Uf, string Mun, string CodMun)? PedirEncerramento(string uf, string mun, string codMun)
    {
        using var dlg = NovaJanela("Encerrar MDF-e", 250);
        var data = new DateTimePicker { Name = "dataEncerramento", Format = DateTimePickerFormat.Short, Location = new Point(14, 34), Width = 130, Value = DateTime.Today };
        var cbUf = new ComboBox { Name = "ufEncerramento", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 34), Width = 70 };
        cbUf.Items.AddRange(ListaUi.Ufs);
        // If the given UF is not in the list, nothing is selected and validation then asks for
        // one.
        cbUf.SelectedItem = uf;
        var txtMun = new TextBox { Name = "munEncerramento", Location = new Point(14, 92), Width = 300, Text = mun };
        var txtCod = new TextBox { Name = "codMunEncerramento", Location = new Point(326, 92), Width = 90, Text = codMun };
        var lupa = new Button { Text = "…", Location = new Point(424, 90), Width = 36, Height = 28 };
        // The picker fills the UF, the name and the IBGE code together.
        lupa.Click += (_, _) =>
        {
            using var f = new MunicipioPickerForm(true, cbUf.SelectedItem?.ToString());
            if (f.ShowDialog(dlg) != DialogResult.OK || f.Selecionado is not { } m) return;
            cbUf.SelectedItem = m.Uf; txtMun.Text = m.Nome; txtCod.Text = m.CodIbge;
        };
        Rotulo(dlg, "Data do encerramento", 14, 14); Rotulo(dlg, "UF", 160, 14);
        Rotulo(dlg, "Município do encerramento", 14, 72); Rotulo(dlg, "Cód. IBGE", 326, 72);
        dlg.Controls.AddRange(new Control[] { data, cbUf, txtMun, txtCod, lupa });
        var (ok, _) = Botoes(dlg, 160);
        ok.Click += (_, _) =>
        {
            // Only the digits of the code are counted, and there must be exactly 7 of them.
            if (cbUf.SelectedItem is null || new string(txtCod.Text.Where(char.IsDigit).ToArray()).Length != 7)
            { ListaUi.Aviso(dlg, "Informe a UF e o município do encerramento com o código IBGE (7 dígitos)."); return; }
            dlg.DialogResult = DialogResult.OK;
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
        // Only the date part of the picker value is kept.
        return (data.Value.Date, cbUf.SelectedItem!.ToString()!, txtMun.Text.Trim(), txtCod.Text.Trim());
    }

    private (string Nome, string Cpf)? PedirCondutor()
    {
        using var dlg = NovaJanela("Incluir condutor", 220);
        var nome = new TextBox { Name = "condutorNome", Location = new Point(14, 34), Width = 320 };
        var cpf = new CampoCpfCnpj { Name = "condutorCpf", Location = new Point(346, 34), Width = 160 };
        var cadastro = new Button { Name = "btnMotorista", Text = "Do cadastro…", Location = new Point(14, 72), Width = 130, Height = 30 };
        cadastro.Click += (_, _) =>
        {
            using var f = new MotoristasForm(modoSeletor: true);
            if (f.ShowDialog(dlg) != DialogResult.OK || f.MotoristaSelecionado is not { } m) return;
            nome.Text = m.Nome; cpf.Text = m.CpfFormatado;
        };
        Rotulo(dlg, "Nome do condutor", 14, 14); Rotulo(dlg, "CPF", 346, 14);
        dlg.Controls.AddRange(new Control[] { nome, cpf, cadastro });
        var (ok, _) = Botoes(dlg, 130);
        ok.Click += (_, _) =>
        {
            // The name must not be blank, and cpf.Documento, which is also the value returned,
            // must be exactly 11 characters long.
            if (nome.Text.Trim().Length == 0 || cpf.Documento.Length != 11) { ListaUi.Aviso(dlg, "Informe o nome e o CPF (11 dígitos) do condutor."); return; }
            dlg.DialogResult = DialogResult.OK;
        };
        return dlg.ShowDialog(this) == DialogResult.OK ? (nome.Text.Trim(), cpf.Documento) : null;
    }

    /// <summary>
    /// Cancellation requires at least 15 characters after trimming.
    /// </summary>
    private string? PedirJustificativa()
        => PedirTexto("Cancelar MDF-e", "Justificativa do cancelamento (mínimo 15 caracteres):", minimo: 15, multilinha: true);

    private string? PedirTexto(string titulo, string rotulo, int minimo = 1, bool multilinha = false)
    {
        using var dlg = NovaJanela(titulo, 240);
        Rotulo(dlg, rotulo, 14, 12);
        var txt = new TextBox { Name = "texto", Location = new Point(14, 36), Size = new Size(494, 90), Multiline = multilinha };
        dlg.Controls.Add(txt);
        var (ok, _) = Botoes(dlg, 140);
        // The trimmed length is checked against minimo, so a 14-character justification is refused
        // when minimo is 15 and the dialog stays open.
        ok.Click += (_, _) => { if (txt.Text.Trim().Length < minimo) { ListaUi.Aviso(dlg, $"Informe ao menos {minimo} caractere(s)."); return; } dlg.DialogResult = DialogResult.OK; };
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    private void Col(string p, string t, int w, bool dir = false) => ListaUi.Col(_grid, p, t, w, dir);
}
