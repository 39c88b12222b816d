using CalvaNor.Core.Models;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.CTe;
using Unimake.Business.DFe.Xml.CTe;

namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Consulta a Distribuição DF-e do CT-e a partir do último NSU e entrega os
/// documentos recebidos (as cópias que o Sefaz guarda para o interessado).
/// </summary>
public sealed class DistribuicaoService
{
    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public DistribuicaoService(Empresa emit, ConfiguracaoEmpresa cfg)
    {
        _emit = emit;
        _cfg = cfg;
    }

    public DistribuicaoResultado Baixar(string ultimoNsu)
    {
        var uf = Enum.TryParse(_emit.Uf, out UFBrasil u) ? u : UFBrasil.PA;
        var req = new DistDFeInt
        {
            Versao = "1.00",
            TpAmb = _cfg.Ambiente,
            CUFAutor = uf,
            CNPJ = CalvaNor.Core.Utils.Documentos.Normalizar(_emit.Cnpj),
            DistNSU = new DistNSU
            {
                UltNSU = (string.IsNullOrWhiteSpace(ultimoNsu) ? "0" : ultimoNsu).PadLeft(15, '0')
            }
        };

        var svc = new DistribuicaoDFe(req, UnimakeConfig.Montar(_cfg, TipoDFe.CTe));
        svc.Executar();

        var ret = svc.Result;
        var novos = new List<DistribuicaoDoc>();
        var zips = ret?.LoteDistDFeInt?.DocZip;
        if (zips != null)
        {
            foreach (var z in zips)
            {
                var d = Interpretar(z);
                d.Ambiente = (int)_cfg.Ambiente;
                novos.Add(d);
            }
        }

        return new DistribuicaoResultado(
            CStat: ret?.CStat ?? 0,
            Motivo: ret?.XMotivo ?? "",
            UltNSU: ret?.UltNSU ?? ultimoNsu,
            MaxNSU: ret?.MaxNSU ?? "",
            Novos: novos
        );
    }

    /// <summary>Descobre o que veio dentro de um bloco da distribuição e extrai o essencial.</summary>
    private static DistribuicaoDoc Interpretar(DocZip dz)
    {
        var xml = dz.ConteudoXML ?? "";
        var schema = dz.Schema ?? "";

        var doc = new DistribuicaoDoc
        {
            Nsu = dz.NSU ?? "",
            Xml = xml
        };

        doc.Tipo = schema.Contains("procCTe") ? "CT-e"
                 : schema.Contains("resCTe") ? "CT-e (resumo)"
                 : schema.Contains("procEvento") ? "Evento"
                 : schema.Contains("resEvento") ? "Evento (resumo)"
                 : schema.Split('_').FirstOrDefault() ?? "Documento";

        try
        {
            var x = System.Xml.Linq.XDocument.Parse(xml);

            string Pega(string local) =>
                x.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value?.Trim() ?? "";

            var chave = Pega("chCTe");
            if (chave.Length != 44)
            {
                // sem a chave num elemento, usa os dígitos do primeiro atributo Id
                var idAttr = x.Descendants().FirstOrDefault(e => e.Attribute("Id") != null)?.Attribute("Id")?.Value ?? "";
                var soDigitos = new string(idAttr.Where(char.IsDigit).ToArray());
                if (soDigitos.Length == 44) chave = soDigitos;
            }

            doc.Chave = chave;
            // no CT-e completo o nome vem do emit (o toma4, antes dele no ide, também tem xNome); no resumo, direto
            var emit = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "emit");
            doc.Emitente = emit?.Elements().FirstOrDefault(e => e.Name.LocalName == "xNome")?.Value.Trim() ?? Pega("xNome");
            doc.Valor = double.TryParse(Pega("vTPrest"),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
            doc.DataDoc = Pega("dhEmi");
            doc.Resumo = doc.Tipo.StartsWith("Evento")
                ? $"tpEvento {Pega("tpEvento")}  ·  nSeq {Pega("nSeqEvento")}"
                : $"{Pega("xMunIni")} → {Pega("xMunFim")}".Trim(' ', '→');
        }
        catch
        {
            // o documento é devolvido mesmo se a leitura dos campos falhar
        }
        return doc;
    }
}

/// <summary>Resultado de uma consulta da distribuição.</summary>
public sealed record DistribuicaoResultado(
    int CStat, string Motivo, string UltNSU, string MaxNSU,
    IReadOnlyList<DistribuicaoDoc> Novos);
