// Substituto de Unimake.Business.DFe (stubs/): serviços do CT-e. Cada Executar() assina (quando o serviço
// assina), entrega à SEFAZ simulada e preenche Result/RetornoWSXML como o CalvaNor os lê.
using System.Xml;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.CTe;

namespace Unimake.Business.DFe.Servicos.CTe;

/// <summary>Prepara o CT-e/CT-e OS para assinar: tira assinatura anterior e põe infCTeSupl/qrCodCTe.</summary>
internal static class PreparoCte
{
    public const string Ns = "http://www.portalfiscal.inf.br/cte";

    public static void Preparar(XmlDocument xml)
    {
        var raiz = xml.DocumentElement!;
        foreach (var sig in raiz.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Signature").ToList()) raiz.RemoveChild(sig);
        if (raiz.GetElementsByTagName("infCTeSupl", Ns).Count > 0) return;
        var inf = (XmlElement)raiz.GetElementsByTagName("infCte", Ns)[0]!;
        var chave = inf.GetAttribute("Id").Replace("CTe", "");
        var tpAmb = inf.GetElementsByTagName("tpAmb", Ns)[0]?.InnerText;
        var supl = raiz.AppendChild(xml.CreateElement("infCTeSupl", Ns))!;
        // Always builds the QR code address from the SVRS portal, whatever UF the key carries. The
        // library instead reads the QR code address for the UF and environment from its own per-UF
        // configuration.
        supl.AppendChild(xml.CreateElement("qrCodCTe", Ns))!.InnerText = $"https://dfe-portal.svrs.rs.gov.br/cte/qrCode?chCTe={chave}&tpAmb={tpAmb}";
    }

    /// <summary>Documento proc de cada protocolo de autorização (100/150) do retorno, pela chave.</summary>
    public static IEnumerable<(string Chave, XmlNode Prot)> Autorizados(XmlDocument? retorno) =>
        (retorno?.GetElementsByTagName("protCTe", Ns).OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
        .Where(p => p.GetElementsByTagName("cStat", Ns)[0]?.InnerText is "100" or "150")
        .Select(p => (p.GetElementsByTagName("chCTe", Ns)[0]!.InnerText, (XmlNode)p));
}

public class AutorizacaoSinc : ServicoBase
{
    public AutorizacaoSinc(Xml.CTe.CTe cte, Configuracao configuracao) : base(configuracao) => ConteudoXML = XMLUtility.Serializar(cte);
    public AutorizacaoSinc(string xml, Configuracao configuracao) : base(configuracao) => ConteudoXML = Carregar(xml);

    protected override string TagAssinatura => "infCte";
    protected override void AntesDeAssinar(XmlDocument xml) => PreparoCte.Preparar(xml);

    public RetCTe Result { get; private set; } = new();
    public Dictionary<string, CteProc> CteProcResults { get; } = new();

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetCTe>();
        foreach (var (chave, prot) in PreparoCte.Autorizados(RetornoWSXML))
            CteProcResults[chave] = new CteProc { CTe = ConteudoXMLAssinado, ProtCTe = prot };
    }
}

public class StatusServico : ServicoBase
{
    public StatusServico(ConsStatServCte consulta, Configuracao configuracao) : base(configuracao) => ConteudoXML = XMLUtility.Serializar(consulta);
    public RetConsStatServCte Result { get; private set; } = new();
    public override void Executar() { base.Executar(); Result = Ler<RetConsStatServCte>(); }
}

public class ConsultaProtocolo : ServicoBase
{
    public ConsultaProtocolo(string chave, TipoAmbiente tipoAmbiente, Configuracao configuracao) : base(configuracao) =>
        ConteudoXML = XMLUtility.Serializar(new ConsSitCTe { TpAmb = tipoAmbiente, ChCTe = chave });
    public RetConsSitCTe Result { get; private set; } = new();
    public override void Executar() { base.Executar(); Result = Ler<RetConsSitCTe>(); }
}

public class RecepcaoEvento : ServicoBase
{
    public RecepcaoEvento(string xml, Configuracao configuracao) : base(configuracao) => ConteudoXML = Carregar(xml);
    protected override string TagAssinatura => "infEvento";
    public RetEventoCTe Result { get; private set; } = new();
    public ProcEventoCTe? ProcEventoCTeResult { get; private set; }

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetEventoCTe>();
        if (Result.InfEvento?.CStat is 135 or 136)
            ProcEventoCTeResult = new ProcEventoCTe { EventoCTe = ConteudoXMLAssinado, RetEventoCTe = RetornoWSXML };
    }
}

/// <summary>Consulta de cadastro de contribuintes (ConsCad 2.00, no namespace da NF-e).</summary>
public class ConsultaCadastro : ServicoBase
{
    public ConsultaCadastro(UFBrasil uf, string cnpj, Configuracao configuracao) : base(configuracao) =>
        ConteudoXML = Carregar("<ConsCad versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infCons><xServ>CONS-CAD</xServ>"
            + $"<UF>{uf}</UF><CNPJ>{new string((cnpj ?? "").Where(char.IsDigit).ToArray())}</CNPJ></infCons></ConsCad>");
}

public class DistribuicaoDFe : ServicoBase
{
    public DistribuicaoDFe(DistDFeInt pedido, Configuracao configuracao) : base(configuracao) => ConteudoXML = XMLUtility.Serializar(pedido);
    public RetDistDFeInt Result { get; private set; } = new();
    public override void Executar() { base.Executar(); Result = Ler<RetDistDFeInt>(); }
}
