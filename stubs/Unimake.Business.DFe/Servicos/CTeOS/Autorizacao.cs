// Substituto de Unimake.Business.DFe (stubs/): autorização do CT-e OS (síncrona, como o CT-e 4.00).
using System.Xml;
using Unimake.Business.DFe.Servicos.CTe;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.CTeOS;

namespace Unimake.Business.DFe.Servicos.CTeOS;

public class Autorizacao : ServicoBase
{
    public Autorizacao(Xml.CTeOS.CTeOS cteOS, Configuracao configuracao) : base(configuracao) => ConteudoXML = XMLUtility.Serializar(cteOS);

    protected override string TagAssinatura => "infCte";
    protected override void AntesDeAssinar(XmlDocument xml) => PreparoCte.Preparar(xml);

    public RetCTeOS Result { get; private set; } = new();
    public Dictionary<string, CteOSProc> CteOSProcResults { get; } = new();

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetCTeOS>();
        foreach (var (chave, prot) in PreparoCte.Autorizados(RetornoWSXML))
            CteOSProcResults[chave] = new CteOSProc { CTeOS = ConteudoXMLAssinado, ProtCTe = prot };
    }
}
