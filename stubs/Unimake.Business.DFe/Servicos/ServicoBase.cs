// Substituto de Unimake.Business.DFe (stubs/): base dos serviços. Executar() carrega o certificado da
// configuração, assina o grupo com Id (quando o serviço assina), entrega a requisição à SEFAZ simulada
// (stubs/Unimake.Business.DFe/SefazSimulada) e guarda a resposta em RetornoWSXML.
using System.Xml;
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Servicos;

public abstract class ServicoBase
{
    protected ServicoBase(Configuracao configuracao) => Configuracao = configuracao;

    public Configuracao Configuracao { get; }
    public XmlDocument ConteudoXML { get; protected set; } = new();
    public XmlDocument? ConteudoXMLAssinado { get; protected set; }
    public XmlDocument? RetornoWSXML { get; protected set; }

    /// <summary>Nome do grupo assinado (ex.: "infCte"); null quando a requisição não leva assinatura.</summary>
    protected virtual string? TagAssinatura => null;

    /// <summary>Ajustes no XML antes da assinatura (ex.: o grupo do QR Code).</summary>
    protected virtual void AntesDeAssinar(XmlDocument xml) { }

    public virtual void Executar()
    {
        var certificado = CertificadoDigital.Carregar(Configuracao);
        var envio = ConteudoXML;
        if (TagAssinatura != null)
        {
            AntesDeAssinar(envio);
            envio = ConteudoXMLAssinado = AssinaturaDigital.Assinar(envio, TagAssinatura, certificado);
        }
        RetornoWSXML = SefazSimulada.Sefaz.Receber(envio, certificado);
    }

    protected T Ler<T>() where T : new() => RetornoWSXML == null ? new T() : XMLUtility.Deserializar<T>(RetornoWSXML);

    protected static XmlDocument Carregar(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }
}
