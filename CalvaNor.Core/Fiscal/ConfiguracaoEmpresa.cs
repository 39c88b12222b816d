using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Core.Fiscal;

/// <summary>Configuração da empresa emitente (UF, ambiente, emissão e certificado).</summary>
public sealed class ConfiguracaoEmpresa
{
    /// <summary>
    /// Defaults to PA in homologation with normal emission until the company is configured.
    /// </summary>
    public UFBrasil Uf { get; set; } = UFBrasil.PA;
    public TipoAmbiente Ambiente { get; set; } = TipoAmbiente.Homologacao;
    public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;

    // --- Certificado A1 (arquivo) ---
    public string? CertificadoArquivo { get; set; }
    public string? CertificadoSenha { get; set; }            // senha do A1

    // --- Certificado A3 ---
    // Serial ou thumbprint do certificado A3 no repositório do Windows.
    public string? CertificadoSerialOuThumbprint { get; set; }

    /// <summary>True se há um certificado A1 (arquivo) configurado.</summary>
    public bool UsaCertificadoArquivo => !string.IsNullOrWhiteSpace(CertificadoArquivo);
}
