using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SkiaSharp;
using ZXing;
using ZXing.SkiaSharp;
using PDFtoImage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace CalvaNor.Core.Fiscal;

public static class NfeChave
{
    const string Ns = "http://www.portalfiscal.inf.br/nfe";

    public static string DeArquivo(string caminho)
    {
        var doc = new XmlDocument();
        doc.Load(caminho);
        var ns = Nsm(doc);
        return ExtrairChave(doc, ns);
    }

    /// <summary>
    /// Lê a NF-e (XML) e extrai o que o CT-e precisa: chave, valor da NF, peso total e o
    /// item (produto) de maior valor — esse é o "principal".
    /// </summary>
    public static NfeDados DadosDeArquivo(string caminho)
    {
        var doc = new XmlDocument();
        doc.Load(caminho);
        var nsm = Nsm(doc);
        string chave = ExtrairChave(doc, nsm);
        // Uses the invariant culture because NF-e XML writes decimals with a dot, e.g. "2207.70".
        decimal vNF = Dec(Texto(doc, nsm, "//n:total/n:ICMSTot/n:vNF", "//vNF"));

        // peso total (transp/vol/pesoB pode se repetir por volume — somamos)
        decimal peso = 0;
        var pesos = doc.SelectNodes("//n:transp/n:vol/n:pesoB", nsm);
        // Falls back to XPath without a namespace for XML that does not declare the NF-e
        // namespace.
        if (pesos == null || pesos.Count == 0) pesos = doc.SelectNodes("//vol/pesoB");
        if (pesos != null) foreach (XmlNode p in pesos) peso += Dec(p.InnerText);

        // item de maior valor
        string ncm = "", xProd = "";
        decimal melhor = -1;
        var dets = doc.SelectNodes("//n:det/n:prod", nsm);
        if (dets == null || dets.Count == 0) dets = doc.SelectNodes("//det/prod");
        if (dets != null)
            foreach (XmlNode pr in dets)
            {
                // Tries the child-element indexer first and then the namespaced XPath. A missing
                // vProd counts as 0.
                var vProdS = pr["vProd"]?.InnerText ?? pr.SelectSingleNode("n:vProd", nsm)?.InnerText ?? "";
                var v = Dec(vProdS);
                // The strict comparison means that on a tie the earlier item wins. Starting at −1
                // lets a first item worth 0 still be chosen.
                if (v <= melhor) continue;
                melhor = v;
                var ncmS = pr["NCM"]?.InnerText ?? pr.SelectSingleNode("n:NCM", nsm)?.InnerText ?? "";
                ncm = new string(ncmS.Where(char.IsDigit).ToArray());
                var xp = pr["xProd"]?.InnerText ?? pr.SelectSingleNode("n:xProd", nsm)?.InnerText ?? "";
                xProd = xp.Trim();
            }

        return new NfeDados(chave, vNF, peso, ncm, xProd);
    }

    /// <summary>
    /// Extrai todas as chaves de NF-e (da DANFE em PDF) a partir dos DADOS do PDF.
    ///
    /// 1) Tenta ler o texto do PDF (PdfPig): se ele foi gerado por software (não é
    ///    foto/scan), a chave de 44 dígitos vem como texto puro.
    /// 2) Se não houver texto (PDF de imagem), lê o código de barras CODE-128 que
    ///    traz a chave, dentro de cada página (PDFtoImage + ZXing).
    /// </summary>
    public static List<string> ChavesDePdf(string caminho)
    {
        var chaves = new List<string>();

        // 1) Texto do PDF — PdfPig, puro .NET, sem ZXing (leitura de dados do PDF)
        try
        {
            var sb = new StringBuilder();
            using (PdfDocument doc = PdfDocument.Open(caminho))
                foreach (Page pg in doc.GetPages()) sb.Append(pg.Text).Append('\n');
            // Matches 44 digits even when they are split by spaces, line breaks or dots, as the
            // key is usually printed in groups.
            foreach (Match m in Regex.Matches(sb.ToString(), @"(?:\d[\s.]*){44}"))
                AdicionarSeValida(chaves, m.Value);
        }
        catch { }
        // Text extraction wins. Pages are rendered and scanned for barcodes only when no valid key
        // was found in the text.
        if (chaves.Count > 0) return chaves;

        // 2) PDF escaneado/imagem: lê o código de barras de cada página
        try
        {
            var imagens = Conversion.ToImages(File.ReadAllBytes(caminho));
            foreach (SKBitmap bmp in imagens)
            {
                using (bmp)
                {
                    var reader = new ZXing.SkiaSharp.BarcodeReader
                    { Options = { PossibleFormats = new[] { BarcodeFormat.CODE_128 }, TryHarder = true } };
                    Result[]? res = reader.DecodeMultiple(bmp);
                    if (res != null)
                        foreach (Result r in res)
                            AdicionarSeValida(chaves, r.Text ?? "");
                }
            }
        }
        catch { }
        return chaves;
    }

