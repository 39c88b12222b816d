/*
 * Collects the RNTRC data for an autonomous-carrier (TAC) freight: the CIOT, the toll voucher and
 * the driver who is paid. The constructor builds the controls, then CarregarDe copies the initial
 * Dados into them. When OK is clicked, Confirmar reads the controls into a new Dados and validates
 * it. An all-empty form is accepted as is. Otherwise the CIOT, the responsible party's document
 * and the driver CPF are required, and the toll voucher must be either complete or entirely
 * absent. The caller reads Resultado after the dialog closes; on Cancel it is still the object
 * that was passed in.
 */
using System.Globalization;

// ============================================================================
//  FreteAutonomoDialog — dados RNTRC (registro nacional de transportador autônomo)
//  do CT-e em frete AUTÔNOMO (TAC), bloco infRodo/rodoTerceiro:
//  CIOT, valePed (vale-pedágio: fornecedor + comprovante + valor + tipo + categoria de
//  eixos) e pagamento ao autônomo.
//
//  Os números vêm da integradora da ANTT. Frota PRÓPRIA ou frete de empresa: ficam
//  EM BRANCO.
// ============================================================================
namespace CalvaNor.App
{
    public sealed class FreteAutonomoDialog : Form
    {
        /// <summary>
        /// Mutable holder passed in and out of the dialog. Preenchido looks only at the CIOT; the
        /// other fields are judged by Confirmar.
        /// </summary>
        public sealed class Dados
        {
            public string Ciot = "", DocRespCiot = "", ValePedForn = "",
                          ValePedComprovante = "", PrestadorNome = "", PrestadorCpf = "";
            public decimal ValePedValor;
            public int ValePedTipo = 1;    // 1 TAG | 2 Cupom/CE | 3 Cartão | 4 Placa
            public int CategCombVeic;      // código da categoria de eixos (ANTT)
            public bool Preenchido => !string.IsNullOrWhiteSpace(Ciot);
        }

        /// <summary>
        /// The category combo has a placeholder at index 0, so the combo index is always the array
        /// index + 1. The codes skip values, so lookups go by Cod, never by position.
        /// </summary>
        static readonly (string Nome, int Cod)[] Categorias =
        {
            ("2 eixos", 2), ("3 eixos", 4), ("4 eixos", 6), ("5 eixos", 7),
            ("6 eixos", 8), ("7 eixos", 10), ("8 eixos", 11), ("9 eixos", 12),
            ("10 eixos", 13), ("Acima de 10 eixos", 14)
        };

        /// <summary>
        /// Combo order equals array order with no placeholder, so the combo index maps straight to
        /// this array.
        /// </summary>
        static readonly (string Nome, int Cod)[] TiposVale =
        {
            ("TAG", 1), ("Cupom", 2), ("Cartão", 3), ("Leitura de placa", 4)
        };

        readonly App.Ui.CampoDigitos _ciot;
        readonly App.Ui.CampoCpfCnpj _respCiot, _prestCpf;
        readonly App.Ui.CampoCnpj _forn;
        readonly App.Ui.CampoDigitos _comprovante, _valor;
        readonly ComboBox _tipoVale, _categoria;
        readonly TextBox _prestNome;

        /// <summary>
        /// Only Confirmar replaces this, so Cancel or closing the window leaves the caller's
        /// initial instance in place.
        /// </summary>
        public Dados Resultado { get; private set; }

        public FreteAutonomoDialog(Dados inicial)
        {
            Resultado = inicial;
            Text = "Frete de autônomo (TAC) — CIOT e vale-pedágio";
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(600, 404);
            Font = App.Ui.UiTheme.FonteBase;
            BackColor = App.Ui.UiTheme.Card;

            _tipoVale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _categoria = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _tipoVale.Items.AddRange(TiposVale.Select(t => (object)t.Nome).ToArray());
            _categoria.Items.Add("— selecione —");
            _categoria.Items.AddRange(Categorias.Select(c => (object)c.Nome).ToArray());

            // Section heading in bold header colour at the given Y. It is added directly, unlike
            // the labelled fields from Rotulado.
            void Titulo(string t, int yy) => Add(new Label
            {
                Text = t, AutoSize = true, Location = new Point(20, yy),
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = App.Ui.UiTheme.HeaderAzul,
            });

            Add(new Label
            {
                Text = "Preencha só quando o frete for de transportador autônomo (TAC).\nOs números vêm da integradora da ANTT. Frota própria ou empresa: deixe em branco.",
                AutoSize = false, Location = new Point(20, 14), Size = new Size(566, 34),
                ForeColor = App.Ui.UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5F),
            });

