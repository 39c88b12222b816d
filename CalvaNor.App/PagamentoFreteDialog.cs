/*
 * Dialog that edits how an MDF-e freight is paid, taking a `Dados` in and handing a new one back
 * through `Resultado` when OK is confirmed. The constructor lays out the controls and fills them
 * from the initial data, falling back to the cargo value when no contract value was given. Then it
 * wires every input to `Atualizar`, which redraws the installment preview using `Dividir`.
 * `Confirmar` validates the input and builds the result with that same `Dividir`, so the saved
 * installments match the preview.
 */
using System.Globalization;
using CalvaNor.Core.Fiscal;

namespace CalvaNor.App;

/// <summary>
/// Pagamento do frete do MDF-e (infPag): valor do contrato, à vista ou a prazo, chave PIX e, a prazo,
/// parcelas iguais e mensais a partir do 1º vencimento. Em branco vale o padrão do emissor: à vista,
/// valor = valor da carga, chave = CNPJ/CPF de quem recebe.
/// </summary>
public sealed class PagamentoFreteDialog : Form
{
    /// <summary>
    /// Plain data holder passed in and out of the dialog; `Parcelas` stays empty for cash payments.
    /// </summary>
    public sealed class Dados
    {
        public decimal ValorContrato;
        public int IndPagamento;          // 0 à vista | 1 a prazo
        public string ChavePix = "";
        public List<ParcelaFrete> Parcelas = new();
    }

    /// <summary>
    /// Fixed culture so money in the preview always shows as e.g. "1.234,50", whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly Ui.CampoMoeda _valor = new() { Name = "valorContrato" };
    private readonly RadioButton _aVista = new() { Name = "aVista", Text = "À vista", AutoSize = true, Checked = true };
    private readonly RadioButton _aPrazo = new() { Name = "aPrazo", Text = "A prazo", AutoSize = true };
    private readonly TextBox _pix = new() { Name = "chavePix" };
    private readonly NumericUpDown _qtd = new() { Name = "qtdParcelas", Minimum = 1, Maximum = 99, Value = 1 };
    private readonly DateTimePicker _venc = new() { Name = "primeiroVencimento", Format = DateTimePickerFormat.Short };
    private readonly ListBox _previa = new() { Name = "parcelas" };

    public Dados Resultado { get; private set; }

    public PagamentoFreteDialog(Dados inicial, decimal valorCarga)
    {
        // Starting with the caller's own object means a cancelled dialog returns exactly what it
        // received.
        Resultado = inicial;
        Text = "Pagamento do frete";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 420);
        Font = Ui.UiTheme.FonteBase;
        BackColor = Ui.UiTheme.Card;

