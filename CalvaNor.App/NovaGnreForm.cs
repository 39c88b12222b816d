/*
 * Builds a GNRE guide from the chosen UF, a receita taken from that UF's rules and the values
 * typed in. It sends the guide through GnreEmissaoService and stores the outcome with
 * GnreRepositorio. Picking a UF runs CarregarReceitas, which fills the receita list, and picking a
 * receita runs MostrarCamposDaReceita, which shows only the rows that receita requires. Transmitir
 * checks the minimum, Montar copies only the required fields into a GnreEmissao, and Gravar saves
 * it with the portal result applied through Aplicar. The window keeps one record id, so every
 * transmission after the first updates the same stored guide.
 */
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;

/// <summary>
/// Nova GNRE: UF favorecida, receita e só os campos que a receita exige naquela UF (regras do
/// GnreConfigUf); o emitente é a empresa. Aberta pelo "GNRE do CT-e", já traz a UF de início, a chave
/// do CT-e como documento de origem, o ICMS como valor principal e o destinatário do CT-e.
/// </summary>
public sealed class NovaGnreForm : JanelaBase
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Null when the form opens without a CT-e; when set, its key goes to CteChave and each receita
    /// preselects the CT-e as origin document type.
    /// </summary>
    private readonly CteArmazenado? _cte;
    private readonly GnreRepositorio _repo = new();
    /// <summary>
    /// Id of the record this window saved: null until Gravar's first insert, after which each
    /// Gravar reloads and updates that record.
    /// </summary>
    private int? _registroId;

    private readonly ComboBox _uf = new() { Name = "uf", DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    /// <summary>
    /// Items are GnreReceitaConfig objects shown through their Rotulo property, so Transmitir and
    /// MostrarCamposDaReceita cast SelectedItem back to that type.
    /// </summary>
    private readonly ComboBox _receita = new() { Name = "receita", DropDownStyle = ComboBoxStyle.DropDownList, Width = 560, DisplayMember = "Rotulo" };
    private readonly Label _origemReceitas = new() { AutoSize = true, ForeColor = UiTheme.TextoSec, Margin = new Padding(4, 0, 0, 10) };

    private readonly ComboBox _detalhamento = new() { Name = "detalhamento", DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly ComboBox _produto = new() { Name = "produto", DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly NumericUpDown _mes = new() { Name = "mes", Minimum = 1, Maximum = 12, Width = 60 };
    private readonly NumericUpDown _ano = new() { Name = "ano", Minimum = 2000, Maximum = 2099, Width = 80 };
    private readonly ComboBox _periodo = new() { Name = "periodo", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _parcela = new() { Name = "parcela", Width = 80 };
    private readonly ComboBox _docTipo = new() { Name = "docTipo", DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly TextBox _docOrigem = new() { Name = "docOrigem", Width = 380 };
    private readonly CampoCpfCnpj _destDoc = new() { Name = "destDoc", Width = 170 };
    private readonly TextBox _destIe = new() { Name = "destIe", Width = 140, CharacterCasing = CharacterCasing.Upper };
    private readonly TextBox _destRazao = new() { Name = "destRazao", Width = 300 };
    private readonly CampoDigitos _destMun = new() { Name = "destMun", Width = 90, MaxLength = 7 };
    private readonly DateTimePicker _vencimento = new() { Name = "vencimento", Width = 130, Format = DateTimePickerFormat.Short };
    private readonly TextBox _convenio = new() { Name = "convenio", Width = 200 };
    /// <summary>
    /// Text boxes built for the current receita's additional fields, each holding the field code in
    /// Tag; rebuilt on every receita change and read by Montar.
    /// </summary>
    private readonly List<TextBox> _extras = new();

    private readonly CampoMoeda _principal = new() { Name = "valorPrincipal", Width = 120 };
    private readonly CampoMoeda _multa = new() { Name = "valorMulta", Width = 110 };
    private readonly CampoMoeda _juros = new() { Name = "valorJuros", Width = 110 };
    private readonly CampoMoeda _atualizacao = new() { Name = "valorAtualizacao", Width = 110 };
    private readonly CampoMoeda _fecp = new() { Name = "valorFecp", Width = 110 };

    /// <summary>Linhas de campos mostradas só quando a receita escolhida exige o campo.</summary>
    private Panel _lDetalhamento = null!, _lProduto = null!, _lReferencia = null!, _lPeriodo = null!, _lParcela = null!,
        _lOrigem = null!, _lDestinatario = null!, _lVencimento = null!, _lConvenio = null!, _lExtras = null!;

    /// <summary>
    /// Opens a blank guide: with no CT-e, no origin key, ICMS or recipient is prefilled.
    /// </summary>
    public NovaGnreForm(AppSettings settings) : this(settings, null) { }

    public NovaGnreForm(AppSettings settings, CteArmazenado? cte)
    {
        _settings = settings;
        _cte = cte;
        Text = cte is null ? "Nova GNRE" : $"Nova GNRE — CT-e nº {cte.Numero}";
        Width = 900; Height = 720; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(860, 560);

        // Reference month and year start at today's values, which must fall inside the ranges set
        // on both controls.
        _mes.Value = DateTime.Today.Month; _ano.Value = DateTime.Today.Year;
        _uf.Items.AddRange(ListaUi.Ufs);
        if (cte is not null) _docOrigem.Text = cte.Chave;

        // The body has to exist before a UF is selected below, because that selection ends in
        // MostrarCamposDaReceita, which sets Visible on the row panels ConstruirCorpo creates.
        Controls.Add(ConstruirCorpo());
        Controls.Add(ConstruirRodape());
        var emit = _settings.Empresa;
        Controls.Add(new CabecalhoForm("Nova GNRE", $"Emitente: {emit.RazaoSocial} — CNPJ {Documentos.FormatarCnpj(emit.Cnpj)} — IE {emit.InscricaoEstadual} — {emit.Municipio}/{emit.Uf}"));

        // The handlers are attached before the initial UF is set, so that assignment already loads
        // the receitas and lays out their fields.
        _uf.SelectedIndexChanged += (_, _) => CarregarReceitas();
        _receita.SelectedIndexChanged += (_, _) => MostrarCamposDaReceita();
        // Do CT-e, a UF favorecida é a de início da prestação, onde o ICMS do transporte é devido.
        var dados = string.IsNullOrEmpty(cte?.DadosJson) ? null : JsonSerializer.Deserialize<CteEmissao>(cte!.DadosJson);
        // Falls back to the company UF when there is no CT-e, no saved data, or no start UF in the
        // data.
        _uf.SelectedItem = string.IsNullOrWhiteSpace(dados?.UfIni) ? emit.Uf : dados!.UfIni;
        if (cte is null) return;
        // The ICMS is read from the authorized XML when there is one, otherwise from the saved
        // emission data, otherwise 0, which Transmitir refuses as a principal value.
        _principal.Valor = string.IsNullOrEmpty(cte.XmlAutorizado) ? dados?.IcmsValor ?? 0 : DacteExtractor.DeConteudo(cte.XmlAutorizado).IcmsValor;
        // The CT-e recipient prefills the recipient row; the receita still decides whether that
        // row is shown and sent.
        if (dados?.Destinatario is { } d)
        { _destDoc.Text = Documentos.FormatarCpfCnpj(d.CpfCnpj); _destIe.Text = d.InscricaoEstadual; _destRazao.Text = d.RazaoSocial; _destMun.Text = d.CodMunicipio; }
    }

    private Control ConstruirCorpo()
    {
        // The flow is top-down and does not wrap, so each row stacks under the previous one and
        // hidden rows take no space.
        var corpo = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(18, 10, 10, 10), BackColor = UiTheme.Card
        };
        corpo.Controls.Add(Linha(("UF favorecida", _uf), ("Receita (tributo)", _receita)));
        corpo.Controls.Add(_origemReceitas);
        corpo.Controls.Add(_lDetalhamento = Linha(("Detalhamento da receita", _detalhamento)));
        corpo.Controls.Add(_lProduto = Linha(("Produto", _produto)));
        corpo.Controls.Add(_lReferencia = Linha(("Mês de referência", _mes), ("Ano", _ano)));
        corpo.Controls.Add(_lPeriodo = Linha(("Período de apuração", _periodo)));
        corpo.Controls.Add(_lParcela = Linha(("Parcela", _parcela)));
        corpo.Controls.Add(_lOrigem = Linha(("Tipo do documento de origem", _docTipo), ("Documento de origem (chave ou número)", _docOrigem)));
        corpo.Controls.Add(_lDestinatario = Linha(("Destinatário: CNPJ/CPF", _destDoc), ("Inscrição Estadual", _destIe), ("Razão social", _destRazao), ("Cód. IBGE município", _destMun)));
        corpo.Controls.Add(_lVencimento = Linha(("Vencimento", _vencimento)));
        corpo.Controls.Add(_lConvenio = Linha(("Convênio", _convenio)));
        // Empty placeholder the size of a Linha row, filled by MostrarCamposDaReceita with the
        // receita's extra fields.
        corpo.Controls.Add(_lExtras = new Panel { Width = 840, Height = 58, Margin = Padding.Empty });
        corpo.Controls.Add(Linha(("Valor principal (R$)", _principal), ("Multa (R$)", _multa), ("Juros (R$)", _juros),
            ("Atualização (R$)", _atualizacao), ("FECP (R$)", _fecp)));
        return corpo;
    }

    /// <summary>Uma linha do formulário: cada campo com o rótulo em cima, lado a lado.</summary>
    private static Panel Linha(params (string Rotulo, Control Campo)[] campos)
    {
        var p = new Panel { Width = 840, Height = 58, Margin = Padding.Empty };
        int x = 4;
        foreach (var (rotulo, campo) in campos)
        {
            var lbl = new Label { Text = rotulo, AutoSize = true, Location = new Point(x, 0), Font = new Font("Segoe UI Semibold", 8f), ForeColor = UiTheme.TextoSec };
            // Each field sits in a CampoHost 16 px wider than the field and 32 px high, 18 px
            // below its label.
            var host = new CampoHost(campo, campo.Width + 16, 32) { Location = new Point(x, 18) };
            p.Controls.Add(lbl);
            p.Controls.Add(host);
            // The next field starts after the wider of host and label plus an 18 px gap: _uf is 80
            // wide, its host 96, so with a narrower label the next field starts at 4 + 96 + 18 =
            // 118.
            x += Math.Max(host.Width, TextRenderer.MeasureText(rotulo, lbl.Font).Width) + 18;
        }
        return p;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var ok = new Button { Text = "  Transmitir GNRE", Width = 180, Height = 34, Top = 10, FlatStyle = FlatStyle.Standard, Font = new Font("Segoe UI Semibold", 9.5f) };
        ok.Image = Icones.Obter("act-transmitir", Glyph.Enviar, UiTheme.IcoVerde, 18); ok.TextImageRelation = TextImageRelation.ImageBeforeText; ok.ImageAlign = ContentAlignment.MiddleLeft; ok.TextAlign = ContentAlignment.MiddleLeft;
        var cancel = new Button { Text = "  Cancelar", Width = 120, Height = 34, Top = 10, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard };
        cancel.Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18); cancel.TextImageRelation = TextImageRelation.ImageBeforeText; cancel.ImageAlign = ContentAlignment.MiddleLeft; cancel.TextAlign = ContentAlignment.MiddleLeft;
        cancel.Anchor = ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Keeps both buttons pinned to the right edge on every resize; the line after places them
        // for the initial width.
        p.Resize += (_, _) => { cancel.Left = p.Width - 134; ok.Left = p.Width - 322; };
        cancel.Left = p.Width - 134; ok.Left = p.Width - 322;
        ok.Click += (_, _) => Transmitir();
        p.Controls.AddRange(new Control[] { ok, cancel });
        // Enter runs Transmitir through ok, and Esc closes the window with Cancel.
        AcceptButton = ok; CancelButton = cancel;
        return p;
    }

    // ─────────────────────────── regras da UF ───────────────────────────

    /// <summary>Receitas da UF favorecida: do portal GNRE, da última consulta salva ou, sem as duas, as receitas comuns.</summary>
    private void CarregarReceitas()
    {
        // Nothing is loaded while no UF is selected.
        if (_uf.SelectedItem is not string uf) return;
        // The wait cursor covers the GnreConfigUfService lookup, which reports whether it came
        // from the portal or from the saved copy.
        UseWaitCursor = true;
        var cfg = new GnreConfigUfService().Obter(uf, _settings.ParaConfiguracaoEmpresa());
        UseWaitCursor = false;
        // Tells the user where the receitas came from: the portal, the last saved lookup, or a
        // common set without the UF's own fields.
        _origemReceitas.Text = cfg.Online ? $"Receitas da UF {uf} conforme o portal GNRE."
            : cfg.EmCache ? $"Portal GNRE indisponível: receitas da UF {uf} da última consulta salva."
            : "Portal GNRE indisponível: receitas comuns, sem os campos próprios da UF.";
        _receita.Items.Clear();
        // The items are the config objects themselves, so later code reads the rules straight from
        // SelectedItem.
        _receita.Items.AddRange(cfg.Receitas.ToArray<object>());
        // With receitas, selecting the first runs MostrarCamposDaReceita through the
        // SelectedIndexChanged handler; with none, it is called directly so the rows follow the
        // empty selection.
        if (_receita.Items.Count > 0) _receita.SelectedIndex = 0;
        else MostrarCamposDaReceita();
    }

    private void MostrarCamposDaReceita()
    {
        // With no receita selected, a default-constructed config drives the layout.
        var r = _receita.SelectedItem as GnreReceitaConfig ?? new GnreReceitaConfig();
        Opcoes(_detalhamento, r.Detalhamentos);
        Opcoes(_produto, r.Produtos);
        Opcoes(_periodo, r.PeriodosApuracao);
        Opcoes(_docTipo, r.TiposDocOrigem);
        // Do CT-e, o documento de origem é o próprio CT-e (tipo 22) quando a receita o aceita.
        if (_cte is not null) _docTipo.SelectedItem = r.TiposDocOrigem.FirstOrDefault(o => o.Codigo == "22") ?? _docTipo.SelectedItem;

        // Each row is visible only when the receita's matching Exige flag is set, and Montar sends
        // a field only under that same flag.
        _lDetalhamento.Visible = r.ExigeDetalhamento;
        _lProduto.Visible = r.ExigeProduto;
        _lReferencia.Visible = r.ExigePeriodoReferencia;
        _lPeriodo.Visible = r.ExigePeriodoApuracao;
        _lParcela.Visible = r.ExigeParcela;
        _lOrigem.Visible = r.ExigeDocumentoOrigem;
        _lDestinatario.Visible = r.ExigeContribuinteDestinatario;
        _lVencimento.Visible = r.ExigeDataVencimento;
        _lConvenio.Visible = r.ExigeConvenio;

        // O leiaute leva até três campos extras por item.
        _extras.Clear();
        var rotulos = new List<(string, Control)>();
        foreach (var c in r.CamposAdicionais.Take(3))
        {
            // Width is the smaller of an equal share of 380 px and 8 px per allowed character.
            // With two extras, size 10 gives min(190, 80) = 80 and no size gives min(190, 160) =
            // 160; with four or more extras the share stays 380 / 3 = 126.
            var campo = new TextBox { Name = "extra" + c.Codigo, Tag = c.Codigo, Width = Math.Min(380 / Math.Min(3, r.CamposAdicionais.Count), (c.Tamanho ?? 20) * 8) };
            // A declared size also caps how many characters can be typed.
            if (c.Tamanho is int t) campo.MaxLength = t;
            _extras.Add(campo);
            // An asterisk after the title marks a field the receita flags as mandatory.
            rotulos.Add((c.Titulo + (c.Obrigatorio ? " *" : ""), campo));
        }
        // The old extras row is discarded and a new one is built, because Linha fixes positions
        // when it creates a row.
        _lExtras.Controls.Clear();
        var linha = Linha(rotulos.ToArray());
        linha.Dock = DockStyle.Fill;
        _lExtras.Controls.Add(linha);
        // The row shows only when the receita asks for additional fields and at least one was
        // built; Montar reads the extras only while the row is visible.
        _lExtras.Visible = r.ExigeCamposAdicionais && _extras.Count > 0;
    }

    private static void Opcoes(ComboBox combo, List<GnreOpcao> opcoes)
    {
        // Refills a combo with GnreOpcao items and preselects the first, so a required choice has
        // a value whenever the list is not empty.
        combo.Items.Clear();
        combo.Items.AddRange(opcoes.ToArray<object>());
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    // ─────────────────────────── emissão ───────────────────────────

    /// <summary>A guia da tela: o emitente é a empresa; dos campos da receita vão só os que ela exige.</summary>
    private GnreEmissao Montar(GnreReceitaConfig r)
    {
        var emit = _settings.Empresa;
        // Digits of the recipient's CPF or CNPJ; their count decides below which of the two fields
        // is filled.
        string dest = _destDoc.Documento;
        var item = new GnreItemEmissao
        {
            Receita = r.Codigo,
            ValorPrincipal = _principal.Valor, ValorMulta = _multa.Valor, ValorJuros = _juros.Valor,
            ValorAtualizacao = _atualizacao.Valor, ValorFecp = _fecp.Valor,
        };
        // A required combo with nothing selected sends an empty code.
        if (r.ExigeDetalhamento) item.DetalhamentoReceita = (_detalhamento.SelectedItem as GnreOpcao)?.Codigo ?? "";
        if (r.ExigeProduto) item.Produto = (_produto.SelectedItem as GnreOpcao)?.Codigo ?? "";
        // The year is sent as the text of the whole number, because the NumericUpDown value is a
        // decimal.
        if (r.ExigePeriodoReferencia) { item.Mes = (int)_mes.Value; item.Ano = _ano.Value.ToString("0"); }
        // The period is set only when the option code parses as an integer; otherwise it stays
        // unset.
        if (r.ExigePeriodoApuracao && int.TryParse((_periodo.SelectedItem as GnreOpcao)?.Codigo, out var periodo)) item.Periodo = periodo;
        if (r.ExigeParcela) item.Parcela = _parcela.Text.Trim();
        if (r.ExigeDocumentoOrigem) { item.DocOrigemTipo = (_docTipo.SelectedItem as GnreOpcao)?.Codigo ?? ""; item.DocOrigemValor = _docOrigem.Text.Trim(); }
        if (r.ExigeContribuinteDestinatario)
        {
            // Eleven digits are taken as a CPF and any other length, empty included, as a CNPJ:
            // 12345678901 goes to DestCpf.
            if (dest.Length == 11) item.DestCpf = dest; else item.DestCnpj = dest;
            item.DestIe = _destIe.Text.Trim(); item.DestRazao = _destRazao.Text.Trim(); item.DestMunicipio = _destMun.Text;
        }
        if (r.ExigeDataVencimento) item.DataVencimento = _vencimento.Value.Date;
        if (r.ExigeConvenio) item.Convenio = _convenio.Text.Trim();
        // Extras are sent only while their row is shown, each with the code stored in Tag by
        // MostrarCamposDaReceita.
        if (_lExtras.Visible)
            foreach (var campo in _extras)
                item.CamposExtras.Add(new GnreCampoExtra { Codigo = (int)campo.Tag!, Valor = campo.Text });
        return new GnreEmissao
        {
            UfFavorecida = (string)_uf.SelectedItem!,
            EmitCnpj = emit.Cnpj, EmitIe = emit.InscricaoEstadual, EmitRazao = emit.RazaoSocial,
            EmitEndereco = string.Join(", ", new[] { emit.Logradouro, emit.Numero, emit.Bairro }.Where(s => !string.IsNullOrWhiteSpace(s))),
            EmitMunicipio = emit.CodigoMunicipio, EmitUf = emit.Uf, EmitCep = emit.Cep, EmitTelefone = emit.Telefone,
            CteChave = _cte?.Chave ?? "",
            Itens = { item },
        };
    }

    private void Transmitir()
    {
        // Only the UF, the receita and a positive principal are checked before sending.
        if (_uf.SelectedItem is null || _receita.SelectedItem is not GnreReceitaConfig receita)
        { MessageBox.Show(this, "Escolha a UF favorecida e a receita.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (_principal.Valor <= 0)
        { MessageBox.Show(this, "Informe o valor principal da guia.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        var e = Montar(receita);
        // Os campos que a receita exige não são barrados aqui: o portal GNRE diz qual falta.
        try
        {
            UseWaitCursor = true;
            // The service call and the save are both inside the try, so a failure in either
            // reaches the catch below.
            var r = new GnreEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa()).Transmitir(e);
            // The portal result is applied inside Gravar's callback, so the record is written
            // once, carrying both the guide data and the response.
            var g = Gravar(e, receita, reg => Aplicar(reg, r));
            UseWaitCursor = false;
            if (r.Autorizada)
            {
                Dialogo.Sucesso(this, "GNRE autorizada!", $"Guia da UF {e.UfFavorecida} — Nº de controle {g.NumeroControle}.",
                    $"Linha digitável:  {g.LinhaDigitavel}");
                // The PDF is decoded from the stored Base64. A failure to open it is reported, but
                // the guide stays authorized and the window still closes.
                try { PdfUtil.GravarEAbrir(Path.Combine(AppSettings.PastaDados, "GNRE"), $"GNRE-{g.UfFavorecida}-{g.NumeroControle}", Convert.FromBase64String(g.PdfBase64)); }
                catch (Exception ex) { Erros.Excecao(this, "Erro ao abrir a guia", ex); }
                DialogResult = DialogResult.OK; Close();
            }
            else if (r.EmProcessamento)
                Dialogo.Info(this, "GNRE em processamento", r.Situacao, "Acompanhe pela lista de GNRE, em \"Consultar resultado\".");
            else
                Dialogo.Mostrar(this, TipoDialogo.Erro, "GNRE não autorizada", r.Situacao, r.Motivo);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            // Sem resposta do portal a guia fica como rascunho, com o erro no motivo.
            try { Gravar(e, receita, reg => { reg.Situacao = "Rascunho"; reg.Motivo = "Erro antes do envio: " + ex.Message; }); } catch { }
            // This runs after the attempt to keep the guide as a draft; that attempt's own failure
            // is ignored, so this error is the one reported.
            Erros.Excecao(this, "Erro na transmissão da GNRE", ex);
        }
    }

    /// <summary>Grava a guia em Gnres: a primeira transmissão desta janela insere, as seguintes atualizam o mesmo registro.</summary>
    private GnreArmazenado Gravar(GnreEmissao e, GnreReceitaConfig receita, Action<GnreArmazenado> resultado)
    {
        // Montar builds exactly one item, so the first item holds every field stored here.
        var item = e.Itens[0];
        // Reloads the record this window saved; when there is none yet, or it is no longer found,
        // a new record with Id 0 is built and inserted below.
        var reg = (_registroId is { } id ? _repo.ObterCompleto(id) : null) ?? new GnreArmazenado();
        reg.UfFavorecida = e.UfFavorecida; reg.Receita = receita.Codigo; reg.ReceitaDescricao = receita.Descricao;
        // Stores the item's Total, converted from decimal to double.
        reg.Valor = (double)item.Total;
        reg.DataEmissao = DateTime.Today.ToString("yyyy-MM-dd");
        reg.DataVencimento = item.DataVencimento.ToString("yyyy-MM-dd");
        reg.DocOrigem = item.DocOrigemValor; reg.CteChave = e.CteChave;
        reg.Ambiente = (int)_settings.Ambiente;
        reg.DadosJson = JsonSerializer.Serialize(e);
        // The caller's callback runs after the fields above are set, so it can overwrite any of
        // them before the write.
        resultado(reg);
        // The first save keeps the new id in _registroId, and later saves update that row.
        if (reg.Id == 0) _registroId = reg.Id = _repo.Inserir(reg);
        else _repo.Atualizar(reg);
        return reg;
    }

    /// <summary>O resultado do portal na guia gravada (transmissão ou consulta pelo recibo).</summary>
    internal static void Aplicar(GnreArmazenado g, GnreResultado r)
    {
        // Authorized takes precedence over in-processing; anything else is recorded as rejected.
        g.Situacao = r.Autorizada ? "Autorizada" : r.EmProcessamento ? "Em processamento" : "Rejeitada";
        // An empty reason falls back to the portal's situation text.
        g.Motivo = string.IsNullOrWhiteSpace(r.Motivo) ? r.Situacao : r.Motivo;
        g.Recibo = r.Recibo; g.NumeroControle = r.NumeroControle;
        g.LinhaDigitavel = r.LinhaDigitavel; g.CodigoBarras = r.CodigoBarras; g.PdfBase64 = r.PdfBase64;
        g.XmlRetorno = r.XmlRetorno;
        // A consulta pelo recibo não conhece o XML enviado: fica o da transmissão.
        if (!string.IsNullOrEmpty(r.XmlEnviado)) g.XmlEnviado = r.XmlEnviado;
    }
}
