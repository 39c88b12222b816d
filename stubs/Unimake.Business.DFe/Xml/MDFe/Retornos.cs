// Substituto de Unimake.Business.DFe (stubs/): as mensagens de retorno do MDF-e 3.00 (retMDFe/protMDFe,
// mdfeProc, retEventoMDFe/procEventoMDFe, consMDFeNaoEnc/retConsMDFeNaoEnc), só os campos que o CalvaNor lê.
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.MDFe;

[XmlRoot("retMDFe", Namespace = Fmt.Ns)]
public class RetMDFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("cUF")] public UFBrasil CUF { get; set; }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string XMotivo { get; set; } = "";
    [XmlElement("protMDFe")] public ProtMDFe? ProtMDFe { get; set; }
}

public class ProtMDFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlElement("infProt")] public ProtMDFeInfProt InfProt { get; set; }
}

public class ProtMDFeInfProt
{
    [XmlAttribute("Id")] public string? Id { get; set; }
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlElement("chMDFe")] public string ChMDFe { get; set; } = "";
    [XmlElement("dhRecbto")] public DateTimeOffset DhRecbto { get; set; }
    [XmlElement("nProt")] public string? NProt { get; set; }
    [XmlElement("digVal")] public string? DigVal { get; set; }
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string XMotivo { get; set; } = "";
}

/// <summary>MDF-e autorizado (mdfeProc): o manifesto assinado tal como foi enviado, com o protMDFe do retorno.</summary>
public class MdfeProc
{
    public MdfeProc(XmlNode mdfeAssinado, XmlNode protMDFe) { MDFe = mdfeAssinado; ProtMDFe = protMDFe; }
    public XmlNode MDFe { get; }
    public XmlNode ProtMDFe { get; }

    public XmlDocument GerarXML() => XMLUtility.GerarProc("mdfeProc", "3.00", Fmt.Ns, MDFe, ProtMDFe);
}

[XmlRoot("retEventoMDFe", Namespace = Fmt.Ns)]
public class RetEventoMDFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlElement("infEvento")] public RetEventoMDFeInfEvento InfEvento { get; set; }
}

public class RetEventoMDFeInfEvento
{
    [XmlAttribute("Id")] public string? Id { get; set; }
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string XMotivo { get; set; } = "";
    [XmlElement("chMDFe")] public string? ChMDFe { get; set; }
    [XmlElement("dhRegEvento")] public DateTimeOffset DhRegEvento { get; set; }
    [XmlElement("nProt")] public string? NProt { get; set; }
}

/// <summary>Evento registrado (procEventoMDFe): o eventoMDFe assinado com o retEventoMDFe da SEFAZ.</summary>
public class ProcEventoMDFe
{
    public ProcEventoMDFe(XmlNode eventoAssinado, XmlNode retEvento) { EventoMDFe = eventoAssinado; RetEventoMDFe = retEvento; }
    public XmlNode EventoMDFe { get; }
    public XmlNode RetEventoMDFe { get; }

    public XmlDocument GerarXML() => XMLUtility.GerarProc("procEventoMDFe", "3.00", Fmt.Ns, EventoMDFe, RetEventoMDFe);
}

[XmlRoot("consMDFeNaoEnc", Namespace = Fmt.Ns)]
public class ConsMDFeNaoEnc
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("xServ")] public string XServ { get; set; } = "CONSULTAR NÃO ENCERRADOS";
    [XmlElement("CNPJ")] public string CNPJ { get; set; } = "";
}

[XmlRoot("retConsMDFeNaoEnc", Namespace = Fmt.Ns)]
public class RetConsMDFeNaoEnc
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("verAplic")] public string VerAplic { get; set; } = "";
    [XmlElement("cStat")] public int CStat { get; set; }
    [XmlElement("xMotivo")] public string XMotivo { get; set; } = "";
    [XmlElement("cUF")] public UFBrasil CUF { get; set; }
    [XmlElement("infMDFe")] public List<RetConsMDFeNaoEncInfMDFe>? InfMDFe { get; set; }
}

public class RetConsMDFeNaoEncInfMDFe
{
    [XmlElement("chMDFe")] public string ChMDFe { get; set; } = "";
    [XmlElement("nProt")] public string NProt { get; set; } = "";
}
