/*
 * Collects a road MDF-e across three tabs plus a footer of dialogs, assembles it into an
 * MdfeEmissao, transmits it through MdfeEmissaoService and keeps one stored record per window in
 * MdfeRepositorio. Form controls hold most values, while the vehicle, trailers, seals, route,
 * autonomous freight and payment live in fields that picker dialogs replace and AtualizarResumo
 * summarizes in the footer. Montar reads controls and fields into an emission, and Carregar does
 * the reverse for a copy or a correction. Transmitir checks Faltando, retries with the next free
 * number on the duplicate codes, records the outcome through Gravar and, on a 611 rejection, can
 * close the open manifest and send again.
 */
using System.Globalization;
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>
/// Formulário do MDF-e (modelo 58, rodoviário): veículo de tração e condutor, percurso, municípios de
/// carga/descarga, CT-e autorizados (ou NF-e), carga, contratante e seguro; reboques/lacres, frete de
/// autônomo e pagamento do frete nos botões do rodapé.
/// </summary>
public sealed class NovoMdfeForm : JanelaBase
{
    /// <summary>
    /// List entry for the CT-e box: ToString supplies the displayed text, and Montar reads only
    /// Chave from the checked entries.
    /// </summary>
    private sealed record CteItem(string Chave, string Texto)
    {
        public override string ToString() => Texto;
    }

    /// <summary>Ordem da lista de tipos de carga (a da ajuda) e o código que vai no MDF-e.</summary>
    private static readonly (string Nome, int Cod)[] TiposCarga =
    {
        ("Carga Geral", 5), ("Granel Sólido", 1), ("Granel Líquido", 2),
        ("Frigorificada", 3), ("Conteinerizada", 4), ("Neogranel", 6)
    };

    /// <summary>
    /// Formats the CT-e values in the list, and parses and prints the weight with a comma as the
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly AppSettings _settings;
    private readonly MdfeRepositorio _repo = new();
    private readonly ToolTip _dicas = new();
    /// <summary>
    /// Null for a new or copied manifest and the stored id for a correction; Gravar inserts on the
    /// first save and updates after that.
    /// </summary>
    private int? _registroId;

