// Substituto de Unimake.Business.DFe (stubs/): o lote de GNRE no leiaute público 2.00 do portal nacional
// (namespace http://www.gnre.pe.gov.br), só os grupos que o CalvaNor monta.
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.GNRE;

/// <summary>
/// Describes the GNRE lot as XML-serializable classes under the namespace held in Fmt.Ns, which the
/// GNRE root classes share. Lists and several strings start non-null, so a new guide or item can be
/// filled without allocating them first. Valor.ItemValorTipo writes its codes through XmlEnum.
/// </summary>
internal static class Fmt
{
    public const string Ns = "http://www.gnre.pe.gov.br";
}

[XmlRoot("TLote_GNRE", Namespace = Fmt.Ns)]
public class TLoteGNRE
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "2.00";
    [XmlElement("guias")] public Guias Guias { get; set; }
}

public class Guias
{
    [XmlElement("TDadosGNRE")] public List<TDadosGNRE> TDadosGNRE { get; set; } = new();
}

public class TDadosGNRE
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "2.00";
    [XmlElement("ufFavorecida"), Formato("G")] public UFBrasil UfFavorecida { get; set; }
    [XmlElement("tipoGnre")] public TipoGuiaGNRE TipoGNRE { get; set; }
    [XmlElement("contribuinteEmitente")] public ContribuinteEmitente ContribuinteEmitente { get; set; }
    [XmlElement("itensGNRE")] public ItensGNRE ItensGNRE { get; set; }
    [XmlElement("valorGNRE")] public double ValorGNRE { get; set; }
    [XmlElement("dataPagamento")] public DateTime? DataPagamento { get; set; }
}

public class ContribuinteEmitente
{
    [XmlElement("identificacao")] public Identificacao Identificacao { get; set; }
    [XmlElement("razaoSocial")] public string? RazaoSocial { get; set; }
    [XmlElement("endereco")] public string? Endereco { get; set; }
    [XmlElement("municipio")] public string? Municipio { get; set; }
    [XmlElement("uf"), Formato("G")] public UFBrasil? UF { get; set; }
    [XmlElement("cep")] public string? CEP { get; set; }
    [XmlElement("telefone")] public string? Telefone { get; set; }
}

public class Identificacao
{
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("IE")] public string? IE { get; set; }
}

public class ItensGNRE
{
    [XmlElement("item")] public List<Item> Item { get; set; } = new();
}

public class Item
{
    [XmlElement("receita")] public string Receita { get; set; } = "";
    [XmlElement("detalhamentoReceita")] public string? DetalhamentoReceita { get; set; }
    [XmlElement("documentoOrigem")] public DocumentoOrigem? DocumentoOrigem { get; set; }
    [XmlElement("produto")] public string? Produto { get; set; }
    [XmlElement("referencia")] public Referencia? Referencia { get; set; }
    [XmlElement("dataVencimento")] public DateTime? DataVencimento { get; set; }
    [XmlElement("valor")] public List<Valor> Valor { get; set; } = new();
    [XmlElement("convenio")] public string? Convenio { get; set; }
    [XmlElement("contribuinteDestinatario")] public ContribuinteDestinatario? ContribuinteDestinatario { get; set; }
    [XmlElement("camposExtras")] public CamposExtras? CamposExtras { get; set; }
    /// <summary>Número de controle que o portal dá ao item aceito (só no resultado).</summary>
    [XmlElement("numeroControle")] public string? NumeroControle { get; set; }
}

public class DocumentoOrigem
{
    [XmlAttribute("tipo")] public string Tipo { get; set; } = "";
    [XmlText] public string Value { get; set; } = "";
}

public class Referencia
{
    [XmlElement("periodo")] public int? Periodo { get; set; }
    [XmlElement("mes")] public Meses? Mes { get; set; }
    [XmlElement("ano")] public string? Ano { get; set; }
    [XmlElement("parcela")] public string? Parcela { get; set; }
}

public class Valor
{
    public enum ItemValorTipo
    {
        [XmlEnum("11")] ValorPrincipal = 11,
        [XmlEnum("12")] FECP = 12,
        [XmlEnum("31")] Multa = 31,
        [XmlEnum("41")] Juros = 41,
        [XmlEnum("51")] Atualizacao = 51,
    }

    [XmlAttribute("tipo")] public ItemValorTipo Tipo { get; set; }
    [XmlText] public double ValorOriginal { get; set; }
}

public class ContribuinteDestinatario
{
    [XmlElement("identificacao")] public Identificacao Identificacao { get; set; }
    [XmlElement("razaoSocial")] public string? RazaoSocial { get; set; }
    [XmlElement("municipio")] public string? Municipio { get; set; }
}

public class CamposExtras
{
    [XmlElement("campoExtra")] public List<CampoExtra> CampoExtra { get; set; } = new();
}

public class CampoExtra
{
    [XmlElement("codigo")] public int Codigo { get; set; }
    [XmlElement("valor")] public string Valor { get; set; } = "";
}
