namespace CalvaNor.Core.Fiscal;

/// <summary>Preferências do grupo IBS/CBS (Reforma Tributária), por empresa; desligado por padrão.
/// Alíquotas em percentual; os padrões são os do ano de teste de 2026 (CBS 0,9%, IBS UF 0,1%).</summary>
public sealed class IbsCbsOpcoes
{
    public bool Usar { get; set; }
    public string Cst { get; set; } = "000";
    public string CClassTrib { get; set; } = "000001";
    public decimal AliqIbsUf { get; set; } = 0.1m;
    public decimal AliqIbsMun { get; set; }
    public decimal AliqCbs { get; set; } = 0.9m;
}
