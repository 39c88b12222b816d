/*
 * Collects the data for a CT-e OS (modelo 67) in a Windows Forms dialog and turns it into a
 * CteOsEmissao through Montar. From that snapshot it either saves a draft or sends it through
 * CteOsEmissaoService, and in both cases Gravar stores the result in CteRepositorio. The tomador
 * tab ties the form to the client register, the Receita CNPJ lookup, the CEP lookup and IBGE
 * municipality resolution. The flag _preenchendo marks programmatic fills so that change and leave
 * handlers do not clear codes or start new lookups while fields are being written. The constructor
 * fills the combo lists first, then builds the panels, then loads any given data, and last calls
 * AtualizarFretamento so that enabled states match the loaded values.
 */
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;
/// <summary>Formulário do CT-e OS (modelo 67) — tomador + trajeto + serviço + rodoviário.</summary>
public sealed class NovoCteOsForm : JanelaBase
{
    /// <summary>
    /// List item for the CFOP combo; CfopCodigo and AtualizarNaturezaPeloCfop read it back through
    /// SelectedItem, and ToString gives the visible "code - description" text.
    /// </summary>
    private sealed record CfopItem(string Codigo, string Descricao)
    {
        public override string ToString() => Codigo + " - " + Descricao;
    }

    /// <summary>Grade de campos com rótulos fixos.</summary>
    private sealed class Grade
    {
        /// <summary>
        /// Left margin of every row, used as the x of the first label and by Sep and Nota.
        /// </summary>
        private const int L = 22;
        private readonly Control _host;
        /// <summary>
        /// Vertical cursor of the grid. Sep advances it by 28, Nota by 58 and Row by 56; callers
        /// also move it by hand after placing their own controls.
        /// </summary>
        public int Y;
        /// <summary>
        /// The same font measures the label width in Row and draws the label, so the asterisk and
        /// the column width line up with the drawn text.
        /// </summary>
        private static readonly Font FLbl = new("Segoe UI Semibold", 8f);
        /// <summary>Botões anexados à direita de cada campo.</summary>
        private readonly Dictionary<Control, Control[]> _anexos = new();
        public Grade(Control host, int y0 = 16) { _host = host; Y = y0; }
        public void Anexar(Control campo, params Control[] botoes)
            => _anexos[campo] = botoes;

