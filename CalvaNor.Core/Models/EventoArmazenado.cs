/*
 * Holds one stored event row. Strings start empty and NSeq starts at 1, so a new event without a
 * sequence is the first in line.
 */
namespace CalvaNor.Core.Models;

/// <summary>Evento de um CT-e (cancelamento, CC-e...) gravado na tabela Eventos.</summary>
public sealed class EventoArmazenado
{
    public int Id { get; set; }
    public string ChaveCte { get; set; } = "";
    public string TipoEvento { get; set; } = "";
    public int NSeq { get; set; } = 1;
    public string Protocolo { get; set; } = "";
    public string DataHora { get; set; } = "";
    public int CStat { get; set; }
    public string Motivo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string XmlProc { get; set; } = "";
}
