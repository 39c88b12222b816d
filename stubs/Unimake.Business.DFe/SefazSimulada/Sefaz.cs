// SEFAZ simulada (stubs/): faz, dentro do processo, o trabalho da autoridade fiscal sobre o que os
// serviços do substituto de Unimake.Business.DFe lhe entregam. Guarda o que autorizou numa pasta
// própria (propriedade Pasta ou variável de ambiente CALVANOR_SEFAZ_SIMULADA) e responde a partir
// desse registro e da requisição. Aqui fica a parte comum a todos os modelos; cada família de
// documentos atende em seu arquivo (SefazCte.cs ...), registrada em Servicos pelo elemento raiz.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Unimake.Business.DFe.Utility;

namespace SefazSimulada;

public static partial class Sefaz
{
    public const string VerAplic = "SEFAZ-SIMULADA-1.0";

    /// <summary>Pasta onde a SEFAZ simulada guarda documentos, eventos e a numeração (NSU).</summary>
    public static string Pasta { get; set; } =
        Environment.GetEnvironmentVariable("CALVANOR_SEFAZ_SIMULADA") is { Length: > 0 } p ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaNor", "SefazSimulada");

    private static readonly object Trava = new();

    /// <summary>Atendimento por elemento raiz da requisição.</summary>
    private static readonly Dictionary<string, Func<XmlDocument, X509Certificate2, XElement>> Servicos = new()
    {
        ["CTe"] = AutorizarCte,
        ["CTeOS"] = AutorizarCte,
        ["consStatServCte"] = StatusCte,
        ["consSitCTe"] = ConsultarCte,
        ["eventoCTe"] = EventoCte,
        ["ConsCad"] = ConsultarCadastro,
        ["distDFeInt"] = DistribuirCte,
        ["MDFe"] = AutorizarMdfe,
        ["eventoMDFe"] = EventoMdfe,
        ["consMDFeNaoEnc"] = NaoEncerradosMdfe,
    };

    public static XmlDocument Receber(XmlDocument requisicao, X509Certificate2 certificado)
    {
        var raiz = requisicao.DocumentElement?.LocalName ?? "";
        if (!Servicos.TryGetValue(raiz, out var servico))
            throw new InvalidOperationException("A SEFAZ simulada não atende a requisição <" + raiz + ">.");
        XElement resposta;
        lock (Trava)
        {
            Directory.CreateDirectory(Pasta);
            resposta = servico(requisicao, certificado);
        }
        var doc = new XmlDocument();
        doc.LoadXml(resposta.ToString(SaveOptions.DisableFormatting));
        return doc;
    }

    // ------------------------------------------------------------------ registro

    /// <summary>Um documento ou evento guardado: NSU, nome (chave...) e o XML.</summary>
    public sealed record Registro(long Nsu, string Nome, string Caminho)
    {
        public XElement Xml => XElement.Load(Caminho, LoadOptions.PreserveWhitespace);
    }

    /// <summary>Guarda um XML em Pasta/tipo com o próximo NSU (a numeração é uma só para tudo).</summary>
    public static long Guardar(string tipo, string nome, XElement xml, long nsu)
    {
        var dir = Path.Combine(Pasta, tipo);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, $"{nsu:D15}_{nome}.xml"), xml.ToString(SaveOptions.DisableFormatting));
        return nsu;
    }

    public static IEnumerable<Registro> Registros(string tipo, string prefixoNome = "")
    {
        var dir = Path.Combine(Pasta, tipo);
        if (!Directory.Exists(dir)) return Enumerable.Empty<Registro>();
        return Directory.GetFiles(dir, "*.xml")
            .Select(c => (c, n: Path.GetFileNameWithoutExtension(c)))
            .Where(x => x.n.Length > 16 && x.n[15] == '_' && x.n[16..].StartsWith(prefixoNome, StringComparison.Ordinal))
            .Select(x => new Registro(long.Parse(x.n[..15], CultureInfo.InvariantCulture), x.n[16..], x.c))
            .OrderBy(r => r.Nsu);
    }

    /// <summary>Próximo NSU (contador em Pasta/nsu.txt).</summary>
    public static long ProximoNsu()
    {
        var arq = Path.Combine(Pasta, "nsu.txt");
        long n = File.Exists(arq) && long.TryParse(File.ReadAllText(arq).Trim(), out var a) ? a + 1 : 1;
        File.WriteAllText(arq, n.ToString(CultureInfo.InvariantCulture));
        return n;
    }

    public static long UltimoNsu()
    {
        var arq = Path.Combine(Pasta, "nsu.txt");
        return File.Exists(arq) && long.TryParse(File.ReadAllText(arq).Trim(), out var a) ? a : 0;
    }

    /// <summary>Número de protocolo de 15 dígitos: ambiente, UF, ano e sequência.</summary>
    public static string Protocolo(int tpAmb, int cUF, long nsu) => $"{tpAmb}{cUF:00}{DateTime.Now:yy}{nsu:D10}";

    public static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ leitura

    /// <summary>Texto do primeiro descendente com esse nome local ("" se não houver).</summary>
    public static string V(XElement? e, string local) =>
        e?.Descendants().FirstOrDefault(x => x.Name.LocalName == local)?.Value.Trim() ?? "";

    public static int I(XElement? e, string local) => int.TryParse(V(e, local), out var n) ? n : 0;

    public static XElement Ler(XmlDocument doc) => XElement.Parse(doc.OuterXml, LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Confere a chave do Id com os campos do próprio documento: cUF, AAMM de dhEmi, CNPJ/CPF do emitente,
    /// modelo, série, número, tpEmis, código numérico e DV (também o do campo cDV).
    /// </summary>
    public static bool ChaveConfere(string chave, XElement ide, XElement emit, string tagNumero, string tagCodigo)
    {
        if (chave.Length != 44 || !DateTimeOffset.TryParse(V(ide, "dhEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dh))
            return false;
        var doc = V(emit, "CNPJ") is { Length: > 0 } c ? c : V(emit, "CPF");
        var esperada = XMLUtility.MontarChaveDFe(I(ide, "cUF"), dh, doc, I(ide, "mod"), I(ide, "serie"),
            long.TryParse(V(ide, tagNumero), out var n) ? n : -1, I(ide, "tpEmis"), I(ide, tagCodigo));
        return esperada == chave && V(ide, "cDV") == chave[43..];
    }

    /// <summary>
    /// Partes (grupos com CNPJ ou CPF e um endereço "ender...") do documento, na ordem em que aparecem.
    /// </summary>
    public static IEnumerable<XElement> Partes(XElement documento) =>
        documento.Descendants().Where(e => e.Elements().Any(x => x.Name.LocalName is "CNPJ" or "CPF")
                                        && e.Elements().Any(x => x.Name.LocalName.StartsWith("ender", StringComparison.Ordinal)));

    public static string Doc(XElement parte) => V(parte, "CNPJ") is { Length: > 0 } c ? c : V(parte, "CPF");
}
