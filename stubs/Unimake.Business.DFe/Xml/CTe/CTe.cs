// Substituto de Unimake.Business.DFe (stubs/): o CT-e (modelo 57) no leiaute público 4.00, só os grupos e
// campos que o CalvaNor preenche, na ordem do leiaute. O nome no XML é o da propriedade com a inicial
// minúscula, ou o do [XmlElement]. A chave (infCte/@Id, ide/cCT, ide/cDV) é calculada ao serializar.
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.CTe;

[XmlRoot("CTe", Namespace = "http://www.portalfiscal.inf.br/cte")]
public class CTe
{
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

    [XmlElement("ide")] public Ide Ide { get; set; }
    [XmlElement("compl")] public Compl Compl { get; set; }
    [XmlElement("emit")] public Emit Emit { get; set; }
    [XmlElement("rem")] public Rem Rem { get; set; }
    [XmlElement("exped")] public Exped Exped { get; set; }
    [XmlElement("receb")] public Receb Receb { get; set; }
    [XmlElement("dest")] public Dest Dest { get; set; }
    [XmlElement("vPrest")] public VPrest VPrest { get; set; }
    [XmlElement("imp")] public Imp Imp { get; set; }
    [XmlElement("infCTeNorm")] public InfCTeNorm InfCTeNorm { get; set; }
    [XmlElement("infCteComp")] public InfCteComp InfCteComp { get; set; }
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
    public TipoCTe TpCTe { get; set; }
    public ProcessoEmissao ProcEmi { get; init; }
    public string VerProc { get; init; }
    public SimNao? IndGlobalizado { get; set; }
    public string CMunEnv { get; init; }
    public string XMunEnv { get; init; }
    [XmlElement("UFEnv"), Formato("G")] public UFBrasil UFEnv { get; init; }
    public ModalidadeTransporteCTe Modal { get; init; }
    public TipoServicoCTe TpServ { get; init; }
    public string CMunIni { get; init; }
    public string XMunIni { get; init; }
    [XmlElement("UFIni"), Formato("G")] public UFBrasil UFIni { get; init; }
    public string CMunFim { get; init; }
    public string XMunFim { get; init; }
    [XmlElement("UFFim"), Formato("G")] public UFBrasil UFFim { get; init; }
    public SimNao Retira { get; init; }
    public IndicadorIEDestinatario IndIEToma { get; init; }
    public Toma3 Toma3 { get; set; }
    public Toma4 Toma4 { get; set; }
}

public class Toma3
{
    public TomadorServicoCTe Toma { get; init; }
}

public class Toma4
{
    public TomadorServicoCTe Toma { get; init; }
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; set; }
    public string XFant { get; init; }
    public string Fone { get; init; }
    public EnderToma EnderToma { get; init; }
    public string Email { get; init; }
}

/// <summary>Endereço de um participante (remetente, expedidor, recebedor, destinatário, tomador).</summary>
public class Endereco
{
    public string XLgr { get; init; }
    public string Nro { get; init; }
    public string XCpl { get; init; }
    public string XBairro { get; init; }
    public int CMun { get; init; }
    public string XMun { get; init; }
    [XmlElement("CEP")] public string CEP { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
    public int CPais { get; init; }
    public string XPais { get; init; }
}

public class EnderToma : Endereco { }
public class EnderReme : Endereco { }
public class EnderExped : Endereco { }
public class EnderReceb : Endereco { }
public class EnderDest : Endereco { }

public class Compl
{
    [XmlElement("Entrega")] public Entrega Entrega { get; set; }
}

public class Entrega
{
    public ComData ComData { get; init; }
    public SemHora SemHora { get; init; }
}

public class ComData
{
    public TipoPeriodoEntregaCTe TpPer { get; init; }
    public DateTime DProg { get; init; }
}

public class SemHora
{
    public TipoHoraEntregaCTe TpHor { get; init; }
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
    public string XCpl { get; init; }
    public string XBairro { get; init; }
    public int CMun { get; init; }
    public string XMun { get; init; }
    [XmlElement("CEP")] public string CEP { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
    public string Fone { get; init; }
}

public class Rem
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; set; }
    public string XFant { get; init; }
    public string Fone { get; init; }
    public EnderReme EnderReme { get; init; }
    public string Email { get; init; }
}

public class Exped
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; set; }
    public string Fone { get; init; }
    public EnderExped EnderExped { get; init; }
    public string Email { get; init; }
}

public class Receb
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; set; }
    public string Fone { get; init; }
    public EnderReceb EnderReceb { get; init; }
    public string Email { get; init; }
}

public class Dest
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    public string XNome { get; set; }
    public string Fone { get; init; }
    public EnderDest EnderDest { get; init; }
    public string Email { get; init; }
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
    [XmlElement("IBSCBS")] public IBSCBS IBSCBS { get; init; }
    public double VTotDFe { get; init; }
}

public class ICMS
{
    [XmlElement("ICMS00")] public ICMS00 ICMS00 { get; init; }
    [XmlElement("ICMS20")] public ICMS20 ICMS20 { get; init; }
    [XmlElement("ICMS45")] public ICMS45 ICMS45 { get; init; }
    [XmlElement("ICMS60")] public ICMS60 ICMS60 { get; init; }
    [XmlElement("ICMS90")] public ICMS90 ICMS90 { get; init; }
    [XmlElement("ICMSSN")] public ICMSSN ICMSSN { get; init; }
}

public class ICMS00
{
    [XmlElement("CST")] public string CST { get; init; }
    public double VBC { get; init; }
    public double PICMS { get; init; }
    public double VICMS { get; init; }
}

