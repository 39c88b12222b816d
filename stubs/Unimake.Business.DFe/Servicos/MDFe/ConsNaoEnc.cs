// Substituto de Unimake.Business.DFe (stubs/): consulta dos MDF-e não encerrados do CNPJ (sem assinatura).
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.MDFe;

namespace Unimake.Business.DFe.Servicos.MDFe;

public class ConsNaoEnc : ServicoBase
{
    public ConsNaoEnc(ConsMDFeNaoEnc consulta, Configuracao configuracao) : base(configuracao) => ConteudoXML = XMLUtility.Serializar(consulta);

    public RetConsMDFeNaoEnc Result { get; private set; } = new();

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetConsMDFeNaoEnc>();
    }
}
