/*
 * Holds one stored MDF-e: the summary fields shown in lists, the SEFAZ return (CStat, Motivo,
 * Protocolo), both XMLs and the JSON data.
 */
namespace CalvaNor.Core.Models;

/// <summary>MDF-e gravado (tabela Mdfes).</summary>
public sealed class MdfeArmazenado
{
    public int Id { get; set; }
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    public string Chave { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public string UfIni { get; set; } = "";
    public string UfFim { get; set; } = "";
    public string Placa { get; set; } = "";
    public string Condutor { get; set; } = "";
    /// <summary>
    /// QtdCte and QtdNfe are stored counts. They are not worked out from the XML here.
    /// </summary>
    public int QtdCte { get; set; }
    public int QtdNfe { get; set; }
    public double ValorCarga { get; set; }
    public double PesoKg { get; set; }
    public string Situacao { get; set; } = "Em Digitação";
    public int CStat { get; set; }
    public string Motivo { get; set; } = "";
    public string Protocolo { get; set; } = "";
    /// <summary>
    /// Encerrado starts false and is separate from Situacao, which starts as "Em Digitação".
    /// </summary>
    public bool Encerrado { get; set; }
    public string XmlAssinado { get; set; } = "";
    public string XmlAutorizado { get; set; } = "";
    public int Ambiente { get; set; } = 1;
    public string DadosJson { get; set; } = "";
}
