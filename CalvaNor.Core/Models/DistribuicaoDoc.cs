/*
 * Holds a received document as plain settable properties with no logic. Strings default to empty
 * so they are never null, and Ambiente starts at 1.
 */
namespace CalvaNor.Core.Models;

/// <summary>Documento recebido pela Distribuição DF-e (tabela DistribuicaoDocs).</summary>
public sealed class DistribuicaoDoc
{
    public int Id { get; set; }
    public string Nsu { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Chave { get; set; } = "";
    public string Emitente { get; set; } = "";
    public double Valor { get; set; }
    public string DataDoc { get; set; } = "";
    public string Resumo { get; set; } = "";
    public string Xml { get; set; } = "";
    public int Ambiente { get; set; } = 1;
}