            Titulo("CIOT", 54);
            _ciot = new App.Ui.CampoDigitos { MaxLength = 12 };
            _respCiot = new App.Ui.CampoCpfCnpj();
            Rotulado("Número do CIOT", 20, 76, _ciot, 200, 30);
            Rotulado("Responsável (CPF/CNPJ)", 300, 76, _respCiot, 200, 30);
            var lnkAntt = new LinkLabel
            {
                Text = "Consultar RNTRC/CIOT na ANTT", AutoSize = true,
                Location = new Point(20, 110), Font = new Font("Segoe UI", 8F),
            };
            lnkAntt.LinkClicked += (_, _) => App.Ui.Campo.AbrirConsultaAntt();
            Add(lnkAntt);

            Titulo("Vale-pedágio", 134);
            _forn = new App.Ui.CampoCnpj();
            _comprovante = new App.Ui.CampoDigitos { MaxLength = 20 }; // numérico 20
            _valor = new App.Ui.CampoDigitos { PermitirDecimal = true };
            Rotulado("Fornecedor (CNPJ)", 20, 156, _forn, 200, 30);
            Rotulado("Nº do comprovante", 300, 156, _comprovante, 200, 30);
            Rotulado("Valor (R$)", 20, 210, _valor, 130, 30);
            Rotulado("Tipo", 200, 210, _tipoVale, 160, 30);
            Rotulado("Categoria (eixos)", 400, 210, _categoria, 170, 30);

            Titulo("Pagamento ao autônomo", 268);
            _prestNome = new TextBox();
            _prestCpf = new App.Ui.CampoCpfCnpj();
            Rotulado("Nome do motorista", 20, 290, _prestNome, 300, 30);
            Rotulado("CPF", 400, 290, _prestCpf, 170, 30);

            var btnLimpar = new Button
            {
                Text = "Limpar bloco", Width = 130, Height = 34,
                Left = 20, Top = 356, FlatStyle = FlatStyle.Standard,
            };
            // Only clears the controls; Resultado stays unchanged until OK passes Confirmar.
            btnLimpar.Click += (_, _) => LimparCampos();
            // No DialogResult is set here, so an invalid form stays open; Confirmar sets
            // DialogResult only after validation passes.
            var btnOk = new Button
            {
                Text = "OK", Width = 120, Height = 34, Top = 356,
                FlatStyle = FlatStyle.Standard,
            };
            var btnCancelar = new Button
            {
                Text = "Cancelar", Width = 110, Height = 34, Top = 356,
                DialogResult = DialogResult.Cancel,
            };
            btnOk.Click += (_, _) => Confirmar();
            // Botões alinhados à direita.
            btnCancelar.Left = ClientSize.Width - 20 - 120 - 8 - 110;
            // With a client width of 600, OK sits at 460 and ends at 580, leaving a 20 px margin.
            // Cancel sits at 342 and ends at 452, leaving an 8 px gap before OK.
            btnOk.Left = ClientSize.Width - 20 - 120;
            Add(btnLimpar); Add(btnCancelar); Add(btnOk);
            AcceptButton = btnOk; CancelButton = btnCancelar;

            // Must run after every field above is created, because it writes into all of them.
            CarregarDe(inicial);

            // Deferred to Shown so it runs once every control has already been added to the form.
            Shown += (_, _) => App.Ui.Estilo.Modernizar(this);
        }

        /// <summary>
        /// Returns the same control so creation and adding fit in one expression.
        /// </summary>
        T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

        void CarregarDe(Dados d)
        {
            _ciot.Text = d.Ciot; _respCiot.Text = d.DocRespCiot;
            _forn.Text = d.ValePedForn; _comprovante.Text = d.ValePedComprovante;
            // Zero or negative values show an empty field; otherwise pt-BR formatting is used,
            // e.g. 12.5 becomes "12,5" and 30 becomes "30".
            _valor.Text = d.ValePedValor > 0 ? d.ValePedValor.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR")) : "";
            // An unknown ValePedTipo falls back to index 0 (TAG, code 1).
            int ti = Array.FindIndex(TiposVale, t => t.Cod == d.ValePedTipo);
            _tipoVale.SelectedIndex = ti >= 0 ? ti : 0;
            // Example: code 7 is found at array index 3, so the combo selects index 4 ("5 eixos").
            // A code of 0 or an unknown code selects the placeholder.
            int ci = d.CategCombVeic > 0 ? Array.FindIndex(Categorias, c => c.Cod == d.CategCombVeic) : -1;
            _categoria.SelectedIndex = ci >= 0 ? ci + 1 : 0;
            _prestNome.Text = d.PrestadorNome; _prestCpf.Text = d.PrestadorCpf;
        }

