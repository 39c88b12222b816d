// Substituto de Unimake.Business.DFe (stubs/): o CT-e OS (modelo 67) no leiaute público 4.00, só os grupos e
// campos que o CalvaNor preenche, na ordem do leiaute; retorno da autorização e o cteOSProc.
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.CTeOS;

/// <summary>
/// Models the CT-e OS as XML-serializable classes whose property order sets the element order, with
/// UF enums marked Formato("G") and the ICMS45 and ICMS90 groups reused from the CT-e classes.
/// Reading InfCTe.Id or Chave builds the access key through XMLUtility.MontarChaveDFe from ide and
/// emit fields. As a side effect it fills Ide.CCT from XMLUtility.GerarCodigoNumerico when that is
/// empty, and sets Ide.CDV to the key's digit at index 43, so Ide and Emit must be set before
/// serializing. The empty Id setter discards any value read in. CteOSProc passes its two nodes to
/// XMLUtility.GerarProc under cteOSProc.
/// </summary>
[XmlRoot("CTeOS", Namespace = "http://www.portalfiscal.inf.br/cte")]
public class CTeOS
{
    [XmlAttribute("versao")] public string Versao { get; init; } = "4.00";
    [XmlElement("infCte")] public InfCTe InfCTe { get; set; }
}

public class InfCTe
{
    [XmlAttribute("versao")] public string Versao { get; init; } = "4.00";

    /// <summary>"CTe" + chave de acesso; calcula a chave (e ide/cCT, ide/cDV) a partir dos campos.</summary>
    [XmlAttribute("Id")] public string Id { get => "CTe" + Chave; set { } }

    [XmlIgnore]
    public string Chave
    {
        get
        {
            if (string.IsNullOrEmpty(Ide.CCT)) Ide.CCT = XMLUtility.GerarCodigoNumerico(Ide.NCT).ToString("D8");
            var chave = XMLUtility.MontarChaveDFe((int)Ide.CUF, Ide.DhEmi, Emit.CNPJ, (int)Ide.Mod, Ide.Serie, Ide.NCT, (int)Ide.TpEmis, int.Parse(Ide.CCT));
            Ide.CDV = chave[43] - '0';
            return chave;
        }
    }

    [XmlElement("ide")] public Ide Ide { get; init; }
    [XmlElement("compl")] public Compl Compl { get; set; }
    [XmlElement("emit")] public Emit Emit { get; init; }
    [XmlElement("toma")] public Toma Toma { get; init; }
    [XmlElement("vPrest")] public VPrest VPrest { get; init; }
    [XmlElement("imp")] public Imp Imp { get; init; }
    [XmlElement("infCTeNorm")] public InfCTeNorm InfCTeNorm { get; init; }
}

public class Ide
{
    public UFBrasil CUF { get; init; }
    public string CCT { get; set; }
    [XmlElement("CFOP")] public string CFOP { get; init; }
    public string NatOp { get; init; }
    public ModeloDFe Mod { get; init; }
    public int Serie { get; init; }
    public int NCT { get; init; }
    public DateTimeOffset DhEmi { get; init; }
    public FormatoImpressaoDACTE TpImp { get; init; }
    public TipoEmissao TpEmis { get; init; }
    public int CDV { get; set; }
    public TipoAmbiente TpAmb { get; init; }
    public TipoCTe TpCTe { get; init; }
    public ProcessoEmissao ProcEmi { get; init; }
    public string VerProc { get; init; }
    public string CMunEnv { get; init; }
    public string XMunEnv { get; init; }
    [XmlElement("UFEnv"), Formato("G")] public UFBrasil UFEnv { get; init; }
    public ModalidadeTransporteCTe Modal { get; init; }
    public TipoServicoCTeOS TpServ { get; init; }
    public IndicadorIEDestinatario IndIEToma { get; init; }
    public string CMunIni { get; init; }
    public string XMunIni { get; init; }
    [XmlElement("UFIni"), Formato("G")] public UFBrasil UFIni { get; init; }
    public string CMunFim { get; init; }
    public string XMunFim { get; init; }
    [XmlElement("UFFim"), Formato("G")] public UFBrasil UFFim { get; init; }
}

public class Compl
{
    public string XObs { get; init; }
}

public class Emit
{
    [XmlElement("CNPJ")] public string CNPJ { get; init; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; init; }
    public string XFant { get; init; }
    public EnderEmit EnderEmit { get; init; }
    [XmlElement("CRT")] public CRT CRT { get; init; }
}

