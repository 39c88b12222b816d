// Substituto de Unimake.Business.DFe (stubs/): a configuração que os serviços recebem.
namespace Unimake.Business.DFe.Servicos;

public class Configuracao
{
    public TipoDFe TipoDFe { get; init; }
    public TipoAmbiente TipoAmbiente { get; init; }
    public TipoEmissao TipoEmissao { get; init; } = TipoEmissao.Normal;
    public int CodigoUF { get; init; }
    public string CertificadoArquivo { get; set; } = "";
    public string CertificadoSenha { get; set; } = "";
    public string CertificadoSerialNumberOrThumbPrint { get; set; } = "";
}
