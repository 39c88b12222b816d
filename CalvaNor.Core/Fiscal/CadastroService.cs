/*
 * Queries the SEFAZ taxpayer registry for one CNPJ and turns the XML reply into a
 * CadastroResultado. ConsultarCnpj checks the UF and the CNPJ, runs ConsultaCadastro with settings
 * built from the company configuration for CT-e, and passes the reply XML to Interpretar.
 * Interpretar reads the status, the reason and each infCad entry through Ultimo, and reports
 * missing or unparseable replies as status 0 instead of throwing.
 */
using System.Xml.Linq;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.CTe;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Fiscal;

/// <summary>Consulta de cadastro de contribuintes na SEFAZ da UF informada.</summary>
public sealed class CadastroService
{
    private readonly ConfiguracaoEmpresa _cfg;
    public CadastroService(ConfiguracaoEmpresa cfg) => _cfg = cfg;

    public CadastroResultado ConsultarCnpj(string uf, string cnpj)
    {
        // The UF is trimmed and upper-cased before parsing, so " pa" matches PA, while null
        // becomes empty and fails.
        if (!Enum.TryParse((uf ?? "").Trim().ToUpperInvariant(), out UFBrasil u)) throw new InvalidOperationException("UF inválida.");
        var doc = Documentos.SoDigitos(cnpj);
        if (doc.Length != 14) throw new InvalidOperationException("Informe um CNPJ com 14 dígitos.");
        var svc = new ConsultaCadastro(u, doc, UnimakeConfig.Montar(_cfg, TipoDFe.CTe));
        svc.Executar();
        // A null reply becomes an empty string, which Interpretar reports as "no reply" with
        // status 0.
        return Interpretar(svc.RetornoWSXML?.OuterXml ?? "");
    }

    private static CadastroResultado Interpretar(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return new CadastroResultado(0, "Sem retorno da SEFAZ.", Array.Empty<CadastroContribuinte>());
        XDocument doc;
        // Malformed XML also yields status 0 and an empty list, so callers tell failures apart
        // only by the Motivo text.
        try { doc = XDocument.Parse(xml); } catch { return new CadastroResultado(0, "Retorno inválido da SEFAZ.", Array.Empty<CadastroContribuinte>()); }
        var r = doc.Root;
        // If cStat is missing or not numeric, TryParse leaves it at 0.
        int.TryParse(Ultimo(r, "cStat"), out var cStat);
        var contribuintes = new List<CadastroContribuinte>();
        // Matching is by local name only, so any namespace is ignored, and each infCad element
        // yields one taxpayer.
        foreach (var inf in doc.Descendants().Where(x => x.Name.LocalName == "infCad"))
        {
            var cSit = Ultimo(inf, "cSit");
            contribuintes.Add(new CadastroContribuinte(
                Ultimo(inf, "CNPJ"), Ultimo(inf, "CPF"), Ultimo(inf, "IE"),
                Ultimo(inf, "xNome"), Ultimo(inf, "UF"), cSit == "1" ? "Habilitada" : "NÃO habilitada",
                Ultimo(inf, "dUltSit"), Ultimo(inf, "xRegApur"),
                $"{Ultimo(inf, "xLgr")}, {Ultimo(inf, "nro")} {Ultimo(inf, "xBairro")}".Trim(',', ' '),
                Ultimo(inf, "xMun"), Ultimo(inf, "CEP"), Ultimo(inf, "indCredCTe"), Ultimo(inf, "indCredNFe")));
        }
        return new CadastroResultado(cStat, Ultimo(r, "xMotivo"), contribuintes);
    }

    /// <summary>
    /// Returns the trimmed value of the first descendant with that local name in document order, or
    /// "" when the parent is null or nothing matches.
    /// </summary>
    internal static string Ultimo(XElement? p, string local) => p?.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value?.Trim() ?? "";
}

public sealed record CadastroResultado(int CStat, string Motivo, IReadOnlyList<CadastroContribuinte> Contribuintes);