        /// <summary>Volta todos os campos ao estado vazio (frota própria/empresa).</summary>
        void LimparCampos()
        {
            _ciot.Clear(); _respCiot.Clear(); _forn.Clear(); _comprovante.Clear();
            _valor.Clear(); _prestNome.Clear(); _prestCpf.Clear();
            // Index 0 in both combos means TAG (code 1) and "no category" (0). The empty check in
            // Confirmar ignores the type, so a cleared form counts as empty.
            _tipoVale.SelectedIndex = 0; _categoria.SelectedIndex = 0;
        }

        /// <summary>
        /// Dots are treated as thousands separators and the comma as the decimal mark, e.g.
        /// "1.234,56" becomes "1234.56", which parses to 1234.56. Unparseable text gives 0, which
        /// the validation treats as no value.
        /// </summary>
        static decimal ParseMoeda(string s)
            => decimal.TryParse((s ?? "").Replace(".", "").Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;

        void Confirmar()
        {
            // The CIOT keeps only its digits. The document fields come from each control's
            // Documento, whose length is checked below against 11 (CPF) and 14 (CNPJ). The type
            // code falls back to 3 when no item is selected, and the category to 0 when the
            // placeholder is selected.
            var dados = new Dados
            {
                Ciot = new string((_ciot.Text ?? "").Where(char.IsDigit).ToArray()),
                DocRespCiot = _respCiot.Documento,
                ValePedForn = _forn.Documento,
                ValePedComprovante = _comprovante.Text.Trim(),
                ValePedValor = ParseMoeda(_valor.Text),
                ValePedTipo = _tipoVale.SelectedIndex >= 0 ? TiposVale[_tipoVale.SelectedIndex].Cod : 3,
                CategCombVeic = _categoria.SelectedIndex > 0 ? Categorias[_categoria.SelectedIndex - 1].Cod : 0,
                PrestadorNome = _prestNome.Text.Trim(),
                PrestadorCpf = _prestCpf.Documento,
            };

            // Tudo vazio = frota própria/empresa: devolve o bloco vazio e fecha.
            bool vazio = !dados.Preenchido && dados.DocRespCiot.Length == 0 &&
                         dados.ValePedForn.Length == 0 && dados.ValePedValor <= 0 &&
                         dados.PrestadorCpf.Length == 0 && dados.CategCombVeic <= 0 &&
                         dados.ValePedComprovante.Length == 0 && dados.PrestadorNome.Length == 0;
            // Every field blank means no TAC block: the empty Dados is returned with OK so the
            // caller can clear the block. Each check below stops at the first failure and focuses
            // the offending field.
            if (vazio) { Resultado = dados; DialogResult = DialogResult.OK; return; }

            // Se começou a preencher, tem que ser consistente.
            if (!dados.Preenchido)
            { Erro("Informe o número do CIOT (ou clique em \"Limpar bloco\" se não for frete de autônomo).", _ciot); return; }
            // Accepts either a CPF (11 digits) or a CNPJ (14 digits).
            if (dados.DocRespCiot.Length is not (11 or 14))
            { Erro("Informe o CPF/CNPJ do responsável pelo CIOT.", _respCiot); return; }
            // The paid driver must be a person, so only an 11-digit CPF passes.
            if (dados.PrestadorCpf.Length != 11)
            { Erro("Informe o CPF do motorista autônomo que recebe o frete.", _prestCpf); return; }
            // vale-pedágio: ou vem inteiro, ou o bloco é sem ele (frete sem pedágio).
            if (dados.ValePedForn.Length > 0 || dados.ValePedValor > 0 ||
                dados.ValePedComprovante.Length > 0 || dados.CategCombVeic > 0)
            {
                // Any voucher field being set triggers the rule. The supplier CNPJ and a positive
                // value are then both mandatory; the receipt number and category are not checked.
                if (dados.ValePedForn.Length != 14 || dados.ValePedValor <= 0)
                { Erro("Complete o vale-pedágio (CNPJ do fornecedor + valor) ou limpe esses campos se a rota não tem pedágio.", _forn); return; }
            }

            // Reached only when every check passed; setting DialogResult closes the modal dialog.
            Resultado = dados;
            DialogResult = DialogResult.OK;
        }

        void Erro(string msg, Control foco)
        {
            // Modal warning owned by this dialog; focus then moves to the field that needs fixing.
            MessageBox.Show(this, msg, "Frete de autônomo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            foco.Focus();
        }

        void Rotulado(string rotulo, int x, int yLabel, Control c, int larg, int h = 30)
        {
            Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(x, yLabel),
                ForeColor = App.Ui.UiTheme.TextoSec });
            // The control is wrapped in a CampoHost at the given width and height, placed 18 px
            // below its label.
            Add(new App.Ui.CampoHost(c, larg, h) { Location = new Point(x, yLabel + 18) });
        }
    }
}