        /// <summary>
        /// Section heading at the current Y; it takes one 28-pixel step.
        /// </summary>
        public void Sep(string t)
        {
            _host.Controls.Add(new Label { Text = t, AutoSize = true, Location = new Point(L, Y), Font = new Font("Segoe UI Semibold", 9f), ForeColor = UiTheme.HeaderAzul });
            Y += 28;
        }
        public void Nota(string t)
        {
            // Fixed 730x48 box with AutoSize off, so long notes wrap inside it instead of widening
            // the tab.
            _host.Controls.Add(new Label { Text = t, AutoSize = false, Location = new Point(L, Y + 6), Size = new Size(730,48), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8.5f) });
            Y += 58;
        }
        /// <summary>
        /// Lays out the given fields left to right on one line, each with its label at Y and its
        /// field wrapped in a 32-pixel-tall CampoHost at Y+18. Each column advances x by the larger
        /// of (wrapped field plus attached buttons) and (label width + 14), plus a 26 gap. For
        /// example, with a 110-wide wrap and a 50-wide label, x moves by 110 + 26 = 136.
        /// </summary>
        public void Row(params (string label, Control c, bool req)[] campos)
        {
            int x = L;
            foreach (var (label, c, req) in campos)
            {
                int lw = TextRenderer.MeasureText(label, FLbl).Width;
                _host.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, Y), Font = FLbl, ForeColor = UiTheme.TextoSec });
                if (req)
                {
                    // Placed at the label's right edge, 2 pixels in and 1 up, so it overlaps the
                    // label. WinForms puts later-added controls behind earlier ones, so
                    // BringToFront is needed to keep the asterisk visible.
                    var ast = new Label { Text = "*", AutoSize = true, ForeColor = Color.Firebrick, Font = new Font("Segoe UI Semibold", 9f), BackColor = Color.Transparent, Location = new Point(x + lw - 2, Y - 1) };
                    _host.Controls.Add(ast);
                    ast.BringToFront();
                }
                var wrap = new CampoHost(c, c.Width, 32) { Location = new Point(x, Y + 18) };
                _host.Controls.Add(wrap);
                int cw = wrap.Width;
                if (_anexos.TryGetValue(c, out var extras))
                    foreach (var e in extras)
                    {
                        // Attached buttons sit 6 pixels apart to the right of the field at the
                        // field's top. cw grows by each one so the next column starts past them.
                        e.Location = new Point(x + cw + 6, Y + 18);
                        _host.Controls.Add(e);
                        cw += 6 + e.Width;
                    }
                x += Math.Max(cw, lw + 14) + 26;
            }
            // The row height is fixed at 56 whatever the fields hold.
            Y += 56;
        }
    }

    /// <summary>
    /// Source of the company data, default série, ambiente and tax settings used when numbering,
    /// building and sending.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Gives the next and highest numbers per série and ambiente, and stores and loads the saved
    /// CT-e OS records.
    /// </summary>
    private readonly CteRepositorio _repo = new();
    private readonly ComboBox _tpServ = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly NumericUpDown _numero = new() { Maximum = 999999999, Width = 110 };
    private readonly NumericUpDown _serie = new() { Maximum = 999, Minimum = 1, Value = 1, Width = 70 };
    /// <summary>
    /// Editable DropDown, so the user may type a code that is not in the list; CfopCodigo then
    /// takes the digits from the text.
    /// </summary>
    private readonly ComboBox _cfop = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 460, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly TextBox _natOp = new() { Width = 460, Text = "Prestacao de servico de transporte" };

    private readonly ClienteRepositorio _clientes = new();
    private readonly BuscaClienteBox _tomBusca = new() { Width = 430 };
    private readonly CampoCpfCnpj _tomDoc = new() { Width = 170 };
    private readonly TextBox _tomIe = new() { Width = 150, CharacterCasing = CharacterCasing.Upper };
    private readonly TextBox _tomFone = new() { Width = 140 };
    private readonly TextBox _tomNome = new() { Width = 360 };
    private readonly TextBox _tomEmail = new() { Width = 240 };
    private readonly ComboBox _tomIndIE = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    private readonly TextBox _tomLgr = new() { Width = 340 };
    private readonly TextBox _tomNro = new() { Width = 80 };
    private readonly TextBox _tomBairro = new() { Width = 220 };
    private readonly CampoDigitos _tomCep = new() { Width = 100, MaxLength = 8 };
    private readonly TextBox _tomMun = new() { Width = 240 };
    private readonly TextBox _tomCodMun = new() { Width = 90 };
    private readonly ComboBox _tomUf = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    /// <summary>
    /// When checked, Transmitir copies the tomador into the client register before sending;
    /// toggling it also changes the "new tomador" status text.
    /// </summary>
    private readonly CheckBox _tomSalvar = new CheckBox { Text = "Salvar / atualizar este tomador no cadastro de clientes ao transmitir", AutoSize = true, Checked = true };
    private readonly ToolTip _dicas = new();
    /// <summary>
    /// True once the user commits a choice in the IE indicator combo, or when the loaded record had
    /// a valid stored indicator. While it is true, edits to the IE text no longer recompute IndIE.
    /// </summary>
    private bool _indManual;

    private readonly TextBox _desc = new() { Width = 300, MaxLength = 30 };
    private readonly CampoMoeda _valor = new() { Width = 140 };
    private readonly CampoMoeda _inss = new() { Width = 140 };

    private readonly TextBox _taf = new() { Width = 200 };
    private readonly TextBox _placa = new() { Width = 120 };
    private readonly ComboBox _tipoFret = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly DateTimePicker _dhViagem = new() { Width = 170, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", ShowUpDown = true };
    private readonly TextBox _nroRegEst = new() { Width = 200 };

    private readonly TextBox _docNum = new() { Width = 100 }, _docSerie = new() { Width = 70 };
    private readonly CampoMoeda _docValor = new() { Width = 120 };

    private readonly TextBox _origMun = new() { Width = 220 }, _origCodMun = new() { Width = 100 };
    private readonly ComboBox _origUf = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly TextBox _destMun = new() { Width = 220 }, _destCodMun = new() { Width = 100 };
    private readonly ComboBox _destUf = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };

    private readonly TextBox _obs = new() { Width = 560, Multiline = true, Height = 56, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, WordWrap = true };
    /// <summary>
    /// These controls are created in the tab builders, so they stay null until layout; the methods
    /// that use them check for null or run only after construction.
    /// </summary>
    private Label? _tomStatus;
    private Button? _btnReceita, _btnCep;
    /// <summary>
    /// Set during programmatic fills so that handlers reacting to user edits (clearing IBGE codes,
    /// CEP auto-lookup, document leave) do nothing.
    /// </summary>
    private bool _preenchendo;
    /// <summary>
    /// Client from the register currently linked to the screen; AtualizarStatusTomador drops it
    /// when the typed document no longer matches its CPF/CNPJ.
    /// </summary>
    private Cliente? _tomVinculado;
    private Label? _lblBilhete, _avisoTipo;
    /// <summary>
    /// Id of the stored record; null means nothing is stored yet. Gravar sets it on first insert,
    /// so a later save or transmission updates that same row.
    /// </summary>
    private int? _registroId;

    /// <summary>
    /// With dados null the form starts empty. With dados and no registroId it is a copy. With both
    /// it edits the stored record.
    /// </summary>
    public NovoCteOsForm(AppSettings settings, CteOsEmissao? dados = null, int? registroId = null, string? tomadorNomeReal = null)
    {
        _settings = settings;
        _registroId = registroId;

        Text = "Novo CT-e OS (modelo 67)";
        Width = 920; Height = 820; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(880, 720);
        Font = UiTheme.FonteBase; BackColor = UiTheme.Card;

        // The UF lists must be filled before any SelectedItem assignment below, because those
        // assignments look the value up among these items.
        foreach (var uf in new[] { "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO" })
        { _tomUf.Items.Add(uf); _origUf.Items.Add(uf); _destUf.Items.Add(uf); }
        _origMun.Text = _settings.Empresa.Municipio;
        _origCodMun.Text = _settings.Empresa.CodigoMunicipio;
        _origUf.SelectedItem = _settings.Empresa.Uf;
        _destUf.SelectedItem = _settings.Empresa.Uf;
        // Hooked after the default selections, so those first assignments do not run
        // AtualizarFretamento before the tabs exist.
        _origUf.SelectedIndexChanged += (_, _) => AtualizarFretamento();
        _destUf.SelectedIndexChanged += (_, _) => AtualizarFretamento();

        foreach (var c in new ReferenciaRepositorio().CfopsTransporte())
            _cfop.Items.Add(new CfopItem(c.Codigo, c.Descricao));
        _cfop.SelectedIndexChanged += (_, _) => AtualizarNaturezaPeloCfop();
        // Default CFOP 5357. If the list does not hold it, SelecionarCfop only writes the text and
        // the nature of operation keeps its default wording.
        SelecionarCfop("5357");
        AtualizarNaturezaPeloCfop();

        // Item order matters: Montar maps index 0/1/2 to TipoServico 8/6/7, and Carregar maps the
        // codes back.
        _tpServ.Items.AddRange(new object[] { "Excesso de Bagagem", "Transporte de Pessoas", "Transporte de Valores" });
        _tpServ.SelectedIndex = 0;
        _tipoFret.Items.AddRange(new object[] { "Eventual", "Contínuo" }); _tipoFret.SelectedIndex = 0;
        // Starts one hour ahead because Transmitir refuses an eventual charter whose trip time is
        // not after the emission time.
        _dhViagem.Value = DateTime.Now.AddHours(1);
        _tpServ.SelectedIndexChanged += (_, _) => AtualizarFretamento();
        _tipoFret.SelectedIndexChanged += (_, _) => AtualizarFretamento();

        // The série comes from settings, clamped to 1..999. The number is the repository's next
        // one for that série and ambiente, clamped to 1..999999999.
        _serie.Value = Math.Clamp(_settings.SerieCte, 1, 999);
        _numero.Value = Math.Clamp(_repo.ProximoNumero((int)_serie.Value, (int)_settings.Ambiente), 1, (int)_numero.Maximum);
        _tomUf.SelectedItem = _settings.Empresa.Uf;

        // Docked controls are laid out starting from the last one added, so the header takes the
        // top edge, the identification panel sits below it, the footer takes the bottom, and the
        // tab body fills the rest.
        Controls.Add(ConstruirCorpo());
        Controls.Add(ConstruirRodape());
        Controls.Add(ConstruirIdentificacao());
        Controls.Add(new CabecalhoForm("CT-e OS (modelo 67)", "Transporte de pessoas, valores ou excesso de bagagem") { Padding = new Padding(0) });
        _tomIndIE.Items.AddRange(new object[] { "1 - Contribuinte do ICMS", "2 - Contribuinte isento", "9 - Não contribuinte" });
        _tomIndIE.SelectedIndex = 2;
        // SelectionChangeCommitted is raised only by user interaction, so programmatic assignments
        // to IndIE never set the manual lock.
        _tomIndIE.SelectionChangeCommitted += (_, _) => _indManual = true;
        // Runs during fills as well, since it checks only _indManual; Carregar and
        // PreencherTomador then set IndIE explicitly afterwards.
        _tomIe.TextChanged += (_, _) => { if (!_indManual) IndIE = IndIEPelaIe(_tomIe.Text); };
        if (dados != null)
        {
            Carregar(dados, tomadorNomeReal);
            // A copy gets a fresh number and a new trip time, because the loaded ones belong to
            // the source document.
            if (registroId == null)
            {
                _numero.Value = Math.Clamp(_repo.ProximoNumero((int)_serie.Value, (int)_settings.Ambiente), 1, (int)_numero.Maximum);
                _dhViagem.Value = DateTime.Now.AddHours(1);
                Text = "Novo CT-e OS (cópia)";
            }
            else Text = $"Corrigir CT-e OS nº {dados.Numero}";
        }
        // Final sync of the enabled fields and the notices once all controls and loaded values are
        // in place.
        AtualizarFretamento();
    }

    /// <summary>
    /// Converts between combo index and indicator code: index 0 is 1, index 1 is 2, any other index
    /// is 9. Setting any value other than 1 or 2 selects "9 - Não contribuinte".
    /// </summary>
    private int IndIE    // 1 ICMS contribuinte | 2 isento | 9 não contribuinte
    {
        get => _tomIndIE.SelectedIndex switch { 0 => 1, 1 => 2, _ => 9 };
        set => _tomIndIE.SelectedIndex = value switch { 1 => 0, 2 => 1, _ => 2 };
    }

    /// <summary>"ISENTO" → isento; IE com dígitos → contribuinte de ICMS; caso contrário não contribuinte.</summary>
    private static int IndIEPelaIe(string ie)
    {
        ie = (ie ?? "").Trim();
        if (ie.StartsWith("ISENT", StringComparison.OrdinalIgnoreCase)) return 2;
        return ie.Any(char.IsDigit) ? 1 : 9;
    }

    /// <summary>
    /// Writes the stored emission into the controls with _preenchendo set, so municipality handlers
    /// do not clear the IBGE codes being loaded. The status refresh runs only after the flag is
    /// cleared.
    /// </summary>
    private void Carregar(CteOsEmissao d, string? tomadorNomeReal)
    {
        _preenchendo = true;
        try
        {
            // Code 6 selects Transporte de Pessoas and 7 selects Transporte de Valores; 8 or any
            // other code falls back to Excesso de Bagagem.
            _tpServ.SelectedIndex = d.TipoServico == 6 ? 1 : d.TipoServico == 7 ? 2 : 0;
            _serie.Value = Math.Clamp(d.Serie, 1, 999);
            _numero.Value = Math.Clamp(d.Numero, 1, (int)_numero.Maximum);
            if (!string.IsNullOrWhiteSpace(d.Cfop)) SelecionarCfop(d.Cfop);
            if (!string.IsNullOrWhiteSpace(d.NaturezaOperacao)) _natOp.Text = d.NaturezaOperacao;
            _tomDoc.Text = d.TomadorDoc; _tomIe.Text = d.TomadorIe;
            // A non-blank tomadorNomeReal passed by the caller takes priority over the name in the
            // stored data.
            _tomNome.Text = string.IsNullOrWhiteSpace(tomadorNomeReal) ? d.TomadorNome : tomadorNomeReal;
            _tomFone.Text = d.TomadorFone; _tomEmail.Text = d.TomadorEmail;
            _tomLgr.Text = d.TomLogradouro; _tomNro.Text = d.TomNumero; _tomBairro.Text = d.TomBairro;
            _tomCep.Text = SoDig(d.TomCep);
            if (!string.IsNullOrWhiteSpace(d.TomUf)) _tomUf.SelectedItem = d.TomUf;
            _tomMun.Text = d.TomMun; _tomCodMun.Text = d.TomCodMun;
            int indGravado = d.TomadorIndIE;
            // The pattern reads as (1 to 2) or 9, so only 1, 2 and 9 are kept; anything else is
            // derived from the IE text.
            IndIE = indGravado is >= 1 and <= 2 or 9 ? d.TomadorIndIE : IndIEPelaIe(d.TomadorIe);
            // A stored "contribuinte" without any digit in the IE is downgraded. For example,
            // indicator 1 with IE "ISENTO" becomes 2.
            if (IndIE == 1 && !d.TomadorIe.Any(char.IsDigit)) IndIE = IndIEPelaIe(d.TomadorIe);
            _indManual = indGravado is >= 1 and <= 2 or 9;
            // Links the form to the register entry with the same document, if there is one, so the
            // status shows it as a known client.
            _tomVinculado = _clientes.ObterPorDocumento(d.TomadorDoc);
            if (!string.IsNullOrWhiteSpace(d.UfIni)) _origUf.SelectedItem = d.UfIni;
            _origMun.Text = d.MunIni; _origCodMun.Text = d.CodMunIni;
            if (!string.IsNullOrWhiteSpace(d.UfFim)) _destUf.SelectedItem = d.UfFim;
            _destMun.Text = d.MunFim; _destCodMun.Text = d.CodMunFim;
            // Cut to 30 characters to match the field's MaxLength.
            _desc.Text = d.DescricaoServico.Length > 30 ? d.DescricaoServico[..30] : d.DescricaoServico;
            _valor.Valor = d.ValorTotal; _inss.Valor = d.ValorInss;
            _placa.Text = d.Placa; _taf.Text = d.Taf; _nroRegEst.Text = d.NroRegEstadual;
            _tipoFret.SelectedIndex = d.TipoFretamento == 2 ? 1 : 0;
            if (d.DhViagem is { } dh)
            {
                // DateTimePicker throws when given a value below MinDate, so an out-of-range
                // stored time is replaced by one hour from now.
                _dhViagem.Value = dh >= _dhViagem.MinDate ? dh : DateTime.Now.AddHours(1);
            }
            _docNum.Text = d.DocNumero; _docSerie.Text = d.DocSerie; _docValor.Valor = d.DocValor;
            _obs.Text = d.Observacoes;
        }
        finally
        {
            _preenchendo = false;
        }
        AtualizarStatusTomador();
    }

    /// <summary>
    /// Updates the stored record when _registroId points to one, keeping its other fields;
    /// otherwise it starts a new CteArmazenado. The summary columns are reused for this model:
    /// RemetenteNome holds the service type, DestinatarioNome the description and DestinatarioDoc
    /// the tomador document. The full emission goes into DadosJson. Motivo is cut to 900
    /// characters. A record with Id 0 is inserted and its new id is kept in _registroId.
    /// </summary>
    private void Gravar(CteOsEmissao e, string situacao,
                        string chave = "", int cStat = 0, string motivo = "",
                        string protocolo = "", string xmlAssinado = "", string xmlAutorizado = "")
    {
        var reg = (_registroId is { } id ? _repo.ObterCompleto(id) : null) ?? new CteArmazenado();
        reg.Numero = e.Numero; reg.Serie = e.Serie; reg.Chave = chave;
        reg.DataEmissao = e.DataEmissao.ToString("yyyy-MM-dd");
        reg.TomadorNome = e.TomadorNome;
        reg.RemetenteNome = "CT-e OS — " + _tpServ.Text;
        reg.DestinatarioNome = e.DescricaoServico;
        reg.DestinatarioDoc = e.TomadorDoc;
        reg.MunicipioFim = e.MunFim; reg.UfFim = e.UfFim;
        reg.ValorPrestacao = (double)e.ValorTotal;
        reg.ValorReceber = (double)e.ValorReceber;
        reg.Situacao = situacao; reg.CStat = cStat; reg.Motivo = motivo.Length > 900 ? motivo[..900] : motivo;
        reg.Protocolo = protocolo; reg.XmlAssinado = xmlAssinado; reg.XmlAutorizado = xmlAutorizado;
        reg.DadosJson = JsonSerializer.Serialize(e);
        reg.Ambiente = (int)_settings.Ambiente;
        if (reg.Id == 0) _registroId = reg.Id = _repo.Inserir(reg);
        else _repo.Atualizar(reg);
    }

    /// <summary>
    /// Saves without any validation, in situation "Em Digitação", and closes with OK. On failure it
    /// shows the error and leaves the form open.
    /// </summary>
    private void SalvarRascunho()
    {
        try
        {
            Gravar(Montar(), "Em Digitação");
            Dialogo.Sucesso(this, "Rascunho salvo",
                "O CT-e OS foi salvo. Abra pela lista de CT-e OS para continuar e transmitir depois.");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { Erros.Excecao(this, "Não foi possível salvar o rascunho", ex); }
    }

    /// <summary>
    /// Enables fields and sets the notice from service type, charter type and route. Example:
    /// Transporte de Pessoas from PA to PA enables the state registration and disables the TAF;
    /// from PA to AM it does the reverse. Any other service disables the state registration and
    /// enables the TAF. Two unselected UFs compare as equal, which counts as intrastate.
    /// </summary>
    private void AtualizarFretamento()
    {
        bool doc = _tpServ.SelectedIndex == 0;
        bool pass = _tpServ.SelectedIndex == 1;
        bool eventual = _tipoFret.SelectedIndex == 0;
        bool intra = string.Equals(_origUf.SelectedItem?.ToString(),
                                   _destUf.SelectedItem?.ToString(), StringComparison.OrdinalIgnoreCase);

        // Bilhete (documento referenciado) é exigido no Excesso de Bagagem
        _docNum.Enabled = _docSerie.Enabled = _docValor.Enabled = doc;
        // Can run before AbaModal has created the label, hence the null check; the same holds for
        // _avisoTipo below.
        if (_lblBilhete != null)
            _lblBilhete.Text = doc ? "Documento referenciado (bilhete) — obrigatório no excesso de bagagem"
                                    : "Documento referenciado (bilhete) — não se aplica a este serviço";

        // Fretamento só existe em Transporte de Pessoas
        _tipoFret.Enabled = pass;
        _dhViagem.Enabled = pass && eventual;        // dh do fretamento eventual

        // Registro estadual vale só no intraestadual de passageiros
        _nroRegEst.Enabled = pass && intra;
        _taf.Enabled = !(pass && intra);

        if (_avisoTipo != null)
            _avisoTipo.Text = pass
                ? (intra ? "Transporte de pessoas DENTRO do estado: Nº de registro estadual é opcional (em branco, vai zerado)."
                         : "Transporte de pessoas INTERESTADUAL: TAF é opcional (em branco, vai o registro estadual zerado).")
                : (doc ? "Excesso de bagagem: informe o bilhete (documento referenciado). TAF é opcional."
                       : "Transporte de valores: TAF é opcional.");
    }

    /// <summary>
    /// Height 212 fits the heading and three rows starting at y 10: 10 + 28 + 3 × 56 = 206, plus
    /// the 1-pixel bottom border.
    /// </summary>
    private Panel ConstruirIdentificacao()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 212, BackColor = UiTheme.Card };
        var g = new Grade(p, 10);
        g.Sep("Identificação");
        g.Row(("Tipo de serviço", _tpServ, true), ("Número", _numero, true), ("Série", _serie, true));
        g.Row(("CFOP", _cfop, true));
        g.Row(("Natureza da operação", _natOp, true));
        p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        return p;
    }

    private Panel ConstruirCorpo()
    {
        var cont = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(10, 6, 10, 2) };
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
        tabs.TabPages.Add(AbaTomador()); tabs.TabPages.Add(AbaTrajeto()); tabs.TabPages.Add(AbaServico());
        tabs.TabPages.Add(AbaModal()); tabs.TabPages.Add(AbaObservacoes());
        Abas.AplicarIconesArquivo(tabs,
            ("tab-os-tomador", Glyph.Clientes, UiTheme.IcoAzul),
            ("tab-os-trajeto", Glyph.Local, UiTheme.IcoVerde),
            ("tab-os-servico", Glyph.Dinheiro, UiTheme.IcoAmbar),
            ("tab-os-modal", Glyph.Veiculo, UiTheme.IcoTeal),
            ("tab-os-obs", Glyph.Relatorio, UiTheme.IcoSlate));
        cont.Controls.Add(tabs);
        return cont;
    }

    /// <summary>
    /// Builds the tomador tab: a search box with register buttons, a status line, the tomador
    /// fields with CNPJ, CEP and IBGE helpers, and the "save on transmit" option.
    /// </summary>
    private TabPage AbaTomador()
    {
        var tab = new TabPage("Tomador") { BackColor = UiTheme.Card, Padding = new Padding(10), AutoScroll = true };
        var g = new Grade(tab, 12);

        // — Localizar o tomador no cadastro de clientes
        g.Sep("Localizar o tomador no cadastro");
        var btnLista = BotaoTexto("  Lista de clientes", "act-buscar", Glyph.Clientes, UiTheme.HeaderAzul, 160, SelecionarTomadorDoCadastro);
        var btnNovo = BotaoTexto("  Novo cliente", "act-novo", Glyph.Novo, UiTheme.IcoVerde, 140, NovoTomadorNoCadastro);
        _dicas.SetToolTip(btnLista, "Abre a lista completa de clientes (com filtro) para escolher o tomador.");
        _dicas.SetToolTip(btnNovo, "Cadastra um cliente novo e já usa como tomador.");
        g.Anexar(_tomBusca, btnLista, btnNovo);
        g.Row(("Buscar por nome, CNPJ/CPF ou cidade  (↓ abre a lista, Enter escolhe)", _tomBusca, false));
        // Reloads the chosen client by id to get the full record, falling back to the object the
        // search box returned.
        _tomBusca.Escolhido += c => PreencherTomador(_clientes.ObterPorId(c.Id) ?? c);

        // The status line and the "Limpar tomador" link are placed by hand between grid rows, and
        // g.Y is then advanced by 34 to make room for them.
        _tomStatus = new Label
        {
            AutoSize = false,
            Location = new Point(22, g.Y - 4),
            Size = new Size(620, 26),
            Font = new Font("Segoe UI Semibold", 9f),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        tab.Controls.Add(_tomStatus);
        var limpar = new LinkLabel
        {
            Text = "Limpar tomador",
            AutoSize = true,
            Location = new Point(656, g.Y + 1),
            LinkColor = UiTheme.Accent
        };
        limpar.LinkClicked += (_, _) => LimparTomador();
        tab.Controls.Add(limpar);
        limpar.BringToFront();
        g.Y += 34;

        // — Dados do tomador
        g.Sep("Dados do tomador do serviço");
        // The returned Task is discarded; ConsultarReceita handles its own exceptions and shows
        // them as warnings.
        _btnReceita = BotaoIcone("act-buscar", Glyph.Globo, "Consultar este CNPJ na Receita Federal e preencher os dados", () => _ = ConsultarReceita(false));
        g.Anexar(_tomDoc, _btnReceita);
        g.Row(("CNPJ/CPF", _tomDoc, true), ("Inscrição Estadual", _tomIe, false), ("Contribuinte do ICMS?", _tomIndIE, true));
        g.Row(("Nome / Razão Social", _tomNome, true), ("Telefone", _tomFone, false), ("E-mail", _tomEmail, false));
        g.Row(("Logradouro", _tomLgr, true), ("Número", _tomNro, false), ("Bairro", _tomBairro, true));

        _btnCep = BotaoIcone("act-buscar", Glyph.Local, "Buscar o endereço pelo CEP", () => _ = ConsultarCepTomador(false));
        var pick = BotaoIcone("act-buscar", Glyph.Pesquisar, "Escolher o município na lista do IBGE", () => EscolherMunicipio(_tomMun, _tomCodMun, _tomUf));
        g.Anexar(_tomCep, _btnCep);
        g.Anexar(_tomMun, pick);
        // The lookup button is attached to the CEP field and the IBGE picker to the municipality
        // field, both before this Row lays them out.
        g.Row(("CEP", _tomCep, false), ("Município", _tomMun, true), ("Cód. IBGE", _tomCodMun, true), ("UF", _tomUf, true));

        // — Salvar ao transmitir
        _tomSalvar.Location = new Point(22, g.Y + 2);
        _tomSalvar.ForeColor = UiTheme.TextoSec;
        _tomSalvar.CheckedChanged += (_, _) => AtualizarStatusTomador();
        _dicas.SetToolTip(_tomIndIE, "Sem Inscrição Estadual → \"9 - Não contribuinte\" (evita a rejeição 481). Muda sozinho conforme a IE.");
        tab.Controls.Add(_tomSalvar);
        g.Y += 34;

        // Both helpers are attached to the same fields; LigarMunicipio clears the code when the
        // city name is typed, except during fills.
        MunicipioAuto.AutoResolver(_tomMun, _tomCodMun, () => _tomUf.SelectedItem?.ToString());
        LigarMunicipio(_tomMun, _tomCodMun, _tomUf);
        _tomDoc.TextChanged += (_, _) => AtualizarStatusTomador();
        _tomDoc.Leave += (_, _) => DocTomadorSaiu();
        // Looks up the CEP automatically only when it has 8 digits, the street is still empty and
        // no fill is running; in automatic mode failures stay silent.
        _tomCep.Leave += (_, _) => { if (!_preenchendo && _tomCep.Text.Length == 8 && _tomLgr.Text.Trim().Length == 0) _ = ConsultarCepTomador(true); };
        AtualizarStatusTomador();
        return tab;
    }

    private TabPage AbaTrajeto()
    {
        var tab = new TabPage("Trajeto") { BackColor = UiTheme.Card, Padding = new Padding(10)  };
        var g = new Grade(tab, 16);
        g.Sep("Trajeto da viagem (início e fim da prestação)");
        // Each picker is bound to its own trio of city, code and UF, so origin and destination are
        // filled independently.
        g.Anexar(_origMun, BotaoIcone("act-buscar", Glyph.Pesquisar, "Escolher a cidade de origem na lista do IBGE", () => EscolherMunicipio(_origMun, _origCodMun, _origUf)));
        g.Anexar(_destMun, BotaoIcone("act-buscar", Glyph.Pesquisar, "Escolher a cidade de destino na lista do IBGE", () => EscolherMunicipio(_destMun, _destCodMun, _destUf)));
        g.Row(("Cidade de origem", _origMun, true), ("Cód. IBGE", _origCodMun, false), ("UF", _origUf, true));
        g.Row(("Cidade de destino", _destMun, true), ("Cód. IBGE", _destCodMun, false), ("UF", _destUf, true));
        MunicipioAuto.AutoResolver(_origMun, _origCodMun, () => _origUf.SelectedItem?.ToString());
        MunicipioAuto.AutoResolver(_destMun, _destCodMun, () => _destUf.SelectedItem?.ToString());
        LigarMunicipio(_origMun, _origCodMun, _origUf);
        LigarMunicipio(_destMun, _destCodMun, _destUf);

        g.Nota("Dentro do mesmo estado (cidade→cidade ou mesmo município) = intraestadual → usa o Nº de registro estadual no Modal. Entre estados = interestadual → usa o TAF.");
        return tab;
    }

    private TabPage AbaServico()
    {
        var tab = new TabPage("Serviço") { BackColor = UiTheme.Card, Padding = new Padding(10)  };
        var g = new Grade(tab, 16);
        g.Sep("Serviço prestado");

        // contador da descrição (limite da SEFAZ: 30 caracteres)
        var cont = new Label { AutoSize = true, ForeColor = UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5f), Text = "0/30" };
        _desc.TextChanged += (_, _) => { cont.Text = _desc.TextLength + "/30"; cont.ForeColor = _desc.TextLength >= _desc.MaxLength ? Color.Firebrick : UiTheme.TextoSec; };
        g.Row(("Descrição do serviço (máx. 30 caracteres)", _desc, true));
        // Placed relative to the row just laid out: g.Y - 56 is that row's top, and x 332 is
        // margin 22 plus field width 300 plus a 10-pixel gap.
        cont.Location = new Point(310 + 22, g.Y - 56 + 26);
        tab.Controls.Add(cont);
        g.Nota("A SEFAZ aceita só 30 caracteres aqui (ex.: TRANSPORTE DE ALUNOS). Detalhes como trajeto e datas vão na aba Observações.");
        g.Row(("Valor total (R$)", _valor, true), ("INSS retido (R$)", _inss, false));
        g.Nota("INSS retido: obrigatório quando o tomador é CNPJ (vai zerado se não houver) — evita a rejeição 760.");
        return tab;
    }

    /// <summary>
    /// Builds the road modal tab; the notice label and the ticket heading created here get their
    /// texts from AtualizarFretamento.
    /// </summary>
    private TabPage AbaModal()
    {
        var tab = new TabPage("Modal / Fretamento") { BackColor = UiTheme.Card, Padding = new Padding(10)  };
        var g = new Grade(tab, 16);
        g.Sep("Modal rodoviário");
        g.Row(("Placa do veículo", _placa, true), ("TAF (interestadual/ANTT)", _taf, false));
        g.Row(("Fretamento (Transp. Pessoas)", _tipoFret, false), ("Data/hora da viagem", _dhViagem, false), ("Nº registro estadual (intraestadual)", _nroRegEst, false));
        // The notice is placed by hand under the charter row, and g.Y is advanced by 40 to leave
        // room for it.
        _avisoTipo = new Label { AutoSize = false, Location = new Point(22, g.Y), Size = new Size(720, 34), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8.5f) };
        tab.Controls.Add(_avisoTipo);
        g.Y += 40;

        _lblBilhete = new Label { Text = "Documento referenciado (bilhete)", AutoSize = true, Location = new Point(22, g.Y), Font = new Font("Segoe UI Semibold", 9f), ForeColor = UiTheme.HeaderAzul };
        tab.Controls.Add(_lblBilhete);
        g.Y += 26;
        g.Row(("Número", _docNum, false), ("Série", _docSerie, false), ("Valor (R$)", _docValor, false));
        return tab;
    }

    /// <summary>
    /// The observations box is sized from the tab width (22-pixel margins on each side, at least
    /// 200 wide). It is resized on Resize and on HandleCreated because ClientSize is not final
    /// while the tab is being built.
    /// </summary>
    private TabPage AbaObservacoes()
    {
        var tab = new TabPage("Observações") { BackColor = UiTheme.Card, Padding = new Padding(10) };
        var g = new Grade(tab, 16);
        g.Sep("Observações");
        g.Nota("Texto livre que vai no CT-e OS (campo xObs) — ex.: anotar a data real da viagem. Pressione Enter para quebrar a linha.");
        int topo = g.Y;

        var wrap = new CampoHost(_obs, 100, 160);
        tab.Controls.Add(wrap);
        void AjustarObs() => wrap.SetBounds(22, topo, Math.Max(200, tab.ClientSize.Width - 44), 160);
        tab.Resize += (_, _) => AjustarObs();
        tab.HandleCreated += (_, _) => AjustarObs();
        AjustarObs();
        return tab;
    }

    /// <summary>
    /// Buttons are placed from the panel's right edge and re-placed on resize. For a width of 904
    /// they sit at 402, 572 and 770. Enter on the form triggers Transmitir through AcceptButton,
    /// while Enter in the multiline observations box still inserts a line break because
    /// AcceptsReturn is set.
    /// </summary>
    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var ok = new Button { Text = "  Transmitir à SEFAZ", Width = 190, Height = 34, Top = 10, FlatStyle = FlatStyle.Standard, Font = new Font("Segoe UI Semibold", 9.5f) };
        ok.Image = Icones.Obter("act-transmitir", Glyph.Enviar, UiTheme.IcoVerde, 18); ok.TextImageRelation = TextImageRelation.ImageBeforeText; ok.ImageAlign = ContentAlignment.MiddleLeft; ok.TextAlign = ContentAlignment.MiddleLeft;
        var cancel = new Button { Text = "  Cancelar", Width = 120, Height = 34, Top = 10, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard };
        cancel.Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18); cancel.TextImageRelation = TextImageRelation.ImageBeforeText; cancel.ImageAlign = ContentAlignment.MiddleLeft; cancel.TextAlign = ContentAlignment.MiddleLeft;
        var rasc = new Button { Text = "  Salvar rascunho", Width = 160, Height = 34, Top = 10, FlatStyle = FlatStyle.Standard };
        rasc.Image = Icones.Obter("act-salvar", Glyph.Salvar, UiTheme.HeaderAzul, 18); rasc.TextImageRelation = TextImageRelation.ImageBeforeText; rasc.ImageAlign = ContentAlignment.MiddleLeft; rasc.TextAlign = ContentAlignment.MiddleLeft;
        cancel.Anchor = rasc.Anchor = ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        p.Resize += (_, _) => { cancel.Left = p.Width - 134; ok.Left = p.Width - 332; rasc.Left = p.Width - 502; };
        cancel.Left = p.Width - 134; ok.Left = p.Width - 332; rasc.Left = p.Width - 502;
        ok.Click += (_, _) => Transmitir();
        rasc.Click += (_, _) => SalvarRascunho();
        p.Controls.AddRange(new Control[] { rasc, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
        return p;
    }

    /// <summary>
    /// Checks run in order, and the first failure shows a warning and returns with nothing saved or
    /// sent. Only the tomador's IBGE code is checked for 7 characters here, not the route codes.
    /// </summary>
    private void Transmitir()
    {
        var d = Montar();
        if (string.IsNullOrWhiteSpace(d.TomadorDoc) || string.IsNullOrWhiteSpace(d.TomadorNome) || d.ValorTotal <= 0)
        { MessageBox.Show(this, "Preencha o tomador (CNPJ/CPF e nome) e o valor do serviço.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (d.ValorInss < 0 || d.ValorInss > d.ValorTotal)
        { MessageBox.Show(this, "O INSS retido deve ficar entre R$ 0,00 e o valor da prestação.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (string.IsNullOrWhiteSpace(d.MunIni) || string.IsNullOrWhiteSpace(d.MunFim))
        { MessageBox.Show(this, "Informe a cidade de origem e a de destino da viagem (Trajeto da viagem).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (d.TipoServico == 8 && string.IsNullOrWhiteSpace(d.DocNumero))
        { MessageBox.Show(this, "No excesso de bagagem, informe o documento referenciado (bilhete).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (d.TipoServico == 6 && d.TipoFretamento == 1 && (d.DhViagem == null || d.DhViagem <= d.DataEmissao))
        { MessageBox.Show(this, "Fretamento eventual: a SEFAZ exige data e hora da viagem DEPOIS da emissão. Para viagem já feita, informe uma data à frente e anote a data real nas Observações.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (d.TomCodMun.Length != 7)
        { MessageBox.Show(this, "O município do tomador está sem o código IBGE. Use a lupa ao lado do município para escolher.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // The tomador is saved before the send, whatever the outcome; errors while saving are
        // swallowed inside SalvarTomadorNoCadastro.
        if (_tomSalvar.Checked) SalvarTomadorNoCadastro();

        try
        {
            UseWaitCursor = true;
            var svc = new CteOsEmissaoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa(), _settings.IbsCbs);
            int amb = (int)_settings.Ambiente;
            var r = svc.Emitir(d);
            // Duplicidade na SEFAZ → reenvia com o próximo número livre
            for (int i = 0; (r.CStat == 539 || r.CStat == 204) && i < 30; i++)
            {
                d.Numero = Math.Max(d.Numero + 1, _repo.MaiorNumero(d.Serie, amb) + 1);
                d.DataEmissao = DateTime.Now;
                r = svc.Emitir(d);
            }
            // Shows the number actually used, which may have grown during the retries.
            _numero.Value = Math.Clamp(d.Numero, 1, (int)_numero.Maximum);
            // Stored whether authorized or rejected, along with the key, status, reason, protocol
            // and both XMLs returned by the service.
            Gravar(d, r.Autorizado ? "Autorizada" : "Rejeitada", r.Chave, r.CStat, r.Motivo, r.Protocolo, r.XmlAssinado, r.XmlAutorizado);
            UseWaitCursor = false;
            if (r.Autorizado)
            {
                Dialogo.Sucesso(this, "CT-e OS autorizado!",
                                $"O CT-e OS nº {d.Numero} foi autorizado pela SEFAZ.",
                                $"Protocolo:  {r.Protocolo}\nChave:  {r.Chave}");
                DialogResult = DialogResult.OK; Close();
            }
            else
            {
                Erros.Rejeicao(this, "CT-e OS não autorizado", r.CStat, r.Motivo);
            }
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            // Tries to store the attempt as rejected with the exception text; if storing also
            // fails, that failure is ignored so the original error is still shown.
            try { Gravar(d, "Rejeitada", motivo: "Erro antes do envio: " + ex.Message); } catch { }
            Erros.Excecao(this, "Erro na emissão do CT-e OS", ex);
        }
    }

    // --------------------------------------------------------------------------------- CLIENTES
    private void SelecionarTomadorDoCadastro()
    {
        // The chosen client is reloaded by id to get the full record, falling back to the selected
        // object.
        using var f = new ClientesForm(true);
        if (f.ShowDialog(this) != DialogResult.OK || f.ClienteSelecionado is not { } c) return;
        PreencherTomador(_clientes.ObterPorId(c.Id) ?? c);
    }

    /// <summary>
    /// Opens the client editor pre-filled from the screen. On OK it upserts by document: an
    /// existing client with that CPF/CNPJ keeps its id and is updated, otherwise a new one is
    /// inserted. Then the screen is filled from the saved client.
    /// </summary>
    private void NovoTomadorNoCadastro()
    {
        var novo = new Cliente { EhTomador = true };
        using var form = new ClienteEditForm(TomadorDaTela(novo));
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var existente = _clientes.ObterPorDocumento(form.Cliente.CpfCnpj);
            if (existente != null) { form.Cliente.Id = existente.Id; _clientes.Atualizar(form.Cliente); }
            else form.Cliente.Id = _clientes.Inserir(form.Cliente);
            PreencherTomador(form.Cliente);
        }
        catch (Exception ex) { Erros.Excecao(this, "Não foi possível salvar o cliente", ex); }
    }
    // ---------------------------------------------------------------------- PREENCHIMENTO DO TOMADOR
    private void PreencherTomador(Cliente c)
    {
        _preenchendo = true;
        try
        {
            _tomVinculado = c;
            _tomDoc.Text = c.CpfCnpj; _tomIe.Text = c.InscricaoEstadual;
            _tomNome.Text = c.RazaoSocial; _tomFone.Text = c.Telefone; _tomEmail.Text = c.Email;
            _tomLgr.Text = c.Logradouro; _tomNro.Text = c.Numero; _tomBairro.Text = c.Bairro;
            _tomCep.Text = SoDig(c.Cep);
            // The UF is trimmed and uppercased to match the combo items.
            if (!string.IsNullOrWhiteSpace(c.Uf)) _tomUf.SelectedItem = c.Uf.Trim().ToUpperInvariant();
            _tomMun.Text = c.Municipio; _tomCodMun.Text = c.CodMunicipio;
            if (_tomCodMun.Text.Trim().Length != 7)
                _tomCodMun.Text = MunicipioAuto.Codigo(c.Municipio, _tomUf.SelectedItem?.ToString());
            _indManual = false;
            IndIE = c.IndicadorIE is >= 1 and <= 2 or 9 ? c.IndicadorIE : IndIEPelaIe(c.InscricaoEstadual);
            if (IndIE == 1 && !c.InscricaoEstadual.Any(char.IsDigit)) IndIE = IndIEPelaIe(c.InscricaoEstadual);
        }
        finally { _preenchendo = false; }
        AtualizarStatusTomador();
        AvisarFaltantes();
    }

    /// <summary>
    /// Clears every tomador field under _preenchendo, resets the UF to the company UF and the
    /// indicator to 9, then refreshes the status and puts focus back on the search box.
    /// </summary>
    private void LimparTomador()
    {
        _preenchendo = true;
        try
        {
            _tomVinculado = null;
            foreach (var c in new TextBox[] { _tomDoc, _tomIe, _tomFone, _tomNome, _tomEmail, _tomLgr, _tomNro, _tomBairro, _tomCep, _tomMun, _tomCodMun })
            {
                c.Text = "";
            }
            _tomUf.SelectedItem = _settings.Empresa.Uf;
            _indManual = false;
            IndIE = 9;
            _tomBusca.Limpar();
        }
        finally { _preenchendo = false; }
        AtualizarStatusTomador();
        _tomBusca.Focus();
    }

    /// <summary>
    /// Shows one of three states: no document, linked register client, or new tomador (saying
    /// whether it will be saved). The link is dropped first when the normalized document differs.
    /// The Receita button is enabled only for a 14-character document (CNPJ).
    /// </summary>
    private void AtualizarStatusTomador()
    {
        if (_tomStatus == null) return;
        string doc = _tomDoc.Documento;
        if (_tomVinculado != null && Documentos.Normalizar(_tomVinculado.CpfCnpj) != doc) _tomVinculado = null;
        if (doc.Length == 0)
        {
            _tomStatus.Text = "   Nenhum tomador selecionado — busque acima ou digite o CNPJ/CPF abaixo.";
            _tomStatus.ForeColor = UiTheme.TextoSec; _tomStatus.BackColor = Color.FromArgb(243, 245, 248);
        }
        else if (_tomVinculado != null)
        {
            _tomStatus.Text = "   ✔  Cliente do cadastro: " + _tomVinculado.RazaoSocial;
            _tomStatus.ForeColor = Color.FromArgb(19, 122, 58); _tomStatus.BackColor = Color.FromArgb(231, 246, 236);
        }
        else
        {
            _tomStatus.Text = "   ✚  Tomador novo (não está no cadastro)" + (_tomSalvar.Checked ? " — será salvo ao transmitir." : ".");
            _tomStatus.ForeColor = Color.FromArgb(154, 91, 0); _tomStatus.BackColor = Color.FromArgb(255, 244, 224);
        }
        if (_btnReceita != null) _btnReceita.Enabled = doc.Length == 14;
    }

    /// <summary>
    /// When the document field loses focus, outside fills, only an 11- or 14-character document is
    /// handled. A document already linked does nothing. A document found in the register fills the
    /// screen. Otherwise a CNPJ with an empty name starts a silent Receita lookup.
    /// </summary>
    private void DocTomadorSaiu()
    {
        if (_preenchendo) return;
        string doc = _tomDoc.Documento;
        if (doc.Length != 11 && doc.Length != 14) { AtualizarStatusTomador(); return; }
        if (_tomVinculado != null && Documentos.Normalizar(_tomVinculado.CpfCnpj) == doc) return;

        var achado = _clientes.ObterPorDocumento(doc);
        if (achado != null) { PreencherTomador(achado); return; }

        AtualizarStatusTomador();
        if (doc.Length == 14 && _tomNome.Text.Trim().Length == 0)
            _ = ConsultarReceita(automatico: true);
    }

    /// <summary>
    /// With automatico true, an invalid CNPJ or a failed lookup produces no warning. _preenchendo
    /// is set only after the await, around the field writes. Phone and e-mail are filled only when
    /// empty. An empty street number becomes "S/N". The IBGE code comes from the response when it
    /// has 7 characters, otherwise it is resolved from the name and UF.
    /// </summary>
    private async Task ConsultarReceita(bool automatico)
    {
        string doc = _tomDoc.Documento;
        if (doc.Length != 14)
        {
            if (!automatico) ListaUi.Aviso(this, "Digite um CNPJ completo (14 caracteres) para consultar.");
            return;
        }

        _btnReceita!.Enabled = false; UseWaitCursor = true;
        _tomStatus!.Text = "   Consultando o CNPJ na Receita Federal…";
        _tomStatus.ForeColor = UiTheme.Accent;
        try
        {
            var d = await ConsultaCnpj.ConsultarAsync(doc);
            _preenchendo = true;
            try
            {
                _tomNome.Text = d.RazaoSocial;
                _tomLgr.Text = d.Logradouro;
                _tomNro.Text = string.IsNullOrWhiteSpace(d.Numero) ? "S/N" : d.Numero;
                _tomBairro.Text = d.Bairro;
                _tomCep.Text = SoDig(d.Cep);
                if (!string.IsNullOrWhiteSpace(d.Uf)) _tomUf.SelectedItem = d.Uf.ToUpperInvariant();
                _tomMun.Text = d.Municipio;
                _tomCodMun.Text = d.CodMunicipio.Length == 7 ? d.CodMunicipio : MunicipioAuto.Codigo(d.Municipio, d.Uf);
                if (_tomFone.Text.Trim().Length == 0) _tomFone.Text = d.Telefone;
                if (_tomEmail.Text.Trim().Length == 0) _tomEmail.Text = d.Email.ToLowerInvariant();
            }
            finally { _preenchendo = false; }
            AtualizarStatusTomador();
            // Warns when the response marks the CNPJ as not active and gives a non-blank situation
            // text.
            if (!d.Ativa && !string.IsNullOrWhiteSpace(d.Situacao))
                ListaUi.Aviso(this, $"Atenção: a situação deste CNPJ na Receita é \"{d.Situacao}\".");
            AvisarFaltantes();
            _tomIe.Focus();
        }
        catch (Exception ex)
        {
            AtualizarStatusTomador();
            if (!automatico) ListaUi.Aviso(this, "Não foi possível consultar o CNPJ: " + ex.Message);
        }
        finally
        {
            // The button's state is recomputed from the document as it is now, which may have
            // changed during the await.
            UseWaitCursor = false;
            _btnReceita.Enabled = _tomDoc.Documento.Length == 14;
        }
    }

    /// <summary>
    /// Street, district and UF are overwritten only when the response has a non-blank value, while
    /// municipality and code are always replaced. Focus then goes to the street if it is still
    /// empty, otherwise to the number.
    /// </summary>
    private async Task ConsultarCepTomador(bool automatico)
    {
        string cep = SoDig(_tomCep.Text);
        if (cep.Length != 8) { if (!automatico) ListaUi.Aviso(this, "Digite o CEP com 8 dígitos."); return; }

        _btnCep!.Enabled = false; UseWaitCursor = true;
        try
        {
            var d = await ConsultaCep.ConsultarAsync(cep);
            _preenchendo = true;
            try
            {
                if (!string.IsNullOrWhiteSpace(d.Logradouro)) _tomLgr.Text = d.Logradouro;
                if (!string.IsNullOrWhiteSpace(d.Bairro)) _tomBairro.Text = d.Bairro;
                if (!string.IsNullOrWhiteSpace(d.Uf)) _tomUf.SelectedItem = d.Uf.ToUpperInvariant();
                _tomMun.Text = d.Municipio;
                _tomCodMun.Text = d.CodMunicipio.Length == 7 ? d.CodMunicipio : MunicipioAuto.Codigo(d.Municipio, d.Uf);
            }
            finally { _preenchendo = false; }
            (_tomLgr.Text.Trim().Length == 0 ? _tomLgr : _tomNro).Focus();
        }
        catch (Exception ex)
        {
            if (!automatico) ListaUi.Aviso(this, "Não foi possível consultar o CEP: " + ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
            _btnCep.Enabled = true;
        }
    }

    /// <summary>
    /// Appends to the current status text, so it must run after AtualizarStatusTomador, which
    /// rewrites that text.
    /// </summary>
    private void AvisarFaltantes()
    {
        var falta = new List<string>();
        if (_tomLgr.Text.Trim().Length == 0) falta.Add("logradouro");
        if (_tomBairro.Text.Trim().Length == 0) falta.Add("bairro");
        if (_tomCodMun.Text.Trim().Length != 7) falta.Add("município (código IBGE)");
        if (falta.Count == 0) return;
        _tomStatus!.Text += "   ⚠ Falta: " + string.Join(", ", falta);
    }

    /// <summary>
    /// Copies the screen values into the given client and returns the same instance. TipoPessoa is
    /// "F" for an 11-character document and "J" for any other length, an empty one included.
    /// </summary>
    private Cliente TomadorDaTela(Cliente c)
    {
        string doc = _tomDoc.Documento;
        c.CpfCnpj = doc;
        c.TipoPessoa = doc.Length == 11 ? "F" : "J";
        c.InscricaoEstadual = _tomIe.Text.Trim();
        c.IndicadorIE = IndIE;
        c.RazaoSocial = _tomNome.Text.Trim();
        c.Telefone = _tomFone.Text.Trim();
        c.Email = _tomEmail.Text.Trim();
        c.Logradouro = _tomLgr.Text.Trim();
        c.Numero = _tomNro.Text.Trim();
        c.Bairro = _tomBairro.Text.Trim();
        c.Cep = SoDig(_tomCep.Text);
        c.Municipio = _tomMun.Text.Trim();
        c.CodMunicipio = _tomCodMun.Text.Trim();
        c.Uf = _tomUf.SelectedItem?.ToString() ?? "";
        c.EhTomador = true;
        return c;
    }

    /// <summary>
    /// Skips documents shorter than 11 characters. It prefers the linked client's id and otherwise
    /// searches by document, then updates or inserts and links the result. Any exception is
    /// swallowed so the emission goes on.
    /// </summary>
    private void SalvarTomadorNoCadastro()
    {
        try
        {
            if (_tomDoc.Documento.Length < 11) return;   // não grava tomador sem documento válido
            var existente = _tomVinculado != null ? _clientes.ObterPorId(_tomVinculado.Id) : _clientes.ObterPorDocumento(_tomDoc.Documento);
            if (existente != null) { _clientes.Atualizar(TomadorDaTela(existente)); _tomVinculado = existente; }
            else { var n = TomadorDaTela(new Cliente()); n.Id = _clientes.Inserir(n); _tomVinculado = n; }
        }
        catch { }
    }

    private void EscolherMunicipio(TextBox mun, TextBox cod, ComboBox uf)
    {
        // The picker opens filtered to the UF currently selected in the given combo.
        using var f = new MunicipioPickerForm(true, uf.SelectedItem?.ToString());
        if (f.ShowDialog(this) != DialogResult.OK || f.Selecionado is not { } m) return;
        _preenchendo = true;
        // Written under _preenchendo so the city TextChanged handler does not clear the code that
        // was just chosen.
        try { uf.SelectedItem = m.Uf; mun.Text = m.Nome; cod.Text = m.CodIbge; }
        finally { _preenchendo = false; }
        AtualizarFretamento();          // o destino pode ter virado o mesmo estado da origem
    }

    /// <summary>
    /// Typing a city name clears its IBGE code because the old code may no longer match. Changing
    /// the UF re-resolves the code from the typed name. Both reactions are skipped during fills.
    /// </summary>
    private void LigarMunicipio(TextBox mun, TextBox cod, ComboBox uf)
    {
        cod.BackColor = Color.White; cod.ForeColor = UiTheme.TextoSec;
        mun.TextChanged += (_, _) => { if (!_preenchendo) cod.Text = ""; };
        uf.SelectedIndexChanged += (_, _) =>
        {
            if (_preenchendo || mun.Text.Trim().Length == 0) return;
            cod.Text = MunicipioAuto.Codigo(mun.Text, uf.SelectedItem?.ToString());
        };
    }

    private Button BotaoIcone(string slug, string glyph, string dica, Action onClick)
    {
        // TabStop false keeps these helper buttons out of the keyboard tab order between the
        // fields.
        var b = new Button { Width = 36, Height = 32, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Color.White, TabStop = false };
        b.Image = Icones.Obter(slug, glyph, UiTheme.HeaderAzul, 18);
        b.FlatAppearance.BorderColor = UiTheme.Borda;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 244, 253);
        b.Click += (_, _) => onClick();
        _dicas.SetToolTip(b, dica);
        return b;
    }

    private Button BotaoTexto(string texto, string slug, string glyph, Color cor, int largura, Action onClick)
    {
        var b = new Button { Text = texto, Width = largura, Height = 32, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Color.White };
        b.Image = Icones.Obter(slug, glyph, cor, 18); b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft; b.TextAlign = ContentAlignment.MiddleLeft; b.TabStop = false;
        b.FlatAppearance.BorderColor = UiTheme.Borda;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 244, 253);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Keeps only the digits, with null treated as empty. Example: "66.010-000" gives "66010000".
    /// </summary>
    private static string SoDig(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Uses the selected list item's code. Otherwise it takes the first four digits of the typed
    /// text: "5.357 - x" gives "5357", and "53" gives "53".
    /// </summary>
    private string CfopCodigo
    {
        get
        {
            if (_cfop.SelectedItem is CfopItem it) return it.Codigo;
            string t = SoDig(_cfop.Text);
            return t.Length >= 4 ? t[..4] : t;
        }
    }

    /// <summary>
    /// Selects the list entry whose code matches exactly; if none matches, the code is written as
    /// the editable text.
    /// </summary>
    private void SelecionarCfop(string codigo)
    {
        for (int i = 0; i < _cfop.Items.Count; i++)
            if (_cfop.Items[i] is CfopItem it && it.Codigo == codigo) { _cfop.SelectedIndex = i; return; }
        _cfop.Text = codigo;
    }

    private void AtualizarNaturezaPeloCfop()
    {
        // Only a selected list item changes the nature of operation; a typed code leaves the
        // current text as it is.
        if (_cfop.SelectedItem is CfopItem it) _natOp.Text = it.Descricao;
    }

    /// <summary>
    /// Snapshot of the form with the emission time set to now. Tab index 1/2/other maps to
    /// TipoServico 6/7/8, and charter index 1 maps to 2, otherwise 1. DhViagem is filled only for
    /// an eventual charter of Transporte de Pessoas, otherwise it is null. ValorReceber equals the
    /// total, the plate UF is the company UF, and SimplesNacional is true for any tax regime other
    /// than 3.
    /// </summary>
    private CteOsEmissao Montar() => new()
    {
        Numero = (int)_numero.Value,
        Serie = (int)_serie.Value,
        Cfop = CfopCodigo,
        NaturezaOperacao = _natOp.Text.Trim(),
        DataEmissao = DateTime.Now,
        TipoServico = _tpServ.SelectedIndex switch { 1 => 6, 2 => 7, _ => 8 },
        CodMunIni = _origCodMun.Text.Trim(), MunIni = _origMun.Text.Trim(),
        UfIni = _origUf.SelectedItem?.ToString() ?? _settings.Empresa.Uf,
        CodMunFim = _destCodMun.Text.Trim(), MunFim = _destMun.Text.Trim(),
        UfFim = _destUf.SelectedItem?.ToString() ?? _settings.Empresa.Uf,
        TomadorDoc = _tomDoc.Documento, TomadorIe = _tomIe.Text.Trim(), TomadorNome = _tomNome.Text.Trim(),
        TomadorIndIE = IndIE, TomadorFone = _tomFone.Text.Trim(), TomadorEmail = _tomEmail.Text.Trim(),
        TomLogradouro = _tomLgr.Text.Trim(), TomNumero = _tomNro.Text.Trim(), TomBairro = _tomBairro.Text.Trim(),
        TomCodMun = _tomCodMun.Text.Trim(), TomMun = _tomMun.Text.Trim(), TomCep = _tomCep.Text.Trim(),
        TomUf = _tomUf.SelectedItem?.ToString() ?? "PA",
        DescricaoServico = _desc.Text.Trim(),
        Quantidade = 1m, ValorTotal = _valor.Valor, ValorReceber = _valor.Valor, ValorInss = _inss.Valor,
        Taf = _taf.Text.Trim(), Placa = _placa.Text.Trim(), PlacaUf = _settings.Empresa.Uf,
        TipoFretamento = _tipoFret.SelectedIndex == 1 ? 2 : 1,
        DhViagem = _tpServ.SelectedIndex == 1 && _tipoFret.SelectedIndex == 0 ? _dhViagem.Value : null,
        NroRegEstadual = _nroRegEst.Text.Trim(),
        DocNumero = _docNum.Text.Trim(), DocSerie = _docSerie.Text.Trim(), DocValor = _docValor.Valor, DocData = DateTime.Today,
        Observacoes = _obs.Text.Trim(),
        SimplesNacional = _settings.Empresa.RegimeTributario != 3
    };
}
