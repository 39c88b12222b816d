/*
 * Reads an already issued CT-e OS XML back into a CteOsEmissao. Ler parses the text, finds
 * CTeOS/infCte, picks out the ide, toma, vPrest, imp and infCTeNorm sections and maps their child
 * values through Texto, Decimal and Inteiro. Those helpers turn missing or unparseable values into
 * an empty string or zero, and the mapping then clamps a few fields into the ranges the emission
 * side expects.
 */
using System.Globalization;
using System.Xml.Linq;

namespace CalvaNor.Core.Fiscal;

/// <summary>Lê CT-e OS (modelo 67) já emitido e reconstrói um <see cref="CteOsEmissao"/>.</summary>
public static class CteOsXmlLeitor
{
    /// <summary>
    /// Every lookup is qualified with this namespace, so elements written without it are not found
    /// and read as empty.
    /// </summary>
    private static readonly XNamespace N = "http://www.portalfiscal.inf.br/cte";

    public static CteOsEmissao? Ler(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        XDocument doc;
        // Malformed XML returns null instead of throwing, just like empty input or the absence of
        // CTeOS/infCte.
        try { doc = XDocument.Parse(xml); } catch { return null; }

        // CTeOS is searched at any depth, so it is still found when nested inside a wrapper
        // element; only the first one is read.
        var ci = doc.Descendants(N + "CTeOS").FirstOrDefault()?.Element(N + "infCte");
        if (ci == null) return null;
        var ide  = ci.Element(N + "ide");
        var toma = ci.Element(N + "toma");
        var ender= toma?.Element(N + "enderToma");
        var vp   = ci.Element(N + "vPrest");
        var imp  = ci.Element(N + "imp");
        var norm = ci.Element(N + "infCTeNorm");
        // rodoOS sits inside infModal, so it is searched at any depth under infCTeNorm rather than
        // as a direct child.
        var rodo = norm?.Descendants(N + "rodoOS").FirstOrDefault();
        var fret = rodo?.Element(N + "infFretamento");
        var docRef = norm?.Element(N + "infDocRef");

        // Clamps: a serie below 1 becomes 1, a tpServ outside 6 to 8 becomes 8, the quantity is at
        // least 1, and any tpFretamento other than 2 becomes 1. A CNPJ is preferred over a CPF. A
        // NroRegEstadual made only of zeros becomes empty, so the 25-zero filler written at
        // emission is not read back as a real registration.
        var emit = new CteOsEmissao
        {
            Numero = Inteiro(Texto(ide, "nCT")), Serie = Math.Max(1, Inteiro(Texto(ide, "serie"))),
            Cfop = Texto(ide, "CFOP"), NaturezaOperacao = Texto(ide, "natOp"),
            TipoServico = Inteiro(Texto(ide, "tpServ")) is >= 6 and <= 8 ? Inteiro(Texto(ide, "tpServ")) : 8,
            CodMunIni = Texto(ide, "cMunIni"), MunIni = Texto(ide, "xMunIni"), UfIni = Texto(ide, "UFIni"),
            CodMunFim = Texto(ide, "cMunFim"), MunFim = Texto(ide, "xMunFim"), UfFim = Texto(ide, "UFFim"),
            TomadorDoc = Texto(toma, "CNPJ") is { Length: > 0 } c ? c : Texto(toma, "CPF"),
            TomadorIe = Texto(toma, "IE"),
            TomadorIndIE = Inteiro(Texto(ide, "indIEToma")),
            TomadorNome = Texto(toma, "xNome"), TomadorFone = Texto(toma, "fone"), TomadorEmail = Texto(toma, "email"),
            TomLogradouro = Texto(ender, "xLgr"), TomNumero = Texto(ender, "nro"), TomBairro = Texto(ender, "xBairro"),
            TomCodMun = Texto(ender, "cMun"), TomMun = Texto(ender, "xMun"), TomCep = Texto(ender, "CEP"), TomUf = Texto(ender, "UF"),
            DescricaoServico = Texto(norm?.Element(N + "infServico"), "xDescServ"),
            Quantidade = Math.Max(1m, Decimal(Texto(norm?.Element(N + "infServico")?.Element(N + "infQ"), "qCarga"))),
            ValorTotal = Decimal(Texto(vp, "vTPrest")), ValorReceber = Decimal(Texto(vp, "vRec")),
            ValorInss = Decimal(Texto(imp?.Element(N + "infTribFed"), "vINSS")),
            Taf = Texto(rodo, "TAF"),
            NroRegEstadual = Texto(rodo, "NroRegEstadual").Trim('0') is { Length: 0 } ? "" : Texto(rodo, "NroRegEstadual"),
            Placa = Texto(rodo?.Element(N + "veic"), "placa"),
            PlacaUf = Texto(rodo?.Element(N + "veic"), "UF"),
            TipoFretamento = Inteiro(Texto(fret, "tpFretamento")) == 2 ? 2 : 1,
            DhViagem = DateTimeOffset.TryParse(Texto(fret, "dhViagem"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dhV)
                       ? dhV.LocalDateTime : null,
            DocNumero = Texto(docRef, "nDoc"), DocSerie = Texto(docRef, "serie"), DocValor = Decimal(Texto(docRef, "vDoc")),
            DocChaveBPe = Texto(docRef, "chBPe"),
            Observacoes = Texto(ci.Element(N + "compl"), "xObs")
        };

        // The emission date is overwritten only when it parses; otherwise the model's default
        // value is kept.
        if (DateTimeOffset.TryParse(Texto(ide, "dhEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dhEmi))
            emit.DataEmissao = dhEmi.LocalDateTime;
        // DocData is set only when dEmi parses; otherwise the model's default is kept.
        if (DateTime.TryParse(Texto(docRef, "dEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dEmiDoc))
            emit.DocData = dEmiDoc;

        return emit;
    }

    /// <summary>
    /// A missing parent or child element gives an empty string, never null.
    /// </summary>
    internal static string Texto(XElement? pai, string nome) => pai?.Element(N + nome)?.Value?.Trim() ?? "";
    /// <summary>
    /// NumberStyles.Any with the invariant culture reads "1234.50" as 1234.50; unparseable text
    /// gives 0.
    /// </summary>
    internal static decimal Decimal(string? s) => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    /// <summary>
    /// Empty, non-numeric or overflowing text gives 0, which the mapping above turns into 1 for
    /// serie and 8 for tpServ.
    /// </summary>
    internal static int Inteiro(string? s) => int.TryParse(s, out var v) ? v : 0;
}
