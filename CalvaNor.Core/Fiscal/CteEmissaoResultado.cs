/*
 * Outcome of a CT-e emission: status, reason, key, protocol and XMLs.
 */
namespace CalvaNor.Core.Fiscal;

public sealed record CteEmissaoResultado(
    bool Autorizado,
    int CStat,
    string Motivo,
    string Chave,
    string Protocolo,
    string? XmlAutorizado,
    string? XmlAssinado);
