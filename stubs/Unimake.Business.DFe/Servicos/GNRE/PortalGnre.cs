// Portal GNRE simulado (stubs/): faz, dentro do processo, o trabalho do portal nacional da GNRE (leiaute 2.00)
// sobre o que os serviços GNRE lhe entregam — recebe o lote e dá o recibo, valida cada guia contra a tabela
// própria de receitas por UF (ReceitasPorUf.xml), dá à guia aceita o número de controle, o código de barras
// de arrecadação (44 dígitos), a linha digitável (48) e o PDF, responde ao resultado pelo recibo e à
// configuração da UF. Guarda os lotes em Sefaz.Pasta/gnre.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Unimake.Business.DFe.Servicos;

namespace SefazSimulada;

public static class PortalGnre
{
    private static readonly XNamespace Ns = "http://www.gnre.pe.gov.br";
    private static readonly object Trava = new();
    private static string Pasta => Path.Combine(Sefaz.Pasta, "gnre");

    private static XElement G(string nome, params object?[] conteudo) => new(Ns + nome, conteudo);

    /// <summary>
    /// The certificate argument is ignored, so no client authentication takes place. The real GNRE
    /// portal requires the client certificate on the TLS connection.
    /// </summary>
    public static XmlDocument Receber(XmlDocument requisicao, X509Certificate2 certificado, TipoAmbiente ambiente)
    {
        var req = Sefaz.Ler(requisicao);
        XElement resposta;
        lock (Trava)
        {
            Directory.CreateDirectory(Pasta);
            resposta = req.Name.LocalName switch
            {
                "TLote_GNRE" => ReceberLote(req, (int)ambiente),
                "TConsLote_GNRE" => ResultadoLote(req),
                "TConsultaConfigUf" => ConfigUf(req),
                var r => throw new InvalidOperationException("O portal GNRE simulado não atende a requisição <" + r + ">."),
            };
        }
        var doc = new XmlDocument();
        doc.LoadXml(resposta.ToString(SaveOptions.DisableFormatting));
        return doc;
    }

    // ------------------------------------------------------------------ tabela de receitas

    private static XElement? _tabela;

