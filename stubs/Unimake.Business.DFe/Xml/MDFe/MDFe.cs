// Substituto de Unimake.Business.DFe (stubs/): o manifesto MDF-e no leiaute público 3.00
// (namespace http://www.portalfiscal.inf.br/mdfe, modelo 58, modal rodoviário), só os grupos que o CalvaNor monta.
using System.Xml.Serialization;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml.MDFe;

internal static class Fmt
{
    public const string Ns = "http://www.portalfiscal.inf.br/mdfe";
}

[XmlRoot("MDFe", Namespace = Fmt.Ns)]
public class MDFe
{
    [XmlElement("infMDFe")] public InfMDFe InfMDFe { get; set; }
    [XmlElement("infMDFeSupl")] public InfMDFeSupl? InfMDFeSupl { get; set; }
}

public class InfMDFeSupl
{
    [XmlElement("qrCodMDFe")] public string QrCodMDFe { get; set; } = "";
}

public class InfMDFe
{
    [XmlAttribute("versao")] public string Versao { get; set; } = "3.00";
    /// <summary>"MDFe" + chave de acesso; preenchido pelo serviço ao montar a chave.</summary>
    [XmlAttribute("Id")] public string Id { get; set; } = "";

    [XmlElement("ide")] public Ide Ide { get; set; }
    [XmlElement("emit")] public Emit Emit { get; set; }
    [XmlElement("infModal")] public InfModal InfModal { get; set; }
    [XmlElement("infDoc")] public InfDocInfMDFe InfDoc { get; set; }
    [XmlElement("seg")] public List<Seg>? Seg { get; set; }
    [XmlElement("prodPred")] public ProdPred? ProdPred { get; set; }
    [XmlElement("tot")] public Tot Tot { get; set; }
}

public class Ide
{
    [XmlElement("cUF")] public UFBrasil CUF { get; set; }
    [XmlElement("tpAmb")] public TipoAmbiente TpAmb { get; set; }
    [XmlElement("tpEmit")] public TipoEmitenteMDFe TpEmit { get; set; }
    [XmlElement("tpTransp")] public TipoTransportadorMDFe? TpTransp { get; set; }
    [XmlElement("mod")] public ModeloDFe Mod { get; set; } = ModeloDFe.MDFe;
    [XmlElement("serie")] public int Serie { get; set; }
    [XmlElement("nMDF")] public int NMDF { get; set; }
    /// <summary>Código numérico de 8 dígitos da chave.</summary>
    [XmlElement("cMDF")] public string CMDF { get; set; } = "";
    [XmlElement("cDV")] public int CDV { get; set; }
    [XmlElement("modal")] public ModalidadeTransporteMDFe Modal { get; set; }
    [XmlElement("dhEmi")] public DateTimeOffset DhEmi { get; set; }
    [XmlElement("tpEmis")] public TipoEmissao TpEmis { get; set; } = TipoEmissao.Normal;
    [XmlElement("procEmi")] public ProcessoEmissao ProcEmi { get; set; }
    [XmlElement("verProc")] public string VerProc { get; set; } = "";
    [XmlElement("UFIni"), Formato("G")] public UFBrasil UFIni { get; set; }
    [XmlElement("UFFim"), Formato("G")] public UFBrasil UFFim { get; set; }
    [XmlElement("infMunCarrega")] public List<InfMunCarrega> InfMunCarrega { get; set; } = new();
    [XmlElement("infPercurso")] public List<InfPercurso>? InfPercurso { get; set; }
    [XmlElement("dhIniViagem")] public DateTimeOffset DhIniViagem { get; set; }
}

public class InfMunCarrega
{
    [XmlElement("cMunCarrega")] public long CMunCarrega { get; set; }
    [XmlElement("xMunCarrega")] public string XMunCarrega { get; set; } = "";
}

public class InfPercurso
{
    [XmlElement("UFPer"), Formato("G")] public UFBrasil UFPer { get; set; }
}

