/*
 * Converts the company settings into a Unimake Configuracao by copying the environment, emission
 * type and UF code and then choosing the certificate. An A1 file with its password is used when
 * the file option is on; otherwise an installed certificate is chosen by serial or thumbprint.
 */
using Unimake.Business.DFe.Security;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Core.Fiscal;

/// <summary>Monta a <see cref="Configuracao"/> da Unimake a partir da configuração da empresa.</summary>
public static class UnimakeConfig
{
    public static Configuracao Montar(ConfiguracaoEmpresa cfg, TipoDFe tipo = TipoDFe.CTe)
    {
        var config = new Configuracao
        {
            TipoDFe = tipo,
            TipoAmbiente = cfg.Ambiente,
            TipoEmissao = cfg.TipoEmissao,
            CodigoUF = (int)cfg.Uf,
        };
        if (cfg.UsaCertificadoArquivo)
        {
            config.CertificadoArquivo = cfg.CertificadoArquivo;
            config.CertificadoSenha = cfg.CertificadoSenha ?? "";
        }
        else if (!string.IsNullOrWhiteSpace(cfg.CertificadoSerialOuThumbprint))
        {
            config.CertificadoSerialNumberOrThumbPrint = cfg.CertificadoSerialOuThumbprint;
        }
        else
        {
            // With neither source set, this throws instead of returning a configuration without a
            // certificate, so SefazService fails before contacting the service.
            throw new InvalidOperationException("Nenhum certificado digital configurado. " +
                "Informe um arquivo A1 (.pfx) e senha, ou o número de série/thumbprint de um certificado instalado (A3).");
        }
        return config;
    }
}
