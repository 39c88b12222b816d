namespace CalvaNor.Core.Models;

/// <summary>Seguradora da carga (tabela Seguradoras): a parte fixa do seguro do MDF-e, guardada para não redigitar.</summary>
public sealed class Seguradora
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";        // xSeg (máx. 30 no MDF-e)
    public string Cnpj { get; set; } = "";
    public string Apolice { get; set; } = "";
    public string Descricao { get; set; } = "";   // apelido opcional p/ achar rápido
}