public class Emit
{
    [XmlElement("CNPJ")] public string CNPJ { get; set; } = "";
    [XmlElement("IE")] public string IE { get; set; } = "";
    [XmlElement("xNome")] public string XNome { get; set; } = "";
    [XmlElement("xFant")] public string? XFant { get; set; }
    [XmlElement("enderEmit")] public EnderEmit EnderEmit { get; set; }
}

public class EnderEmit
{
    [XmlElement("xLgr")] public string XLgr { get; set; } = "";
    [XmlElement("nro")] public string Nro { get; set; } = "";
    [XmlElement("xBairro")] public string XBairro { get; set; } = "";
    [XmlElement("cMun")] public long CMun { get; set; }
    [XmlElement("xMun")] public string XMun { get; set; } = "";
    [XmlElement("CEP")] public string? CEP { get; set; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; set; }
    [XmlElement("fone")] public string? Fone { get; set; }
    [XmlElement("email")] public string? Email { get; set; }
}

public class InfModal
{
    [XmlAttribute("versaoModal")] public string VersaoModal { get; set; } = "3.00";
    [XmlElement("rodo")] public Rodo Rodo { get; set; }
}

public class Rodo
{
    [XmlElement("infANTT")] public InfANTT? InfANTT { get; set; }
    [XmlElement("veicTracao")] public VeicTracao VeicTracao { get; set; }
    [XmlElement("veicReboque")] public List<VeicReboque>? VeicReboque { get; set; }
    [XmlElement("lacRodo")] public List<LacRodo>? LacRodo { get; set; }
}

public class InfANTT
{
    [XmlElement("RNTRC")] public string? RNTRC { get; set; }
    [XmlElement("infCIOT")] public List<InfCIOT>? InfCIOT { get; set; }
    [XmlElement("valePed")] public List<ValePed>? ValePed { get; set; }
    [XmlElement("infContratante")] public List<InfContratante>? InfContratante { get; set; }
    [XmlElement("infPag")] public List<InfPag>? InfPag { get; set; }
}

public class InfCIOT
{
    [XmlElement("CIOT")] public string CIOT { get; set; } = "";
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
}

public class ValePed
{
    [XmlElement("disp")] public List<Disp> Disp { get; set; } = new();
    [XmlElement("categCombVeic")] public CategoriaCombinacaoVeicular? CategCombVeic { get; set; }
}

public class Disp
{
    [XmlElement("CNPJForn")] public string CNPJForn { get; set; } = "";
    [XmlElement("nCompra")] public string? NCompra { get; set; }
    [XmlElement("vValePed")] public double VValePed { get; set; }
    [XmlElement("tpValePed")] public TipoValePedagio TpValePed { get; set; }
}

public class InfContratante
{
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
}

public class InfPag
{
    [XmlElement("xNome")] public string? XNome { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("Comp")] public List<Comp> Comp { get; set; } = new();
    [XmlElement("vContrato")] public double VContrato { get; set; }
    [XmlElement("indPag")] public IndicadorPagamento IndPag { get; set; }
    [XmlElement("infPrazo")] public List<InfPrazo>? InfPrazo { get; set; }
    [XmlElement("infBanc")] public InfBanc? InfBanc { get; set; }
}

public class Comp
{
    [XmlElement("tpComp")] public TipoComponenteMDFe TpComp { get; set; }
    [XmlElement("vComp")] public double VComp { get; set; }
    [XmlElement("xComp")] public string? XComp { get; set; }
}

public class InfPrazo
{
    [XmlElement("nParcela")] public string NParcela { get; set; } = "";
    [XmlElement("dVenc")] public DateTime DVenc { get; set; }
    [XmlElement("vParcela")] public double VParcela { get; set; }
}

public class InfBanc
{
    [XmlElement("PIX")] public string PIX { get; set; } = "";
}

public class VeicTracao
{
    [XmlElement("placa")] public string Placa { get; set; } = "";
    [XmlElement("RENAVAM")] public string? RENAVAM { get; set; }
    [XmlElement("tara")] public int Tara { get; set; }
    [XmlElement("capKG")] public int CapKG { get; set; }
    [XmlElement("capM3")] public int? CapM3 { get; set; }
    [XmlElement("condutor")] public List<Condutor> Condutor { get; set; } = new();
    [XmlElement("tpRod")] public TipoRodado TpRod { get; set; }
    [XmlElement("tpCar")] public TipoCarroceriaMDFe TpCar { get; set; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; set; }
}

