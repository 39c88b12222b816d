/*
 * Modal dialog that edits one document referenced by a CT-e and hands it back as a DocRef in
 * Resultado. The seven-entry type combo drives AplicarTipo, which picks among overlapping panels
 * placed at the same spot: the general-data group with its detail tabs, the complementation group,
 * or the substitution group. The constructor builds every panel up front, fills them all from an
 * existing DocRef through Carregar, then selects the matching type. Gravar reads the fields for
 * the chosen type, runs that type's checks and closes with OK; a failed check goes through Aviso,
 * which keeps the dialog open.
 */
using System;
using CalvaNor.App.Ui;
using System.Linq;
using System.Windows.Forms;
using CalvaNor.Core.Fiscal;

namespace CalvaNor.App
{
    /// <summary>
    /// "Documentos Referenciados" — o documento que o CT-e transporta (tpDoc do ide).
    /// Diálogo único com os 7 tipos (o combo não fica escondido numa aba).
    /// Resultado é um <see cref="DocRef"/>.
    /// </summary>
    public sealed class DocumentoReferenciadoForm : JanelaBase
    {
        /// <summary>Valor/ordem do combo "Tipo do documento" ↔ TipoDocRef do banco.</summary>
        private static readonly (string Texto, TipoDocRef Tipo)[] Tipos =
        {
            ("Nota Fiscal Eletrônica", TipoDocRef.NFe),
            ("Nota Fiscal", TipoDocRef.NF),
            ("Outros Tipos de Documentos", TipoDocRef.Outros),
            ("Transporte Anterior/Papel", TipoDocRef.TransportePapel),
            ("Transporte Anterior/Eletrônico", TipoDocRef.TransporteEletronico),
            ("CT-e a ser complementado", TipoDocRef.CteComplementado),
            ("CT-e de substituição", TipoDocRef.CteSubstituicao),
        };

        /// <summary>Documento transportado (null ao cancelar).</summary>
        public DocRef? Resultado { get; private set; }

        // Tipo de documento
        private readonly ComboBox _cboTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };

