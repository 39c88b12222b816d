// Substituto de Unimake.Business.DFe (stubs/): as consultas e os retornos da GNRE 2.00 (recibo do lote,
// consulta e resultado do lote, consulta da configuração da UF), só os campos que o CalvaNor usa.
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.GNRE;

/// <summary>
/// Declares the GNRE lot receipt, the lot query and result, and the UF configuration query as
/// XML-serializable classes rooted in Fmt.Ns. The result reuses the lot's ContribuinteEmitente and
/// ItensGNRE types for each guide, adds payment codes and rejection reasons, and keeps the PDF as a
/// base64 string; list and text fields start non-null.
/// </summary>
[XmlRoot("TRetLote_GNRE", Namespace = Fmt.Ns)]
public class TRetLote_GNRE
{
    [XmlElement("ambiente")] public TipoAmbiente Ambiente { get; set; }
    [XmlElement("situacaoRecepcao")] public SituacaoRecepcao SituacaoRecepcao { get; set; }
    [XmlElement("recibo")] public Recibo? Recibo { get; set; }
}

public class SituacaoRecepcao
{
    [XmlElement("codigo")] public string Codigo { get; set; } = "";
    [XmlElement("descricao")] public string Descricao { get; set; } = "";
}

public class Recibo
{
    [XmlElement("numero")] public string Numero { get; set; } = "";
}

[XmlRoot("TConsLote_GNRE", Namespace = Fmt.Ns)]
public class TConsLoteGNRE
{
    [XmlElement("ambiente")] public TipoAmbiente Ambiente { get; set; }
    [XmlElement("numeroRecibo")] public string NumeroRecibo { get; set; } = "";
    [XmlElement("incluirPDFGuias")] public SimNaoLetra IncluirPDFGuias { get; set; }
    [XmlElement("incluirArquivoPagamento")] public SimNaoLetra IncluirArquivoPagamento { get; set; }
    [XmlElement("incluirNoticias")] public SimNaoLetra IncluirNoticias { get; set; }
}

[XmlRoot("TResultLote_GNRE", Namespace = Fmt.Ns)]
public class TResultLote_GNRE
{
    [XmlElement("ambiente")] public TipoAmbiente Ambiente { get; set; }
    [XmlElement("numeroRecibo")] public string NumeroRecibo { get; set; } = "";
    [XmlElement("situacaoProcess")] public SituacaoProcess SituacaoProcess { get; set; }
    [XmlElement("resultado")] public Resultado? Resultado { get; set; }
}

public class SituacaoProcess
{
    [XmlElement("codigo")] public string Codigo { get; set; } = "";
    [XmlElement("descricao")] public string Descricao { get; set; } = "";
}

public class Resultado
{
    [XmlElement("guia")] public List<Guia> Guia { get; set; } = new();
    /// <summary>As guias aceitas num PDF, em base64.</summary>
    [XmlElement("pdfGuias")] public string? PDFGuias { get; set; }
}

public class Guia
{
    [XmlElement("situacaoGuia")] public SituacaoGuiaGNRE SituacaoGuia { get; set; }
    [XmlElement("ufFavorecida"), Formato("G")] public UFBrasil UfFavorecida { get; set; }
    [XmlElement("tipoGnre")] public TipoGuiaGNRE TipoGNRE { get; set; }
    [XmlElement("contribuinteEmitente")] public ContribuinteEmitente? ContribuinteEmitente { get; set; }
    [XmlElement("itensGNRE")] public ItensGNRE? ItensGNRE { get; set; }
    [XmlElement("valorGNRE")] public double ValorGNRE { get; set; }
    /// <summary>Número de controle da guia.</summary>
    [XmlElement("representacaoNumerica")] public string? RepresentacaoNumerica { get; set; }
    [XmlElement("linhaDigitavel")] public string? LinhaDigitavel { get; set; }
    [XmlElement("codigoBarras")] public string? CodigoBarras { get; set; }
    [XmlElement("qrcodePayload")] public string? QrcodePayload { get; set; }
    [XmlElement("motivosRejeicao")] public MotivosRejeicao? MotivosRejeicao { get; set; }
}

public class MotivosRejeicao
{
    [XmlElement("motivo")] public List<Motivo> Motivo { get; set; } = new();
}

public class Motivo
{
    [XmlElement("codigo")] public string Codigo { get; set; } = "";
    [XmlElement("descricao")] public string Descricao { get; set; } = "";
    [XmlElement("campo")] public string? Campo { get; set; }
}

[XmlRoot("TConsultaConfigUf", Namespace = Fmt.Ns)]
public class TConsultaConfigUf
{
    [XmlElement("ambiente")] public TipoAmbiente Ambiente { get; set; }
    [XmlElement("uf"), Formato("G")] public UFBrasil UF { get; set; }
}
