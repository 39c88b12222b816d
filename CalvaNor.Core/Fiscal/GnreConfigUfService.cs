/*
 * Looks up the GNRE rules for one state and environment: which fields each revenue code requires,
 * and the option lists for those fields. It calls the Unimake ConsultaConfigUF service and maps
 * the XML reply into GnreConfigUf. Obter checks an in-memory dictionary keyed by "UF|ambiente"
 * first, then queries the service. If the reply has no revenues or anything throws, Obter falls
 * back to the last JSON copy on disk or to the common local revenue list, and caches whichever
 * result it got. ConsultarSemFallback runs the same query without caching or fallback and turns an
 * empty answer into an exception carrying the SEFAZ status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.GNRE;
using Unimake.Business.DFe.Xml.GNRE;

namespace CalvaNor.Core.Fiscal
{
    /// <summary>
    /// Consulta as regras de uma UF no webservice GnreConfigUf: quais campos
    /// o emissor precisa preencher (destinatário, produto, detalhamento, convênio...).
    /// </summary>
    public sealed class GnreConfigUfService
    {
        /// <summary>
        /// Static, so every instance shares it for the life of the process; entries remain until
        /// LimparCache is called.
        /// </summary>
        private static readonly Dictionary<string, GnreConfigUf> _cache = new();

        public GnreConfigUf Obter(string uf, ConfiguracaoEmpresa cfgEmpresa)
        {
            // Normalizing first makes " sp " and "SP" produce the same key, e.g. "SP|" followed by
            // the environment cast to int.
            uf = (uf ?? "").Trim().ToUpperInvariant();
            int ambi = (int)cfgEmpresa.Ambiente;
            string chave = $"{uf}|{ambi}";
            // A cached entry is returned even when it came from disk or Fallback, so a failed
            // lookup is not retried until LimparCache clears it.
            if (_cache.TryGetValue(chave, out var cacheado)) return cacheado;

            GnreConfigUf modelo;
            try
            {
                // An invalid UF throws inside the try, so Obter still returns the disk copy or the
                // common list instead of raising an error.
                if (!Enum.TryParse<UFBrasil>(uf, out var ufSefaz))
                    throw new InvalidOperationException("UF inválida: " + uf);

                var config = UnimakeConfig.Montar(cfgEmpresa, TipoDFe.GNRE);
                var xmlCfg = new TConsultaConfigUf { Ambiente = cfgEmpresa.Ambiente, UF = ufSefaz };
                var consulta = new ConsultaConfigUF(xmlCfg, config);
                consulta.Executar();
                // A null reply maps to an empty model, which the count check below treats as "no
                // revenues".
                modelo = MapearXml(uf, consulta.RetornoWSXML?.OuterXml);
                if (modelo.Receitas.Count == 0)
                    modelo = CarregarDisco(uf, ambi) ?? Fallback(uf);   // SEFAZ sem dados → último disco ou lista comum
                else
                    SalvarDisco(uf, ambi, modelo);                      // guarda para UFs instáveis depois
            }
            catch
            {
                // Any exception from building the Unimake configuration, the web call or the
                // mapping ends here, and its cause is discarded.
                modelo = CarregarDisco(uf, ambi) ?? Fallback(uf);       // falha → último obtido ou lista comum
            }
            // Stored under the normalized key whatever the source, including the Fallback list.
            _cache[chave] = modelo;
            return modelo;
        }

        // --------- cache em disco -----------
        private static string PastaCache => System.IO.Path.Combine(CalvaNor.Core.Data.EmpresaContexto.PastaAtiva, "GnreConfig");

        /// <summary>
        /// One file per state and environment, e.g. "SP_&lt;amb&gt;.json" in the GnreConfig folder
        /// of the active company.
        /// </summary>
        private static string CaminhoCache(string uf, int amb) => System.IO.Path.Combine(PastaCache, $"{uf}_{amb}.json");

        private static void SalvarDisco(string uf, int amb, GnreConfigUf modelo)
        {
            try
            {
                // Directory and write errors are swallowed, so the disk copy is best effort and
                // never makes Obter fail.
                System.IO.Directory.CreateDirectory(PastaCache);
                System.IO.File.WriteAllText(CaminhoCache(uf, amb), System.Text.Json.JsonSerializer.Serialize(modelo));
            }
            catch { }
        }

        private static GnreConfigUf? CarregarDisco(string uf, int amb)
        {
            try
            {
                var caminho = CaminhoCache(uf, amb);
                // A null return tells the caller to use Fallback instead.
                if (!System.IO.File.Exists(caminho)) return null;
                var m = System.Text.Json.JsonSerializer.Deserialize<GnreConfigUf>(System.IO.File.ReadAllText(caminho));
                // A saved file with an empty revenue list counts as missing, so an empty copy
                // cannot take the place of the common list.
                if (m == null || m.Receitas.Count == 0) return null;
                // Together these flags separate the three sources: a live reply has Online true, a
                // disk copy has Online false with EmCache true, and Fallback has Online false with
                // EmCache left unset.
                m.Online = false;       // marca que veio do cache
                m.EmCache = true;       // distinto de "regras comuns"
                return m;
            }
            catch { return null; }
        }

        /// <summary>Consulta direta, SEM fallback. Lança exceção se a SEFAZ não responder.</summary>
        public GnreConfigUf ConsultarSemFallback(string uf, ConfiguracaoEmpresa cfgEmpresa)
        {
            uf = (uf ?? "").Trim().ToUpperInvariant();
            if (!Enum.TryParse<UFBrasil>(uf, out var ufSefaz))
                throw new InvalidOperationException("UF inválida: " + uf);

            var config = UnimakeConfig.Montar(cfgEmpresa, TipoDFe.GNRE);
            var xmlCfg = new TConsultaConfigUf { Ambiente = cfgEmpresa.Ambiente, UF = ufSefaz };
            var consulta = new ConsultaConfigUF(xmlCfg, config);
            consulta.Executar();

            var xml = consulta.RetornoWSXML?.OuterXml;
            var modelo = MapearXml(uf, xml);
            // It only throws when the reply carries a situacaoConsulta description; an empty reply
            // without one is returned with no revenues.
            if (modelo.Receitas.Count == 0)
            {
                var (codSit, descSit) = SituacaoDoXml(xml);
                if (!string.IsNullOrWhiteSpace(descSit))
                    throw new InvalidOperationException($"SEFAZ {codSit}: {descSit}");
            }
            return modelo;
        }

        /// <summary>
        /// Clears memory only; the JSON files stay on disk and are still used on the next failure.
        /// </summary>
        public static void LimparCache() => _cache.Clear();

        /// <summary>Fallback local: só as receitas comuns, sem campos dinâmicos.</summary>
        private static GnreConfigUf Fallback(string uf) =>
            new GnreConfigUf { Uf = uf, Online = false, Receitas = GnreReceitasComuns.Lista() };

        /// <summary>
        /// Elements are matched by local name, so the namespace of the reply is ignored; a null
        /// parent yields null, so nested calls such as El(El(root, ...), ...) do not throw.
        /// </summary>
        private static XElement? El(XElement? p, string local) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == local);
        private static IEnumerable<XElement> Els(XElement? p, string local) => p?.Elements().Where(e => e.Name.LocalName == local) ?? Enumerable.Empty<XElement>();

        /// <summary>
        /// Only "S", trimmed and in any case, counts as true; a missing element or any other value
        /// gives false.
        /// </summary>
        private static bool SimXml(XElement p, string local)
            => string.Equals(El(p, local)?.Value.Trim(), "S", StringComparison.OrdinalIgnoreCase);

        private static GnreOpcao OpcaoDe(XElement e)
            => new((El(e, "codigo")?.Value ?? "").Trim(), (El(e, "descricao")?.Value ?? "").Trim());

        /// <summary>
        /// "N" maps to 1, "D" maps to 2, and anything else, including null, maps to 0.
        /// </summary>
        private static int TipoCampoXml(string? t) => (t ?? "").Trim().ToUpperInvariant() switch { "N" => 1, "D" => 2, _ => 0 };

        /// <summary>situacaoConsulta da resposta, para exibir o motivo quando a SEFAZ não devolve dados.</summary>
        private static (string Codigo, string Descricao) SituacaoDoXml(string? xml)
        {
            try
            {
                // Empty or unparseable XML yields an empty pair, so the IsNullOrWhiteSpace check
                // in ConsultarSemFallback skips the throw.
                if (string.IsNullOrWhiteSpace(xml)) return ("", "");
                var root = XDocument.Parse(xml).Root;
                var sit = El(root, "situacaoConsulta");
                return ((El(sit, "codigo")?.Value ?? "").Trim(), (El(sit, "descricao")?.Value ?? "").Trim());
            }
            catch { return ("", ""); }
        }

        /// <summary>Converte a resposta crua da SEFAZ nas regras usadas no formulário.</summary>
        private static GnreConfigUf MapearXml(string uf, string? xml)
        {
            var modelo = new GnreConfigUf { Uf = uf, Online = true };
            // The model is marked Online even when it comes back empty; Obter then replaces it
            // because it has no revenues.
            if (string.IsNullOrWhiteSpace(xml)) return modelo;
            XElement? root;
            try { root = XDocument.Parse(xml).Root; } catch { return modelo; }

            var vistas = new HashSet<string>();
            foreach (var rec in Els(El(root, "receitas"), "receita"))
            {
                string codigo = (rec.Attribute("codigo")?.Value ?? "").Trim();
                // The first receita with a given code wins, while revenues with an empty code are
                // never deduplicated and are all kept.
                if (codigo.Length > 0 && !vistas.Add(codigo)) continue;   // tira duplicata
                // In each additional field, a non-numeric codigo becomes 0, while a missing or
                // non-numeric tamanho or casasDecimais becomes null rather than 0.
                var r = new GnreReceitaConfig
                {
                    Codigo = (rec.Attribute("codigo")?.Value ?? "").Trim(),
                    Descricao = (rec.Attribute("descricao")?.Value ?? "").Trim(),
                    ExigeDetalhamento = SimXml(rec, "exigeDetalhamentoReceita"),
                    ExigeProduto = SimXml(rec, "exigeProduto"),
                    ExigePeriodoReferencia = SimXml(rec, "exigePeriodoReferencia"),
                    ExigePeriodoApuracao = SimXml(rec, "exigePeriodoApuracao"),
                    ExigeParcela = SimXml(rec, "exigeParcela"),
                    ExigeDocumentoOrigem = SimXml(rec, "exigeDocumentoOrigem"),
                    ExigeContribuinteDestinatario = SimXml(rec, "exigeContribuinteDestinatario"),
                    ExigeDataVencimento = SimXml(rec, "exigeDataVencimento"),
                    ExigeDataPagamento = SimXml(rec, "exigeDataPagamento"),
                    ExigeConvenio = SimXml(rec, "exigeConvenio"),
                    ExigeValorFecp = SimXml(rec, "exigeValorFecp"),
                    ExigeCamposAdicionais = SimXml(rec, "exigeCamposAdicionais"),
                    Detalhamentos = Els(El(rec, "detalhamentosReceita"), "detalhamentoReceita").Select(OpcaoDe).ToList(),
                    Produtos = Els(El(rec, "produtos"), "produto").Select(OpcaoDe).ToList(),
                    PeriodosApuracao = Els(El(rec, "periodosApuracao"), "periodoApuracao").Select(OpcaoDe).ToList(),
                    TiposDocOrigem = Els(El(rec, "tiposDocumentosOrigem"), "tipoDocumentoOrigem").Select(OpcaoDe).ToList(),
                    CamposAdicionais = Els(El(rec, "camposAdicionais"), "campoAdicional").Select(ca => new GnreCampoAdicional
                    {
                        Codigo = int.TryParse((El(ca, "codigo")?.Value ?? "").Trim(), out var c1) ? c1 : 0,
                        Tipo = TipoCampoXml(El(ca, "tipo")?.Value),
                        Tamanho = int.TryParse((El(ca, "tamanho")?.Value ?? "").Trim(), out var t) ? t : (int?)null,
                        CasasDecimais = int.TryParse((El(ca, "casasDecimais")?.Value ?? "").Trim(), out var cd) ? cd : (int?)null,
                        Obrigatorio = string.Equals(El(ca, "obrigatorio")?.Value.Trim(), "S", StringComparison.OrdinalIgnoreCase),
                        Titulo = (El(ca, "titulo")?.Value ?? "").Trim(),
                    }).ToList(),
                };
                // Revenues keep the order of the XML, minus any skipped duplicates.
                modelo.Receitas.Add(r);
            }
            return modelo;
        }
    }
}