    /// <summary>
    /// The maximum of 999999999 is also the clamp bound wherever a number is assigned, because a
    /// NumericUpDown throws on values outside its range.
    /// </summary>
    private readonly NumericUpDown _numero = new() { Name = "numero", Maximum = 999999999, Width = 110 };
    private readonly NumericUpDown _serie = new() { Name = "serie", Maximum = 999, Minimum = 1, Value = 1, Width = 70 };
    private readonly ComboBox _tpEmit = new() { Name = "tipoEmitente", DropDownStyle = ComboBoxStyle.DropDownList, Width = 290 };
    private readonly ComboBox _tpTransp = new() { Name = "tipoTransportador", DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly TextBox _rntrc = new() { Name = "rntrc", Width = 110 };
    /// <summary>
    /// Shows date and time with a spin control instead of a calendar; Montar sends the value as the
    /// trip start.
    /// </summary>
    private readonly DateTimePicker _inicio = new() { Name = "inicioViagem", Width = 160, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", ShowUpDown = true };

    /// <summary>
    /// Read-only: MostrarVeiculo writes the chosen vehicle's plate, UF and description here, and
    /// the vehicle itself is kept in _veiculo.
    /// </summary>
    private readonly TextBox _placa = new() { Name = "placa", Width = 330, ReadOnly = true };
    private readonly TextBox _condNome = new() { Name = "condutorNome", Width = 330 };
    private readonly CampoCpfCnpj _condCpf = new() { Name = "condutorCpf", Width = 150 };

    private readonly ComboBox _ufIni = new() { Name = "ufIni", DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly ComboBox _ufFim = new() { Name = "ufFim", DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    /// <summary>
    /// Read-only text built by MostrarPercurso from the start UF, the route and the end UF.
    /// </summary>
    private readonly TextBox _percurso = new() { Name = "percurso", Width = 420, ReadOnly = true };
    private readonly TextBox _munCarrega = new() { Name = "munCarrega", Width = 250 };
    private readonly TextBox _codCarrega = new() { Name = "codMunCarrega", Width = 90 };
    private readonly CampoDigitos _cepCarrega = new() { Name = "cepCarrega", Width = 100, MaxLength = 8 };
    private readonly TextBox _munDescarga = new() { Name = "munDescarga", Width = 250 };
    private readonly TextBox _codDescarga = new() { Name = "codMunDescarga", Width = 90 };
    private readonly CampoDigitos _cepDescarga = new() { Name = "cepDescarga", Width = 100, MaxLength = 8 };

    /// <summary>
    /// Holds CteItem entries; CarregarCtes fills it, and Montar takes the keys of the checked ones.
    /// </summary>
    private readonly CheckedListBox _ctes = new() { Name = "ctes", CheckOnClick = true, IntegralHeight = false };
    private readonly TextBox _nfes = new() { Name = "chavesNfe", Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 700, Height = 80 };

    private readonly TextBox _produto = new() { Name = "produto", Width = 300 };
    private readonly CampoDigitos _ncm = new() { Name = "ncm", Width = 100, MaxLength = 8 };
    private readonly ComboBox _tipoCarga = new() { Name = "tipoCarga", DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly CampoMoeda _valorCarga = new() { Name = "valorCarga", Width = 140 };
    private readonly CampoDigitos _peso = new() { Name = "peso", Width = 120, PermitirDecimal = true, TextAlign = HorizontalAlignment.Right };
    private readonly ComboBox _unidade = new() { Name = "unidade", DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly TextBox _contNome = new() { Name = "contratanteNome", Width = 330 };
    private readonly CampoCpfCnpj _contDoc = new() { Name = "contratanteDoc", Width = 170 };
    private readonly ComboBox _respSeg = new() { Name = "respSeguro", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _segNome = new() { Name = "seguradora", Width = 260, MaxLength = 30 };
    private readonly CampoCnpj _segCnpj = new() { Name = "seguradoraCnpj", Width = 160 };
    private readonly TextBox _apolice = new() { Name = "apolice", Width = 170, MaxLength = 20 };
    private readonly TextBox _averbacao = new() { Name = "averbacao", Width = 250, MaxLength = 40 };

    /// <summary>
    /// Null until a vehicle is chosen; Faltando blocks transmission while it stays null.
    /// </summary>
    private Veiculo? _veiculo;
    private List<Veiculo> _reboques = new();
    private List<string> _lacres = new();
    /// <summary>
    /// UFs crossed between start and end. When it is empty, the displayed route is a suggestion,
    /// and the emission carries an empty list.
    /// </summary>
    private List<string> _rota = new();
    private FreteAutonomoDialog.Dados _autonomo = new();
    private PagamentoFreteDialog.Dados _pagamento = new();
    /// <summary>
    /// Created in ConstruirRodape and written by AtualizarResumo, so the footer must exist before
    /// the first summary.
    /// </summary>
    private Label _resumoRodape = null!;

    /// <summary>
    /// With no data the form starts blank. Data without an id opens a copy that Gravar saves as a
    /// new record, and data with an id opens a correction that updates that record.
    /// </summary>
    public NovoMdfeForm(AppSettings settings, MdfeEmissao? dados = null, int? registroId = null)
    {
        _settings = settings;
        _registroId = registroId;
        Text = "Novo MDF-e (modelo 58)";
        Width = 1010; Height = 760; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(980, 680);

        foreach (var uf in ListaUi.Ufs) { _ufIni.Items.Add(uf); _ufFim.Items.Add(uf); }
        _tpEmit.Items.AddRange(new object[] { "1 - Prestador de serviço de transporte", "2 - Transportador de carga própria" });
        _tpEmit.SelectedIndex = 0;
        // Index 0 means not informed, and indexes 1 to 3 double as the transporter codes; Montar
        // and Carregar rely on this mapping.
        _tpTransp.Items.AddRange(new object[] { "(não informar)", "1 - ETC", "2 - TAC", "3 - CTC" });
        _tpTransp.SelectedIndex = 0;
        // Names follow the TiposCarga order, so the selected index maps straight back to its code.
        foreach (var t in TiposCarga) _tipoCarga.Items.Add(t.Nome);
        _tipoCarga.SelectedIndex = 0;
        _unidade.Items.AddRange(new object[] { "KG", "TON" });
        _unidade.SelectedIndex = 0;
        _respSeg.Items.AddRange(new object[] { "Emitente do MDF-e", "Contratante do serviço" });
        _respSeg.SelectedIndex = 0;
        _rntrc.Text = _settings.Empresa.Rntrc;
        _inicio.Value = DateTime.Now;
        _ufIni.SelectedItem = _settings.Empresa.Uf;
        _ufFim.SelectedItem = _settings.Empresa.Uf;
        _munCarrega.Text = _settings.Empresa.Municipio;
        _codCarrega.Text = _settings.Empresa.CodigoMunicipio;
        // The handlers are attached after the initial UFs are set, and the route is shown once
        // explicitly at the end of the constructor.
        _ufIni.SelectedIndexChanged += (_, _) => MostrarPercurso();
        _ufFim.SelectedIndexChanged += (_, _) => MostrarPercurso();
        _serie.Value = 1;
        // Next number for series 1 in the current environment, clamped to 1..999999999 so the
        // assignment stays inside the control's range.
        _numero.Value = Math.Clamp(_repo.ProximoNumero((int)_serie.Value, (int)_settings.Ambiente), 1, (int)_numero.Maximum);

        // The footer is built before CarregarCtes, because the ItemCheck handler and the final
        // AtualizarResumo both write to its label.
        Controls.Add(ConstruirCorpo());
        Controls.Add(ConstruirRodape());
        Controls.Add(new CabecalhoForm("MDF-e (modelo 58)", "Manifesto da viagem: veículo, condutor, percurso e os documentos da carga") { Padding = new Padding(0) });

        // The CT-e list is filled with any copied keys already checked, before Carregar sets the
        // remaining fields.
        CarregarCtes(dados?.ChavesCte ?? new List<string>());
        if (dados != null)
        {
            Carregar(dados);
            // A copy keeps the new-manifest title, and a correction shows the stored number.
            Text = registroId == null ? "Novo MDF-e (cópia)" : $"Corrigir MDF-e nº {dados.Numero}";
        }
        MostrarPercurso();
        AtualizarResumo();
    }

    // ─────────────────────────── layout ───────────────────────────

    /// <summary>Uma linha de campos com o rótulo em cima; botões entram sem rótulo, ao lado do campo anterior.</summary>
    private static void Linha(Control host, ref int y, params (string Rotulo, Control Campo)[] campos)
    {
        // Fields start 22 px from the left; each label sits at y and its field 18 px below it.
        int x = 22;
        foreach (var (rotulo, c) in campos)
        {
            if (c is Button)
            {
                // A button gets no label and sits on the field line, 20 px back into the 26 px gap
                // after the previous field, which leaves 6 px between them.
                c.Location = new Point(x - 20, y + 18);
                host.Controls.Add(c);
                x += c.Width + 6;
                continue;
            }
            var lbl = new Label { Text = rotulo, AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI Semibold", 8f), ForeColor = UiTheme.TextoSec };
            host.Controls.Add(lbl);
            // The CampoHost takes the field's width; multiline text boxes keep their own height,
            // and other fields get 32 px.
            var wrap = new CampoHost(c, c.Width, c is TextBoxBase { Multiline: true } ? c.Height : 32) { Location = new Point(x, y + 18) };
            host.Controls.Add(wrap);
            // Advances by the wider of the field and its label plus 14, then adds a 26 px gap.
            x += Math.Max(wrap.Width, TextRenderer.MeasureText(rotulo, lbl.Font).Width + 14) + 26;
        }
        // A row is 56 px tall plus any extra height of a multiline field: the 80 px NF-e box adds
        // 48, so the next row starts 104 px lower. DefaultIfEmpty keeps Max valid for a row with
        // no fields.
        y += 56 + campos.Select(c => c.Campo is TextBoxBase { Multiline: true } ? c.Campo.Height - 32 : 0).DefaultIfEmpty().Max();
    }

    private static void Secao(Control host, ref int y, string titulo)
    {
        // Section titles are drawn in the header colour and move y down by 28 px.
        host.Controls.Add(new Label { Text = titulo, AutoSize = true, Location = new Point(22, y), Font = new Font("Segoe UI Semibold", 9f), ForeColor = UiTheme.HeaderAzul });
        y += 28;
    }

    private Control ConstruirCorpo()
    {
        var cont = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(10, 6, 10, 2) };
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
        // Icons are applied in the order the tabs were added: trip, documents, cargo.
        tabs.TabPages.Add(AbaViagem()); tabs.TabPages.Add(AbaDocumentos()); tabs.TabPages.Add(AbaCarga());
        Abas.AplicarIcones(tabs, (Glyph.Veiculo, UiTheme.IcoTeal), (Glyph.Documento, UiTheme.IcoAzul), (Glyph.Caixa, UiTheme.IcoAmbar));
        cont.Controls.Add(tabs);
        return cont;
    }

    private TabPage AbaViagem()
    {
        // AutoScroll lets the stacked trip rows scroll when the window is shorter than they are.
        var tab = new TabPage("Viagem") { BackColor = UiTheme.Card, AutoScroll = true };
        int y = 12;
        Secao(tab, ref y, "Identificação");
        Linha(tab, ref y, ("Número", _numero), ("Série", _serie), ("Tipo de emitente", _tpEmit), ("Tipo de transportador", _tpTransp));
        Linha(tab, ref y, ("RNTRC", _rntrc), ("Início da viagem", _inicio));
        Secao(tab, ref y, "Veículo e condutor");
        Linha(tab, ref y, ("Veículo de tração", _placa),
            ("", BotaoTexto("btnVeiculo", "  Escolher veículo…", Glyph.Veiculo, 170, EscolherVeiculo)));
        Linha(tab, ref y, ("Condutor (nome)", _condNome), ("CPF", _condCpf),
            ("", BotaoTexto("btnMotorista", "  Do cadastro…", Glyph.Motorista, 140, EscolherMotorista)));
        Secao(tab, ref y, "Percurso e municípios");
        Linha(tab, ref y, ("UF início", _ufIni), ("UF fim", _ufFim), ("Percurso (UFs da viagem)", _percurso),
            ("", BotaoTexto("btnPercurso", "  Percurso…", Glyph.Local, 120, EditarPercurso)));
        Linha(tab, ref y, ("Município de carregamento", _munCarrega), ("Cód. IBGE", _codCarrega),
            ("", BotaoIcone("Escolher o município de carregamento na lista do IBGE", () => EscolherMunicipio(_munCarrega, _codCarrega, _ufIni))),
            ("CEP (lotação)", _cepCarrega));
        Linha(tab, ref y, ("Município de descarregamento", _munDescarga), ("Cód. IBGE", _codDescarga),
            ("", BotaoIcone("Escolher o município de descarregamento na lista do IBGE", () => EscolherMunicipio(_munDescarga, _codDescarga, _ufFim))),
            ("CEP (lotação)", _cepDescarga));
        return tab;
    }

    private TabPage AbaDocumentos()
    {
        var tab = new TabPage("Documentos") { BackColor = UiTheme.Card };
        int y = 12;
        Secao(tab, ref y, "CT-e autorizados deste ambiente — marque os da viagem");
        // The list's top is captured here because y moves on below, while the Resize handler needs
        // this value.
        int topo = y;
        tab.Controls.Add(_ctes);
        // A largura só se conhece depois do layout da aba: refeita ao redimensionar.
        tab.Resize += (_, _) => _ctes.SetBounds(22, topo, Math.Max(300, tab.ClientSize.Width - 44), 300);
        // Leaves room below the 300 px list before the NF-e section starts.
        y += 312;
        Secao(tab, ref y, "NF-e (só quando não há CT-e) — uma chave de 44 dígitos por linha");
        Linha(tab, ref y, ("Chaves de NF-e", _nfes));
        return tab;
    }

    private TabPage AbaCarga()
    {
        var tab = new TabPage("Carga e seguro") { BackColor = UiTheme.Card, AutoScroll = true };
        int y = 12;
        Secao(tab, ref y, "Carga");
        Linha(tab, ref y, ("Produto predominante", _produto), ("NCM", _ncm), ("Tipo de carga", _tipoCarga));
        Linha(tab, ref y, ("Valor total da carga (R$)", _valorCarga), ("Peso bruto", _peso), ("Unidade", _unidade));
        Secao(tab, ref y, "Contratante do serviço (opcional)");
        Linha(tab, ref y, ("Nome / Razão social", _contNome), ("CNPJ/CPF", _contDoc));
        Secao(tab, ref y, "Seguro da carga");
        Linha(tab, ref y, ("Responsável pelo seguro", _respSeg), ("Seguradora", _segNome), ("CNPJ da seguradora", _segCnpj));
        // The lookup fills insurer, CNPJ and policy from the register, then moves focus to the
        // endorsement number.
        var lupa = BotaoIcone("Puxar seguradora, CNPJ e apólice do cadastro de Seguradoras", EscolherSeguradora);
        lupa.Name = "btnSeguradora";
        Linha(tab, ref y, ("Nº da apólice", _apolice), ("", lupa), ("Nº da averbação (desta viagem)", _averbacao));
        return tab;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = UiTheme.GridHeader };
        _resumoRodape = new Label { Name = "resumoRodape", AutoSize = false, Location = new Point(12, 4), Size = new Size(900, 20), ForeColor = UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5f) };
        p.Controls.Add(_resumoRodape);
        int x = 12;
        // The left-hand buttons open the trailer/seal, autonomous freight and payment dialogs and
        // sit 8 px apart, at x = 12, 170 and 328.
        foreach (var b in new[]
        {
            BotaoTexto("btnReboques", "  Reboque / Lacre", Glyph.Veiculo, 150, EditarReboques),
            BotaoTexto("btnAutonomo", "  Autônomo (TAC)", Glyph.Motorista, 150, EditarAutonomo),
            BotaoTexto("btnPagamento", "  Pagamento do frete", Glyph.Dinheiro, 170, EditarPagamento),
        })
        { b.Location = new Point(x, 38); p.Controls.Add(b); x += b.Width + 8; }

        var rasc = BotaoTexto("btnRascunho", "  Salvar rascunho", Glyph.Salvar, 150, SalvarRascunho);
        var ok = BotaoTexto("btnTransmitir", "  Transmitir à SEFAZ", Glyph.Enviar, 180, Transmitir);
        // Cancel needs no action, because its DialogResult closes the modal form.
        var cancel = BotaoTexto("btnCancelar", "  Cancelar", Glyph.Cancelar, 110, () => { });
        cancel.DialogResult = DialogResult.Cancel;
        foreach (var b in new[] { rasc, ok, cancel }) { b.Top = 38; b.Anchor = AnchorStyles.Top | AnchorStyles.Right; p.Controls.Add(b); }
        // Positions are right-aligned from the footer width: cancel 122 px from the edge, transmit
        // 188 px left of cancel, draft 158 px left of transmit. They are recomputed on every
        // resize.
        void Posicionar() { cancel.Left = p.Width - 122; ok.Left = cancel.Left - 188; rasc.Left = ok.Left - 158; }
        p.Resize += (_, _) => Posicionar();
        Posicionar();
        CancelButton = cancel;
        return p;
    }

    private Button BotaoTexto(string nome, string texto, string glyph, int largura, Action onClick)
    {
        // TabStop is off, so tabbing moves between fields and skips these buttons.
        var b = new Button { Name = nome, Text = texto, Width = largura, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.White, TabStop = false };
        // The icon key comes from the trimmed caption through ListaUi.SlugAcao, so two buttons
        // with the same caption get the same key.
        b.Image = Icones.Obter(ListaUi.SlugAcao(texto.Trim()), glyph, UiTheme.HeaderAzul, 18);
        b.TextImageRelation = TextImageRelation.ImageBeforeText; b.ImageAlign = ContentAlignment.MiddleLeft; b.TextAlign = ContentAlignment.MiddleLeft;
        b.FlatAppearance.BorderColor = UiTheme.Borda;
        b.Click += (_, _) => onClick();
        return b;
    }

    private Button BotaoIcone(string dica, Action onClick)
    {
        var b = new Button { Width = 36, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.White, TabStop = false };
        b.Image = Icones.Obter("act-buscar", Glyph.Pesquisar, UiTheme.HeaderAzul, 18);
        b.FlatAppearance.BorderColor = UiTheme.Borda;
        b.Click += (_, _) => onClick();
        _dicas.SetToolTip(b, dica);
        return b;
    }

    // ─────────────────────────── escolhas ───────────────────────────

    private void CarregarCtes(List<string> marcadas)
    {
        _ctes.Items.Clear();
        // Offers only model 57 CT-e from the current environment that are authorized and have a
        // 44-character key; a saved key is checked when it appears among them.
        var autorizados = new CteRepositorio().Listar(null, (int)_settings.Ambiente, 57)
            .Where(c => c.Situacao == "Autorizada" && c.Chave.Length == 44).ToList();
        foreach (var c in autorizados)
            _ctes.Items.Add(new CteItem(c.Chave, $"Nº {c.Numero}  ·  {c.DataEmissao}  ·  {c.TomadorNome}  ·  {c.MunicipioFim}/{c.UfFim}  ·  R$ {c.ValorPrestacao.ToString("N2", PtBr)}  ·  {c.Chave}"),
                marcadas.Contains(c.Chave));
        // Chaves gravadas que não estão na lista (CT-e de outro computador) continuam no manifesto.
        foreach (var ch in marcadas.Where(ch => autorizados.All(c => c.Chave != ch)))
            _ctes.Items.Add(new CteItem(ch, "CT-e  ·  " + ch), true);
        // ItemCheck fires before the checked state changes, so the summary is deferred with
        // BeginInvoke until CheckedItems holds the new count.
        _ctes.ItemCheck += (_, _) => BeginInvoke(new Action(AtualizarResumo));
    }

    private void EscolherVeiculo()
    {
        using var f = new VeiculosForm(modoSeletor: true);
        // A cancelled dialog, or one that returns no vehicle, leaves the current choice untouched.
        if (f.ShowDialog(this) != DialogResult.OK || f.VeiculoSelecionado is not { } v) return;
        _veiculo = v;
        MostrarVeiculo();
    }

    /// <summary>
    /// Shows plate, UF and description, or the wheel-type description when the description is
    /// blank.
    /// </summary>
    private void MostrarVeiculo()
        => _placa.Text = _veiculo is null ? "" : $"{_veiculo.Placa} — {_veiculo.Uf} — {(string.IsNullOrWhiteSpace(_veiculo.Descricao) ? _veiculo.TipoRodadoDescricao : _veiculo.Descricao)}";

    private void EscolherMotorista()
    {
        using var f = new MotoristasForm(modoSeletor: true);
        if (f.ShowDialog(this) != DialogResult.OK || f.MotoristaSelecionado is not { } m) return;
        _condNome.Text = m.Nome;
        _condCpf.Text = m.CpfFormatado;
    }

    private void EditarPercurso()
    {
        // The dialog starts from the current start and end UFs and the stored route; only OK
        // replaces _rota.
        using var f = new PercursoDialog(UfIni, UfFim, _rota);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _rota = f.Resultado;
        MostrarPercurso();
    }

    private void MostrarPercurso()
    {
        // A stored route is shown as it is. With none, the service's suggestion is shown and
        // tagged as suggested, while _rota stays empty. With start SP, end BA and route MG, the
        // box reads SP › MG › BA.
        var meio = _rota.Count > 0 ? _rota : MdfeEmissaoService.SugerirPercurso(UfIni, UfFim);
        _percurso.Text = string.Join(" › ", new[] { UfIni }.Concat(meio).Append(UfFim)) + (_rota.Count > 0 ? "" : "   (sugerido)");
    }

    private void EscolherMunicipio(TextBox mun, TextBox cod, ComboBox uf)
    {
        using var f = new MunicipioPickerForm(true, uf.SelectedItem?.ToString());
        if (f.ShowDialog(this) != DialogResult.OK || f.Selecionado is not { } m) return;
        // Picking a municipality also sets that end's UF; when the UF changes, the handlers redraw
        // the route.
        uf.SelectedItem = m.Uf; mun.Text = m.Nome; cod.Text = m.CodIbge;
    }

    private void EscolherSeguradora()
    {
        using var f = new SeguradorasForm(true);
        if (f.ShowDialog(this) != DialogResult.OK || f.SeguradoraSelecionada is not { } s) return;
        _segNome.Text = s.Nome;
        _segCnpj.Text = Core.Utils.Documentos.FormatarCnpj(s.Cnpj);
        _apolice.Text = s.Apolice;
        _averbacao.Focus();
    }

    private void EditarReboques()
    {
        using var f = new ReboquesDialog(_reboques, _lacres);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The trailer and seal lists are replaced only on OK, and the footer summary is refreshed
        // afterwards.
        _reboques = f.Reboques.ToList();
        _lacres = f.Lacres;
        AtualizarResumo();
    }

    private void EditarAutonomo()
    {
        using var f = new FreteAutonomoDialog(_autonomo);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _autonomo = f.Resultado;
        AtualizarResumo();
    }

    private void EditarPagamento()
    {
        // The payment dialog receives the current cargo value along with the previous payment
        // data.
        using var f = new PagamentoFreteDialog(_pagamento, _valorCarga.Valor);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _pagamento = f.Resultado;
        AtualizarResumo();
    }

    private void AtualizarResumo()
    {
        // IndPagamento 1 is summarized as payment on credit with its instalment count, and any
        // other value as cash payment.
        var partes = new List<string>
        {
            $"{_ctes.CheckedItems.Count} CT-e marcado(s)",
            _reboques.Count == 0 ? "sem reboque" : "reboque(s): " + string.Join(", ", _reboques.Select(r => r.Placa)),
            _lacres.Count == 0 ? "sem lacre" : "lacre(s): " + string.Join(", ", _lacres),
            _autonomo.Preenchido ? "CIOT " + _autonomo.Ciot : "frete próprio/empresa",
            _pagamento.IndPagamento == 1 ? $"pagamento a prazo em {_pagamento.Parcelas.Count}x" : "pagamento à vista",
        };
        _resumoRodape.Text = string.Join("   •   ", partes);
    }

    // ─────────────────────────── dados ───────────────────────────

    private string UfIni => _ufIni.SelectedItem?.ToString() ?? _settings.Empresa.Uf;
    /// <summary>
    /// Like UfIni, this falls back to the company UF while nothing is selected.
    /// </summary>
    private string UfFim => _ufFim.SelectedItem?.ToString() ?? _settings.Empresa.Uf;

    /// <summary>
    /// Keeps only the digits and treats null as empty: "12.345-6" becomes "123456".
    /// </summary>
    private static string SoDig(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Builds the emission from the current state and copies the lists with ToList, so later edits
    /// in the form do not change it. Emitter index 1 gives type 2, else 1, and transporter index 0
    /// gives null. The conductor is null only when both name and CPF are empty, NF-e lines keep
    /// only digits with blank lines dropped, and an unparsable weight becomes 0, which Faltando
    /// rejects.
    /// </summary>
    private MdfeEmissao Montar() => new()
    {
        Numero = (int)_numero.Value,
        Serie = (int)_serie.Value,
        DataEmissao = DateTime.Now,
        DataInicioViagem = _inicio.Value,
        TipoEmitente = _tpEmit.SelectedIndex == 1 ? 2 : 1,
        TipoTransportador = _tpTransp.SelectedIndex > 0 ? _tpTransp.SelectedIndex : null,
        UfIni = UfIni, UfFim = UfFim, Percurso = _rota.ToList(),
        Veiculo = _veiculo, Reboques = _reboques.ToList(), Lacres = _lacres.ToList(),
        Condutor = _condNome.Text.Trim().Length == 0 && _condCpf.Documento.Length == 0 ? null
            : new Motorista { Nome = _condNome.Text.Trim(), Cpf = _condCpf.Documento },
        Rntrc = _rntrc.Text.Trim(),
        Ciot = _autonomo.Ciot, DocRespCiot = _autonomo.DocRespCiot,
        ValePedForn = _autonomo.ValePedForn, ValePedComprovante = _autonomo.ValePedComprovante,
        ValePedValor = _autonomo.ValePedValor, ValePedTipo = _autonomo.ValePedTipo, CategCombVeic = _autonomo.CategCombVeic,
        PrestadorNome = _autonomo.PrestadorNome, PrestadorCpf = _autonomo.PrestadorCpf,
        NomeContratante = _contNome.Text.Trim(), DocContratante = _contDoc.Documento,
        ChavesCte = _ctes.CheckedItems.Cast<CteItem>().Select(c => c.Chave).ToList(),
        ChavesNfe = _nfes.Lines.Select(SoDig).Where(c => c.Length > 0).ToList(),
        CodMunCarrega = SoDig(_codCarrega.Text), MunCarrega = _munCarrega.Text.Trim(), CepCarrega = _cepCarrega.Text,
        CodMunDescarga = SoDig(_codDescarga.Text), MunDescarga = _munDescarga.Text.Trim(), CepDescarga = _cepDescarga.Text,
        RespSeguro = _respSeg.SelectedIndex == 1 ? 2 : 1,
        NomeSeguradora = _segNome.Text.Trim(), CnpjSeguradora = _segCnpj.Documento,
        NumeroApolice = _apolice.Text.Trim(), NumeroAverbacao = _averbacao.Text.Trim(),
        ProdutoPredominante = _produto.Text.Trim(), NcmProduto = _ncm.Text,
        TipoCarga = TiposCarga[Math.Max(0, _tipoCarga.SelectedIndex)].Cod,
        ValorCarga = _valorCarga.Valor,
        PesoKg = decimal.TryParse(_peso.Text, NumberStyles.Number, PtBr, out var peso) ? peso : 0m,
        Unidade = _unidade.SelectedItem?.ToString() ?? "KG",
        ValorContrato = _pagamento.ValorContrato, IndPagamento = _pagamento.IndPagamento,
        ChavePix = _pagamento.ChavePix, Parcelas = _pagamento.Parcelas.ToList(),
    };

    /// <summary>
    /// Fills the form from a saved emission. Numbers are clamped and unknown codes fall back to the
    /// first option, so stored values outside the controls' ranges do not throw.
    /// </summary>
    private void Carregar(MdfeEmissao d)
    {
        _serie.Value = Math.Clamp(d.Serie, 1, 999);
        _numero.Value = Math.Clamp(d.Numero, 1, (int)_numero.Maximum);
        _tpEmit.SelectedIndex = d.TipoEmitente == 2 ? 1 : 0;
        _tpTransp.SelectedIndex = d.TipoTransportador is int t and >= 1 and <= 3 ? t : 0;
        _rntrc.Text = d.Rntrc;
        // Dates before the picker's MinDate, such as a default DateTime, are skipped, and the
        // current time stays in place.
        if (d.DataInicioViagem >= _inicio.MinDate) _inicio.Value = d.DataInicioViagem;
        _ufIni.SelectedItem = d.UfIni; _ufFim.SelectedItem = d.UfFim;
        _rota = d.Percurso.ToList();
        _veiculo = d.Veiculo; MostrarVeiculo();
        _condNome.Text = d.Condutor?.Nome ?? ""; _condCpf.Text = Core.Utils.Documentos.FormatarCpfCnpj(d.Condutor?.Cpf ?? "");
        _reboques = d.Reboques.ToList(); _lacres = d.Lacres.ToList();
        _autonomo = new FreteAutonomoDialog.Dados
        {
            Ciot = d.Ciot, DocRespCiot = d.DocRespCiot, ValePedForn = d.ValePedForn, ValePedComprovante = d.ValePedComprovante,
            ValePedValor = d.ValePedValor, ValePedTipo = d.ValePedTipo, CategCombVeic = d.CategCombVeic,
            PrestadorNome = d.PrestadorNome, PrestadorCpf = d.PrestadorCpf,
        };
        _pagamento = new PagamentoFreteDialog.Dados { ValorContrato = d.ValorContrato, IndPagamento = d.IndPagamento, ChavePix = d.ChavePix, Parcelas = d.Parcelas.ToList() };
        _contNome.Text = d.NomeContratante; _contDoc.Text = Core.Utils.Documentos.FormatarCpfCnpj(d.DocContratante);
        _nfes.Text = string.Join(Environment.NewLine, d.ChavesNfe);
        _munCarrega.Text = d.MunCarrega; _codCarrega.Text = d.CodMunCarrega; _cepCarrega.Text = d.CepCarrega;
        _munDescarga.Text = d.MunDescarga; _codDescarga.Text = d.CodMunDescarga; _cepDescarga.Text = d.CepDescarga;
        _respSeg.SelectedIndex = d.RespSeguro == 2 ? 1 : 0;
        _segNome.Text = d.NomeSeguradora; _segCnpj.Text = Core.Utils.Documentos.FormatarCnpj(d.CnpjSeguradora);
        _apolice.Text = d.NumeroApolice; _averbacao.Text = d.NumeroAverbacao;
        _produto.Text = d.ProdutoPredominante; _ncm.Text = d.NcmProduto;
        // Finds the list position of the stored cargo code; an unknown code selects the first
        // entry.
        int ti = Array.FindIndex(TiposCarga, x => x.Cod == d.TipoCarga);
        _tipoCarga.SelectedIndex = ti >= 0 ? ti : 0;
        _valorCarga.Valor = d.ValorCarga;
        // A weight of 1234.5 is shown as 1234,5, and zero leaves the box empty.
        _peso.Text = d.PesoKg > 0 ? d.PesoKg.ToString("0.####", PtBr) : "";
        // TON in any casing selects TON; anything else, null included, selects KG.
        _unidade.SelectedItem = d.Unidade?.ToUpperInvariant() == "TON" ? "TON" : "KG";
    }

    /// <summary>O primeiro campo obrigatório que falta, ou null quando dá para transmitir.</summary>
    private static string? Faltando(MdfeEmissao d)
    {
        // The checks run in tab order and stop at the first gap, so the user gets one message at a
        // time.
        if (d.Veiculo is null) return "Informe o veículo de tração (aba Viagem ▸ Escolher veículo).";
        // The CPF counts only its digits, and there must be exactly 11.
        if (d.Condutor is null || d.Condutor.Nome.Length == 0 || SoDig(d.Condutor.Cpf).Length != 11)
            return "Informe o condutor: nome e CPF com 11 dígitos (aba Viagem).";
        // An IBGE code must have 7 digits once everything else is stripped.
        if (SoDig(d.CodMunCarrega).Length != 7) return "Informe o município de carregamento com o código IBGE (aba Viagem, lupa ao lado).";
        if (SoDig(d.CodMunDescarga).Length != 7) return "Informe o município de descarregamento com o código IBGE (aba Viagem, lupa ao lado).";
        // At least one document is required, either a CT-e or an NF-e.
        if (d.ChavesCte.Count == 0 && d.ChavesNfe.Count == 0) return "Marque ao menos um CT-e (ou informe uma NF-e) na aba Documentos.";
        if (d.ChavesNfe.Any(c => c.Length != 44)) return "Cada chave de NF-e deve ter 44 dígitos (aba Documentos).";
        if (d.ValorCarga <= 0) return "Informe o valor total da carga (aba Carga e seguro).";
        if (d.PesoKg <= 0) return "Informe o peso bruto da carga (aba Carga e seguro).";
        return null;
    }

    /// <summary>
    /// The optional parameters default to empty or zero, so a draft or an error can be saved with
    /// just a situation and a reason.
    /// </summary>
    private void Gravar(MdfeEmissao e, string situacao, string chave = "", int cStat = 0, string motivo = "",
                        string protocolo = "", string xmlAssinado = "", string xmlAutorizado = "")
    {
        // Reloads this window's stored record, or starts a new one when there is none or it is not
        // found.
        var reg = (_registroId is { } id ? _repo.ObterCompleto(id) : null) ?? new MdfeArmazenado();
        reg.Numero = e.Numero; reg.Serie = e.Serie; reg.Chave = chave;
        reg.DataEmissao = e.DataEmissao.ToString("yyyy-MM-dd");
        reg.UfIni = e.UfIni; reg.UfFim = e.UfFim;
        reg.Placa = e.Veiculo?.Placa ?? ""; reg.Condutor = e.Condutor?.Nome ?? "";
        reg.QtdCte = e.ChavesCte.Count; reg.QtdNfe = e.ChavesNfe.Count;
        reg.ValorCarga = (double)e.ValorCarga; reg.PesoKg = (double)e.PesoKg;
        // A reason longer than 900 characters is cut down to its first 900.
        reg.Situacao = situacao; reg.CStat = cStat; reg.Motivo = motivo.Length > 900 ? motivo[..900] : motivo;
        reg.Protocolo = protocolo; reg.XmlAssinado = xmlAssinado; reg.XmlAutorizado = xmlAutorizado;
        // Every save marks the manifest as not closed.
        reg.Encerrado = false;
        // The whole emission is stored as JSON alongside the summary columns set above.
        reg.DadosJson = JsonSerializer.Serialize(e);
        reg.Ambiente = (int)_settings.Ambiente;
        // The first save keeps the new id in _registroId, and later saves update that row.
        if (reg.Id == 0) _registroId = reg.Id = _repo.Inserir(reg);
        else _repo.Atualizar(reg);
    }

    private void SalvarRascunho()
    {
        try
        {
            // Drafts skip Faltando, so an incomplete manifest can be saved now and continued
            // later.
            Gravar(Montar(), "Em Digitação");
            Dialogo.Sucesso(this, "Rascunho salvo", "O MDF-e foi salvo. Abra pela lista de Manifestos MDF-e para continuar e transmitir depois.");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { Erros.Excecao(this, "Não foi possível salvar o rascunho", ex); }
    }

    private void Transmitir()
    {
        // Rebuilds from the form on every call, including the call made again after a pending
        // manifest is closed.
        var d = Montar();
        if (Faltando(d) is { } falta) { Dialogo.Aviso(this, "Falta preencher", falta); return; }
        try
        {
            UseWaitCursor = true;
            var svc = new MdfeEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            int amb = (int)_settings.Ambiente;
            var r = svc.Emitir(d);
            // Duplicidade na SEFAZ → reenvia com o próximo número livre
            for (int i = 0; (r.CStat == 539 || r.CStat == 204) && i < 30; i++)
            {
                // Takes the larger of the next number and one past the highest recorded for the
                // series. Starting at 10 with 14 recorded, it tries 15, then 16 and 17 while the
                // code repeats, for at most 30 retries.
                d.Numero = Math.Max(d.Numero + 1, _repo.MaiorNumero(d.Serie, amb) + 1);
                // Each retry gets a fresh emission time.
                d.DataEmissao = DateTime.Now;
                r = svc.Emitir(d);
            }
            // The form shows the number finally used, so a later transmission starts from it.
            _numero.Value = Math.Clamp(d.Numero, 1, (int)_numero.Maximum);
            // The outcome is stored before it is shown, whether authorized or rejected.
            Gravar(d, r.Autorizado ? "Autorizado" : "Rejeitado", r.Chave, r.CStat, r.Motivo, r.Protocolo, r.XmlAssinado, r.XmlAutorizado);
            UseWaitCursor = false;
            if (r.Autorizado)
            {
                Dialogo.Sucesso(this, "MDF-e autorizado!", $"O MDF-e nº {d.Numero} foi autorizado pela SEFAZ. Ao fim da viagem, encerre-o em Manifestos MDF-e.",
                                $"Protocolo:  {r.Protocolo}\nChave:  {r.Chave}");
                DialogResult = DialogResult.OK; Close();
            }
            else if (r.CStat == 611 && MdfeEventoService.ExtrairNaoEncerrado(r.Motivo) is { Chave.Length: 44 } pendente)
            {
                // Reached only when a pending key of 44 characters was parsed. After a successful
                // closing, the whole transmission runs again from the form and updates the same
                // record.
                if (EncerrarPendente(d, pendente.Chave, pendente.Protocolo)) Transmitir();
            }
            else Erros.Rejeicao(this, "MDF-e não autorizado", r.CStat, r.Motivo);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            // Errors are stored as rejected, with the message as the reason; a failure of that
            // save is ignored so the original error is the one shown.
            try { Gravar(d, "Rejeitado", motivo: "Erro antes do envio: " + ex.Message); } catch { }
            Erros.Excecao(this, "Erro na emissão do MDF-e", ex);
        }
    }

    /// <summary>
    /// Rejeição 611: há um MDF-e anterior não encerrado para a placa. Oferece encerrá-lo onde este
    /// começa (a viagem anterior terminou aqui, no carregamento deste) e devolve true se encerrou.
    /// </summary>
    private bool EncerrarPendente(MdfeEmissao d, string chave, string protocolo)
    {
        // Looks up the pending manifest among this environment's stored records to show its number
        // and later mark it closed; when it is not stored, only the key and protocol are used.
        var local = _repo.Listar(chave, (int)_settings.Ambiente).FirstOrDefault(m => m.Chave == chave);
        var escolha = Dialogo.Mostrar(this, TipoDialogo.Aviso, "MDF-e anterior não encerrado",
            $"A SEFAZ recusou (611): a placa {d.Veiculo?.Placa} ainda tem um MDF-e aberto" + (local is null ? "." : $" — o nº {local.Numero}."),
            $"Chave: {chave}\nProtocolo: {protocolo}",
            $"Encerrar esse manifesto hoje em {d.MunCarrega}/{d.UfIni} e transmitir este de novo?",
            ("Fechar", DialogResult.Cancel), ("Encerrar e transmitir", DialogResult.Yes));
        // Any answer other than the Yes button leaves the pending manifest open and returns false.
        if (escolha != DialogResult.Yes) return false;
        try
        {
            // Closes it today at this trip's start UF and loading municipality code.
            var r = new MdfeEventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa())
                .Encerrar(chave, protocolo, DateTime.Today, d.UfIni, d.CodMunCarrega);
            // The event is recorded before the result is checked, so a rejected closing is stored
            // as well.
            MdfesForm.GuardarEvento(chave, "Encerramento", 1, $"{d.MunCarrega}/{d.UfIni} em {DateTime.Today:dd/MM/yyyy}", r);
            if (!r.Sucesso) { Erros.EventoRejeitado(this, "Encerramento do MDF-e anterior", r.CStat, r.Motivo); return false; }
            // The local record is marked closed only when it was found and can be reloaded.
            if (local != null && _repo.ObterCompleto(local.Id) is { } reg) MdfesForm.Marcar(reg, "Encerrado");
            return true;
        }
        catch (Exception ex) { Erros.Excecao(this, "Erro no encerramento", ex); return false; }
    }
}
