/*
 * Reads an authorized CT-e XML from a file path or from a string and summarizes it in a CteResumo.
 * Both entry points load an XmlDocument and share one reader. The reader finds infCte in the CT-e
 * namespace and reads each field by XPath relative to it. Protocol data is read from
 * protCTe/infProt only when that element exists. Missing nodes become empty strings, and
 * unparseable numbers become 0 or a null date, so only a missing infCte raises an error. CteResumo
 * also turns modal and environment codes into display text.
 */
using System.Globalization;
using System.Xml;

namespace CalvaNor.Core.Fiscal;

/// <summary>Lê CT-e já emitidos (XML de autorizado: procCTe.xml) e extrai resumo.</summary>
public static class CteReader
{
    /// <summary>
    /// Bound to the "c" prefix; elements outside this namespace are not matched by any query.
    /// </summary>
    private const string Ns = "http://www.portalfiscal.inf.br/cte";

    public static CteResumo Ler(string caminhoArquivo)
    {
        var doc = new XmlDocument();
        // Load errors, such as a missing file or malformed XML, propagate to the caller.
        doc.Load(caminhoArquivo);
        return Ler(doc);
    }

    public static CteResumo LerConteudo(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return Ler(doc);
    }

    private static CteResumo Ler(XmlDocument doc)
    {
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("c", Ns);

        // Matches a CTe element anywhere in the document, so the procCTe wrapper is optional; the
        // first match is used.
        var inf = doc.SelectSingleNode("//c:CTe/c:infCte", nsm)
                  ?? throw new InvalidOperationException("XML não contém um CT-e válido (infCte não encontrado).");

        var r = new CteResumo
        {
            Versao = Attr(inf, "versao"),
            ChaveAcesso = Attr(inf, "Id").Replace("CTe", ""),
            NaturezaOperacao = Txt(inf, "c:ide/c:natOp", nsm),
            Modelo = ToInt(Txt(inf, "c:ide/c:mod", nsm)),
            Serie = ToInt(Txt(inf, "c:ide/c:serie", nsm)),
            Numero = ToLong(Txt(inf, "c:ide/c:nCT", nsm)),
            Modal = Txt(inf, "c:ide/c:modal", nsm),
            TipoAmbiente = Txt(inf, "c:ide/c:tpAmb", nsm),
            DataEmissao = ToDate(Txt(inf, "c:ide/c:dhEmi", nsm)),
            EmitCnpj = Txt(inf, "c:emit/c:CNPJ", nsm),
            EmitNome = Txt(inf, "c:emit/c:xNome", nsm),
            EmitUf = Txt(inf, "c:emit/c:enderEmit/c:UF", nsm),
            RemNome = Txt(inf, "c:rem/c:xNome", nsm),
            DestNome = Txt(inf, "c:dest/c:xNome", nsm),
            MunicipioInicio = Txt(inf, "c:ide/c:xMunIni", nsm),
            UfInicio = Txt(inf, "c:ide/c:UFIni", nsm),
            MunicipioFim = Txt(inf, "c:ide/c:xMunFim", nsm),
            UfFim = Txt(inf, "c:ide/c:UFFim", nsm),
            ValorPrestacao = ToDecimal(Txt(inf, "c:vPrest/c:vTPrest", nsm)),
            ValorReceber = ToDecimal(Txt(inf, "c:vPrest/c:vRec", nsm))
        };

        // Without a protocol, Protocolo and StatusProtocolo stay null.
        var infProt = doc.SelectSingleNode("//c:protCTe/c:infProt", nsm);
        if (infProt != null)
        {
            r.Protocolo = Txt(infProt, "c:nProt", nsm);
            // Produces text such as "100 - " followed by the reason.
            r.StatusProtocolo = Txt(infProt, "c:cStat", nsm) + " - " + Txt(infProt, "c:xMotivo", nsm);
        }

        return r;
    }

    private static string Attr(XmlNode node, string name) => node.Attributes?[name]?.Value ?? "";
    /// <summary>
    /// Searches relative to ctx; a missing node gives "".
    /// </summary>
    private static string Txt(XmlNode ctx, string xpath, XmlNamespaceManager nsm) =>
        ctx.SelectSingleNode(xpath, nsm)?.InnerText.Trim() ?? "";
    private static int ToInt(string s) => int.TryParse(s, out var n) ? n : 0;
    private static long ToLong(string s) => long.TryParse(s, out var n) ? n : 0;
    /// <summary>
    /// Invariant culture with NumberStyles.Any, so "1500.50" parses as 1500.50.
    /// </summary>
    private static decimal ToDecimal(string s) => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0m;
    /// <summary>
    /// A dhEmi that carries an offset is converted to local time by DateTime.TryParse.
    /// </summary>
    private static DateTime? ToDate(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}

public sealed class CteResumo
{
    public string ChaveAcesso { get; set; } = "";
    public string Versao { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public int Modelo { get; set; }
    public int Serie { get; set; }
    public long Numero { get; set; }
    public string Modal { get; set; } = "";
    public string TipoAmbiente { get; set; } = "";
    public DateTime? DataEmissao { get; set; }
    public string EmitCnpj { get; set; } = "";
    public string EmitNome { get; set; } = "";
    public string EmitUf { get; set; } = "";
    public string RemNome { get; set; } = "";
    public string DestNome { get; set; } = "";
    public string MunicipioInicio { get; set; } = "";
    public string UfInicio { get; set; } = "";
    public string MunicipioFim { get; set; } = "";
    public string UfFim { get; set; } = "";
    public decimal ValorPrestacao { get; set; }
    public decimal ValorReceber { get; set; }
    public string? Protocolo { get; set; }
    public string? StatusProtocolo { get; set; }

    /// <summary>
    /// Codes "01" to "06" get names; any other code is shown as is.
    /// </summary>
    public string ModalDescricao => Modal switch
    {
        "01" => "Rodoviário", "02" => "Aéreo", "03" => "Aquaviário",
        "04" => "Ferroviário", "05" => "Dutoviário", "06" => "Multimodal", _ => Modal
    };
    /// <summary>
    /// "1" is production and "2" is homologation; other values pass through unchanged.
    /// </summary>
    public string TipoAmbienteDescricao => TipoAmbiente switch { "1" => "Produção", "2" => "Homologação", _ => TipoAmbiente };
}
