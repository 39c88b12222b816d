/*
 * Holds a GNRE guide through its whole life: the sent and returned XML, the PDF as base64 text,
 * and a JSON copy of its data.
 */
namespace CalvaNor.Core.Models;

/// <summary>Guia GNRE gravada (tabela Gnres).</summary>
public sealed class GnreArmazenado
{
    public int Id { get; set; }
    public string UfFavorecida { get; set; } = "";
    public string Receita { get; set; } = "";
    public string ReceitaDescricao { get; set; } = "";
    /// <summary>
    /// Valor is a double, so totals built from it can carry binary rounding.
    /// </summary>
    public double Valor { get; set; }
    public string DataEmissao { get; set; } = "";
    public string DataVencimento { get; set; } = "";
    /// <summary>
    /// New guides start as "Rascunho", while CT-e and MDF-e rows start as "Em Digitação".
    /// </summary>
    public string Situacao { get; set; } = "Rascunho";
    public string Motivo { get; set; } = "";
    public string Recibo { get; set; } = "";
    public string NumeroControle { get; set; } = "";
    public string LinhaDigitavel { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string DocOrigem { get; set; } = "";
    public string CteChave { get; set; } = "";
    public int Ambiente { get; set; } = 1;
    public string XmlEnviado { get; set; } = "";
    public string XmlRetorno { get; set; } = "";
    public string PdfBase64 { get; set; } = "";
    public string DadosJson { get; set; } = "";
}
