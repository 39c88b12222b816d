namespace CalvaNor.Core.Fiscal;

/// <summary>
/// XmlAutorizado is empty unless the manifest was authorized; XmlAssinado may be empty.
/// </summary>
public sealed record MdfeEmissaoResultado(
    bool Autorizado,
    int CStat,
    string Motivo,
    string Chave,
    string Protocolo,
    string XmlAutorizado,
    string XmlAssinado);
