using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Core;

/// <summary>
/// Configurações da empresa ativa (emitente, ambiente, certificado, numeração, e-mail, backup...),
/// guardadas no config.json da pasta da empresa (<see cref="EmpresaContexto.PastaAtiva"/>).
/// </summary>
public sealed class AppSettings
{
    public Empresa Empresa { get; set; } = new();

    // --- Ambiente e certificado ---
    public TipoAmbiente Ambiente { get; set; } = TipoAmbiente.Homologacao;
    public string CertificadoArquivo { get; set; } = "";
    public string CertificadoSenha { get; set; } = "";
    public string CertificadoSerialOuThumbprint { get; set; } = "";

    /// <summary>Contingência: "SVCRS" ou "SVCSP".</summary>
    public bool ContingenciaAtiva { get; set; }
    public string ContingenciaSvc { get; set; } = "SVCRS";

    // --- Numeração ---
    public int SerieCte { get; set; } = 1;
    public int UltimoNumeroCte { get; set; }
    public int PrazoCancelamentoHoras { get; set; } = 168;
    public string UltimoNsuDistribuicao { get; set; } = "";

    // --- Backup ---
    public bool BackupAutomatico { get; set; } = true;
    /// <summary>Vazia = pasta Backup dentro da pasta da empresa.</summary>
    public string BackupPasta { get; set; } = "";
    public int BackupReterDias { get; set; } = 30;

    // --- Atualização e banner ---
    public string AtualizacaoUrl { get; set; } = "";
    public bool VerificarAtualizacaoAoIniciar { get; set; } = true;
    public string BannerUrl { get; set; } = "";
    public string BannerFechadoId { get; set; } = "";

    // --- Consultas públicas de CEP e CNPJ ({0} = o número consultado) ---
    public string CepUrl { get; set; } = "https://viacep.com.br/ws/{0}/json/";
    public string CnpjUrl { get; set; } = "https://brasilapi.com.br/api/cnpj/v1/{0}";

    public ConfiguracaoEmail Email { get; set; } = new();
    public IbsCbsOpcoes IbsCbs { get; set; } = new();

    [JsonIgnore]
    public string BackupPastaEfetiva => string.IsNullOrWhiteSpace(BackupPasta) ? Path.Combine(PastaDados, "Backup") : BackupPasta;

    /// <summary>O emitente está identificado (CNPJ e razão social); até lá o sistema abre as Configurações.</summary>
    [JsonIgnore]
    public bool ConfiguracaoConcluida => !string.IsNullOrWhiteSpace(Empresa.Cnpj) && !string.IsNullOrWhiteSpace(Empresa.RazaoSocial);

    /// <summary>Pasta da empresa ativa (DACTE, eventos, relatórios e o config.json ficam nela).</summary>
    public static string PastaDados => EmpresaContexto.PastaAtiva;

    private static string Caminho => Path.Combine(PastaDados, "config.json");

    public static AppSettings Carregar()
    {
        try
        {
            // Sem arquivo (empresa nova) ou arquivo ilegível: configurações padrão.
            if (File.Exists(Caminho))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Caminho)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Salvar()
    {
        Directory.CreateDirectory(PastaDados);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>UF do emitente, ambiente, tipo de emissão (SVC-RS/SVC-SP na contingência) e certificado, para os serviços fiscais.</summary>
    public ConfiguracaoEmpresa ParaConfiguracaoEmpresa()
    {
        var cfg = new ConfiguracaoEmpresa
        {
            Ambiente = Ambiente,
            TipoEmissao = !ContingenciaAtiva ? TipoEmissao.Normal
                : ContingenciaSvc == "SVCSP" ? TipoEmissao.ContingenciaSVCSP : TipoEmissao.ContingenciaSVCRS,
            CertificadoArquivo = CertificadoArquivo,
            CertificadoSenha = CertificadoSenha,
            CertificadoSerialOuThumbprint = CertificadoSerialOuThumbprint,
        };
        // UF vazia ou desconhecida mantém o padrão de ConfiguracaoEmpresa.
        if (Enum.TryParse((Empresa.Uf ?? "").Trim().ToUpperInvariant(), out UFBrasil uf) && Enum.IsDefined(typeof(UFBrasil), uf))
            cfg.Uf = uf;
        return cfg;
    }
}