    private static XElement Tabela => _tabela ??= XElement.Load(typeof(PortalGnre).Assembly
        .GetManifestResourceStream(typeof(PortalGnre).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("ReceitasPorUf.xml"))));

    /// <summary>Receitas da UF: as de cada grupo em que ela aparece, a do grupo seguinte substituindo a anterior.</summary>
    private static List<XElement> Receitas(string uf)
    {
        var porCodigo = new Dictionary<string, XElement>();
        foreach (var grupo in Tabela.Elements("ufs").Where(g => ((string)g.Attribute("siglas")!).Split(' ').Contains(uf)))
            foreach (var r in grupo.Elements("receita")) porCodigo[(string)r.Attribute("codigo")!] = r;
        return porCodigo.Values.ToList();
    }

    private static readonly string[] Exigencias =
    {
        "exigeDetalhamentoReceita", "exigeProduto", "exigePeriodoReferencia", "exigePeriodoApuracao", "exigeParcela",
        "exigeDocumentoOrigem", "exigeContribuinteDestinatario", "exigeDataVencimento", "exigeDataPagamento",
        "exigeConvenio", "exigeValorFecp", "exigeCamposAdicionais",
    };

    private static bool Exige(XElement receita, string exigencia) => (string?)receita.Element(exigencia) == "S";

    private static List<string> Codigos(XElement receita, string lista) =>
        receita.Element(lista)?.Elements().Select(e => (string)e.Element("codigo")!).ToList() ?? new List<string>();

    /// <summary>Copia o elemento da tabela para o namespace do portal.</summary>
    private static XElement NoPortal(XElement e) =>
        new(Ns + e.Name.LocalName, e.Attributes(), e.Nodes().Select(n => n is XElement f ? NoPortal(f) : n));

    private static XElement ConfigUf(XElement req)
    {
        var uf = Sefaz.V(req, "uf");
        var receitas = Receitas(uf);
        var ret = G("TConfigUf", G("ambiente", Sefaz.V(req, "ambiente")), G("uf", uf));
        if (receitas.Count == 0)
        {
            ret.Add(G("situacaoConsulta", G("codigo", "451"), G("descricao", "UF " + uf + " não habilitada como UF favorecida no portal GNRE")));
            return ret;
        }
        ret.Add(G("situacaoConsulta", G("codigo", "450"), G("descricao", "Consulta da configuração da UF realizada com sucesso")),
            G("exigeUfFavorecida", "S"), G("exigeReceita", "S"),
            G("receitas", receitas.Select(r =>
            {
                var x = NoPortal(r);
                foreach (var ex in Exigencias.Where(ex => x.Element(Ns + ex) == null)) x.Add(G(ex, "N"));
                return x;
            })));
        return ret;
    }

    // ------------------------------------------------------------------ lote

    private static string ProximoRecibo()
    {
        var arq = Path.Combine(Pasta, "recibo.txt");
        long n = File.Exists(arq) && long.TryParse(File.ReadAllText(arq).Trim(), out var a) ? a + 1 : 1;
        File.WriteAllText(arq, n.ToString(CultureInfo.InvariantCulture));
        return $"{DateTime.Now:yy}{n:D8}";
    }

    private static XElement ReceberLote(XElement lote, int ambiente)
    {
        // The whole lote is validated and its result saved before the receipt is returned, with an
        // estimated time of 0. A later query by that receipt therefore finds it already processed,
        // whereas the real portal processes lotes asynchronously after handing out the receipt.
        var recibo = ProximoRecibo();
        var agora = DateTime.Now;
        var guias = lote.Descendants(Ns + "TDadosGNRE").Select((d, i) => ProcessarGuia(d, recibo, i + 1)).ToList();
        var aceitas = guias.Where(g => (string?)g.Element(Ns + "situacaoGuia") == "0").ToList();
        var resultado = G("TResultLote_GNRE", G("ambiente", ambiente), G("numeroRecibo", recibo),
            G("situacaoProcess", aceitas.Count == guias.Count
                ? new object[] { G("codigo", "402"), G("descricao", "Lote processado com sucesso") }
                : new object[] { G("codigo", "403"), G("descricao", "Lote processado com pendências") }),
            G("resultado", guias, aceitas.Count > 0 ? G("pdfGuias", Convert.ToBase64String(GuiaGnrePdf.Gerar(aceitas))) : null));
        resultado.Save(Path.Combine(Pasta, recibo + ".xml"));

        return G("TRetLote_GNRE", G("ambiente", ambiente),
            G("situacaoRecepcao", G("codigo", "100"), G("descricao", "Lote recebido com sucesso")),
            G("recibo", G("numero", recibo), G("dataHoraRecibo", agora.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                G("tempoEstimadoProc", 0)));
    }

    private static XElement ResultadoLote(XElement req)
    {
        var recibo = Sefaz.V(req, "numeroRecibo");
        var arq = Path.Combine(Pasta, recibo + ".xml");
        if (recibo.Length == 0 || !File.Exists(arq))
            return G("TResultLote_GNRE", G("ambiente", Sefaz.V(req, "ambiente")), G("numeroRecibo", recibo),
                G("situacaoProcess", G("codigo", "602"), G("descricao", "Número de recibo não encontrado")));
        var resultado = XElement.Load(arq);
        if (Sefaz.V(req, "incluirPDFGuias") != "S") resultado.Descendants(Ns + "pdfGuias").Remove();
        return resultado;
    }

    /// <summary>Valida a guia contra as receitas da UF favorecida; aceita, ganha número de controle e códigos.</summary>
    private static XElement ProcessarGuia(XElement dados, string recibo, int indice)
    {
        var uf = Sefaz.V(dados, "ufFavorecida");
        var receitas = Receitas(uf);
        var motivos = new List<XElement>();
        void Motivo(string codigo, string descricao, string campo) =>
            motivos.Add(G("motivo", G("codigo", codigo), G("descricao", descricao), G("campo", campo)));

        if (receitas.Count == 0) Motivo("201", "UF favorecida não habilitada no portal GNRE", "ufFavorecida");
        foreach (var item in dados.Descendants(Ns + "item"))
        {
            var codigo = Sefaz.V(item, "receita");
            var receita = receitas.FirstOrDefault(r => (string)r.Attribute("codigo")! == codigo);
            if (receita == null)
            {
                if (receitas.Count > 0) Motivo("202", $"Receita {codigo} não habilitada para a UF {uf}", "receita");
                continue;
            }
            foreach (var (exigencia, campo, informado) in Campos(dados, item, receita))
                if (Exige(receita, exigencia) && !informado)
                    Motivo("301", $"Campo obrigatório para a receita {codigo} na UF {uf} não informado ou inválido", campo);
        }

        var guia = G("guia", G("situacaoGuia", motivos.Count == 0 ? "0" : "1"),
            dados.Elements().Where(e => e.Name.LocalName is "ufFavorecida" or "tipoGnre" or "contribuinteEmitente" or "itensGNRE" or "valorGNRE"));
        if (motivos.Count > 0)
        {
            guia.Add(G("motivosRejeicao", motivos));
            return guia;
        }

        int cUF = (int)Enum.Parse(typeof(UFBrasil), uf);
        var venc = Sefaz.V(dados, "dataVencimento") is { Length: > 0 } dv ? dv : Sefaz.V(dados, "dataPagamento");
        var vencimento = venc.Length > 0 ? DateTime.ParseExact(venc, "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today;
        var controle = $"{cUF:00}{DateTime.Now:yyyy}{recibo[2..]}{indice:D3}";
        var valor = decimal.Parse(Sefaz.V(dados, "valorGNRE"), CultureInfo.InvariantCulture);
        var barras = CodigoBarras(valor, vencimento, cUF, controle);
        foreach (var item in guia.Descendants(Ns + "item")) item.Add(G("numeroControle", controle));
        guia.Add(G("dataLimitePagamento", vencimento.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), G("representacaoNumerica", controle),
            G("linhaDigitavel", LinhaDigitavel(barras)), G("codigoBarras", barras));
        return guia;
    }

    /// <summary>Para cada exigência da receita: o campo do leiaute e se a guia o traz (e com um valor da lista da receita).</summary>
    private static IEnumerable<(string Exigencia, string Campo, bool Informado)> Campos(XElement dados, XElement item, XElement receita)
    {
        string V(string local) => Sefaz.V(item, local);
        bool NaLista(string valor, string lista) => valor.Length > 0 && (Codigos(receita, lista) is var l && (l.Count == 0 || l.Contains(valor)));
        var origem = item.Element(Ns + "documentoOrigem");
        var extras = item.Descendants(Ns + "campoExtra").Where(c => Sefaz.V(c, "valor").Length > 0).Select(c => Sefaz.V(c, "codigo")).ToList();
        yield return ("exigeDetalhamentoReceita", "detalhamentoReceita", NaLista(V("detalhamentoReceita"), "detalhamentosReceita"));
        yield return ("exigeProduto", "produto", NaLista(V("produto"), "produtos"));
        yield return ("exigePeriodoReferencia", "referencia", V("mes").Length > 0 && V("ano").Length == 4);
        yield return ("exigePeriodoApuracao", "periodo", NaLista(V("periodo"), "periodosApuracao"));
        yield return ("exigeParcela", "parcela", V("parcela").Length > 0);
        yield return ("exigeDocumentoOrigem", "documentoOrigem",
            origem != null && origem.Value.Trim().Length > 0 && NaLista((string?)origem.Attribute("tipo") ?? "", "tiposDocumentosOrigem"));
        yield return ("exigeContribuinteDestinatario", "contribuinteDestinatario",
            item.Element(Ns + "contribuinteDestinatario")?.Element(Ns + "identificacao")?.Elements().Any(e => e.Value.Trim().Length > 0) == true);
        yield return ("exigeDataVencimento", "dataVencimento", V("dataVencimento").Length > 0);
        yield return ("exigeDataPagamento", "dataPagamento", Sefaz.V(dados, "dataPagamento").Length > 0);
        yield return ("exigeConvenio", "convenio", V("convenio").Length > 0);
        yield return ("exigeValorFecp", "valor", item.Elements(Ns + "valor").Any(v => (string?)v.Attribute("tipo") == "12"
            && decimal.TryParse(v.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var f) && f > 0));
        yield return ("exigeCamposAdicionais", "camposExtras",
            receita.Descendants("campoAdicional").Where(c => (string?)c.Element("obrigatorio") == "S").All(c => extras.Contains((string)c.Element("codigo")!)));
    }

    // ------------------------------------------------------------------ código de barras de arrecadação

    /// <summary>
    /// 44 dígitos: 8 (arrecadação), 5 (órgão governamental), 6 (valor em reais, DV módulo 10), DV geral,
    /// valor (11), 00 + código da UF favorecida, vencimento AAAAMMDD e número de controle (17).
    /// </summary>
    public static string CodigoBarras(decimal valor, DateTime vencimento, int cUF, string controle)
    {
        var resto = $"{(long)Math.Round(valor * 100):D11}00{cUF:00}{vencimento:yyyyMMdd}{controle}";
        return "856" + Modulo10("856" + resto) + resto;
    }

    /// <summary>Os 44 dígitos em quatro blocos de 11, cada um seguido do seu DV módulo 10.</summary>
    public static string LinhaDigitavel(string barras) =>
        string.Concat(Enumerable.Range(0, 4).Select(i => barras.Substring(i * 11, 11)).Select(b => b + Modulo10(b)));

    /// <summary>Módulo 10: pesos 2 e 1 alternados da direita para a esquerda, somando os algarismos dos produtos.</summary>
    public static int Modulo10(string numero)
    {
        int soma = 0, peso = 2;
        for (int i = numero.Length - 1; i >= 0; i--)
        {
            var p = (numero[i] - '0') * peso;
            soma += p / 10 + p % 10;
            peso = 3 - peso;
        }
        return (10 - soma % 10) % 10;
    }
}
