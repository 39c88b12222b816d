// Substituto de Unimake.Business.DFe (stubs/): os serviços da GNRE — recepção do lote, consulta do resultado
// pelo recibo e consulta da configuração da UF. O lote não leva assinatura XML (o portal identifica o
// contribuinte pelo certificado da conexão); Executar() entrega a requisição ao portal GNRE simulado.
using System.Xml;
using SefazSimulada;
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.GNRE;

namespace Unimake.Business.DFe.Servicos.GNRE;

public abstract class ServicoGnre : ServicoBase
{
    protected ServicoGnre(object requisicao, Configuracao configuracao) : base(configuracao) =>
        ConteudoXML = XMLUtility.Serializar(requisicao);

    /// <summary>O XML enviado, tal como montado.</summary>
    public XmlDocument ConteudoXMLOriginal => ConteudoXML;

    /// <summary>Guardar cópias dos XML em disco: o substituto não guarda nenhuma, só o portal simulado guarda o lote.</summary>
    public bool SalvarXmlEmDisco { get; set; }

    public override void Executar() =>
        RetornoWSXML = PortalGnre.Receber(ConteudoXML, CertificadoDigital.Carregar(Configuracao), Configuracao.TipoAmbiente);
}

public class LoteRecepcao(TLoteGNRE lote, Configuracao configuracao) : ServicoGnre(lote, configuracao)
{
    public TRetLote_GNRE Result => Ler<TRetLote_GNRE>();
}

public class ConsultaResultadoLote(TConsLoteGNRE consulta, Configuracao configuracao) : ServicoGnre(consulta, configuracao)
{
    public TResultLote_GNRE Result => Ler<TResultLote_GNRE>();
}

public class ConsultaConfigUF(TConsultaConfigUf consulta, Configuracao configuracao) : ServicoGnre(consulta, configuracao);
