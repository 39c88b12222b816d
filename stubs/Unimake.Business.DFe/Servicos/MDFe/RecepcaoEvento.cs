// Substituto de Unimake.Business.DFe (stubs/): recepção de evento do MDF-e. Recebe o eventoMDFe já montado
// (texto), assina infEvento e entrega à SEFAZ simulada; o evento registrado volta como procEventoMDFe.
using Unimake.Business.DFe.Xml.MDFe;

namespace Unimake.Business.DFe.Servicos.MDFe;

public class RecepcaoEvento : ServicoBase
{
    public RecepcaoEvento(string xmlEvento, Configuracao configuracao) : base(configuracao) => ConteudoXML = Carregar(xmlEvento);

    protected override string? TagAssinatura => "infEvento";

    public RetEventoMDFe Result { get; private set; } = new();

    /// <summary>O evento assinado com o retorno, quando a SEFAZ o registrou (135/136); senão null.</summary>
    public ProcEventoMDFe? ProcEventoMDFeResult { get; private set; }

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetEventoMDFe>();
        if (Result.InfEvento?.CStat is 135 or 136)
            ProcEventoMDFeResult = new ProcEventoMDFe(ConteudoXMLAssinado!, RetornoWSXML!);
    }
}