public class ICMS20
{
    [XmlElement("CST")] public string CST { get; init; }
    public double PRedBC { get; init; }
    public double VBC { get; init; }
    public double PICMS { get; init; }
    public double VICMS { get; init; }
}

public class ICMS45
{
    [XmlElement("CST")] public string CST { get; init; }
}

public class ICMS60
{
    [XmlElement("CST")] public string CST { get; init; }
    public double VBCSTRet { get; init; }
    public double VICMSSTRet { get; init; }
    public double PICMSSTRet { get; init; }
}

public class ICMS90
{
    [XmlElement("CST")] public string CST { get; init; }
    public double PRedBC { get; init; }
    public double VBC { get; init; }
    public double PICMS { get; init; }
    public double VICMS { get; init; }
}

public class ICMSSN
{
    [XmlElement("CST")] public string CST { get; init; }
    public SimNao IndSN { get; init; }
}

/// <summary>Reforma tributária: grupo IBSCBS (também usado pelo CT-e OS).</summary>
public class IBSCBS
{
    [XmlElement("CST")] public string CST { get; init; }
    public string CClassTrib { get; init; }
    public GIBSCBS GIBSCBS { get; init; }
}

public class GIBSCBS
{
    public double VBC { get; init; }
    public GIBSUF GIBSUF { get; init; }
    public GIBSMun GIBSMun { get; init; }
    public double VIBS { get; init; }
    public GCBS GCBS { get; init; }
}

public class GIBSUF
{
    [Formato("0.0000")] public double PIBSUF { get; init; }
    public double VIBSUF { get; init; }
}

public class GIBSMun
{
    [Formato("0.0000")] public double PIBSMun { get; init; }
    public double VIBSMun { get; init; }
}

public class GCBS
{
    [Formato("0.0000")] public double PCBS { get; init; }
    public double VCBS { get; init; }
}

public class InfCTeNorm
{
    public InfCarga InfCarga { get; init; }
    public InfDoc InfDoc { get; set; }
    public DocAnt DocAnt { get; set; }
    public InfModal InfModal { get; init; }
    public Cobr Cobr { get; set; }
    public InfCteSub InfCteSub { get; set; }
}

public class InfCarga
{
    public double VCarga { get; init; }
    public string ProPred { get; init; }
    public string XOutCat { get; init; }
    [XmlElement("infQ")] public List<InfQ> InfQ { get; init; }
}

public class InfQ
{
    public CodigoUnidadeMedidaCTe CUnid { get; init; }
    public string TpMed { get; init; }
    [Formato("0.0000")] public double QCarga { get; init; }
}

public class InfDoc
{
    [XmlElement("infNF")] public List<InfNF> InfNF { get; set; }
    [XmlElement("infNFe")] public List<InfNFe> InfNFe { get; set; }
    [XmlElement("infOutros")] public List<InfOutros> InfOutros { get; set; }
}

public class InfNF
{
    public string NRoma { get; init; }
    public string NPed { get; init; }
    public ModeloNF Mod { get; init; }
    public string Serie { get; init; }
    public string NDoc { get; init; }
    public DateTime DEmi { get; init; }
    public double VBC { get; init; }
    public double VICMS { get; init; }
    public double VBCST { get; init; }
    public double VST { get; init; }
    public double VProd { get; init; }
    public double VNF { get; init; }
    public string NCFOP { get; init; }
    [Formato("0.000")] public double NPeso { get; init; }
}

public class InfNFe
{
    public string Chave { get; init; }
}

public class InfOutros
{
    public TipoDocumentoOriginarioCTe TpDoc { get; init; }
    public string DescOutros { get; init; }
    public string NDoc { get; init; }
    public DateTime DEmi { get; init; }
    public double VDocFisc { get; init; }
}

public class DocAnt
{
    [XmlElement("emiDocAnt")] public List<EmiDocAnt> EmiDocAnt { get; init; }
}

public class EmiDocAnt
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; }
    [XmlElement("CPF")] public string CPF { get; set; }
    [XmlElement("IE")] public string IE { get; init; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; init; }
    public string XNome { get; init; }
    [XmlElement("idDocAnt")] public List<IdDocAnt> IdDocAnt { get; init; }
}

public class IdDocAnt
{
    [XmlElement("idDocAntPap")] public List<IdDocAntPap> IdDocAntPap { get; set; }
    [XmlElement("idDocAntEle")] public List<IdDocAntEle> IdDocAntEle { get; set; }
}

public class IdDocAntPap
{
    public TipoDocumentoTransporteAnteriorCTe TpDoc { get; init; }
    public string Serie { get; init; }
    public string Subser { get; init; }
    public string NDoc { get; init; }
    public DateTime DEmi { get; init; }
}

public class IdDocAntEle
{
    public string ChCTe { get; init; }
}

public class InfModal
{
    [XmlAttribute("versaoModal")] public string VersaoModal { get; init; }
    public Rodo Rodo { get; init; }
}

public class Rodo
{
    [XmlElement("RNTRC")] public string RNTRC { get; init; }
}

public class Cobr
{
    public Fat Fat { get; set; }
    [XmlElement("dup")] public List<Dup> Dup { get; set; }
}

public class Fat
{
    public string NFat { get; init; }
    public double VOrig { get; init; }
    public double VDesc { get; init; }
    public double VLiq { get; init; }
}

public class Dup
{
    public string NDup { get; init; }
    public DateTime DVenc { get; init; }
    public double VDup { get; init; }
}

public class InfCteSub
{
    public string ChCte { get; init; }
    public string RefCteAnu { get; init; }
    public SimNao IndAlteraToma { get; init; }
}

public class InfCteComp
{
    public string ChCTe { get; init; }
}