        // Dados Gerais (comum aos 5 tipos de documento; oculto na complementação/substituição)
        private readonly GroupBox _grpDados = new GroupBox
        { Text = "Dados Gerais", Location = new System.Drawing.Point(14, 96), Size = new System.Drawing.Size(504, 126) };
        /// <summary>
        /// Number and series; a 44-digit key typed in _chave overwrites both through the
        /// TextChanged handler built in MontarAbaChave.
        /// </summary>
        private readonly TextBox _num = new TextBox { Width = 150 };
        private readonly TextBox _serie = new TextBox { Width = 70 };
        /// <summary>
        /// The check box means "date given": Gravar copies the value only when it is checked, and
        /// Carregar checks it only when the stored date is not default, so an unset date comes back
        /// as default.
        /// </summary>
        private readonly DateTimePicker _emissao = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, ShowCheckBox = true, Checked = false };
        private readonly DateTimePicker _entrega = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, ShowCheckBox = true, Checked = false };
        /// <summary>
        /// Peso and valor use the right-aligned Moeda box; on save their text goes through Parse,
        /// so blank or unreadable input becomes 0, and Carregar shows 0 as blank.
        /// </summary>
        private readonly TextBox _peso = Moeda();
        private readonly TextBox _valor = Moeda();

        // Abas de detalhe (Chave / Avulsa / Transporte Anterior) — só nos tipos 0..4
        private readonly TabControl _tabs = new TabControl
        { Location = new System.Drawing.Point(14, 232), Size = new System.Drawing.Size(504, 190) };
        /// <summary>
        /// Tab pages are created once and kept in fields, so AplicarTipo can remove and reinsert
        /// _tabAvulsa without losing the controls or text inside it.
        /// </summary>
        private readonly TabPage _tabChave = new TabPage { Text = "NF-e/CT-e", BackColor = System.Drawing.Color.White };
        private readonly TabPage _tabAvulsa = new TabPage { Text = "Avulsa/Produtor", BackColor = System.Drawing.Color.White };
        private readonly TabPage _tabTransp = new TabPage { Text = "Transporte Anterior", BackColor = System.Drawing.Color.White };

        // — NF-e/CT-e
        private readonly TextBox _chave = new TextBox { Width = 420 };
        /// <summary>
        /// The PIN is saved trimmed for every type except complementation and substitution, even if
        /// its tab was never opened.
        /// </summary>
        private readonly TextBox _pin = new TextBox { Width = 150 };

        // — Avulsa/Produtor
        private readonly TextBox _roma = new TextBox { Width = 130 };
        private readonly TextBox _pedido = new TextBox { Width = 130 };
        /// <summary>
        /// Index 0 maps to model "01" and index 1 to "04" in both Carregar and Gravar; any other
        /// stored model loads as index 0.
        /// </summary>
        private readonly ComboBox _modelo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly TextBox _bcIcms = Moeda();
        private readonly TextBox _vIcms = Moeda();
        private readonly TextBox _cfop = new TextBox { Width = 130 };
        private readonly TextBox _bcIcmsSt = Moeda();
        private readonly TextBox _vIcmsSt = Moeda();
        private readonly TextBox _vProd = Moeda();

        // — Transporte Anterior
        private readonly TextBox _expNome = new TextBox { Width = 300 };
        /// <summary>
        /// The UF list starts with an empty item, so "no state" can be chosen; Gravar reads its
        /// Text without trimming.
        /// </summary>
        private readonly ComboBox _expUf = Uf();
        private readonly TextBox _expDoc = new TextBox { Width = 300 };
        private readonly TextBox _expIe = new TextBox { Width = 150 };
        /// <summary>
        /// Its selected index is stored as TpDocPapel, so the order of TiposDocTransporte is the
        /// stored code, and reordering that array changes the meaning of saved records.
        /// </summary>
        private readonly ComboBox _tpDocTransp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly TextBox _subserie = new TextBox { Width = 150 };

        /// <summary>Tipos de documento do ATRE/DTA/.../BL (TranspAnterior).</summary>
        private static readonly string[] TiposDocTransporte =
        {
            "ATRE", "DTA", "Conhecimento Aéreo Internacional", "Conhecimento/Carta de Porte Internacional",
            "Conhecimento Avulso", "TIF", "BL",
        };

        // — Complementação (tipo 5)
        private readonly GroupBox _grpCompl = new GroupBox
        { Text = "Complementação", Location = new System.Drawing.Point(14, 96), Size = new System.Drawing.Size(504, 150) };
        /// <summary>
        /// The complementation and substitution keys share DocRef.Chave with _chave; Carregar
        /// writes the same key into all three boxes, and Gravar reads only the box that belongs to
        /// the chosen type.
        /// </summary>
        private readonly TextBox _complChave = new TextBox { Width = 430 };
        private readonly DateTimePicker _complEmissao = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, ShowCheckBox = true, Checked = false };

        // — Substituição (tipo 6)
        private readonly GroupBox _grpSubst = new GroupBox
        { Text = "CT-e de substituição", Location = new System.Drawing.Point(14, 96), Size = new System.Drawing.Size(504, 190) };
        private readonly TextBox _substChave = new TextBox { Width = 430 };
        private readonly TextBox _substAnulacao = new TextBox { Width = 430 };
        /// <summary>
        /// Only _substSim is read on save, so AlteraTomador is true exactly when Sim is checked;
        /// Não starts checked, which makes a new record default to false.
        /// </summary>
        private readonly RadioButton _substSim = new RadioButton { Text = "Sim", AutoSize = true };
        private readonly RadioButton _substNao = new RadioButton { Text = "Não", AutoSize = true, Checked = true };

        /// <summary>
        /// existente is optional: null opens a blank form on the first type, and otherwise its
        /// values prefill every panel and its type is preselected.
        /// </summary>
        public DocumentoReferenciadoForm(DocRef? existente = null)
        {
            Text = "Informações dos documentos transportados pelo CT-e";
            Width = 544;
            Height = 540;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = UiTheme.FonteBase; BackColor = UiTheme.Card;

            Controls.Add(new Label
            { Text = "Informações dos documentos transportados pelo CT-e", AutoSize = true,
              Location = new System.Drawing.Point(14, 12), Font = new System.Drawing.Font("Segoe UI Semibold", 10.5f),
              ForeColor = UiTheme.HeaderAzul });
            Controls.Add(new Label { Text = "Tipo do documento", AutoSize = true, Location = new System.Drawing.Point(14, 50), ForeColor = UiTheme.TextoSec });
            _cboTipo.Location = new System.Drawing.Point(14, 70);
            // Combo items follow the order of Tipos, so a combo index is also an index into Tipos;
            // TipoSelecionado and IndiceDoTipo rely on that.
            foreach (var (texto, _) in Tipos) _cboTipo.Items.Add(texto);
            // The handler is hooked before the initial selection below, so setting SelectedIndex
            // there already runs AplicarTipo when the index changes.
            _cboTipo.SelectedIndexChanged += (_, _) => AplicarTipo();
            Controls.Add(_cboTipo);

            MontarDadosGerais();
            MontarAbaChave();
            MontarAbaAvulsa();
            MontarAbaTransp();
            MontarComplementacao();
            MontarSubstituicao();

            _tabs.TabPages.AddRange(new[] { _tabChave, _tabAvulsa, _tabTransp });
            // The three groups and the tab control share the area below the combo, and the
            // visibility set by AplicarTipo decides which one the user sees.
            Controls.AddRange(new Control[] { _grpDados, _tabs, _grpCompl, _grpSubst });

            // With DialogResult OK, WinForms sets the form's result before the Click handler runs,
            // so a click would close the dialog even when validation fails; Aviso resets it to
            // None to stop that.
            var gravar = new Button
            {
                Text = "Gravar", Width = 100, Height = 30, DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            // The position comes from ClientSize, which already reflects the Width and Height set
            // above; the bottom-right anchor keeps both buttons in the corner.
            gravar.Location = new System.Drawing.Point(ClientSize.Width - 220, ClientSize.Height - 40);
            var fechar = new Button
            {
                Text = "Fechar", Width = 100, Height = 30, DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            fechar.Location = new System.Drawing.Point(ClientSize.Width - 112, ClientSize.Height - 40);
            gravar.Click += (_, _) => Gravar();
            Controls.AddRange(new Control[] { gravar, fechar });
            // Both buttons move to the top of the z-order so the overlapping panels added earlier
            // cannot cover them.
            gravar.BringToFront();
            fechar.BringToFront();
            // Enter goes through Gravar and its checks; Esc closes with Cancel and leaves
            // Resultado null.
            AcceptButton = gravar; CancelButton = fechar;

            // Carregar runs before the type is selected, so every panel is filled whichever one
            // ends up visible. Because _chave is assigned after _num and _serie, a 44-digit key
            // replaces the loaded number and series through the TextChanged handler.
            if (existente is not null) Carregar(existente);
            _cboTipo.SelectedIndex = existente is null ? 0 : IndiceDoTipo(existente.Tipo);
            // AplicarTipo is called again explicitly because SelectedIndexChanged fires only when
            // the index actually changes.
            AplicarTipo();
        }

        // ------------------------------------------------------------------
        private TipoDocRef TipoSelecionado()
            => _cboTipo.SelectedIndex < 0 ? TipoDocRef.NFe : Tipos[_cboTipo.SelectedIndex].Tipo;

        /// <summary>
        /// Linear search over Tipos; a type that is not listed falls back to index 0, the NF-e
        /// entry.
        /// </summary>
        private static int IndiceDoTipo(TipoDocRef t)
        {
            for (int i = 0; i < Tipos.Length; i++) if (Tipos[i].Tipo == t) return i;
            return 0;
        }

        /// <summary>Mostra/oculta grupos conforme o tipo escolhido.</summary>
        private void AplicarTipo()
        {
            // TipoSelecionado treats no selection (-1) as NF-e.
            var t = TipoSelecionado();
            // This relies on the numeric values of TipoDocRef: a type whose value is at most 4
            // uses the general data and tabs, and the complementation and substitution types each
            // get their own group.
            bool temDocDetalhe = (int)t <= 4;
            _grpDados.Visible = temDocDetalhe;
            _tabs.Visible = temDocDetalhe;
            _grpCompl.Visible = t == TipoDocRef.CteComplementado;
            _grpSubst.Visible = t == TipoDocRef.CteSubstituicao;

            if (temDocDetalhe)
            {
                // Only NF-e, NF and Outros show the Avulsa/Produtor tab, and it goes back in at
                // position 1 so it sits between the key and transport tabs. The Contains checks
                // keep it from being added twice or removed when it is absent.
                bool docFiscal = t == TipoDocRef.NFe || t == TipoDocRef.NF || t == TipoDocRef.Outros;
                if (docFiscal && !_tabs.TabPages.Contains(_tabAvulsa)) _tabs.TabPages.Insert(1, _tabAvulsa);
                if (!docFiscal && _tabs.TabPages.Contains(_tabAvulsa)) _tabs.TabPages.Remove(_tabAvulsa);
                // The two transport types open on the transport tab and the others on the key tab;
                // the key tab stays present for all of them.
                _tabs.SelectedTab = (t == TipoDocRef.TransportePapel || t == TipoDocRef.TransporteEletronico)
                    ? _tabTransp : _tabChave;
            }
        }

        private void MontarDadosGerais()
        {
            // This local helper adds a secondary-colored label to this group and returns it; each
            // Montar method has its own copy bound to its own container.
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _grpDados.Controls.Add(lb); return lb;
            }
            L("Número", 12, 20); _num.Location = new System.Drawing.Point(12, 40);
            L("Série", 172, 20); _serie.Location = new System.Drawing.Point(172, 40);
            L("Emissão", 252, 20); _emissao.Location = new System.Drawing.Point(252, 40);
            L("Entrega", 372, 20); _entrega.Location = new System.Drawing.Point(372, 40);
            L("Peso total em Kg", 12, 72); _peso.Location = new System.Drawing.Point(12, 92);
            L("Valor Total da NF", 172, 72); _valor.Location = new System.Drawing.Point(172, 92);
            _grpDados.Controls.AddRange(new Control[] { _num, _serie, _emissao, _entrega, _peso, _valor });
        }

        private void MontarAbaChave()
        {
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _tabChave.Controls.Add(lb); return lb;
            }
            L("Chave de Acesso da NF-e/CT-e", 14, 16);
            _chave.Location = new System.Drawing.Point(14, 38);
            L("PIN SUFRAMA", 14, 74);
            _pin.Location = new System.Drawing.Point(14, 96);
            // Ao preencher a chave, sugere série e número.
            _chave.TextChanged += (_, _) =>
            {
                // Non-digits are stripped first, so a key pasted with spaces or dots still counts:
                // exactly 44 digits triggers the suggestion, and any other count leaves series and
                // number alone.
                var d = SoDig(_chave.Text);
                if (d.Length == 44) { _serie.Text = DocRef.SerieDe(d); _num.Text = DocRef.NumeroDe(d); }
            };
            _tabChave.Controls.AddRange(new Control[] { _chave, _pin });
        }

        private void MontarAbaAvulsa()
        {
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _tabAvulsa.Controls.Add(lb); return lb;
            }
            _modelo.Items.AddRange(new object[] { "01 - Nota Fiscal", "04 - NF de Produtor" });
            _modelo.SelectedIndex = 0;
            L("Número do Romaneio", 12, 8); _roma.Location = new System.Drawing.Point(12, 28);
            L("Número do Pedido", 152, 8); _pedido.Location = new System.Drawing.Point(152, 28);
            L("Modelo da Nota Fiscal", 292, 8); _modelo.Location = new System.Drawing.Point(292, 28);
            L("BC do ICMS", 12, 60); _bcIcms.Location = new System.Drawing.Point(12, 80);
            L("Valor Total do ICMS", 152, 60); _vIcms.Location = new System.Drawing.Point(152, 80);
            L("CFOP Predominante", 292, 60); _cfop.Location = new System.Drawing.Point(292, 80);
            L("BC do ICMS ST", 12, 112); _bcIcmsSt.Location = new System.Drawing.Point(12, 132);
            L("Valor Total do ICMS ST", 152, 112); _vIcmsSt.Location = new System.Drawing.Point(152, 132);
            L("Valor Total dos Produtos", 292, 112); _vProd.Location = new System.Drawing.Point(292, 132);
            _tabAvulsa.Controls.AddRange(new Control[] { _roma, _pedido, _modelo, _bcIcms, _vIcms, _cfop, _bcIcmsSt, _vIcmsSt, _vProd });
        }

        private void MontarAbaTransp()
        {
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _tabTransp.Controls.Add(lb); return lb;
            }
            // Items follow TiposDocTransporte in order, and index 0 is preselected, so a new form
            // never starts with SelectedIndex at -1.
            _tpDocTransp.Items.AddRange(TiposDocTransporte.Cast<object>().ToArray());
            _tpDocTransp.SelectedIndex = 0;
            L("Razão Social ou Nome do expedidor", 12, 8); _expNome.Location = new System.Drawing.Point(12, 28);
            L("Estado/UF:", 332, 8); _expUf.Location = new System.Drawing.Point(332, 28);
            L("Número do CNPJ ou CPF", 12, 60); _expDoc.Location = new System.Drawing.Point(12, 80);
            L("Inscrição Estadual", 332, 60); _expIe.Location = new System.Drawing.Point(332, 80);
            L("Tipo do Documento", 12, 112); _tpDocTransp.Location = new System.Drawing.Point(12, 132);
            L("Sub-Série", 332, 112); _subserie.Location = new System.Drawing.Point(332, 132);
            _tabTransp.Controls.AddRange(new Control[] { _expNome, _expUf, _expDoc, _expIe, _tpDocTransp, _subserie });
        }

        private void MontarComplementacao()
        {
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _grpCompl.Controls.Add(lb); return lb;
            }
            L("Chave de acesso do CT-e original a ser complementado", 14, 26);
            _complChave.Location = new System.Drawing.Point(14, 48);
            L("Emissão da declaração", 14, 86);
            _complEmissao.Location = new System.Drawing.Point(14, 108);
            _grpCompl.Controls.AddRange(new Control[] { _complChave, _complEmissao });
        }

        private void MontarSubstituicao()
        {
            Label L(string t, int x, int y)
            {
                var lb = new Label { Text = t, AutoSize = true, Location = new System.Drawing.Point(x, y), ForeColor = UiTheme.TextoSec };
                _grpSubst.Controls.Add(lb); return lb;
            }
            L("Chave de acesso do CT-e a ser substituído (original)", 14, 24);
            _substChave.Location = new System.Drawing.Point(14, 46);
            L("Chave de acesso do CT-e de Anulação", 14, 82);
            _substAnulacao.Location = new System.Drawing.Point(14, 104);
            // The nested group holds the two radio buttons, which makes them exclusive only with
            // each other and not with any other radio button on the form.
            var grpTomador = new GroupBox { Text = "Alteração do Tomador", Location = new System.Drawing.Point(14, 134), Size = new System.Drawing.Size(280, 46) };
            _substSim.Location = new System.Drawing.Point(16, 18);
            _substNao.Location = new System.Drawing.Point(90, 18);
            grpTomador.Controls.AddRange(new Control[] { _substSim, _substNao });
            _grpSubst.Controls.AddRange(new Control[] { _substChave, _substAnulacao, grpTomador });
        }

        private void Carregar(DocRef d)
        {
            _num.Text = d.Numero;
            _serie.Text = d.Serie;
            if (d.Emissao != default) { _emissao.Value = d.Emissao; _emissao.Checked = true; }
            if (d.Entrega != default) { _entrega.Value = d.Entrega; _entrega.Checked = true; }
            _peso.Text = d.PesoKg == 0m ? "" : d.PesoKg.ToString("N2");
            _valor.Text = d.Valor == 0m ? "" : d.Valor.ToString("N2");
            _chave.Text = d.Chave;
            _pin.Text = d.PinSuframa;
            _roma.Text = d.NumeroRomaneio;
            _pedido.Text = d.NumeroPedido;
            _modelo.SelectedIndex = d.ModeloNF == "04" ? 1 : 0;
            _bcIcms.Text = Fmt(d.BcIcms); _vIcms.Text = Fmt(d.ValorIcms); _cfop.Text = d.Cfop;
            _bcIcmsSt.Text = Fmt(d.BcIcmsSt); _vIcmsSt.Text = Fmt(d.ValorIcmsSt); _vProd.Text = Fmt(d.ValorProdutos);
            _expNome.Text = d.EmiNome; _expUf.Text = d.EmiUf; _expDoc.Text = d.EmiDoc; _expIe.Text = d.EmiIe;
            // Clamp keeps an out-of-range stored code from throwing: a negative value selects
            // index 0 and anything past the end selects the last entry, BL.
            _tpDocTransp.SelectedIndex = Math.Clamp(d.TpDocPapel, 0, TiposDocTransporte.Length - 1);
            _subserie.Text = d.Subserie;
            _complChave.Text = d.Chave;
            if (d.EmissaoDeclaracao != default) { _complEmissao.Value = d.EmissaoDeclaracao; _complEmissao.Checked = true; }
            _substChave.Text = d.Chave;
            _substAnulacao.Text = d.ChaveAnulacao;
            // Both radios are set explicitly, so the loaded value overrides the Não default.
            _substSim.Checked = d.AlteraTomador;
            _substNao.Checked = !d.AlteraTomador;
        }

        // ------------------------------------------------------------------
        private void Gravar()
        {
            var tipo = TipoSelecionado();
            // A fresh DocRef is built on each attempt, and Resultado is assigned only after every
            // check passes, so a rejected save leaves the previous Resultado untouched.
            var d = new DocRef { Tipo = tipo };

            // Complementation keeps only the key and the optional declaration date; every other
            // DocRef field stays at its default.
            if (tipo == TipoDocRef.CteComplementado)
            {
                if (!ValidarChave(_complChave.Text, "do CT-e a complementar")) return;
                d.Chave = SoDig(_complChave.Text);
                if (_complEmissao.Checked) d.EmissaoDeclaracao = _complEmissao.Value;
            }
            else if (tipo == TipoDocRef.CteSubstituicao)
            {
                if (!ValidarChave(_substChave.Text, "do CT-e a ser substituído")) return;
                d.Chave = SoDig(_substChave.Text);
                // The annulment key is not checked for length; an empty box is saved as an empty
                // string.
                d.ChaveAnulacao = SoDig(_substAnulacao.Text);
                d.AlteraTomador = _substSim.Checked;
            }
            else
            {
                // Both tabs are read in full here, including the Avulsa fields even when that tab
                // is hidden for the transport types.
                d.Numero = _num.Text.Trim();
                d.Serie = _serie.Text.Trim();
                if (_emissao.Checked) d.Emissao = _emissao.Value;
                if (_entrega.Checked) d.Entrega = _entrega.Value;
                d.PesoKg = Parse(_peso.Text);
                d.Valor = Parse(_valor.Text);
                d.Chave = SoDig(_chave.Text);
                d.PinSuframa = _pin.Text.Trim();
                d.NumeroRomaneio = _roma.Text.Trim();
                d.NumeroPedido = _pedido.Text.Trim();
                d.ModeloNF = _modelo.SelectedIndex == 1 ? "04" : "01";
                d.BcIcms = Parse(_bcIcms.Text);
                d.ValorIcms = Parse(_vIcms.Text);
                d.Cfop = _cfop.Text.Trim();
                d.BcIcmsSt = Parse(_bcIcmsSt.Text);
                d.ValorIcmsSt = Parse(_vIcmsSt.Text);
                d.ValorProdutos = Parse(_vProd.Text);
                d.EmiNome = _expNome.Text.Trim();
                d.EmiUf = _expUf.Text;
                d.EmiDoc = _expDoc.Text.Trim();
                d.EmiIe = _expIe.Text.Trim();
                // Math.Max turns an unselected combo (-1) into code 0.
                d.TpDocPapel = Math.Max(0, _tpDocTransp.SelectedIndex);
                d.Subserie = _subserie.Text.Trim();

                // The 44-digit check runs only for NF-e and the previous electronic transport; NF,
                // Outros and paper transport accept any key text, which is stored as digits only.
                if (tipo == TipoDocRef.NFe || tipo == TipoDocRef.TransporteEletronico)
                {
                    if (!ValidarChave(_chave.Text, tipo == TipoDocRef.NFe ? "da NF-e" : "do CT-e anterior")) return;
                }
                // NF requires a number and paper transport requires the shipper's name; Outros has
                // no required field.
                if (tipo == TipoDocRef.NF && string.IsNullOrWhiteSpace(d.Numero))
                { Aviso("Informe o número da nota fiscal."); return; }
                if (tipo == TipoDocRef.TransportePapel && string.IsNullOrWhiteSpace(d.EmiNome))
                { Aviso("Informe o nome do expedidor do documento anterior."); return; }
            }

            Resultado = d;
            // Together with Close, this ends the modal loop with OK, the same result the button
            // set.
            DialogResult = DialogResult.OK;
            Close();
        }

        private bool ValidarChave(string s, string oque)
        {
            // Only digits are counted, so formatting characters are ignored; oque completes the
            // message, as in "A chave de acesso da NF-e deve ter 44 dígitos.".
            if (SoDig(s).Length != 44) { Aviso($"A chave de acesso {oque} deve ter 44 dígitos."); return false; }
            return true;
        }

        private void Aviso(string msg)
        {
            MessageBox.Show(this, msg, "Documento referenciado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // This clears the OK that the Gravar button set, so the modal dialog stays open for
            // correction.
            DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Zero becomes blank so unused amounts show empty; any other value gets two decimals with
        /// the current culture's separators.
        /// </summary>
        private static string Fmt(decimal v) => v == 0m ? "" : v.ToString("N2");

        /// <summary>
        /// Null becomes empty, and "1234.5-6" gives "123456".
        /// </summary>
        private static string SoDig(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        private static TextBox Moeda() => new TextBox { Width = 130, TextAlign = HorizontalAlignment.Right };

        private static ComboBox Uf()
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            c.Items.Add("");
            foreach (var uf in ListaUi.Ufs) c.Items.Add(uf);
            return c;
        }

        /// <summary>
        /// This parses with pt-BR first, so "1.234,56" gives 1234.56. Text without a comma whose
        /// last point is not followed by exactly three digits uses the invariant culture instead,
        /// so "1234.56" also gives 1234.56. Empty, null or unparsable text gives 0.
        /// </summary>
        private static decimal Parse(string? s)
        {
            s = (s ?? "").Trim();
            if (string.IsNullOrEmpty(s)) return 0m;
            // pontoDecimal is true when there is no comma and the text ends in a point followed by
            // 0–2 or 4+ digits. So "12.5" and "1.2345" count as decimals, while "1.234" does not
            // and is read by pt-BR as a thousands group, giving 1234.
            bool pontoDecimal = !s.Contains(',') && System.Text.RegularExpressions.Regex.IsMatch(s, @"\.(\d{0,2}|\d{4,})$");
            // When pontoDecimal is true, short-circuiting skips the pt-BR attempt; otherwise the
            // invariant attempt runs only if pt-BR fails. 0 is returned only when every attempt
            // made fails, as with "abc".
            if ((pontoDecimal || !decimal.TryParse(s, System.Globalization.NumberStyles.Currency,
                    System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var v))
                && !decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                return 0m;
            return v;
        }
    }
}
