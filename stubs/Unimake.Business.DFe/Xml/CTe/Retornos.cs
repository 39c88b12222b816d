// Substituto de Unimake.Business.DFe (stubs/): pedidos e retornos dos serviços do CT-e (leiaute 4.00,
// distribuição 1.00) e os documentos "proc" (cteProc, procEventoCTe) que GerarXML devolve.
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.CTe;

/// <summary>
/// Declares the CT-e requests and responses as XML-serializable classes. The status, situation and
/// distribution requests carry an XmlRoot in the CT-e namespace, while the response classes are
/// bare property holders. DocZip.ConteudoXML turns its base64 text into bytes and reads them back
/// through gzip as UTF-8 text. CteProc and ProcEventoCTe pass their two held nodes to
/// XMLUtility.GerarProc with a fixed root name, version 4.00 and the CT-e namespace.
/// </summary>
[XmlRoot("consStatServCte", Namespace = "http://www.portalfiscal.inf.br/cte")]
public class ConsStatServCte
{
    [XmlAttribute("versao")] public string Versao { get; init; }
    public TipoAmbiente TpAmb { get; init; }
    public UFBrasil CUF { get; init; }
    public string XServ { get; init; }
}

[XmlRoot("consSitCTe", Namespace = "http://www.portalfiscal.inf.br/cte")]
public class ConsSitCTe
{
    [XmlAttribute("versao")] public string Versao { get; init; } = "4.00";
    public TipoAmbiente TpAmb { get; init; }
    public string XServ { get; init; } = "CONSULTAR";
    public string ChCTe { get; init; }
}

[XmlRoot("distDFeInt", Namespace = "http://www.portalfiscal.inf.br/cte")]
public class DistDFeInt
{
    [XmlAttribute("versao")] public string Versao { get; init; }
    public TipoAmbiente TpAmb { get; init; }
    public UFBrasil CUFAutor { get; init; }
    [XmlElement("CNPJ")] public string CNPJ { get; init; }
    public DistNSU DistNSU { get; init; }
}

public class DistNSU
{
    public string UltNSU { get; init; }
}

public class RetConsStatServCte
{
    public TipoAmbiente TpAmb { get; set; }
    public string VerAplic { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public UFBrasil CUF { get; set; }
    public DateTimeOffset DhRecbto { get; set; }
    public int TMed { get; set; }
}

public class InfProt
{
    public TipoAmbiente TpAmb { get; set; }
    public string VerAplic { get; set; }
    public string ChCTe { get; set; }
    public DateTimeOffset DhRecbto { get; set; }
    public string NProt { get; set; }
    public string DigVal { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
}

public class ProtCTe
{
    public InfProt InfProt { get; set; }
}

public class RetCTe
{
    public TipoAmbiente TpAmb { get; set; }
    public UFBrasil CUF { get; set; }
    public string VerAplic { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public ProtCTe ProtCTe { get; set; }
}

public class RetConsSitCTe
{
    public TipoAmbiente TpAmb { get; set; }
    public string VerAplic { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public ProtCTe ProtCTe { get; set; }
}

public class RetEventoCTe
{
    public RetEventoCTeInfEvento InfEvento { get; set; }
}

public class RetEventoCTeInfEvento
{
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public string ChCTe { get; set; }
    public DateTimeOffset DhRegEvento { get; set; }
    public string NProt { get; set; }
}

public class RetDistDFeInt
{
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public string UltNSU { get; set; }
    public string MaxNSU { get; set; }
    public LoteDistDFeInt LoteDistDFeInt { get; set; }
}

public class LoteDistDFeInt
{
    [XmlElement("docZip")] public List<DocZip> DocZip { get; set; }
}

public class DocZip
{
    [XmlAttribute("NSU")] public string NSU { get; set; }
    [XmlAttribute("schema")] public string Schema { get; set; }
    [XmlText] public string Value { get; set; }

    /// <summary>O documento descompactado (base64 + gzip).</summary>
    [XmlIgnore]
    public string ConteudoXML
    {
        get
        {
            using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(Value ?? "")), CompressionMode.Decompress);
            using var leitor = new StreamReader(gz, Encoding.UTF8);
            return leitor.ReadToEnd();
        }
    }
}

/// <summary>CT-e autorizado: o CT-e assinado e o protocolo (cteProc).</summary>
public class CteProc
{
    internal XmlNode? CTe { get; init; }
    internal XmlNode? ProtCTe { get; init; }
    public XmlDocument GerarXML() => XMLUtility.GerarProc("cteProc", "4.00", "http://www.portalfiscal.inf.br/cte", CTe, ProtCTe);
}

/// <summary>Evento registrado: o evento assinado e o seu retorno (procEventoCTe).</summary>
public class ProcEventoCTe
{
    internal XmlNode? EventoCTe { get; init; }
    internal XmlNode? RetEventoCTe { get; init; }
    public XmlDocument GerarXML() => XMLUtility.GerarProc("procEventoCTe", "4.00", "http://www.portalfiscal.inf.br/cte", EventoCTe, RetEventoCTe);
}