public class EnderEmit
{
    public string XLgr { get; init; }
    public string Nro { get; init; }
    public string XBairro { get; init; }
    public int CMun { get; init; }
    public string XMun { get; init; }
    [XmlElement("CEP")] public string CEP { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
    public string Fone { get; init; }
}

public class Toma
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; init; }
    public string Fone { get; init; }
    public EnderToma EnderToma { get; init; }
    public string Email { get; init; }
}

public class EnderToma
{
    public string XLgr { get; init; }
    public string Nro { get; init; }
    public string XBairro { get; init; }
    public int CMun { get; init; }
    public string XMun { get; init; }
    [XmlElement("CEP")] public string CEP { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
    public int CPais { get; init; }
    public string XPais { get; init; }
}

public class VPrest
{
    public double VTPrest { get; init; }
    public double VRec { get; init; }
    [XmlElement("Comp")] public List<Comp> Comp { get; init; }
}

public class Comp
{
    public string XNome { get; init; }
    public double VComp { get; init; }
}

public class Imp
{
    [XmlElement("ICMS")] public ICMS ICMS { get; init; }
    public string InfAdFisco { get; set; }
    public InfTribFed InfTribFed { get; init; }
    /// <summary>O mesmo grupo IBSCBS do CT-e.</summary>
    [XmlElement("IBSCBS")] public CTe.IBSCBS IBSCBS { get; init; }
    public double VTotDFe { get; init; }
}

public class ICMS
{
    [XmlElement("ICMS45")] public ICMS45 ICMS45 { get; init; }
    [XmlElement("ICMS90")] public ICMS90 ICMS90 { get; init; }
    [XmlElement("ICMSSN")] public ICMSSN ICMSSN { get; init; }
}

/// <summary>Os mesmos grupos ICMS45 e ICMS90 do CT-e.</summary>
public class ICMS45 : CTe.ICMS45 { }
public class ICMS90 : CTe.ICMS90 { }

public class ICMSSN
{
    [XmlElement("CST")] public string CST { get; init; }
    public SimNao IndSN { get; init; }
}

public class InfTribFed
{
    public double VINSS { get; init; }
}

public class InfCTeNorm
{
    public InfServico InfServico { get; init; }
    [XmlElement("infDocRef")] public List<InfDocRef> InfDocRef { get; set; }
    public InfModal InfModal { get; set; }
}

public class InfServico
{
    public string XDescServ { get; init; }
    public InfQ InfQ { get; init; }
}

public class InfQ
{
    [Formato("0.0000")] public double QCarga { get; init; }
}

public class InfDocRef
{
    public string NDoc { get; init; }
    public string Serie { get; init; }
    public DateTime? DEmi { get; init; }
    public double? VDoc { get; init; }
    public string ChBPe { get; init; }
}

public class InfModal
{
    [XmlAttribute("versaoModal")] public string VersaoModal { get; init; }
    [XmlElement("rodoOS")] public RodoOS RodoOS { get; init; }
}

public class RodoOS
{
    [XmlElement("TAF")] public string TAF { get; set; }
    [XmlElement("NroRegEstadual")] public string NroRegEstadual { get; set; }
    [XmlElement("veic")] public Veic Veic { get; set; }
    public InfFretamento InfFretamento { get; set; }
}

public class Veic
{
    public string Placa { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
}

public class InfFretamento
{
    public TipoFretamentoCTeOS TpFretamento { get; init; }
    public DateTimeOffset? DhViagem { get; set; }
}

public class InfProt
{
    public string ChCTe { get; set; }
    public DateTimeOffset DhRecbto { get; set; }
    public string NProt { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
}

public class ProtCTe
{
    public InfProt InfProt { get; set; }
}

public class RetCTeOS
{
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public ProtCTe ProtCTe { get; set; }
}

/// <summary>CT-e OS autorizado: o CT-e OS assinado e o protocolo (cteOSProc).</summary>
public class CteOSProc
{
    internal XmlNode? CTeOS { get; init; }
    internal XmlNode? ProtCTe { get; init; }
    public XmlDocument GerarXML() => XMLUtility.GerarProc("cteOSProc", "4.00", "http://www.portalfiscal.inf.br/cte", CTeOS, ProtCTe);
}
