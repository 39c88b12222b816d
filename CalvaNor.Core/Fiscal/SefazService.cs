/*
 * Queries the CT-e status and protocol services through the Unimake library, and lists the
 * certificates installed for the current user. Both queries build their Configuracao with
 * UnimakeConfig.Montar from the company settings kept by the constructor. They run the service
 * synchronously with Executar and then map its Result into plain values, so a missing certificate
 * setting throws before any request is made. Certificate listing is static and does not use those
 * settings.
 */
using Unimake.Business.DFe.Xml.CTe;

namespace CalvaNor.Core.Fiscal;

public sealed record StatusServicoResultado(
    bool Online, int CStat, string Motivo, string VersaoAplicacao,
    string TempoMedio, DateTime? DataHoraRecebimento);

public sealed class SefazService
{
    private readonly ConfiguracaoEmpresa _cfg;
    public SefazService(ConfiguracaoEmpresa cfg) => _cfg = cfg;

    /// <summary>Consulta o Status do Serviço do CT-e na SEFAZ (cStat 107 = online).</summary>
    public StatusServicoResultado ConsultarStatus()
    {
        var consStat = new ConsStatServCte
        {
            Versao = "4.00",
            TpAmb = _cfg.Ambiente,
            CUF = _cfg.Uf,
            XServ = "STATUS"
        };
        var config = UnimakeConfig.Montar(_cfg, Unimake.Business.DFe.Servicos.TipoDFe.CTe);
        var servico = new Unimake.Business.DFe.Servicos.CTe.StatusServico(consStat, config);
        servico.Executar();
        var r = servico.Result;
        // Online is true only for cStat 107; any other code still returns a result carrying that
        // code and its reason.
        return new StatusServicoResultado(
            Online: r.CStat == 107,
            CStat: r.CStat,
            Motivo: r.XMotivo ?? "",
            VersaoAplicacao: r.VerAplic ?? "",
            TempoMedio: r.TMed.ToString(),
            DataHoraRecebimento: r.DhRecbto.DateTime);
    }

    /// <summary>
    /// Consulta a SITUAÇÃO de um CT-e, pela chave de acesso, na SEFAZ
    /// (Consulta Protocolo). Devolve o cStat da sefaz: 100 = autorizado / vigente.
    /// </summary>
    public (int cStat, string motivo, string protocolo, string chave) ConsultarSituacao(string chave)
    {
        // a consulta usa a chave toda em dígitos — normaliza o que vier
        var ch = new string((chave ?? "").Where(char.IsDigit).ToArray());

        var config = UnimakeConfig.Montar(_cfg, Unimake.Business.DFe.Servicos.TipoDFe.CTe);
        // A key typed with spaces or dots has already been reduced to its digits; a null key
        // becomes an empty string and is sent that way.
        var servico = new Unimake.Business.DFe.Servicos.CTe.ConsultaProtocolo(ch, _cfg.Ambiente, config);
        servico.Executar();
        var r = servico.Result;

        // When the reply has no ProtCTe/InfProt, cStat and reason fall back to the top-level
        // reply, the protocol is empty, and the key returned is the normalized one that was sent.
        var inf = r.ProtCTe?.InfProt;
        return (
            cStat: inf?.CStat ?? r.CStat,
            motivo: inf?.XMotivo ?? r.XMotivo ?? "",
            protocolo: inf?.NProt ?? "",
            chave: inf?.ChCTe ?? ch);
    }

    /// <summary>Certificados disponíveis no repositório do Windows (CurrentUser → My).</summary>
    public static IReadOnlyList<(string subject, string serial, string thumbprint, DateTime validade)> ListarCertificadosInstalados()
    {
        var lista = new List<(string, string, string, DateTime)>();
        using var store = new System.Security.Cryptography.X509Certificates.X509Store(
            System.Security.Cryptography.X509Certificates.StoreName.My,
            System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        // OpenExistingOnly stops the store from being created when it does not exist.
        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
        foreach (var c in store.Certificates)
            lista.Add((c.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                       c.SerialNumber, c.Thumbprint, c.NotAfter));
        return lista;
    }
}