public class Condutor
{
    [XmlElement("xNome")] public string XNome { get; set; } = "";
    [XmlElement("CPF")] public string CPF { get; set; } = "";
}

public class VeicReboque
{
    [XmlElement("placa")] public string Placa { get; set; } = "";
    [XmlElement("RENAVAM")] public string? RENAVAM { get; set; }
    [XmlElement("tara")] public int Tara { get; set; }
    [XmlElement("capKG")] public int CapKG { get; set; }
    [XmlElement("capM3")] public int? CapM3 { get; set; }
    [XmlElement("tpCar")] public TipoCarroceriaMDFe TpCar { get; set; }
    [XmlElement("UF"), Formato("G")] public UFBrasil UF { get; set; }
}

public class LacRodo
{
    [XmlElement("nLacre")] public string NLacre { get; set; } = "";
}

public class InfDocInfMDFe
{
    [XmlElement("infMunDescarga")] public List<InfMunDescarga> InfMunDescarga { get; set; } = new();
}

public class InfMunDescarga
{
    [XmlElement("cMunDescarga")] public long CMunDescarga { get; set; }
    [XmlElement("xMunDescarga")] public string XMunDescarga { get; set; } = "";
    [XmlElement("infCTe")] public List<InfMunDescargaInfCTe>? InfCTe { get; set; }
    [XmlElement("infNFe")] public List<InfMunDescargaInfNFe>? InfNFe { get; set; }
}

public class InfMunDescargaInfCTe
{
    [XmlElement("chCTe")] public string ChCTe { get; set; } = "";
}

public class InfMunDescargaInfNFe
{
    [XmlElement("chNFe")] public string ChNFe { get; set; } = "";
}

public class Seg
{
    [XmlElement("infResp")] public InfResp InfResp { get; set; }
    [XmlElement("infSeg")] public InfSeg? InfSeg { get; set; }
    [XmlElement("nApol")] public string? NApol { get; set; }
    [XmlElement("nAver")] public List<string>? NAver { get; set; }
}

public class InfResp
{
    [XmlElement("respSeg")] public ResponsavelSeguroMDFe RespSeg { get; set; }
    [XmlElement("CNPJ")] public string? CNPJ { get; set; }
    [XmlElement("CPF")] public string? CPF { get; set; }
}

public class InfSeg
{
    [XmlElement("xSeg")] public string XSeg { get; set; } = "";
    [XmlElement("CNPJ")] public string CNPJ { get; set; } = "";
}

public class ProdPred
{
    [XmlElement("tpCarga")] public TipoCargaMDFe TpCarga { get; set; }
    [XmlElement("xProd")] public string XProd { get; set; } = "";
    [XmlElement("NCM")] public string? NCM { get; set; }
    [XmlElement("infLotacao")] public InfLotacao? InfLotacao { get; set; }
}

public class InfLotacao
{
    [XmlElement("infLocalCarrega")] public InfLocalCarrega InfLocalCarrega { get; set; }
    [XmlElement("infLocalDescarrega")] public InfLocalDescarrega InfLocalDescarrega { get; set; }
}

public class InfLocalCarrega
{
    [XmlElement("CEP")] public string CEP { get; set; } = "";
}

public class InfLocalDescarrega
{
    [XmlElement("CEP")] public string CEP { get; set; } = "";
}

public class Tot
{
    [XmlElement("qCTe")] public int? QCTe { get; set; }
    [XmlElement("qNFe")] public int? QNFe { get; set; }
    [XmlElement("vCarga")] public double VCarga { get; set; }
    [XmlElement("cUnid")] public CodigoUnidadeMedidaMDFe CUnid { get; set; }
    [Formato("0.0000")] [XmlElement("qCarga")] public double QCarga { get; set; }
}