        Add(new Label
        {
            Text = "Em branco, vai o padrão: à vista, valor = valor da carga, chave PIX = CNPJ/CPF de quem recebe.",
            AutoSize = false, Location = new Point(20, 14), Size = new Size(480, 34),
            ForeColor = Ui.UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5F),
        });
        Rotulado("Valor do contrato (R$)", 20, 52, _valor, 160);
        Add(new Label { Text = "Forma", AutoSize = true, Location = new Point(220, 52), ForeColor = Ui.UiTheme.TextoSec });
        _aVista.Location = new Point(220, 76); _aPrazo.Location = new Point(320, 76);
        Add(_aVista); Add(_aPrazo);
        Rotulado("Chave PIX (em branco: CNPJ/CPF de quem recebe)", 20, 112, _pix, 480);
        Rotulado("Parcelas", 20, 172, _qtd, 90);
        Rotulado("1º vencimento", 140, 172, _venc, 150);
        _previa.SetBounds(20, 230, 480, 120);
        Add(_previa);

        var cancelar = Add(new Button { Text = "Cancelar", Width = 110, Height = 34, Top = 370, Left = 262, DialogResult = DialogResult.Cancel });
        var ok = Add(new Button { Name = "btnOk", Text = "OK", Width = 120, Height = 34, Top = 370, Left = 380 });
        ok.Click += (_, _) => Confirmar();
        AcceptButton = ok; CancelButton = cancelar;

        // A zero or negative stored value counts as blank, so the cargo value is offered instead.
        _valor.Valor = inicial.ValorContrato > 0 ? inicial.ValorContrato : valorCarga;
        _aPrazo.Checked = inicial.IndPagamento == 1;
        _pix.Text = inicial.ChavePix;
        if (inicial.Parcelas.Count > 0)
        {
            // `NumericUpDown` throws when `Value` falls outside `Minimum`/`Maximum`, so a stored
            // list longer than 99 is capped at 99 rather than failing.
            _qtd.Value = Math.Clamp(inicial.Parcelas.Count, 1, 99);
            _venc.Value = inicial.Parcelas[0].Vencimento;
        }
        else _venc.Value = DateTime.Today.AddMonths(1);
        // Handlers are attached only after the controls are filled, so loading does not trigger a
        // refresh per field; one explicit `Atualizar` follows. Only `_aPrazo` is watched because
        // both radio buttons share the form, so checking either one changes `_aPrazo`.
        _aPrazo.CheckedChanged += (_, _) => Atualizar();
        _qtd.ValueChanged += (_, _) => Atualizar();
        _venc.ValueChanged += (_, _) => Atualizar();
        _valor.TextChanged += (_, _) => Atualizar();
        Atualizar();
        Shown += (_, _) => Ui.Estilo.Modernizar(this);
    }

    /// <summary>Parcelas iguais e mensais; a última leva a sobra dos centavos.</summary>
    public static List<ParcelaFrete> Dividir(decimal valor, int quantidade, DateTime primeiroVencimento)
    {
        // Truncates to whole cents, and the last installment absorbs the remainder: 100 in 3 gives
        // parte = floor(10000/3)/100 = 33.33, so the installments are 33.33, 33.33 and 100 − 66.66
        // = 33.34. Dates come from `AddMonths(i)` on the first due date, so they do not drift:
        // 31/01 gives 28 or 29/02, then 31/03.
        var parte = Math.Floor(valor * 100 / quantidade) / 100;
        return Enumerable.Range(0, quantidade)
            .Select(i => new ParcelaFrete((i + 1).ToString("000"), primeiroVencimento.AddMonths(i),
                i == quantidade - 1 ? valor - parte * (quantidade - 1) : parte))
            .ToList();
    }

    private void Atualizar()
    {
        // Quantity and due date only apply to installment payment, so they are disabled for cash.
        _qtd.Enabled = _venc.Enabled = _aPrazo.Checked;
        _previa.Items.Clear();
        // The preview is left empty for cash payment or a non-positive value, since there is
        // nothing to split.
        if (!_aPrazo.Checked || _valor.Valor <= 0) return;
        foreach (var p in Dividir(_valor.Valor, (int)_qtd.Value, _venc.Value.Date))
            _previa.Items.Add($"{p.Numero}  —  vence {p.Vencimento:dd/MM/yyyy}  —  R$ {p.Valor.ToString("N2", PtBr)}");
    }

    private void Confirmar()
    {
        // The OK button has no `DialogResult`, so returning here keeps the dialog open for
        // correction.
        if (_aPrazo.Checked && _valor.Valor <= 0)
        {
            MessageBox.Show(this, "Informe o valor do contrato para dividir nas parcelas.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _valor.Focus();
            return;
        }
        Resultado = new Dados
        {
            ValorContrato = _valor.Valor,
            IndPagamento = _aPrazo.Checked ? 1 : 0,
            ChavePix = _pix.Text.Trim(),
            Parcelas = _aPrazo.Checked ? Dividir(_valor.Valor, (int)_qtd.Value, _venc.Value.Date) : new(),
        };
        // Setting `DialogResult` on a modal form closes it; `Resultado` is replaced only on this
        // path.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Returns the same control so it can be added and kept in one expression.
    /// </summary>
    private T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

    private void Rotulado(string rotulo, int x, int yLabel, Control c, int larg)
    {
        Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(x, yLabel), ForeColor = Ui.UiTheme.TextoSec });
        // The field sits 18 px under its caption inside a host 30 px high and `larg` wide.
        Add(new Ui.CampoHost(c, larg, 30) { Location = new Point(x, yLabel + 18) });
    }
}