    static void AdicionarSeValida(List<string> lista, string bruto)
    {
        var so = new string((bruto ?? "").Where(char.IsDigit).ToArray());
        // Keeps only checksum-valid 44-digit keys, dropping duplicates while preserving the order
        // in which keys were first found.
        if (so.Length == 44 && ChaveNFeValida(so) && !lista.Contains(so)) lista.Add(so);
    }

    /// <summary>
    /// Extrai os dados de uma DANFE (PDF) quando o XML da NF-e não veio junto. A ordem
    /// em que os elementos de um PDF são percorridos NÃO é a de leitura humana: num layout
    /// de várias colunas, o texto vem embaralhado. Por isso reconstruímos as linhas pela
    /// POSIÇÃO (Y e X) em vez de depender da ordem interna do arquivo.
    ///
    /// Extrai o que é seguro — chave, valor, CNPJs, razão social e a modalidade do frete.
    /// Os demais campos ficam com seus defaults.
    /// </summary>
    public static DanfeDados DadosDePdf(string caminho)
    {
        try
        {
            var linhas = new List<string>();
            using (PdfDocument doc = PdfDocument.Open(caminho))
            foreach (Page pg in doc.GetPages())
                linhas.AddRange(ReconstruirLinhas(pg));
            // Collapses runs of spaces and turns line breaks into spaces, so the key and CNPJ
            // patterns can match across visual lines.
            string texto = Regex.Replace(string.Join("\n", linhas), @"[ \t]+", " ").Replace("\n", " ");

            // Chave: 44 dígitos consecutivos, tolerando espaços e pontos no meio.
            string chave = "";
            foreach (Match m in Regex.Matches(texto, @"(?:\d[\s.]*){44}"))
            {
                string so = new string(m.Value.Where(char.IsDigit).ToArray());
                if (so.Length == 44 && ChaveNFeValida(so)) { chave = so; break; }
            }

            var cnpjs = Regex.Matches(texto, @"\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}")
                             .Select(m => new string(m.Value.Where(char.IsDigit).ToArray()))
                             .Distinct().ToList();
            // Assumes the first two distinct CNPJs in reading order are the sender and the
            // recipient. Either one is empty when fewer CNPJs are found.
            string remetenteCnpj = cnpjs.Count > 0 ? cnpjs[0] : "";
            string destinatarioCnpj = cnpjs.Count > 1 ? cnpjs[1] : "";

            decimal valor = ValorAposRotulo(linhas, "VALOR TOTAL DA NOTA");   // "VALOR TOTAL DA NOTA.: 2.207,70"

            int indicador = -1;
            // "...(1)EMITENTE   1 - CONTRATAÇÃO DO FRETE POR CONTA DO REMETENTE (CIF)"
            var fm = Regex.Match(texto, @"FRETE POR CONTA[^0-9]*([0-9])", RegexOptions.IgnoreCase);
            // The indicator stays −1 when no "FRETE POR CONTA" phrase is present.
            if (fm.Success) int.TryParse(fm.Groups[1].Value, out indicador);

            string razao = AposRotulo(linhas, "RAZÃO SOCIAL");                // só informativo

            return new DanfeDados(chave, valor, 0, "", "", remetenteCnpj, razao, destinatarioCnpj, "", indicador);
        }
        catch
        {
            // Any failure while reading the PDF yields an empty result with indicator −1.
            return new DanfeDados("", 0, 0, "", "", "", "", "", "", -1);
        }
    }

    /// <summary>Texto de cada página, de cima para baixo, com os caracteres na ordem em
    /// que estão na própria página (Y desc, X asc) — ordem visual, não a ordem interna
    /// do arquivo. Agrupa por linha visual com tolerância de Y.</summary>
    static IEnumerable<string> ReconstruirLinhas(Page page) =>
        page.Letters.GroupBy(l => (int)Math.Round(l.StartBaseLine.Y / 2.0))   // pela linha de base: "-" e "," ficam na linha deles
                    .OrderByDescending(g => g.Key)
                    .Select(g =>
                    {
                        var sb = new StringBuilder();
                        double prevRight = double.NaN;
                        foreach (Letter l in g.OrderBy(x => x.GlyphRectangle.Left))
                        {
                            // A horizontal gap wider than 1.5 units between glyphs becomes one
                            // space. Adjacent glyphs are joined with no separator.
                            if (!double.IsNaN(prevRight) && l.GlyphRectangle.Left - prevRight > 1.5) sb.Append(' ');
                            sb.Append(l.Value);
                            prevRight = l.GlyphRectangle.Right;
                        }
                        return sb.ToString();
                    });

