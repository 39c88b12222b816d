/*
 * Holds one freight-payment installment. The parameterless constructor defaults the due date to
 * today and the amount to zero; the other constructor sets all three fields.
 */
namespace CalvaNor.Core.Fiscal
{
/// <summary>Parcela do pagamento do frete no MDF-e.</summary>
public sealed class ParcelaFrete
{
    public string Numero { get; set; } = "";
    public DateTime Vencimento { get; set; } = DateTime.Today;
    public decimal Valor { get; set; }
    public ParcelaFrete() { }
    public ParcelaFrete(string numero, DateTime vencimento, decimal valor)
    { Numero = numero; Vencimento = vencimento; Valor = valor; }
}
}
