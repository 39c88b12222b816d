/*
 * Collects every field of a road-transport CT-e across a header, seven tabs and a footer. Montar
 * turns those fields into a CteEmissao. From there the user can save a draft, which stores an XML
 * built by CteEmissaoService, or transmit the CT-e; either outcome is written through
 * CteRepositorio. The three constructors share one base that lays out the controls and picks the
 * next number; the draft constructor then reloads a saved CteEmissao through Carregar, and the
 * substitution constructor reloads the original and takes a new number. Several fields fill
 * themselves: the CFOP from the UFs, the nature from the CFOP, cargo totals from the NF-e
 * documents, and the amount to receive and ICMS base from the component total. Each of these stops
 * following once the user types a different value, which is tracked with flags and last-automatic
 * values.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.App;

public sealed class NovoConhecimentoForm : JanelaBase
{
    /// <summary>
    /// Native call used only by SemCaret to hide the blinking text cursor of locked fields; the
    /// handle passed is the control's window handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "HideCaret")]
    private static extern bool HideCaret(nint hWnd);

    /// <summary>
    /// Shared with the caller and mutated: Transmitir writes UltimoNumeroCte and calls Salvar, so
    /// the new last number is visible to whoever holds the same settings instance.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// One repository per form, used both for numbering (MaiorNumero) and for inserting or updating
    /// the stored record.
    /// </summary>
    private readonly CteRepositorio _repo = new();

    /// <summary>
    /// Zero means a new record, so Gravar and Transmitir call Inserir; a positive value is the
    /// draft's id and makes them call Atualizar on that row instead.
    /// </summary>
    private int _editandoId;
    /// <summary>
    /// A non-empty key makes Montar emit TipoCte 3 with this key as ChaveReferenciada; an empty key
    /// gives a normal CT-e with TipoCte 0.
    /// </summary>
    private string _substituindoChave = "";
    /// <summary>
    /// Filled either by the SubstituicaoForm dialog or from a rejected substitution draft, and
    /// passed through Montar unchanged.
    /// </summary>
    private string _subChaveAnulacao = "";
    private bool _subAlteraTomador;

    /// <summary>
    /// Maximum also bounds the Clamp calls that load a saved or next number, so an out-of-range
    /// number never reaches Value and throws.
    /// </summary>
    private readonly NumericUpDown _numero = new() { Maximum = 999999999, Width = 100 };
    private readonly NumericUpDown _serie = new() { Maximum = 999, Width = 60, Value = 1 };
    private readonly TextBox _natOp = new() { Width = 420, Text = "Prestacao de servico de transporte" };
    private readonly DateTimePicker _emissao = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    /// <summary>
    /// Filled with CfopItem objects in the constructor, which then switches the style to DropDown
    /// so a code can also be typed freely.
    /// </summary>
    private readonly ComboBox _cfop = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560 };
    private readonly ComboBox _tipoServ = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    /// <summary>
    /// The selected index is sent as the tomador code; index 4 (Outros) is the only one that shows
    /// the extra participant label and search button.
    /// </summary>
    private readonly ComboBox _tomador = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly TextBox _situacao = new() { Width = 130, ReadOnly = true, Text = "Em Digitação" };

    private readonly Label _lblRem = LabelParticipante();
    private readonly Label _lblDest = LabelParticipante();
    private readonly Label _lblExped = LabelParticipante();
    private readonly Label _lblReceb = LabelParticipante();
    private readonly CheckBox _temPrevisao = new() { Text = "Informar previsão de entrega", AutoSize = true };
    private readonly DateTimePicker _previsao = new() { Format = DateTimePickerFormat.Short, Width = 130, Enabled = false };
    /// <summary>
    /// Both stay null until chosen; Gravar refuses to save a draft while either is missing, and
    /// MontarRegistro reads their names.
    /// </summary>
    private Cliente? _remetente, _destinatario;
    /// <summary>
    /// True only while Carregar runs, so restoring the saved UFs does not replace the saved CFOP
    /// through AjustarCfopPorUf.
    /// </summary>
    private bool _suspenderCfopAuto;
    private bool _natOpManual;       // se o usuário editou a natureza, deixa de sobrescrever ao trocar o CFOP
    private bool _natOpSetProg;      // sinaliza que o próximo TextChanged foi programático (não é do usuário)
    private Cliente? _expedidor, _recebedor;
    private readonly Label _lblTomadorParty = new()
    { Text = "(selecione o tomador)", AutoSize = false, ForeColor = Color.DimGray, Visible = false };
    /// <summary>
    /// Null until ConstruirTopo creates it, which is why AtualizarTomadorOutros checks it before
    /// touching visibility.
    /// </summary>
    private Button? _btnTomadorParty;
    /// <summary>
    /// Only meaningful when the tomador index is 4; validation then requires it and a complete
    /// address.
    /// </summary>
    private Cliente? _tomadorParty;
    /// <summary>
    /// When checked, validation no longer demands at least one referenced document.
    /// </summary>
    private readonly CheckBox _globalizado = new() { Text = "CT-e Globalizado (dispensa informar cada NF-e)", AutoSize = true };
    private readonly TextBox _proPred = new() { Width = 240 };
    private readonly TextBox _outCat = new() { Width = 400 };
    private readonly TextBox _vCarga = Moeda();
    private readonly TextBox _peso = new() { Width = 120, TextAlign = HorizontalAlignment.Right };
    private readonly ComboBox _unid = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    /// <summary>
    /// Editable drop-down so any measure type can be typed; Montar sends "PESO BRUTO" when it is
    /// left blank.
    /// </summary>
    private readonly ComboBox _tpMed = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 160 };
    private readonly ComboBox _unid2 = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly ComboBox _tpMed2 = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 160 };
    private readonly TextBox _qtd2 = new() { Width = 120, TextAlign = HorizontalAlignment.Right };
    private decimal? _vCargaAuto, _pesoAuto;     // valor/peso preenchidos automaticamente a partir das NF-e
    private string? _proPredAuto;                // produto predominante preenchido automaticamente
    private readonly ComboBox _formaPgto = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly TextBox _faturaNum = new() { Width = 160 };
    private readonly TextBox _faturaVOrig = Moeda();
    private readonly TextBox _faturaDesc = Moeda();
    private readonly TextBox _faturaVLiq = Moeda();
    /// <summary>
    /// Bound to _gridDup; AtualizarFormaPagamento empties it when the freight becomes "Pago".
    /// </summary>
    private readonly BindingList<Duplicata> _duplicatas = new();
    /// <summary>
    /// Every control of the billing tab that is enabled or disabled together when the payment form
    /// changes.
    /// </summary>
    private readonly List<Control> _camposCobranca = new();
    /// <summary>
    /// Items are added only for regime 3 in AbaTributacao; otherwise the list stays empty and
    /// IcmsCstSelecionado falls back to "00".
    /// </summary>
    private readonly ComboBox _icmsCst = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly TextBox _icmsBc = Moeda();
    private readonly TextBox _icmsAliq = new() { Width = 80, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _icmsRed = new() { Width = 80, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _icmsValor = Moeda();
    /// <summary>
    /// Its ListChanged event drives RecalcularTotais, so each Add, Remove or Clear refreshes the
    /// total, the amount to receive, the ICMS base and the IBS/CBS preview.
    /// </summary>
    private readonly BindingList<ComponenteValor> _componentes = new();
    /// <summary>
    /// Follows the total unless the user changed it; it is forced to "0,00" and disabled when the
    /// freight is "Pago".
    /// </summary>
    private readonly TextBox _vRec = Moeda();
    /// <summary>
    /// RecalcularTotais parses this label's own text back to learn the previous total, so its "R$
    /// n,nn" format must stay readable by ParseMoeda.
    /// </summary>
    private readonly Label _vTotPrest = new()
    {
        Text = "R$ 0,00", AutoSize = true,
        Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.HeaderAzul,
    };
    /// <summary>
    /// Origin of the journey; validation requires a name and a code with exactly 7 digits.
    /// </summary>
    private readonly TextBox _munIni = new() { Width = 180 }, _codMunIni = new() { Width = 90 };
    private readonly ComboBox _ufIni = Uf();
    private readonly TextBox _munFim = new() { Width = 180 }, _codMunFim = new() { Width = 90 };
    private readonly ComboBox _ufFim = Uf();
    /// <summary>
    /// Bound to _gridDocs; the NF-e entries feed the cargo totals and the ChavesNFe list built in
    /// Montar.
    /// </summary>
    private readonly BindingList<DocRef> _docs = new();
    private readonly TextBox _rntrc = new() { Width = 160 };
    private readonly TextBox _obs = new() { Multiline = true, Width = 620, Height = 90, ScrollBars = ScrollBars.Vertical };

    /// <summary>
    /// The three grids are created inside the tab builders; null! only covers the time before
    /// ConstruirCorpo runs.
    /// </summary>
    private DataGridView _gridDocs = null!;
    private DataGridView _gridDup = null!;
    private DataGridView _gridComp = null!;
    /// <summary>
    /// Null until ConstruirBoxIbsCbs runs; the labels on the next line are created at the same
    /// moment, and AtualizarIbsCbs returns early while the box is missing.
    /// </summary>
    private GroupBox? _ibsBox;
    private Label _ibsBase = null!, _ibsUf = null!, _ibsMun = null!, _ibsCbs = null!, _ibsTot = null!, _ibsAviso = null!;

    /// <summary>
    /// The order of steps matters: combo items exist before any selection, the CFOP handlers are
    /// attached before the default CFOP is chosen so the nature fills, and ListChanged is wired
    /// before any component can be loaded.
    /// </summary>
    public NovoConhecimentoForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Novo Conhecimento de Transporte Eletrônico - CT-e";
        Width = 1120;
        Height = 864;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase;
        BackColor = UiTheme.Card;
        MinimumSize = new Size(1020, 774);

        // Index 3 (Destinatário) is the default tomador; the handler is attached afterwards, so
        // this first selection does not run AtualizarTomadorOutros.
        _tomador.Items.AddRange(["0 - Remetente", "1 - Expedidor", "2 - Recebedor", "3 - Destinatário", "4 - Outros"]);
        _tomador.SelectedIndex = 3;
        _tomador.SelectedIndexChanged += (_, _) => AtualizarTomadorOutros();

        // With a single item, TipoServico from this form is always 0.
        _tipoServ.Items.Add("0 - Normal");
        _tipoServ.SelectedIndex = 0;
        new ToolTip().SetToolTip(_tipoServ, "Outros tipos (Subcontratação/Redespacho) serão liberados em breve.");

        string[] unidades = ["KG", "TON", "UNIDADE", "LITROS", "M3"];
        // Both unit combos get the same list so the main and the second measure offer identical
        // choices.
        foreach (var u in unidades) { _unid.Items.Add(u); _unid2.Items.Add(u); }
        _unid.SelectedIndex = 0; _unid2.SelectedIndex = 0;   // KG
        object[] tiposMed = ["PESO BRUTO", "PESO BASE DE CÁLCULO", "PESO AFERIDO", "PESO DECLARADO",
                             "CUBAGEM", "QUANTIDADE", "VOLUME", "UNIDADE"];
        _tpMed.Items.AddRange(tiposMed); _tpMed.SelectedIndex = 0;
        _tpMed2.Items.AddRange(tiposMed); _tpMed2.SelectedIndex = 4;   // cubagem

        // CFOP de prestação de serviço de transporte via banco (5353/5932/6353/6932…)
        foreach (var c in new ReferenciaRepositorio().CfopsTransporte())
            _cfop.Items.Add(new CfopItem(c.Codigo, c.Descricao));
        // After the switch, text can be typed that matches no item; CfopSelecionado and
        // DescricaoCfopAtual then read the first four digits of the text.
        _cfop.DropDownStyle = ComboBoxStyle.DropDown;   // permite digitar
        _cfop.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cfop.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Both events are needed because typing changes Text without always changing
        // SelectedIndex.
        _cfop.SelectedIndexChanged += (_, _) => AtualizarNaturezaPeloCfop();
        _cfop.TextChanged += (_, _) => AtualizarNaturezaPeloCfop();
        // Natureza da operação: o CFOP preenche sozinho; o usuário edita livre
        _natOp.TextChanged += (_, _) => { if (!_natOpSetProg) _natOpManual = true; };

        // CFOP intra/interestadual segue as UFs do percurso
        _ufIni.SelectedIndexChanged += (_, _) => AjustarCfopPorUf();
        _ufFim.SelectedIndexChanged += (_, _) => AjustarCfopPorUf();
        // The situation box only displays the state of the record; it is never edited here.
        TravarTexto(_situacao);
        // If 5353 is missing from the list, SelecionarCfop falls back to the first item.
        SelecionarCfop("5353"); // padrão: 5353
        // Called explicitly in case setting the index raised no change event, so the nature always
        // starts from the initial CFOP.
        AtualizarNaturezaPeloCfop();   // já preenche a natureza com o CFOP inicial
        // série e número do CT-e no cabeçalho (padrão 1 / próximo)
        _serie.Value = Math.Clamp(_settings.SerieCte, 1, 999);
        Travar(_serie);
        _rntrc.Text = _settings.Empresa.Rntrc;
        // Origin and destination default to the company's municipality; both UFs are then equal,
        // so AjustarCfopPorUf keeps an internal (5xxx) CFOP.
        _munIni.Text = _munFim.Text = _settings.Empresa.Municipio;
        _codMunIni.Text = _codMunFim.Text = _settings.Empresa.CodigoMunicipio;
        // NuloSeVazio turns a blank UF into null so the selection is cleared rather than set to a
        // value that is not in the list.
        _ufIni.SelectedItem = _ufFim.SelectedItem = NuloSeVazio(_settings.Empresa.Uf);
        // Must run after the series is set, because the next number depends on the series and on
        // the environment.
        _numero.Value = ProximoNumeroCte((int)_serie.Value);
        Travar(_numero);
        // Wired before Carregar can add components, so loading a draft also recomputes the totals.
        _componentes.ListChanged += (_, _) => RecalcularTotais();

        // The Fill body is added first and the docked panels afterwards; WinForms then lays out
        // the later docked panels at their edges and the body takes what remains.
        Controls.Add(ConstruirCorpo());
        Controls.Add(ConstruirTopo());
        Controls.Add(new CabecalhoForm("Novo Conhecimento de Transporte Eletrônico - CT-e",
            "Manutenção do Conhecimento de Transporte Eletrônico") { Padding = Padding.Empty });
        Controls.Add(ConstruirRodape());

    }

    /// <summary>Edita um rascunho existente.</summary>
    public NovoConhecimentoForm(AppSettings settings, CteArmazenado rascunho) : this(settings)
    {
        // Keeps the draft's id so that saving or transmitting updates this row instead of
        // inserting a new one.
        _editandoId = rascunho.Id;
        Text = $"Editar Conhecimento nº {rascunho.Numero}"
               + (rascunho.Situacao == "Rejeitada" ? " (rejeitado — corrija e retransmita)" : " (rascunho)");
        try
        {
            // DadosJson holds the CteEmissao serialized by MontarRegistro; invalid JSON falls into
            // the catch below, and the form keeps the defaults set by the base constructor.
            var emissao = JsonSerializer.Deserialize<CteEmissao>(rascunho.DadosJson);
            if (emissao is not null)
            {
                Carregar(emissao);
                // CT-e de substituição rejeitado: mantém o tipo e o vínculo com o original
                if (emissao.TipoCte == 3 && !string.IsNullOrWhiteSpace(emissao.ChaveReferenciada))
                {
                    _substituindoChave = emissao.ChaveReferenciada;
                    _subChaveAnulacao = emissao.ChaveAnulacao;
                    _subAlteraTomador = emissao.AlteraTomador;
                    Text = $"CT-e de Substituição nº {rascunho.Numero} — corrija e reenvie";
                }
            }
        }
        catch { }
        // rejeitado: explica o motivo e como corrigir
        if (rascunho.Situacao == "Rejeitada" && rascunho.CStat > 0)
            Shown += (_, _) => Ui.Erros.Rejeicao(this, "Por que foi rejeitado — e como corrigir",
                rascunho.CStat, rascunho.Motivo);
    }

    /// <summary>CT-e de Substituição: mesmos dados do original + documento referenciado.</summary>
    public NovoConhecimentoForm(AppSettings settings, CteArmazenado original, bool substituicao)
        : this(settings)
    {
        // The original's key becomes the reference; Carregar below also copies the original's
        // number, which is replaced right after.
        _substituindoChave = original.Chave;
        Text = $"CT-e de Substituição — substitui o nº {original.Numero}/{original.Serie}";
        try
        {
            var emissao = JsonSerializer.Deserialize<CteEmissao>(original.DadosJson);
            if (emissao is not null) Carregar(emissao);   // mantém todos os dados do original
        }
        catch { }
        // número do novo CT-e: o próximo disponível (a partir do último usado na série)
        Destravar(_numero);
        _numero.Value = Math.Clamp((int)ProximoNumeroCte((int)_serie.Value), 1, (int)_numero.Maximum);
        Travar(_numero);
        // motivo da substituição + o tipo do tomador a corrigir (rejeição 726)
        Shown += (_, _) =>
        {
            using var f = new SubstituicaoForm(_settings, original);
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                _subChaveAnulacao = f.ChaveAnulacao;
                _subAlteraTomador = f.AlteraTomador;
            }
        };
    }

    /// <summary>Repõe os campos a partir de uma emissão já montada (rascunho ou substituição).</summary>
    private void Carregar(CteEmissao e)
    {
        // Suspends CFOP suggestions because the UFs restored below would otherwise swap the saved
        // CFOP for an internal or interstate one.
        _suspenderCfopAuto = true;
        Destravar(_numero);
        _numero.Value = Math.Clamp(e.Numero, 1, (int)_numero.Maximum);
        Travar(_numero);
        Destravar(_serie);
        _serie.Value = Math.Clamp(e.Serie, 1, 999);
        Travar(_serie);
        // A default (unset) date is replaced by the current time.
        _emissao.Value = e.DataEmissao == default ? DateTime.Now : e.DataEmissao;
        SelecionarCfop(e.Cfop);
        // Assigned without _natOpSetProg, so the TextChanged handler marks the nature as manual
        // and later CFOP changes will not overwrite the restored text.
        if (!string.IsNullOrWhiteSpace(e.NaturezaOperacao)) _natOp.Text = e.NaturezaOperacao;
        _tipoServ.SelectedIndex = Math.Clamp(e.TipoServico, 0, 4);
        _tomador.SelectedIndex = Math.Clamp(e.Tomador, 0, 4);
        // The saved "Outros" participant is restored even when another tomador is selected;
        // AtualizarTomadorOutros then shows it only for index 4.
        _tomadorParty = e.TomadorOutros;
        if (e.TomadorOutros is { } tom) _lblTomadorParty.Text = tom.RazaoSocial + "  (" + tom.DocumentoFormatado + ")";
        AtualizarTomadorOutros();
        _globalizado.Checked = e.Globalizado;

        _remetente = e.Remetente;
        if (e.Remetente is { } rem)
            _lblRem.Text = rem.RazaoSocial + "  (" + rem.DocumentoFormatado + ")";
        _destinatario = e.Destinatario;
        if (e.Destinatario is { } dest)
            _lblDest.Text = dest.RazaoSocial + "  (" + dest.DocumentoFormatado + ")";
        _expedidor = e.Expedidor;
        if (e.Expedidor is { } exp) _lblExped.Text = exp.RazaoSocial + "  (" + exp.DocumentoFormatado + ")";
        _recebedor = e.Recebedor;
        if (e.Recebedor is { } rec) _lblReceb.Text = rec.RazaoSocial + "  (" + rec.DocumentoFormatado + ")";

        // The date is enabled only when the saved emission has a delivery forecast; otherwise the
        // checkbox keeps its current state.
        if (e.PrevisaoEntrega is { } prev)
        {
            _temPrevisao.Checked = true;
            _previsao.Value = prev;
            _previsao.Enabled = true;
        }

        _munIni.Text = e.MunIni; _codMunIni.Text = e.CodMunIni; _ufIni.SelectedItem = NuloSeVazio(e.UfIni);
        _munFim.Text = e.MunFim; _codMunFim.Text = e.CodMunFim; _ufFim.SelectedItem = NuloSeVazio(e.UfFim);
        // Each Add raises ListChanged, which sets the total and lets the amount to receive and the
        // ICMS base follow it.
        _componentes.Clear();
        foreach (var c in e.Componentes) _componentes.Add(c);   // recalcula o total
        // Applied after the components so a saved amount to receive overrides the value that
        // followed the total; a saved zero leaves that value in place.
        if (e.ValorReceber > 0) _vRec.Text = e.ValorReceber.ToString("N2");

        _proPred.Text = e.ProdutoPredominante;
        _outCat.Text = e.OutrasCaracteristicasCarga;
        // Zero is shown as an empty field. An empty field counts as fillable for
        // RecalcularCargaDosDocs, while a loaded non-zero value does not match _vCargaAuto and is
        // kept.
        _vCarga.Text = e.ValorCarga == 0 ? "" : e.ValorCarga.ToString("N2");
        _peso.Text = e.PesoKg == 0 ? "" : e.PesoKg.ToString("N2");
        if (!string.IsNullOrWhiteSpace(e.UnidadeMedida)) _unid.SelectedItem = e.UnidadeMedida;
        if (!string.IsNullOrWhiteSpace(e.TipoMedida)) _tpMed.Text = e.TipoMedida;
        // Only the first extra measure is shown, and Montar writes back at most one.
        if (e.MedidasExtras.Count > 0)
        {
            var med = e.MedidasExtras[0];
            if (!string.IsNullOrWhiteSpace(med.Unidade)) _unid2.SelectedItem = med.Unidade;
            _tpMed2.Text = med.TipoMedida;
            _qtd2.Text = med.Quantidade == 0 ? "" : med.Quantidade.ToString("N2");
        }

        // Selecting the payment form runs AtualizarFormaPagamento, which clears the billing fields
        // when the form is "Pago"; that is why the invoice and installments are restored after it.
        _formaPgto.SelectedItem = string.IsNullOrWhiteSpace(e.FormaPagamento) ? "A Pagar" : e.FormaPagamento;
        _faturaNum.Text = e.FaturaNumero;
        _faturaVOrig.Text = e.FaturaValorOriginal == 0 ? "" : e.FaturaValorOriginal.ToString("N2");
        _faturaDesc.Text = e.FaturaDesconto == 0 ? "" : e.FaturaDesconto.ToString("N2");
        _faturaVLiq.Text = e.FaturaLiquido == 0 ? "" : e.FaturaLiquido.ToString("N2");
        _duplicatas.Clear();
        foreach (var d in e.Duplicatas) _duplicatas.Add(d);

        _docs.Clear();
        foreach (var d in e.Documentos) _docs.Add(d);
        _rntrc.Text = e.Rntrc;
        // The ICMS fields are restored only for regime 3, where the CST list exists; the CST is
        // matched by the two-digit code that starts each item.
        if (_settings.Empresa.RegimeTributario == 3)
        {
            for (int i = 0; i < _icmsCst.Items.Count; i++)
                if (_icmsCst.Items[i] is string s && s.StartsWith(e.IcmsCst)) { _icmsCst.SelectedIndex = i; break; }
            _icmsBc.Text = e.IcmsBaseCalculo == 0 ? "" : e.IcmsBaseCalculo.ToString("N2");
            _icmsAliq.Text = e.IcmsAliquota == 0 ? "" : e.IcmsAliquota.ToString("N2");
            _icmsRed.Text = e.IcmsReducaoBase == 0 ? "" : e.IcmsReducaoBase.ToString("N2");
            _icmsValor.Text = e.IcmsValor == 0 ? "" : e.IcmsValor.ToString("N2");
        }
        _obs.Text = e.Observacoes;
        _suspenderCfopAuto = false;    // daqui em diante o CFOP volta a sugerir ao mexer nas UFs
    }

    /// <summary>
    /// Lays out the header fields at fixed coordinates; the local L and C helpers add a label or a
    /// CampoHost-wrapped field straight onto the panel.
    /// </summary>
    private Panel ConstruirTopo()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 290, BackColor = UiTheme.Card, Padding = new Padding(18, 8, 18, 6) };
        Label L(string t, int x, int y)
        { var l = new Label { Text = t, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextoSec }; p.Controls.Add(l); return l; }
        void C(Control c, int larg, int x, int y)
        { p.Controls.Add(new CampoHost(c, larg) { Location = new Point(x, y) }); }

        L("Número", 18, 44); C(_numero, 100, 140, 40);
        L("Série", 260, 44); C(_serie, 74, 305, 40);
        L("Emissão", 420, 44); C(_emissao, 124, 490, 40);
        L("CFOP", 18, 82); C(_cfop, 660, 140, 78);
        L("Natureza da Operação", 18, 120); C(_natOp, 620, 180, 116);
        L("Tomador do Serviço", 18, 158); C(_tomador, 172, 140, 154);
        // The "Outros" participant label and its search button sit right of the tomador combo, and
        // are hidden unless index 4 is chosen.
        _lblTomadorParty.Location = new Point(322, 160);
        _lblTomadorParty.Size = new Size(290, 20);
        _btnTomadorParty = BtnBuscar(616, 154, SelecionarTomadorParty);
        L("Situação", 690, 158); C(_situacao, 150, 760, 154);
        p.Controls.AddRange([_lblTomadorParty, _btnTomadorParty]);
        // Called now that the button exists, so the initial selection (index 3) hides the label
        // and the button.
        AtualizarTomadorOutros();
        L("Tipo de Serviço", 18, 196); C(_tipoServ, 300, 140, 192);

        // <Rem> / <Dest> — linha única
        var gRem = new GroupBox
        {
            Text = "  Remetente  ", Location = new Point(18, 234), Size = new Size(465, 52),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        _lblRem.Location = new Point(12, 22); _lblRem.Size = new Size(390, 20);
        gRem.Controls.AddRange([_lblRem, BtnBuscar(420, 18, SelecionarRemetente)]);

        var gDest = new GroupBox
        {
            Text = "  Destinatário  ", Location = new Point(500, 234), Size = new Size(465, 52),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        _lblDest.Location = new Point(12, 22); _lblDest.Size = new Size(390, 20);
        gDest.Controls.AddRange([_lblDest, BtnBuscar(420, 18, SelecionarDestinatario)]);

        p.Controls.AddRange([gRem, gDest]);
        // marca Remetente e Destinatário como obrigatórios
        Label Asterisco(int x)
        {
            var t = new Label
            {
                Text = "*", AutoSize = true, ForeColor = Color.Firebrick,
                Font = new Font("Segoe UI Semibold", 11f), BackColor = UiTheme.Card,
                Location = new Point(x, 229),
            };
            p.Controls.Add(t); t.BringToFront(); return t;
        }
        Asterisco(96);   // Remetente
        Asterisco(590);  // Destinatário
        // A one-pixel line docked at the bottom separates the header from the tabs.
        p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        return p;
    }

    // ============================================================ Corpo com abas

    private Control ConstruirCorpo()
    {
        // Body panel: a Fill tab control with a totals bar docked below it.
        var fundo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(14, 6, 14, 4) };
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 5) };
        tabs.TabPages.Add(AbaNotas());
        tabs.TabPages.Add(AbaCarga());
        tabs.TabPages.Add(AbaServicos());
        tabs.TabPages.Add(AbaTributacao());
        tabs.TabPages.Add(AbaCobranca());
        tabs.TabPages.Add(AbaRodoviario());
        tabs.TabPages.Add(AbaAdicionais());
        // Icons are matched to the tabs through the slug and glyph pairs, in the same order as the
        // tabs were added.
        Abas.AplicarIconesArquivo(tabs,     // aba ganha o ícone do próprio arquivo da aba
            ("tab-nfe", Glyph.Documento, UiTheme.IcoAzul),
            ("tab-carga", Glyph.Caixa, UiTheme.IcoAmbar),
            ("tab-servicos", Glyph.Dinheiro, UiTheme.IcoVerde),
            ("tab-tributacao", Glyph.Imposto, UiTheme.IcoVerde),
            ("tab-cobranca", Glyph.Dinheiro, UiTheme.IcoAmbar),
            ("tab-rodoviario", Glyph.Veiculo, UiTheme.IcoTeal),
            ("tab-adicionais", Glyph.Relatorio, UiTheme.IcoSlate));

        // barra de totais abaixo das abas
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.FromArgb(244, 246, 249) };
        // The bar is added after the tabs, so it docks to the bottom first and the tabs fill the
        // remaining height.
        barra.Controls.Add(new Label { Text = "Valor Total da Prestação do Serviço:", AutoSize = true, Location = new Point(12, 14) });
        _vTotPrest.Location = new Point(240, 8);
        barra.Controls.Add(_vTotPrest);
        barra.Controls.Add(new Label { Text = "Valor Total a Receber:", AutoSize = true, Location = new Point(360, 14) });
        // The amount to receive sits in the bar so it stays visible and editable from any tab.
        _vRec.Location = new Point(500, 11);
        barra.Controls.Add(_vRec);
        barra.Controls.Add(new Label
        {
            Text = "*  Campos obrigatórios para transmitir", AutoSize = true, Location = new Point(640, 16),
            ForeColor = Color.Firebrick, Font = new Font("Segoe UI", 8.5f),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        });

        fundo.Controls.Add(tabs);
        fundo.Controls.Add(barra);
        return fundo;
    }

    private TabPage AbaNotas()
    {
        // Documents tab: the globalizado checkbox, four action buttons and a read-only grid bound
        // to _docs.
        var p = new TabPage("Documentos") { BackColor = Color.White, Padding = new Padding(10) };
        _globalizado.Location = new Point(12, 10);
        _globalizado.ForeColor = UiTheme.Texto;
        p.Controls.Add(_globalizado);
        Req(p, "Documentos referenciados pelo CT-e — informe ao menos um (ou marque \"CT-e Globalizado\" acima):", 12, 40);

        // botões: verde (adicionar) e vermelho (remover)
        var btnAdd = new Button
        {
            Text = "  Adicionar documento", Image = Icones.Obter("act-novo", Glyph.Novo, UiTheme.IcoVerde, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Standard,
            Location = new Point(12, 66), Width = 200, Height = 34,
            Font = new Font("Segoe UI Semibold", 9f),
        };
        // Passing null opens the document dialog in add mode.
        btnAdd.Click += (_, _) => AbrirDocumento(null);
        var btnEdit = new Button
        { Text = "  Editar", Location = new Point(220, 68), Width = 110, Height = 30, FlatStyle = FlatStyle.Standard,  Image = Icones.Obter("act-editar", Glyph.Config, UiTheme.HeaderAzul, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft };
        // Edits only when a row is current; the bound item is the DocRef itself, so the dialog
        // receives the stored instance.
        btnEdit.Click += (_, _) =>
        {
            if (_gridDocs.CurrentRow?.DataBoundItem is DocRef atual) AbrirDocumento(atual);
        };
        var btnDel = new Button
        { Text = "  Remover", Location = new Point(340, 68), Width = 120, Height = 30, FlatStyle = FlatStyle.Standard,  Image = Icones.Obter("act-excluir", Glyph.Excluir, Color.Firebrick, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft };
        // Removing a row updates the grid through the BindingList; the recalculation returns early
        // when no NF-e remain, so the cargo fields keep their last values.
        btnDel.Click += (_, _) =>
        {
            if (_gridDocs.CurrentRow?.DataBoundItem is DocRef atual)
            {
                _docs.Remove(atual);
                RecalcularCargaDosDocs();   // remover NF-e atualiza valor/peso do CT-e
            }
        };
        var btnXml = new Button
        {
            Text = "  Importar NF-e (XML/PDF)", Image = Icones.Obter("act-importar", Glyph.Importar, UiTheme.IcoAzul, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Standard,
            Location = new Point(472, 66), Width = 200, Height = 34,
            Font = new Font("Segoe UI Semibold", 9f),
        };
        btnXml.Click += (_, _) => ImportarXmlNfe();
        p.Controls.AddRange([btnAdd, btnEdit, btnDel, btnXml]);

        // grade de documentos — dentro de uma borda arredondada
        _gridDocs = new DataGridView { AutoGenerateColumns = false, ReadOnly = true, Dock = DockStyle.Fill };
        GridStyler.Moderno(_gridDocs);
        _gridDocs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo do documento", DataPropertyName = "TipoDescricao", Width = 240 });
        _gridDocs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Documento", DataPropertyName = "Resumo", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _gridDocs.DataSource = _docs;
        // duplo clique no documento abre o cadastro (Editar)
        _gridDocs.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && _gridDocs.Rows[e.RowIndex].DataBoundItem is DocRef d) AbrirDocumento(d);
        };
        // Anchored on all four sides so the grid grows with the window.
        var boxDocs = new PainelRedondo
        {
            Location = new Point(12, 112), Size = new Size(946, 480),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            Padding = new Padding(2),
        };
        boxDocs.Controls.Add(_gridDocs);
        p.Controls.Add(boxDocs);
        return p;
    }

    /// <summary>Adiciona/edita UM documento via DocumentoReferenciadoForm.
    /// Regras: só 1 documento de Complementar/Substituição por CTe; chave não repete.</summary>
    private void AbrirDocumento(DocRef? existente)
    {
        // A cancelled dialog, or one that returns no Resultado, leaves the list untouched.
        using var f = new DocumentoReferenciadoForm(existente);
        if (f.ShowDialog(this) != DialogResult.OK || f.Resultado is not { } novo) return;

        // Example: the list already holds a CteSubstituicao and the user adds a CteComplementado,
        // so the add is refused; the document being edited is excluded through ReferenceEquals so
        // it does not conflict with itself.
        bool ComplementaOuSubstitui(TipoDocRef t) => t is TipoDocRef.CteComplementado or TipoDocRef.CteSubstituicao;
        if (ComplementaOuSubstitui(novo.Tipo) && _docs.Any(d => !ReferenceEquals(d, existente) && ComplementaOuSubstitui(d.Tipo)))
        {
            Aviso("Um CT-e só pode referenciar UM documento de complementação ou substituição.");
            return;
        }
        // Only keys that reduce to 44 digits are checked for repeats; comparing digits alone makes
        // a formatted key match the same key stored without separators.
        string ch = SoDig(novo.Chave);
        if (ch.Length == 44 && _docs.Any(d => !ReferenceEquals(d, existente) && SoDig(d.Chave) == ch))
        {
            Aviso("Esta chave já foi adicionada.");
            return;
        }
        // Edits replace the item in place so the row keeps its position; if the original is no
        // longer in the list, nothing is added.
        if (existente is not null)
        {
            int i = _docs.IndexOf(existente);
            if (i >= 0) _docs[i] = novo;   // edição
        }
        else _docs.Add(novo);
        RecalcularCargaDosDocs();
    }

    /// <summary>
    /// Imports any number of NF-e files. Each file runs in its own try, so one unreadable file is
    /// listed as a failure without stopping the others.
    /// </summary>
    private void ImportarXmlNfe()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "NF-e (XML ou PDF)|*.xml;*.pdf|XML de NF-e (*.xml)|*.xml|PDF/DANFE (*.pdf)|*.pdf|Todos|*.*",
            Multiselect = true,
            Title = "Selecione a(s) NF-e (XML ou PDF)",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // add counts new documents only; keys that already exist are skipped silently and are not
        // counted as failures.
        int add = 0;
        decimal totalPeso = 0;
        var falhas = new List<string>();
        UseWaitCursor = true;          // ampulheta durante a leitura (PDF pode levar alguns segundos)
        try
        {
            foreach (var caminho in dlg.FileNames)
            {
                try
                {
                    if (caminho.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // PDF: dados da DANFE e chaves encontradas no arquivo
                        var dPdf = NfeChave.DadosDePdf(caminho);
                        // A PDF may hold several keys; when the key scan finds none, the key read
                        // from the DANFE data is used instead.
                        var chavesPdf = NfeChave.ChavesDePdf(caminho);          // pode ser mais de uma por PDF
                        if (chavesPdf.Count == 0 && dPdf.Chave.Length == 44) chavesPdf.Add(dPdf.Chave);
                        if (chavesPdf.Count == 0)
                        { falhas.Add(Path.GetFileName(caminho) + " (não foi possível ler a chave; talvez seja imagem sem código de barras legível — mande o XML)"); continue; }
                        foreach (var ch in chavesPdf)
                        {
                            // Skips a key whose digits already match an existing document.
                            if (_docs.Any(x => SoDig(x.Chave) == ch)) continue;  // já existe
                            var novo = new DocRef { Tipo = TipoDocRef.NFe, Chave = ch };
                            // Only the key equal to the DANFE's own key receives value, product
                            // and NCM; other keys found in the same PDF are added with the key
                            // alone, and no weight comes from a PDF.
                            if (ch == dPdf.Chave) { novo.Valor = dPdf.Valor; novo.ProdutoDescricao = dPdf.Produto; novo.Ncm = dPdf.Ncm; }
                            _docs.Add(novo);
                            add++;
                        }
                        // Runs once per PDF, even when all of its keys were already present, and
                        // fills only the parties still empty.
                        PreencherParticipantesDaDanfe(dPdf);
                    }
                    else
                    {
                        var d = NfeChave.DadosDeArquivo(caminho);
                        // XML documents carry value, weight, NCM and product; a duplicate key is
                        // skipped, and only a key whose length is not 44 counts as a failure.
                        if (d.Chave.Length == 44 && !_docs.Any(x => SoDig(x.Chave) == d.Chave))
                        {
                            _docs.Add(new DocRef
                            {
                                Tipo = TipoDocRef.NFe, Chave = d.Chave,
                                Valor = d.Valor, PesoKg = d.Peso, Ncm = d.Ncm, ProdutoDescricao = d.Produto,
                            });
                            totalPeso += d.Peso;
                            add++;
                        }
                        else if (d.Chave.Length != 44) falhas.Add(Path.GetFileName(caminho) + " (chave de NF-e não encontrada)");
                    }
                }
                catch (Exception ex) { falhas.Add(Path.GetFileName(caminho) + " (" + ex.Message + ")"); }
            }
        }
        finally { UseWaitCursor = false; }
        // The cargo fields are recalculated once after the whole batch, and only when at least one
        // document was added.
        if (add > 0) RecalcularCargaDosDocs();

        // Any failure shows the count with the list of unread files, as a warning if something was
        // imported or an error if nothing was; a batch made only of duplicates shows no message.
        if (falhas.Count > 0)
            MessageBox.Show(this, add + " chave(s) importada(s).\n\nNão foi possível ler:\n- "
                + string.Join("\n- ", falhas), "Importar NF-e", MessageBoxButtons.OK,
                add > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
        else if (add > 0)
            MessageBox.Show(this, add + " nota(s) importada(s) com sucesso.", "Importar NF-e",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Soma o valor e o peso dos documentos (NF-e) na carga e usa como produto predominante
    /// a descrição de maior valor somado entre as NF-e.
    /// Só mexe em campos "automáticos" — não sobrescreve algo que o usuário editou à mão.</summary>
    private void RecalcularCargaDosDocs()
    {
        // Only NF-e documents count; other document types never change the cargo fields.
        var notas = _docs.Where(d => d.Tipo == TipoDocRef.NFe).ToList();
        if (notas.Count == 0) return;

        decimal valorTotal = notas.Sum(d => d.Valor);
        decimal pesoTotal = notas.Sum(d => d.PesoKg);
        // Example: A "Soja" 10.000, B "Milho" 4.000, C "Soja" 2.000 gives Soja 12.000 against
        // Milho 4.000, so Soja wins; on a tie, the stable sort keeps the product that appears
        // first.
        string? produtoPredominante = notas.Where(d => d.ProdutoDescricao.Length > 0)
                              .GroupBy(d => d.ProdutoDescricao)
                              .Select(g => (Produto: g.Key, Valor: g.Sum(d => d.Valor)))
                              .OrderByDescending(x => x.Valor)
                              .Select(x => x.Produto)
                              .FirstOrDefault();

        if (valorTotal > 0)
        {
            string atual = _vCarga.Text.Trim();
            // Overwrites only an empty field or one still equal to the last automatic value. If
            // 10.000,00 was filled automatically and the user typed 9.500, that value stays;
            // comparing parsed decimals makes "10000" equal "10.000,00".
            if (atual.Length == 0 || (_vCargaAuto.HasValue && ParseMoeda(_vCarga.Text) == _vCargaAuto.Value))
            { _vCarga.Text = valorTotal.ToString("N2"); _vCargaAuto = valorTotal; }
        }
        if (pesoTotal > 0)
        {
            string atual = _peso.Text.Trim();
            // Same rule for the weight: the total replaces the field only while it is empty or
            // still holds the previous automatic total.
            if (atual.Length == 0 || (_pesoAuto.HasValue && ParseMoeda(_peso.Text) == _pesoAuto.Value))
            { _peso.Text = pesoTotal.ToString("N2"); _pesoAuto = pesoTotal; }
        }
        if (produtoPredominante is { Length: > 0 })
        {
            string pp = _proPred.Text.Trim();
            // The product is compared as trimmed text with the last automatic product, so any
            // manual edit freezes it.
            if (pp.Length == 0 || pp == _proPredAuto) { _proPred.Text = produtoPredominante; _proPredAuto = produtoPredominante; }
        }
    }

    private void Aviso(string msg) =>
        MessageBox.Show(this, msg, "Documentos referenciados", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Keeps only digit characters and turns null into an empty string, so keys and IBGE codes
    /// compare without dots, spaces or dashes.
    /// </summary>
    private static string SoDig(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Linha "Rótulo*": rótulo + asterisco colado à
    /// direita do RÓTULO (em vermelho), reposicionado quando o rótulo muda de tamanho.</summary>
    private static void Req(Control host, string texto, int x, int y)
    {
        // o asterisco vermelho fica FIXO em 10pt — um marcador de obrigatório não pode encolher junto.
        var font = UiTheme.FonteBase;
        var lbl = new Label { Text = texto, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextoSec, Font = font };
        host.Controls.Add(lbl);
        var star = new Label
        {
            Text = " *", AutoSize = true, ForeColor = Color.Firebrick,
            Font = new Font("Segoe UI Semibold", 10f), BackColor = Color.Transparent,
        };
        host.Controls.Add(star);
        star.BringToFront();
        void Posiciona() => star.Location = new Point(lbl.Right - 3, y);
        lbl.SizeChanged += (s, _) => Posiciona();
        Posiciona();
    }

    /// <summary>Rótulo de campo (ex.: "Produto Predominante") com asterisco vermelho colado ao
    /// rótulo quando o campo é obrigatório.</summary>
    private static void LblR(Control host, string texto, int x, int y, bool obrig)
    {
        var lbl = new Label { Text = texto, AutoSize = true, Location = new Point(x, y + 7), ForeColor = UiTheme.TextoSec, Font = UiTheme.FonteBase };
        host.Controls.Add(lbl);
        if (!obrig) return;
        var star = new Label
        {
            Text = " *", AutoSize = true, ForeColor = Color.Firebrick,
            Font = new Font("Segoe UI Semibold", 10f), BackColor = Color.Transparent,
        };
        host.Controls.Add(star);
        star.BringToFront();
        void Posiciona() => star.Location = new Point(lbl.Right - 3, y + 6);
        lbl.SizeChanged += (s, _) => Posiciona();
        Posiciona();
    }

    // ============================================================ Aba Carga

    private TabPage AbaCarga()
    {
        // The fields marked as required here (product, value, weight) are the same ones that
        // CamposObrigatoriosFaltando checks.
        var p = new TabPage("Carga") { BackColor = Color.White, Padding = new Padding(12) };
        LblR(p, "Produto Predominante", 12, 22, true);
        p.Controls.Add(new CampoHost(_proPred, 300) { Location = new Point(200, 22) });
        LblR(p, "Unidade", 522, 22, false);
        p.Controls.Add(new CampoHost(_unid, 90) { Location = new Point(582, 22) });
        LblR(p, "Tipo de Medida", 700, 22, false);
        p.Controls.Add(new CampoHost(_tpMed, 160) { Location = new Point(810, 22) });

        LblR(p, "Valor da Carga (R$)", 12, 68, true);
        p.Controls.Add(new CampoHost(_vCarga, 150) { Location = new Point(200, 68) });
        LblR(p, "Peso / Quantidade", 380, 68, true);
        p.Controls.Add(new CampoHost(_peso, 150) { Location = new Point(520, 68) });

        LblR(p, "Outras características da carga", 12, 114, false);
        p.Controls.Add(new CampoHost(_outCat, 400) { Location = new Point(240, 114) });

        LblR(p, "2ª medida (opcional)", 12, 160, false);
        p.Controls.Add(new CampoHost(_unid2, 90) { Location = new Point(200, 160) });
        p.Controls.Add(new CampoHost(_tpMed2, 160) { Location = new Point(300, 160) });
        LblR(p, "Qtd.", 480, 160, false);
        p.Controls.Add(new CampoHost(_qtd2, 120) { Location = new Point(530, 160) });
        return p;
    }

    // ============================================================ Aba Serviços

    private TabPage AbaServicos()
    {
        // Services tab: the journey of the service and the components that make up its value.
        var p = new TabPage("Serviços") { BackColor = Color.White, Padding = new Padding(10) };

        // Percurso da prestação (origem e destino)
        var gPerc = new GroupBox
        {
            Text = "  Percurso  ", Location = new Point(10, 8), Size = new Size(786, 102),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        LblR(gPerc, "Origem - Município", 12, 24, true);
        gPerc.Controls.Add(new CampoHost(_munIni, 200) { Location = new Point(150, 24) });
        // The lambda hands the picker the three fields of one end of the journey, so origin and
        // destination reuse the same method.
        gPerc.Controls.Add(BtnBuscar(358, 27, () => PickMunicipio(_munIni, _codMunIni, _ufIni)));
        LblR(gPerc, "Cód.IBGE", 398, 24, false);
        gPerc.Controls.Add(new CampoHost(_codMunIni, 92) { Location = new Point(462, 24) });
        LblR(gPerc, "UF", 568, 24, false);
        gPerc.Controls.Add(new CampoHost(_ufIni, 70) { Location = new Point(596, 24) });

        LblR(gPerc, "Destino - Município", 12, 66, true);
        gPerc.Controls.Add(new CampoHost(_munFim, 200) { Location = new Point(150, 66) });
        gPerc.Controls.Add(BtnBuscar(358, 69, () => PickMunicipio(_munFim, _codMunFim, _ufFim)));
        LblR(gPerc, "Cód.IBGE", 398, 66, false);
        gPerc.Controls.Add(new CampoHost(_codMunFim, 92) { Location = new Point(462, 66) });
        LblR(gPerc, "UF", 568, 66, false);
        gPerc.Controls.Add(new CampoHost(_ufFim, 70) { Location = new Point(596, 66) });

        // The UF is read through a lambda, so the resolver sees the UF selected at the moment it
        // runs, not at setup time.
        MunicipioAuto.AutoResolver(_munIni, _codMunIni, () => _ufIni.Text);
        MunicipioAuto.AutoResolver(_munFim, _codMunFim, () => _ufFim.Text);

        // Componentes do valor da prestação
        Req(p, "Componentes do valor da prestação:", 10, 116);
        _gridComp = new DataGridView { AutoGenerateColumns = false, ReadOnly = true, Dock = DockStyle.Fill };
        GridStyler.Moderno(_gridComp);
        _gridComp.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Nome", HeaderText = "Componente", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // The value column is formatted as currency using the current culture; the grid is
        // read-only, so components are changed only with the buttons.
        _gridComp.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Valor", HeaderText = "Valor", Width = 150, DefaultCellStyle = { Format = "C2", Alignment = DataGridViewContentAlignment.MiddleRight } });
        _gridComp.Columns[1].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        _gridComp.DataSource = _componentes;
        var boxComp = new PainelRedondo
        {
            Location = new Point(10, 130), Size = new Size(560, 160),
            Padding = new Padding(2),
        };
        boxComp.Controls.Add(_gridComp);

        var nomeComp = new TextBox { Width = 180, PlaceholderText = "Nome (ex.: Frete)" };
        var hostNome = new CampoHost(nomeComp, 180) { Location = new Point(590, 130) };
        var valComp = new CampoMoeda { Width = 180 };
        var hostValor = new CampoHost(valComp, 180) { Location = new Point(590, 160) };

        var btnAdd = new Button { Text = "Adicionar", Location = new Point(590, 194), Width = 90, FlatStyle = FlatStyle.Standard };
        // A blank name adds nothing; an unreadable value parses as 0, so a zero component can be
        // added. Each add refreshes the totals through ListChanged.
        btnAdd.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nomeComp.Text)) return;
            _componentes.Add(new ComponenteValor(nomeComp.Text.Trim(), ParseMoeda(valComp.Text)));
            nomeComp.Clear(); valComp.Clear();
        };
        var btnDel = new Button { Text = "Remover", Location = new Point(684, 194), Width = 86, FlatStyle = FlatStyle.Standard };
        btnDel.Click += (_, _) =>
        {
            if (_gridComp.CurrentRow?.DataBoundItem is ComponenteValor x) _componentes.Remove(x);
        };

        p.Controls.AddRange([gPerc, boxComp, hostNome, hostValor, btnAdd, btnDel]);
        return p;
    }

    // ============================================================ Aba Tributação

    private TabPage AbaTributacao()
    {
        // Regime 3 is treated as the normal regime. Any other regime shows only a notice, which
        // leaves the ICMS fields empty and makes Montar send CST "00", zeros and SimplesNacional
        // true.
        var p = new TabPage("Tributação") { BackColor = Color.White, Padding = new Padding(10) };
        bool regimeNormal = _settings.Empresa.RegimeTributario == 3;

        var gTrib = new GroupBox
        {
            Text = "  Tributação do ICMS  ", Location = new Point(10, 10), Size = new Size(786, 100),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        void Lbl(string texto, int x, int y)
        { gTrib.Controls.Add(new Label { Text = texto, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextoSec }); }
        void Cap(Control campo, int larg, int x, int y)
        { gTrib.Controls.Add(new CampoHost(campo, larg) { Location = new Point(x, y) }); }

        if (!regimeNormal)
        {
            gTrib.Controls.Add(new Label
            {
                Text = "Tributação automática pelo Simples Nacional (CSOSN 90) — nada a preencher.",
                AutoSize = true, Location = new Point(14, 34), ForeColor = UiTheme.TextoSec,
            });
        }
        else
        {
            // Each item starts with its two-digit CST, which IcmsCstSelecionado and Carregar read
            // back.
            _icmsCst.Items.AddRange(["00 - Tributação normal do ICMS", "20 - Com redução de base de cálculo",
                "40 - Isenta", "41 - Não tributada", "51 - Diferimento",
                "60 - ICMS cobrado por ST anteriormente", "90 - Outros"]);
            _icmsCst.SelectedIndex = 0;
            Lbl("CST:", 14, 25); Cap(_icmsCst, 290, 56, 20);
            Lbl("Base de Cálculo:", 360, 25); Cap(_icmsBc, 130, 470, 20);
            Lbl("% Red. BC:", 610, 25); Cap(_icmsRed, 80, 682, 20);
            Lbl("Alíquota %:", 14, 59); Cap(_icmsAliq, 100, 90, 54);
            Lbl("Valor do ICMS:", 200, 59); Cap(_icmsValor, 130, 300, 54);
            // Changing the CST, base, rate or reduction recomputes the ICMS value; the value field
            // has no handler, so a hand-typed value stays only until one of the other four
            // changes.
            _icmsCst.SelectedIndexChanged += (_, _) => RecalcularTotalIcms();
            _icmsBc.TextChanged += (_, _) => RecalcularTotalIcms();
            _icmsAliq.TextChanged += (_, _) => RecalcularTotalIcms();
            _icmsRed.TextChanged += (_, _) => RecalcularTotalIcms();
            RecalcularTotalIcms();
        }
        p.Controls.Add(gTrib);
        // The IBS/CBS box is built and then filled with the current component total.
        p.Controls.Add(ConstruirBoxIbsCbs());
        AtualizarIbsCbs(_componentes.Sum(c => c.Valor));
        return p;
    }

    private GroupBox ConstruirBoxIbsCbs()
    {
        // Lb uses _ibsBox, which is assigned just below and before the first call.
        void Lb(string t, int x, int y)
        {
            _ibsBox!.Controls.Add(new Label
            {
                Text = t, AutoSize = true, Location = new Point(x, y),
                ForeColor = UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5f),
            });
        }
        // Visibility starts from the settings and is refreshed on each AtualizarIbsCbs call.
        _ibsBox = new GroupBox
        {
            Text = "  Reforma Tributária — IBS / CBS  ", Location = new Point(10, 122), Size = new Size(786, 150),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul, Visible = _settings.IbsCbs.Usar,
        };
        Lb("Base de cálculo (valor da prestação):", 16, 30);
        _ibsBase = ValorIbs(270, 27, 11f);
        _ibsBase.ForeColor = UiTheme.HeaderAzul;
        Lb("IBS Estadual", 16, 66);
        _ibsUf = ValorIbs(16, 84, 10f);
        Lb("IBS Municipal", 210, 66);
        _ibsMun = ValorIbs(210, 84, 10f);
        Lb("CBS", 404, 66);
        _ibsCbs = ValorIbs(404, 84, 10f);
        _ibsBox.Controls.Add(new Panel { Location = new Point(576, 60), Size = new Size(1, 52), BackColor = UiTheme.Borda });
        Lb("Total IBS + CBS", 596, 66);
        _ibsTot = new Label
        {
            Text = "R$ 0,00", AutoSize = true, Location = new Point(596, 82),
            Font = new Font("Segoe UI Semibold", 14f), ForeColor = UiTheme.HeaderAzul,
        };
        _ibsBox.Controls.Add(_ibsTot);
        _ibsAviso = new Label
        {
            Text = "", AutoSize = true, Location = new Point(16, 122),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = UiTheme.Ambar,
        };
        _ibsBox.Controls.Add(_ibsAviso);
        return _ibsBox;
    }

    // ============================================================ Aba Cobrança

    private TabPage AbaCobranca()
    {
        var p = new TabPage("Cobrança") { BackColor = Color.White, Padding = new Padding(10) };

        // Fatura
        var gFat = new GroupBox
        {
            Text = "  Fatura  ", Location = new Point(10, 8), Size = new Size(600, 80),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        void Lbl(Control host, string texto, int x, int y)
        { host.Controls.Add(new Label { Text = texto, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextoSec }); }
        void Cap(Control host, Control campo, int larg, int x, int y)
        { host.Controls.Add(new CampoHost(campo, larg) { Location = new Point(x, y) }); }

        Lbl(gFat, "Número", 12, 22); Cap(gFat, _faturaNum, 150, 12, 40);
        Lbl(gFat, "Valor Original", 182, 22); Cap(gFat, _faturaVOrig, 120, 182, 40);
        Lbl(gFat, "Desconto", 322, 22); Cap(gFat, _faturaDesc, 120, 322, 40);
        Lbl(gFat, "Valor Líquido", 462, 22); Cap(gFat, _faturaVLiq, 120, 462, 40);

        // Forma de pagamento do frete
        Lbl(p, "Forma de pagamento do frete:", 632, 22);
        // The guards keep the list from being filled twice and default the selection to index 1 (A
        // Pagar).
        if (_formaPgto.Items.Count == 0) _formaPgto.Items.AddRange(["Pago", "A Pagar", "Outros"]);
        if (_formaPgto.SelectedIndex < 0) _formaPgto.SelectedIndex = 1;   // A Pagar
        Cap(p, _formaPgto, 150, 632, 42);

        // Duplicatas — grade dentro de uma borda arredondada
        Lbl(p, "Duplicatas / Parcelas:", 10, 96);
        _gridDup = new DataGridView { AutoGenerateColumns = false, ReadOnly = true, Dock = DockStyle.Fill };
        GridStyler.Moderno(_gridDup);
        _gridDup.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Numero", HeaderText = "Número", Width = 210 });
        _gridDup.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Vencimento", HeaderText = "Vencimento", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = { Format = "dd/MM/yyyy" } });
        _gridDup.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Valor", HeaderText = "Valor", Width = 140, DefaultCellStyle = { Format = "C2", Alignment = DataGridViewContentAlignment.MiddleRight } });
        _gridDup.Columns[2].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        _gridDup.DataSource = _duplicatas;
        var boxDup = new PainelRedondo
        {
            Location = new Point(10, 118), Size = new Size(560, 210),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom,
            Padding = new Padding(2),
        };
        boxDup.Controls.Add(_gridDup);

        // inputs à direita — cada um com o rótulo pequeno em cima;
        // os botões "Adicionar" e "Remover" ficam nessa coluna, abaixo do Valor
        Lbl(p, "Número da parcela", 590, 116);
        var num = new TextBox { Width = 190, PlaceholderText = "ex.: 001" };
        var hostNum = new CampoHost(num, 190) { Location = new Point(590, 134) };
        Lbl(p, "Vencimento", 590, 176);
        // The mask shows dd/MM/yyyy; the initial text is today's date written as digits only,
        // which the mask then displays with its slashes.
        var venc = new MaskedTextBox { Mask = "00/00/0000", Width = 112, TextAlign = HorizontalAlignment.Center, Text = DateTime.Today.ToString("ddMMyyyy") };
        var hostVenc = new CampoHost(venc, 112) { Location = new Point(590, 194) };
        Lbl(p, "Valor", 590, 236);
        var val = new CampoMoeda { Width = 190 };
        var hostVal = new CampoHost(val, 190) { Location = new Point(590, 254) };

        var btnAdd = new Button
        {
            Text = "  Adicionar", Location = new Point(590, 300), Width = 190, Height = 32,
            FlatStyle = FlatStyle.Standard, Image = Icones.Obter("act-novo", Glyph.Novo, UiTheme.IcoVerde, 16),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        btnAdd.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(num.Text)) return;
            // A date that does not exist, such as 31/02, fails to parse, so the user is warned and
            // focus returns to the field.
            if (!DateTime.TryParseExact(venc.Text, "dd/MM/yyyy", CultureInfo.CurrentCulture,
                DateTimeStyles.None, out var dv))
            { MessageBox.Show("Informe a data de vencimento no formato dd/mm/aaaa.", "Vencimento", MessageBoxButtons.OK, MessageBoxIcon.Warning); venc.Focus(); return; }
            // Only the number and value are cleared after adding, so the due date stays for the
            // next installment.
            _duplicatas.Add(new Duplicata(num.Text.Trim(), dv, ParseMoeda(val.Text)));
            num.Clear(); val.Clear();
        };
        var btnDel = new Button
        {
            Text = "  Remover", Location = new Point(590, 340), Width = 190, Height = 32,
            FlatStyle = FlatStyle.Standard, Image = Icones.Obter("act-excluir", Glyph.Excluir, Color.Firebrick, 16),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        btnDel.Click += (_, _) =>
        {
            if (_gridDup.CurrentRow?.DataBoundItem is Duplicata x) _duplicatas.Remove(x);
        };

        p.Controls.AddRange([gFat, boxDup, hostNum, hostVenc, hostVal, btnAdd, btnDel]);
        // The same controls are kept in _camposCobranca so AtualizarFormaPagamento can enable or
        // disable them together.
        _camposCobranca.AddRange([gFat, boxDup, hostNum, hostVenc, hostVal, btnAdd, btnDel]);

        // Wired after the list is filled; the direct call applies the current selection at once.
        _formaPgto.SelectedIndexChanged += (_, _) => AtualizarFormaPagamento();
        AtualizarFormaPagamento();
        return p;
    }

    // ============================================================ Aba Rodoviário (CT-e 4.00)

    private TabPage AbaRodoviario()
    {
        var p = new TabPage("Rodoviário") { BackColor = Color.White, Padding = new Padding(10) };
        // The RNTRC starts with the company's value from the constructor and is required for
        // transmission.
        LblR(p, "RNTRC do transportador:", 10, 12, true);
        p.Controls.Add(new CampoHost(_rntrc, 180) { Location = new Point(190, 12) });
        p.Controls.Add(new Label
        {
            Text = "Obs.: no CT-e 4.00, os dados de veículos e condutores são informados no MDF-e.",
            AutoSize = true, Location = new Point(10, 54), ForeColor = Color.Gray,
        });
        return p;
    }

    // ============================================================ Aba Adicionais

    private TabPage AbaAdicionais()
    {
        var p = new TabPage("Adicionais") { BackColor = Color.White, Padding = new Padding(10) };

        _temPrevisao.Location = new Point(12, 14);
        // The date is editable only while the checkbox is checked; Carregar sets both directly
        // when a forecast was saved.
        _temPrevisao.CheckedChanged += (_, _) => _previsao.Enabled = _temPrevisao.Checked;
        _previsao.Location = new Point(230, 12);
        p.Controls.AddRange([_temPrevisao, _previsao]);

        // Expedidor — opcional, OBRIGATÓRIO quando o Tomador é o Expedidor (regra da 630)
        var gExp = new GroupBox
        {
            Text = "  Expedidor (opcional)  ", Location = new Point(12, 48), Size = new Size(560, 54),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        _lblExped.Location = new Point(12, 22); _lblExped.Size = new Size(392, 20);
        // Clearing returns the expedidor to null and to the placeholder text, so it is left out of
        // the emission.
        var limpaExp = BtnLimpar(452, 18, () => { _expedidor = null; _lblExped.Text = "(nenhum selecionado)"; });
        gExp.Controls.AddRange([_lblExped, limpaExp, BtnBuscar(516, 18, SelecionarExpedidor)]);

        // Recebedor — opcional, OBRIGATÓRIO quando o Tomador é o Recebedor (regra da 630)
        var gRec = new GroupBox
        {
            Text = "  Recebedor (opcional)  ", Location = new Point(12, 110), Size = new Size(560, 54),
            Font = UiTheme.FonteBase, ForeColor = UiTheme.HeaderAzul,
        };
        _lblReceb.Location = new Point(12, 22); _lblReceb.Size = new Size(392, 20);
        var limpaRec = BtnLimpar(452, 18, () => { _recebedor = null; _lblReceb.Text = "(nenhum selecionado)"; });
        gRec.Controls.AddRange([_lblReceb, limpaRec, BtnBuscar(516, 18, SelecionarRecebedor)]);
        p.Controls.AddRange([gExp, gRec]);

        p.Controls.Add(new Label
        {
            Text = "Observações / Informações de interesse do fisco:", AutoSize = true,
            Location = new Point(12, 176),
        });
        // The borderless notes box fills a rounded panel whose padding draws the frame around it.
        _obs.BorderStyle = BorderStyle.None;
        _obs.Dock = DockStyle.Fill;
        var boxObs = new PainelRedondo
        {
            Location = new Point(12, 198), Size = new Size(620, 96),
            Padding = new Padding(8, 6, 8, 6),
        };
        boxObs.Controls.Add(_obs);
        p.Controls.Add(boxObs);
        return p;
    }

    // ============================================================ Rodapé

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(240, 243, 247) };
        // Builds each footer button and adds it to the panel; positions are set afterwards by
        // Posiciona.
        Button mk(string txt, string glyph, string slug, Color cor, Action onClick)
        {
            var b = new Button
            {
                Text = "  " + txt, Image = Icones.Obter(slug, glyph, cor, 18), TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Standard, Width = 160, Height = 32, Top = 9,
            };
            b.Click += (_, _) => onClick();
            p.Controls.Add(b);
            return b;
        }
        var bGravar = mk("Gravar (Rascunho)", Glyph.Salvar, "act-salvar", UiTheme.HeaderAzul, Gravar);
        var bTrans = mk("Transmitir à SEFAZ", Glyph.Enviar, "act-transmitir", Color.SeaGreen, Transmitir);
        var bFechar = mk("Fechar", Glyph.Cancelar, "act-fechar", Color.Firebrick, Close);
        // Gravar and Transmitir stay on the left, and Fechar is kept 12 pixels from the right edge
        // on every resize.
        void Posiciona()
        {
            bGravar.Left = 12;
            bTrans.Left = 182;
            bFechar.Left = p.Width - bFechar.Width - 12;
        }
        p.Resize += (_, _) => Posiciona(); Posiciona();
        return p;
    }

    /// <summary>Usa emitente (→ remetente) e destinatário da DANFE do PDF para preencher
    /// automaticamente os participantes do frete, quando ainda não escolhidos.</summary>
    private void PreencherParticipantesDaDanfe(DanfeDados d)
    {
        // Nothing to match when the DANFE has neither CNPJ.
        if (d.EmitCnpj.Length == 0 && d.DestCnpj.Length == 0) return;

        var repoCli = new ClienteRepositorio();
        // Loads the whole client list once per call and matches the normalized stored document
        // against the CNPJ as read from the DANFE.
        var clientes = repoCli.Listar();
        Cliente? Procurar(string cnpj) =>
            cnpj.Length == 0 ? null :
            clientes.FirstOrDefault(c => Core.Utils.Documentos.Normalizar(c.CpfCnpj) == cnpj);

        // Only a party not yet chosen is filled. A matched remetente also sets the origin
        // municipality, which can swap the CFOP through the UF handler.
        if (_remetente is null)
        {
            var c = Procurar(d.EmitCnpj);
            if (c is not null)
            {
                _remetente = c;
                _lblRem.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
                if (!string.IsNullOrWhiteSpace(c.Municipio)) { _munIni.Text = c.Municipio; _codMunIni.Text = c.CodMunicipio; _ufIni.SelectedItem = NuloSeVazio(c.Uf); }
            }
        }
        if (_destinatario is null)
        {
            var c = Procurar(d.DestCnpj);
            if (c is not null)
            {
                _destinatario = c;
                _lblDest.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
                if (!string.IsNullOrWhiteSpace(c.Municipio)) { _munFim.Text = c.Municipio; _codMunFim.Text = c.CodMunicipio; _ufFim.SelectedItem = NuloSeVazio(c.Uf); }
            }
        }
        // Tomador segue a modalidade do frete da DANFE: 0 = emitente (remetente); 1 = destinatário
        if (d.ModFrete == 0) _tomador.SelectedIndex = 0;
        else if (d.ModFrete == 1) _tomador.SelectedIndex = 3;
    }

    /// <summary>
    /// A chosen remetente also sets the origin municipality, code and UF when the client has a
    /// municipality; a new UF can then swap the CFOP.
    /// </summary>
    private void SelecionarRemetente()
    {
        using var f = new ClientesForm(selecionarParaLancamento: true);
        if (f.ShowDialog(this) == DialogResult.OK && f.ClienteSelecionado is { } c)
        {
            _remetente = c;
            _lblRem.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
            if (!string.IsNullOrWhiteSpace(c.Municipio)) { _munIni.Text = c.Municipio; _codMunIni.Text = c.CodMunicipio; _ufIni.SelectedItem = NuloSeVazio(c.Uf); }
        }
    }

    /// <summary>
    /// Same as the remetente, but it sets the destination of the journey.
    /// </summary>
    private void SelecionarDestinatario()
    {
        using var f = new ClientesForm(selecionarParaLancamento: true);
        if (f.ShowDialog(this) == DialogResult.OK && f.ClienteSelecionado is { } c)
        {
            _destinatario = c;
            _lblDest.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
            if (!string.IsNullOrWhiteSpace(c.Municipio)) { _munFim.Text = c.Municipio; _codMunFim.Text = c.CodMunicipio; _ufFim.SelectedItem = NuloSeVazio(c.Uf); }
        }
    }

    /// <summary>
    /// Expedidor and recebedor never touch the journey; they only matter for validation and the
    /// emission.
    /// </summary>
    private void SelecionarExpedidor()
    {
        using var f = new ClientesForm(selecionarParaLancamento: true);
        if (f.ShowDialog(this) == DialogResult.OK && f.ClienteSelecionado is { } c)
        {
            _expedidor = c;
            _lblExped.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
        }
    }

    private void SelecionarRecebedor()
    {
        using var f = new ClientesForm(selecionarParaLancamento: true);
        if (f.ShowDialog(this) == DialogResult.OK && f.ClienteSelecionado is { } c)
        {
            _recebedor = c;
            _lblReceb.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
        }
    }

    /// <summary>
    /// The previous total is read from the label before it is overwritten, so fields still showing
    /// it can follow the new total.
    /// </summary>
    private void RecalcularTotais()
    {
        decimal totAnterior = ParseMoeda(_vTotPrest.Text);
        decimal totPrest = _componentes.Sum(c => c.Valor);
        _vTotPrest.Text = "R$ " + totPrest.ToString("N2");
        AtualizarIbsCbs(totPrest);
        // vazio ou ainda com o total anterior: o campo acompanha o total; um valor que o usuário mudou fica
        bool Acompanha(TextBox t) => ParseMoeda(t.Text) is var v && (v == 0 || v == totAnterior);
        // se o frete não é pago diretamente, o valor a receber acompanha o total
        // (a regra SEFAZ exige vRec = vCTe quando a forma de pagamento não é "pago")
        if (!FretePago && Acompanha(_vRec)) _vRec.Text = totPrest.ToString("N2");
        // empresa do Regime Normal: Base de Cálculo do ICMS acompanha o total (o usuário ajusta depois)
        if (_settings.Empresa.RegimeTributario == 3 && totPrest > 0 && Acompanha(_icmsBc))
            _icmsBc.Text = totPrest.ToString("N2");
    }

    // ============================================================ Montagem / validação / gravação

    private CteEmissao Montar()
    {
        // Reads every control once and returns a new CteEmissao; the total is summed from the
        // components again rather than parsed from the label.
        var total = _componentes.Sum(c => c.Valor);
        // Example for ValorReceber: freight "A Pagar" with the field blank sends the total;
        // freight "Pago" always sends 0 whatever the field shows.
        var e = new CteEmissao
        {
            Numero = (int)_numero.Value,
            Serie = (int)_serie.Value,
            NaturezaOperacao = _natOp.Text.Trim(),
            DataEmissao = _emissao.Value,
            Cfop = CfopSelecionado,
            TipoServico = _tipoServ.SelectedIndex < 0 ? 0 : _tipoServ.SelectedIndex,
            Tomador = _tomador.SelectedIndex,
            TomadorOutros = _tomadorParty,
            Globalizado = _globalizado.Checked,
            Remetente = _remetente,
            Destinatario = _destinatario,
            Expedidor = _expedidor,
            Recebedor = _recebedor,
            PrevisaoEntrega = _temPrevisao.Checked ? _previsao.Value.Date : (DateTime?)null,
            CodMunIni = _codMunIni.Text.Trim(), MunIni = _munIni.Text.Trim(), UfIni = _ufIni.Text,
            CodMunFim = _codMunFim.Text.Trim(), MunFim = _munFim.Text.Trim(), UfFim = _ufFim.Text,
            ValorTotalPrestacao = total,
            // Valor a Receber: se o frete é PAGO direto não aparece; caso contrário usa o campo (ou o total por padrão)
            ValorReceber = FretePago ? 0
                : ParseMoeda(_vRec.Text) == 0 ? total : ParseMoeda(_vRec.Text),
            Componentes = _componentes.ToList(),
            ProdutoPredominante = _proPred.Text.Trim(),
            OutrasCaracteristicasCarga = _outCat.Text.Trim(),
            ValorCarga = ParseMoeda(_vCarga.Text),
            PesoKg = ParseMoeda(_peso.Text),
            UnidadeMedida = _unid.Text,
            TipoMedida = string.IsNullOrWhiteSpace(_tpMed.Text) ? "PESO BRUTO" : _tpMed.Text.Trim(),
            MedidasExtras = ParseMoeda(_qtd2.Text) > 0
                ? [new MedidaCarga(_unid2.Text, _tpMed2.Text.Trim(), ParseMoeda(_qtd2.Text))]
                : [],
            FormaPagamento = _formaPgto.SelectedItem?.ToString() ?? "A Pagar",
            FaturaNumero = _faturaNum.Text.Trim(),
            FaturaValorOriginal = ParseMoeda(_faturaVOrig.Text),
            FaturaDesconto = ParseMoeda(_faturaDesc.Text),
            FaturaLiquido = ParseMoeda(_faturaVLiq.Text),
            Duplicatas = _duplicatas.ToList(),
            Documentos = _docs.ToList(),
            ChavesNFe = _docs.Where(d => d.Tipo == TipoDocRef.NFe).Select(d => d.Chave).ToList(),
            Rntrc = _rntrc.Text.Trim(),
            SimplesNacional = _settings.Empresa.RegimeTributario != 3,
            IcmsCst = IcmsCstSelecionado(),
            IcmsBaseCalculo = ParseMoeda(_icmsBc.Text),
            IcmsAliquota = ParseMoeda(_icmsAliq.Text),
            IcmsValor = ParseMoeda(_icmsValor.Text),
            IcmsReducaoBase = ParseMoeda(_icmsRed.Text),
            Observacoes = _obs.Text.Trim(),
            TipoCte = string.IsNullOrEmpty(_substituindoChave) ? 0 : 3,
            ChaveReferenciada = _substituindoChave,
            ChaveAnulacao = _subChaveAnulacao,
            AlteraTomador = _subAlteraTomador,
        };
        // The instance is passed on and may be changed afterwards; EmitirComRetryDuplicidade
        // updates its number and date.
        return e;
    }

    /// <summary>Checa os campos marcados com * (obrigatórios para transmitir) e devolve a lista do que falta.</summary>
    private List<string> CamposObrigatoriosFaltando(CteEmissao e)
    {
        // Each missing item becomes a readable message in display order; an empty list means
        // transmission can go ahead.
        var f = new List<string>();

        // endereço do emitente (SUA EMPRESA — Configurações) — exigido antes mesmo do destinatário
        var emp = _settings.Empresa;
        // The company's own address is checked first: street, district, municipality, and an IBGE
        // code with 7 digits.
        if (string.IsNullOrWhiteSpace(emp.Logradouro) || string.IsNullOrWhiteSpace(emp.Bairro)
            || string.IsNullOrWhiteSpace(emp.Municipio) || SoDig(emp.CodigoMunicipio).Length != 7)
            f.Add("Endereço da SUA EMPRESA (emitente) incompleto — preencha logradouro, bairro e município em Configurações → Endereço");

        if (e.Remetente is null) f.Add("Remetente");
        else if (EnderecoIncompleto(e.Remetente))
            f.Add("Endereço do REMETENTE incompleto (logradouro, bairro e município) — complete o cadastro do cliente");
        if (e.Destinatario is null) f.Add("Destinatário");
        else if (EnderecoIncompleto(e.Destinatario))
            f.Add("Endereço do DESTINATÁRIO incompleto (logradouro, bairro e município) — complete o cadastro do cliente");
        // Only tomador 4 needs the extra participant; the address is checked only when that
        // participant exists.
        if (e.Tomador == 4 && e.TomadorOutros is null)
            f.Add("Tomador (opção \"Outros\" selecionada, mas sem participante)");
        else if (e.Tomador == 4 && EnderecoIncompleto(e.TomadorOutros!))
            f.Add("Endereço do TOMADOR incompleto (logradouro, bairro e município)");

        // Expedidor/Recebedor — cruciais para várias consistências à SEFAZ (regras 630)
        if (e.Tomador == 1 && e.Expedidor is null)
            f.Add("Expedidor — obrigatório quando o Tomador é o Expedidor (aba Adicionais)");
        if (e.Tomador == 2 && e.Recebedor is null)
            f.Add("Recebedor — obrigatório quando o Tomador é o Recebedor (aba Adicionais)");
        // Se preencheu Expedidor/Recebedor, o endereço deles precisa estar completo
        if (e.Expedidor is { } exp && EnderecoIncompleto(exp))
            f.Add("Endereço do EXPEDIDOR incompleto (logradouro, bairro e município) — complete o cadastro ou remova o Expedidor (aba Adicionais)");
        if (e.Recebedor is { } rec && EnderecoIncompleto(rec))
            f.Add("Endereço do RECEBEDOR incompleto (logradouro, bairro e município) — complete o cadastro ou remova o Recebedor (aba Adicionais)");

        // CFOP e natureza da operação
        if (string.IsNullOrWhiteSpace(e.Cfop)) f.Add("CFOP");
        if (string.IsNullOrWhiteSpace(e.NaturezaOperacao)) f.Add("Natureza da operação");

        // Percurso obrigatório (IBGE 7 dígitos + nome)
        if (SoDig(e.CodMunIni).Length != 7 || string.IsNullOrWhiteSpace(e.MunIni))
            f.Add("Município de ORIGEM da prestação (aba Serviços)");
        if (SoDig(e.CodMunFim).Length != 7 || string.IsNullOrWhiteSpace(e.MunFim))
            f.Add("Município de DESTINO da prestação (aba Serviços)");
        if (e.ValorTotalPrestacao <= 0) f.Add("Valor da prestação — inclua ao menos um componente (aba Serviços)");

        // Carga obrigatória
        if (string.IsNullOrWhiteSpace(e.ProdutoPredominante)) f.Add("Produto predominante (aba Carga)");
        if (e.ValorCarga <= 0) f.Add("Valor da carga (aba Carga)");
        if (e.PesoKg <= 0) f.Add("Peso / quantidade da carga (aba Carga)");

        // RNTRC obrigatório (use ISENTO se não tiver)
        if (string.IsNullOrWhiteSpace(e.Rntrc)) f.Add("RNTRC (aba Rodoviário) — use \"ISENTO\" se não tiver");

        // documentos referenciados (ao menos um, ou globalizado) — exigência do fisco
        if (!e.Globalizado && e.Documentos.Count == 0)
            f.Add("Ao menos um documento referenciado (aba Documentos) — ou marque \"CT-e Globalizado\"");
        // A Simples Nacional company is never asked for ICMS data; in the normal regime, CSTs 40,
        // 41 and 51 need no base or rate.
        bool cstExige = !e.SimplesNacional && e.IcmsCst is not ("40" or "41" or "51");
        if (cstExige && (e.IcmsBaseCalculo <= 0 || e.IcmsAliquota <= 0))
            f.Add("Tributação do ICMS: base de cálculo e alíquota (aba Serviços)");
        return f;
    }

    /// <summary>Endereço "mínimo" para o CT-e: logradouro, bairro e município com IBGE 7 dígitos.</summary>
    private static bool EnderecoIncompleto(Cliente c)
        => string.IsNullOrWhiteSpace(c.Logradouro)
           || string.IsNullOrWhiteSpace(c.Bairro)
           || string.IsNullOrWhiteSpace(c.Municipio)
           || SoDig(c.CodMunicipio).Length != 7;

    /// <summary>
    /// Needs a non-null remetente and destinatário: Gravar checks both and Transmitir's validation
    /// demands them. DadosJson keeps the whole emission for the draft constructor to reload.
    /// </summary>
    private CteArmazenado MontarRegistro(CteEmissao e) => new()
    {
        Numero = e.Numero,
        Serie = e.Serie,
        DataEmissao = e.DataEmissao.ToString("yyyy-MM-dd"),
        TomadorNome = _tomador.Text,
        RemetenteNome = e.Remetente.RazaoSocial,
        DestinatarioNome = e.Destinatario.RazaoSocial,
        DestinatarioDoc = e.Destinatario.CpfCnpj,
        MunicipioFim = e.MunFim,
        UfFim = e.UfFim,
        ValorPrestacao = (double)e.ValorTotalPrestacao,
        ValorReceber = (double)e.ValorReceber,
        DadosJson = JsonSerializer.Serialize(e),
        Ambiente = (int)_settings.Ambiente,
    };

    private void Gravar()
    {
        // A draft needs only both parties; the remaining required fields are checked only when
        // transmitting.
        var e = Montar();

        // ao menos com remetente e destinatário podemos guardar o rascunho
        if (e.Remetente is null || e.Destinatario is null)
        {
            MessageBox.Show(this, "Para gravar o rascunho, selecione ao menos o Remetente e o Destinatário.",
                "Gravar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The XML is built even for a draft; if building it throws, the error is shown and
            // nothing is saved.
            var svc = new CteEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs);
            var xml = svc.MontarXml(e);
            var reg = MontarRegistro(e);
            reg.Situacao = "Em Digitação";
            reg.XmlAssinado = xml.OuterXml;
            if (_editandoId > 0)
            {
                reg.Id = _editandoId;
                _repo.Atualizar(reg);
            }
            else
            {
                _repo.Inserir(reg);
            }
            MessageBox.Show(this, "Conhecimento gravado como rascunho (Em Digitação).", "Gravar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closes with OK so the caller can tell that something was saved.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Ui.Erros.Excecao(this, "Erro ao gravar", ex);
        }
    }

    private void Transmitir()
    {
        var e = Montar();
        // Validation runs before the certificate check, so missing fields are reported first.
        var faltando = CamposObrigatoriosFaltando(e);
        if (faltando.Count > 0)
        {
            Ui.Dialogo.Aviso(this, "Faltam alguns campos",
                "Antes de transmitir, complete os itens abaixo:",
                "•  " + string.Join("\n•  ", faltando));
            return;
        }
        // Either a certificate file or a serial/thumbprint is enough to go on.
        if (string.IsNullOrWhiteSpace(_settings.CertificadoArquivo)
            && string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint))
        {
            MessageBox.Show(this, "Configure o certificado digital (Sistema ▸ Configurações) antes de transmitir.",
                "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Set inside the try so the finally block always restores the cursor.
            UseWaitCursor = true;
            var svc = new CteEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs);
            // The retry can change e.Numero and e.DataEmissao, and the record is built from e
            // afterwards, so the stored number matches the one that was emitted.
            var res = EmitirComRetryDuplicidade(svc, e);

            var reg = MontarRegistro(e);
            reg.Chave = res.Chave;
            reg.CStat = res.CStat;
            reg.Motivo = res.Motivo;
            reg.Protocolo = res.Protocolo;
            reg.XmlAssinado = res.XmlAssinado;
            reg.XmlAutorizado = res.XmlAutorizado;
            // Both outcomes are stored: a rejected record is kept as "Rejeitada", which the draft
            // constructor can reopen.
            reg.Situacao = res.Autorizado ? "Autorizada" : "Rejeitada";
            if (_editandoId > 0)
            {
                reg.Id = _editandoId;
                _repo.Atualizar(reg);
            }
            else
            {
                _repo.Inserir(reg);
            }

            // só avança o último número da série principal, e apenas em produção
            if (res.Autorizado && _settings.Ambiente == TipoAmbiente.Producao && (int)_serie.Value == _settings.SerieCte && e.Numero > _settings.UltimoNumeroCte)
            {
                _settings.UltimoNumeroCte = e.Numero;
                _settings.Salvar();
            }

            if (res.Autorizado)
            {
                Ui.Dialogo.Sucesso(this, "CT-e autorizado!",
                    $"O CT-e nº {e.Numero} foi autorizado pela SEFAZ.",
                    "Protocolo:  " + res.Protocolo + "\nChave:  " + res.Chave);
                EnviarAoTomadorAutomatico(res.XmlAutorizado, e.Numero, res.Chave);
            }
            else Ui.Erros.Rejeicao(this, "CT-e não autorizado", res.CStat, res.Motivo);

            // The form closes with OK after both authorization and rejection, since a record was
            // saved in either case.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Ui.Erros.Excecao(this, "Erro na transmissão", ex);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>Envio automático pós-autorização (se a opção estiver ligada nas
    /// Configurações ▸ E-mail). Falhas são silenciosas — não atrapalham o fluxo
    /// de emissão.</summary>
    private void EnviarAoTomadorAutomatico(string? xmlAutorizado, int numero, string? chave)
    {
        try
        {
            // Returns quietly unless email is configured, automatic sending is enabled and there
            // is an authorized XML.
            if (!_settings.Email.Configurado || !_settings.Email.EnviarAutomaticoAoTomador) return;
            if (string.IsNullOrWhiteSpace(xmlAutorizado)) return;
            var dacte = DacteExtractor.DeConteudo(xmlAutorizado);
            // The tomador's email from the DACTE data is preferred, then the destinatário's; with
            // neither, no email is sent.
            var para = !string.IsNullOrWhiteSpace(dacte.Tomador.Email)
                ? dacte.Tomador.Email
                : (!string.IsNullOrWhiteSpace(dacte.Destinatario.Email) ? dacte.Destinatario.Email : "");
            if (string.IsNullOrWhiteSpace(para)) return;

            // The XML attachment name uses the number and the digits of the key; the PDF is
            // generated from the same parsed data.
            var anexos = new List<EmailService.Anexo>
            {
                new($"CTe-{numero}-{new string((chave ?? "").Where(char.IsDigit).ToArray())}.xml", Encoding.UTF8.GetBytes(xmlAutorizado)),
                new($"DACTE-{numero}.pdf", DactePdf.Gerar(dacte)),
            };
            var assunto = $"CT-e nº {numero} — {_settings.Empresa.RazaoSocial}";
            new EmailService(_settings.Email).Enviar(para, assunto,
                _settings.Email.CorpoPadrao, anexos);
        }
        catch { /* silencioso */ }
    }

    /// <summary>
    /// Emite; enquanto a SEFAZ rejeitar por duplicidade (cStat 204 ou 539),
    /// reemite o MESMO documento com o próximo número livre da série e a data atual
    /// (até 30 tentativas).
    /// </summary>
    private CteEmissaoResultado EmitirComRetryDuplicidade(CteEmissaoService svc, CteEmissao e)
    {
        // The environment restricts MaiorNumero to numbers already stored for the same
        // environment.
        int ambiente = (int)_settings.Ambiente;
        var res = svc.Emitir(e);
        for (int tentativa = 0; (res.CStat == 539 || res.CStat == 204) && tentativa < 30; tentativa++)
        {
            // Example: number 50 rejected while the largest stored is 57, so the next try uses 58;
            // with a largest of 40, it uses 51. With the 30 retries, there are at most 31 calls.
            e.Numero = Math.Max(e.Numero + 1, _repo.MaiorNumero(e.Serie, ambiente) + 1);
            e.DataEmissao = DateTime.Now;
            res = svc.Emitir(e);
        }
        return res;
    }

    // ============================ widgets auxiliares

    private static Label LabelParticipante() => new()
    {
        Text = "(nenhum selecionado)", AutoSize = false, ForeColor = Color.DimGray,
    };

    private static TextBox Moeda() => new CampoMoeda { Width = 120 };

    /// <summary>
    /// The list has no blank item, which is why NuloSeVazio null is used to clear a selection.
    /// </summary>
    private static ComboBox Uf()
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        foreach (var uf in ListaUi.Ufs) c.Items.Add(uf);
        return c;
    }
    /// <summary>
    /// Icon-only search button that runs the given action on click.
    /// </summary>
    private Button BtnBuscar(int x, int y, Action onClick)
    {
        var b = new Button { Image = Icones.Obter("act-buscar", Glyph.Pesquisar, UiTheme.HeaderAzul, 18), Width = 32, Height = 24, Location = new Point(x, y), FlatStyle = FlatStyle.Standard };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Botão "Limpar" (texto puro, menor) para anular uma seleção opcional.</summary>
    private Button BtnLimpar(int x, int y, Action onClick)
    {
        var b = new Button
        {
            Text = "Limpar", Width = 58, Height = 24, Location = new Point(x, y),
            FlatStyle = FlatStyle.Standard, Font = new Font("Segoe UI", 8f),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Próximo número de CT-e (maior já usado na série e no ambiente + 1).</summary>
    private decimal ProximoNumeroCte(int serie)
    {
        // Example: the series equals the configured one, the settings say 120 and the repository's
        // largest is 118, so the next number is 121; any other series uses the repository alone.
        var ambiente = (int)_settings.Ambiente;
        var doSettings = serie == _settings.SerieCte ? _settings.UltimoNumeroCte : 0;
        return Math.Max(_repo.MaiorNumero(serie, ambiente), doSettings) + 1;
    }

    /// <summary>Abre o seletor de municípios e preenche nome + IBGE + UF.</summary>
    private void PickMunicipio(TextBox nome, TextBox cod, ComboBox uf)
    {
        // The current UF is passed to the picker. Choosing a municipality fills name, code and UF,
        // and the new UF can then swap the CFOP.
        using var f = new MunicipioPickerForm(true, uf.SelectedItem?.ToString());
        if (f.ShowDialog(this) == DialogResult.OK && f.Selecionado is { } m)
        {
            nome.Text = m.Nome;
            cod.Text = m.CodIbge;
            uf.SelectedItem = m.Uf;
        }
    }

    /// <summary>Numerador travado: só leitura, sem setas e sem cursor.</summary>
    private static void Travar(NumericUpDown n)
    {
        // ReadOnly blocks typing, TabStop false skips the field with Tab, and disabling the first
        // child control turns off the arrows.
        n.ReadOnly = true;
        n.BackColor = Color.FromArgb(240, 242, 245);
        n.TabStop = false;
        if (n.Controls.Count > 0) n.Controls[0].Enabled = false;   // botões de subir/descer
        SemCaret(n);
    }

    /// <summary>
    /// Reverses read-only, colour and arrows so the value can be set before Travar locks it again.
    /// </summary>
    private static void Destravar(NumericUpDown n)
    {
        n.ReadOnly = false;
        n.BackColor = SystemColors.Window;
        if (n.Controls.Count > 0) n.Controls[0].Enabled = true;
    }

    /// <summary>Esconde o cursor de texto do controle (e de seus filhos) ao receber foco ou clique.</summary>
    static void SemCaret(Control c)
    {
        // sem o user32 (Mono, fora do Windows) o cursor só fica visível
        void Esconder() { try { if (c.IsHandleCreated) HideCaret(c.Handle); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { } }
        // The caret is hidden on focus and on each mouse step; IsHandleCreated keeps the call from
        // forcing the window to be created early.
        c.GotFocus += (_, _) => Esconder();
        c.MouseDown += (_, _) => Esconder();
        c.MouseUp += (_, _) => Esconder();
        c.Click += (_, _) => Esconder();
        // The recursion reaches child controls such as the text part of a NumericUpDown.
        foreach (Control filho in c.Controls) SemCaret(filho);
    }

    private void AtualizarTomadorOutros()
    {
        // The extra participant is shown only for index 4 (Outros).
        bool outros = _tomador.SelectedIndex == 4;
        _lblTomadorParty.Visible = outros;
        if (_btnTomadorParty is not null) _btnTomadorParty.Visible = outros;
    }

    /// <summary>
    /// A chosen client replaces the "Outros" participant; cancelling keeps the previous one.
    /// </summary>
    private void SelecionarTomadorParty()
    {
        using var f = new ClientesForm(selecionarParaLancamento: true);
        if (f.ShowDialog(this) == DialogResult.OK && f.ClienteSelecionado is { } c)
        {
            _tomadorParty = c;
            _lblTomadorParty.Text = c.RazaoSocial + "  (" + c.DocumentoFormatado + ")";
        }
    }

    /// <summary>
    /// Picks the item with the exact code; when none matches, the first item is chosen, and an
    /// empty list is left without a selection.
    /// </summary>
    private void SelecionarCfop(string codigo)
    {
        for (int i = 0; i < _cfop.Items.Count; i++)
            if (_cfop.Items[i] is CfopItem ci && ci.Codigo == codigo)
            { _cfop.SelectedIndex = i; return; }
        if (_cfop.Items.Count > 0) _cfop.SelectedIndex = 0;
    }

    /// <summary>Ao conhecer as duas UFs, troca o CFOP entre interno e interestadual
    /// (mesma família: 5353↔6353, 5932↔6932); a natureza acompanha a troca.</summary>
    private void AjustarCfopPorUf()
    {
        // Does nothing while Carregar runs, so a saved CFOP is restored exactly as it was.
        if (_suspenderCfopAuto) return;
        string? ufIni = _ufIni.SelectedItem?.ToString();
        string? ufFim = _ufFim.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(ufIni) || string.IsNullOrWhiteSpace(ufFim)) return;

        string cod = CfopSelecionado;
        // Only four-digit CFOPs that start with 5 or 6 are adjusted; any other typed code is left
        // as it is.
        if (cod.Length != 4 || cod[0] is not ('5' or '6')) return;   // só mexe em CFOP 5xxx/6xxx

        string ufEmp = _settings.Empresa.Uf;
        bool inter = !string.Equals(ufIni, ufFim, StringComparison.OrdinalIgnoreCase);

        string novo;
        // Example: company in SP, origin RJ and destination RJ gives 5932. Origin SP and
        // destination RJ with 5353 keeps the family and gives 6353.
        if (!string.IsNullOrWhiteSpace(ufEmp) && !string.Equals(ufIni, ufEmp, StringComparison.OrdinalIgnoreCase))
            novo = inter ? "6932" : "5932";                          // origem fora da UF da empresa
        else
        {
            // mesma família do CFOP atual; 932 volta para 353
            string fam = cod.EndsWith("932") ? "353" : cod[1..];
            novo = (inter ? "6" : "5") + fam;
        }
        if (novo == cod) return;

        // The suggested code is selected only if it exists in the list; otherwise the current CFOP
        // stays. Selecting it also updates the nature.
        for (int i = 0; i < _cfop.Items.Count; i++)
            if (_cfop.Items[i] is CfopItem ci && ci.Codigo == novo)
            { _cfop.SelectedIndex = i; return; }
    }

    /// <summary>Preenche a Natureza da Operação com a DESCRIÇÃO do CFOP
    /// na troca do CFOP. Texto digitado à mão (_natOpManual) não é tocado.</summary>
    private void AtualizarNaturezaPeloCfop()
    {
        // Once the user has edited the nature, CFOP changes no longer overwrite it.
        if (_natOpManual) return;
        string desc = DescricaoCfopAtual();
        if (string.IsNullOrWhiteSpace(desc)) return;
        // The flag wraps the assignment so the TextChanged handler does not mistake this change
        // for a user edit.
        _natOpSetProg = true;
        _natOp.Text = desc;
        _natOpSetProg = false;
    }

    /// <summary>
    /// A selected item gives its description directly. Typed text such as "5.353 - x" is reduced to
    /// "5353" and matched against the list; an unknown code gives an empty description.
    /// </summary>
    private string DescricaoCfopAtual()
    {
        if (_cfop.SelectedItem is CfopItem ci) return ci.Descricao;
        string cod = new(_cfop.Text.Where(char.IsDigit).ToArray());
        if (cod.Length >= 4)
            foreach (var o in _cfop.Items)
                if (o is CfopItem c && c.Codigo == cod[..4]) return c.Descricao;
        return "";
    }
    /// <summary>Campo só de leitura, sem caret piscando:
    /// ReadOnly precisa ser true (não enabled=false, isso apaga o texto).</summary>
    private static void TravarTexto(TextBox t)
    {
        // The text box stays read-only with grey background, skipped by Tab and without caret.
        t.ReadOnly = true;
        t.TabStop = false;
        t.BackColor = Color.FromArgb(240, 242, 245);
        SemCaret(t);
    }

    /// <summary>CFOP escolhido: do item da lista ou, se digitado à mão, dos primeiros 4 dígitos.</summary>
    private string CfopSelecionado
    {
        get
        {
            // Example: a typed "6.932" gives "6932". With fewer than four digits, the code falls
            // back to "5353".
            if (_cfop.SelectedItem is CfopItem ci) return ci.Codigo;
            // aceita "5.353", "5353" ou "5.353 - descrição" digitado livremente
            string so = new(_cfop.Text.Where(char.IsDigit).ToArray());
            return so.Length >= 4 ? so[..4] : "5353";
        }
    }

    /// <summary>
    /// Returns object so the result can go straight into a ComboBox SelectedItem.
    /// </summary>
    private static object? NuloSeVazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Example: "R$ 1.234,56" in a Brazilian culture drops "R$" and parses as 1234.56. If the
    /// current and the invariant culture both fail, the result is 0, so unreadable input counts as
    /// empty throughout the form.
    /// </summary>
    private static decimal ParseMoeda(string? s)
    {
        // o campo de moeda (CampoMoeda) traz o valor na cultura atual; tenta também a invariante
        s = (s ?? "").Replace("R$", "").Trim();
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var v)) return v;
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return 0m;
    }

    /// <summary>
    /// Adds the label to _ibsBox, so it may only be called after ConstruirBoxIbsCbs has created the
    /// box.
    /// </summary>
    private Label ValorIbs(int x, int y, float tam = 11f)
    {
        var l = new Label { Text = "R$ 0,00", AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI Semibold", tam), ForeColor = UiTheme.Texto };
        _ibsBox!.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Each tax is rounded to cents on its own and the rounded values are summed. Example: a total
    /// of 1.000,00 at 0,1% gives 1,00.
    /// </summary>
    private void AtualizarIbsCbs(decimal totalPrestacao)
    {
        string P(decimal p) => p.ToString("0.####", CultureInfo.CurrentCulture) + "%";
        if (_ibsBox is null) return;
        var o = _settings.IbsCbs;
        _ibsBox.Visible = o.Usar;
        if (!o.Usar) return;
        decimal iUf = Math.Round(totalPrestacao * o.AliqIbsUf / 100, 2);
        decimal iMun = Math.Round(totalPrestacao * o.AliqIbsMun / 100, 2);
        decimal c = Math.Round(totalPrestacao * o.AliqCbs / 100, 2);
        _ibsBase.Text = "R$ " + totalPrestacao.ToString("N2");
        _ibsUf.Text = $"R$ {iUf:N2}   ({P(o.AliqIbsUf)})";
        _ibsMun.Text = $"R$ {iMun:N2}   ({P(o.AliqIbsMun)})";
        _ibsCbs.Text = $"R$ {c:N2}   ({P(o.AliqCbs)})";
        _ibsTot.Text = "R$ " + (iUf + iMun + c).ToString("N2");
        // The warning colour is used only when all three rates are zero; otherwise the notice is
        // shown in the secondary text colour.
        bool zerado = o.AliqIbsUf == 0 && o.AliqIbsMun == 0 && o.AliqCbs == 0;
        _ibsAviso.Text = zerado
            ? "⚠  Alíquotas zeradas — preencha em Configurações ▸ Reforma."
            : "Em 2026 (transição) o IBS/CBS não soma no total do DFe.";
        _ibsAviso.ForeColor = zerado ? UiTheme.Ambar : UiTheme.TextoSec;
    }

    private string IcmsCstSelecionado()
    {
        // The first two characters of the item are the CST; no selection, as in the Simples
        // regime, gives "00".
        var sel = _icmsCst.SelectedItem as string ?? "";
        return sel.Length >= 2 ? sel.Substring(0, 2) : "00";
    }

    // ---------------------------------------------------------------- forma de pagamento

    private bool FretePago => _formaPgto.SelectedItem as string == "Pago";

    /// <summary>Frete PAGO apaga a cobrança (não vai fatura/duplicata, nem valor a receber —
    /// regra SEFAZ 791/797); os demais usam/sugerem o total como valor a receber.</summary>
    private void AtualizarFormaPagamento()
    {
        // "Pago" disables billing, clears the invoice fields and installments, and forces the
        // amount to receive to zero; cleared data is not restored when switching back.
        bool pago = FretePago;
        foreach (var c in _camposCobranca) c.Enabled = !pago;
        if (pago)
        {
            _vRec.Text = "0,00";
            _vRec.Enabled = false;
            _faturaNum.Text = _faturaVOrig.Text = _faturaDesc.Text = _faturaVLiq.Text = "";
            _duplicatas.Clear();
            return;
        }
        _vRec.Enabled = true;
        // On leaving "Pago", the amount to receive is refilled with the component total only while
        // it is zero.
        if (ParseMoeda(_vRec.Text) == 0)
            _vRec.Text = _componentes.Sum(c => c.Valor).ToString("N2");
    }

    // ---------------------------------------------------------------- CST ICMS

    /// <summary>
    /// Recalcula o ICMS quando o usuário pode editar alíquota/base (CST 00/02/20/51/70/90).
    /// CSTs com isenção total (40, 41) zeram os campos.
    /// </summary>
    private void RecalcularTotalIcms()
    {
        // CSTs 40 and 41 disable base, rate and value; 51 keeps the base but not the rate; the
        // reduction is editable only for 20 and 90. The later assignment of _icmsAliq.Enabled
        // overrides the first one.
        var cst = IcmsCstSelecionado();
        bool habilitado = cst is not ("40" or "41");
        _icmsBc.Enabled = _icmsAliq.Enabled = _icmsValor.Enabled = habilitado;

        // alíquota e % redução: editáveis só onde há ICMS de verdade
        bool temAliquota = cst is not ("40" or "41" or "51");
        _icmsAliq.Enabled = temAliquota;
        _icmsRed.Enabled = cst is "20" or "90";

        if (!habilitado)
        {
            _icmsBc.Text = ""; _icmsAliq.Text = ""; _icmsValor.Text = ""; _icmsRed.Text = "";
            return;
        }

        // meramente informativo no XML — o usuário edita livremente depois
        var bc = ParseMoeda(_icmsBc.Text);
        var aliq = ParseMoeda(_icmsAliq.Text);
        var red = ParseMoeda(_icmsRed.Text);
        _icmsValor.Text = (bc * (1 - red / 100) * aliq / 100).ToString("N2");
    }

    /// <summary>
    /// ToString supplies the text shown in the combo and used by its autocomplete, such as "5353 -
    /// description".
    /// </summary>
    private sealed record CfopItem(string Codigo, string Descricao)
    {
        public override string ToString() => Codigo + " - " + Descricao;
    }
}