    /// <summary>Primeiro valor monetário (ex.: "2.207,70") na mesma linha do rótulo ou nas
    /// 2 seguintes — para "VALOR TOTAL DA NOTA".</summary>
    static decimal ValorAposRotulo(List<string> linhas, string rotulo)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        for (int i = 0; i < linhas.Count; i++)
        {
            if (!linhas[i].ToUpperInvariant().Contains(rotulo)) continue;
            // Searches the label's own line plus at most the two lines after it.
            for (int j = i; j < Math.Min(linhas.Count, i + 3); j++)
            {
                var m = Regex.Match(linhas[j], @"\d{1,3}(?:\.\d{3})*,\d{2}");
                // A zero amount is skipped, so a later, non-zero amount can still be picked up.
                if (m.Success && decimal.TryParse(m.Value, NumberStyles.Any, pt, out var v) && v > 0)
                    return v;
            }
        }
        return 0;
    }

    /// <summary>Texto útil que vem na MESMA linha do rótulo, depois dele — para "RAZÃO
    /// SOCIAL". Linhas em que, depois do rótulo, sobra menos de 3 caracteres são
    /// ignoradas.</summary>
    static string AposRotulo(List<string> linhas, string rotulo)
    {
        foreach (var l in linhas)
        {
            int ix = l.ToUpperInvariant().IndexOf(rotulo, StringComparison.Ordinal);
            if (ix < 0) continue;
            var depois = l.Substring(ix + rotulo.Length).Trim(' ', ':', '-');
            if (depois.Length >= 3) return depois;
        }
        return "";
    }

    /// <summary>A chave da NF-e tem dígito verificador próprio (módulo 11). Serve para
    /// rejeitar falsos positivos de 44 dígitos remontados do texto.</summary>
    public static bool ChaveNFeValida(string ch)
    {
        ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
        if (ch.Length != 44) return false;
        // Digits 21–22 (index 20, length 2) hold the document model. Anything other than 55 is
        // rejected before the checksum is run.
        if (ch.Substring(20, 2) != "55") return false;          // modelo 55 = NF-e
        int soma = 0, peso = 2;
        // Mod-11 check digit over the first 43 digits, read right to left with weights 2,3,…,9
        // repeating from 2. A remainder of 0 or 1 gives check digit 0; any other remainder r gives
        // 11 − r, so a remainder of 7 gives check digit 4.
        for (int i = 42; i >= 0; i--) { soma += (ch[i] - '0') * peso; peso = peso == 9 ? 2 : peso + 1; }
        int resto = soma % 11;
        int dv = resto < 2 ? 0 : 11 - resto;
        return dv == (ch[43] - '0');
    }

    static XmlNamespaceManager Nsm(XmlDocument doc)
    {
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("n", Ns);
        return nsm;
    }

    static string ExtrairChave(XmlDocument doc, XmlNamespaceManager nsm)
    {
        // 1) atributo Id de infNFe  →  "NFe" + 44
        XmlNode? infNFe = doc.SelectSingleNode("//n:infNFe", nsm) ?? doc.SelectSingleNode("//infNFe");
        string? id = infNFe?.Attributes?["Id"]?.Value;
        if (!string.IsNullOrWhiteSpace(id))
        {
            var so = new string(id.Where(char.IsDigit).ToArray());
            // The Id has the form "NFe" followed by 44 digits, and keeping only the digits strips
            // the prefix.
            if (so.Length == 44) return so;
        }
        // 2) chNFe dentro de protNFe
        string? ch = doc.SelectSingleNode("//n:protNFe/n:infProt/n:chNFe", nsm)?.InnerText
                     ?? doc.SelectSingleNode("//chNFe")?.InnerText;
        if (!string.IsNullOrWhiteSpace(ch))
        {
            var so = new string(ch.Where(char.IsDigit).ToArray());
            if (so.Length == 44) return so;
        }
        // Returns empty when neither the Id nor chNFe yields exactly 44 digits.
        return "";
    }

    static string Texto(XmlDocument doc, XmlNamespaceManager nsm, string comNs, string semNs) =>
        doc.SelectSingleNode(comNs, nsm)?.InnerText ?? doc.SelectSingleNode(semNs)?.InnerText ?? "";

    /// <summary>
    /// Unparseable or empty text becomes 0.
    /// </summary>
    static decimal Dec(string s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
}
