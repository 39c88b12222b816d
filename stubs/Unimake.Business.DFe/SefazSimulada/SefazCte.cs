// SEFAZ simulada (stubs/): atendimento do CT-e e do CT-e OS (leiaute 4.00) — autorização, status,
// consulta pela chave, eventos, consulta de cadastro e distribuição DF-e — a partir do que ela guardou.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Unimake.Business.DFe.Security;

namespace SefazSimulada;

public static partial class Sefaz
{
    private static readonly XNamespace Cte = "http://www.portalfiscal.inf.br/cte";
    private static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly string[] RaizesCte = { "cteProc", "cteOSProc", "procEventoCTe" };

    private static XElement E(string nome, object? valor) => new(Cte + nome, valor);

    /// <summary>CT-e autorizado (cteProc/cteOSProc) pela chave, ou null.</summary>
    private static Registro? DocumentoCte(string chave) => Registros("documentos", chave).FirstOrDefault(r => r.Nome == chave);

    private static List<(Registro Reg, XElement Xml)> EventosCte(string chave) =>
        Registros("eventos", chave + "_").Select(r => (r, r.Xml)).ToList();

    private static bool Cancelado(string chave) =>
        EventosCte(chave).Any(e => V(e.Xml, "tpEvento") == "110111");

    // ------------------------------------------------------------------ autorização

    private static XElement AutorizarCte(XmlDocument requisicao, X509Certificate2 _)
    {
        // The certificate argument is ignored, so a request sent with any certificate gets the
        // same answer here; the real service accepts only an ICP-Brasil certificate on the TLS
        // connection.
        var cte = Ler(requisicao);
        var os = cte.Name.LocalName == "CTeOS";
        var inf = cte.Element(Cte + "infCte");
        var ide = inf?.Element(Cte + "ide");
        int tpAmb = I(ide, "tpAmb"), cUF = I(ide, "cUF");
        var chave = (inf?.Attribute("Id")?.Value ?? "").Replace("CTe", "");
        XElement Ret(int cStat, string motivo, XElement? prot = null) =>
            new(Cte + (os ? "retCTeOS" : "retCTe"), new XAttribute("versao", "4.00"),
                E("tpAmb", tpAmb), E("cUF", cUF), E("verAplic", VerAplic), E("cStat", cStat), E("xMotivo", motivo), prot);

        // Only the presence of infCte and ide is checked before rejection 215; the real service
        // validates the whole message against the leiaute XSD.
        if (inf == null || ide == null) return Ret(215, "Rejeição: Falha no schema XML");
        if (AssinaturaDigital.Verificar(requisicao, "infCte") == null) return Ret(297, "Rejeição: Assinatura difere do calculado");
        if (!ChaveConfere(chave, ide, inf.Element(Cte + "emit")!, "nCT", "cCT"))
            return Ret(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");

        if (DocumentoCte(chave) is { } mesmo)
            return Ret(204, $"Rejeição: Duplicidade de CT-e [nProt:{V(mesmo.Xml, "nProt")}][dhAut:{V(mesmo.Xml, "dhRecbto")}]");
        // emitente (6-20), modelo (20-22), série (22-25) e número (25-34) iguais, chave diferente
        var outro = Registros("documentos").FirstOrDefault(r => r.Nome.Length == 44 && r.Nome[6..34] == chave[6..34]);
        if (outro != null)
            return Ret(539, $"Rejeição: Duplicidade de CT-e, com diferença na Chave de Acesso [chCTe:{outro.Nome}][nProt:{V(outro.Xml, "nProt")}][dhAut:{V(outro.Xml, "dhRecbto")}]");
        // substituto: o original precisa do evento Prestação de Serviço em Desacordo (610110) do tomador
        if (V(ide, "tpCTe") == "3" && !EventosCte(V(inf.Element(Cte + "infCTeNorm"), "chCte")).Any(e => V(e.Xml, "tpEvento") == "610110"))
            return Ret(739, "Rejeição: CT-e de substituição sem o evento Prestação de Serviço em Desacordo do tomador no CT-e original");

        var nsu = ProximoNsu();
        var digVal = requisicao.GetElementsByTagName("DigestValue", "http://www.w3.org/2000/09/xmldsig#").Item(0)?.InnerText ?? "";
        var prot = new XElement(Cte + "protCTe", new XAttribute("versao", "4.00"),
            new XElement(Cte + "infProt", new XAttribute("Id", "CTe" + Protocolo(tpAmb, cUF, nsu)),
                E("tpAmb", tpAmb), E("verAplic", VerAplic), E("chCTe", chave), E("dhRecbto", Agora()),
                E("nProt", Protocolo(tpAmb, cUF, nsu)), E("digVal", digVal), E("cStat", 100), E("xMotivo", "Autorizado o uso do CT-e")));
        Guardar("documentos", chave, new XElement(Cte + (os ? "cteOSProc" : "cteProc"), new XAttribute("versao", "4.00"), cte, prot), nsu);
        return Ret(100, "Autorizado o uso do CT-e", prot);
    }

    // ------------------------------------------------------------------ status e consulta

    private static XElement StatusCte(XmlDocument requisicao, X509Certificate2 _)
    {
        var req = Ler(requisicao);
        // The answer is always 107 with tMed 1. The real service can report other codes, such as
        // 108 or 109 when it is paralysed, and gives a measured average time.
        return new XElement(Cte + "retConsStatServCte", new XAttribute("versao", "4.00"),
            E("tpAmb", V(req, "tpAmb")), E("verAplic", VerAplic), E("cStat", 107), E("xMotivo", "Serviço em Operação"),
            E("cUF", V(req, "cUF")), E("dhRecbto", Agora()), E("tMed", 1));
    }

    private static XElement ConsultarCte(XmlDocument requisicao, X509Certificate2 _)
    {
        var req = Ler(requisicao);
        var chave = V(req, "chCTe");
        var ret = new XElement(Cte + "retConsSitCTe", new XAttribute("versao", "4.00"), E("tpAmb", V(req, "tpAmb")), E("verAplic", VerAplic));
        var doc = chave.Length == 44 ? DocumentoCte(chave) : null;
        if (doc == null)
        {
            ret.Add(E("cStat", 217), E("xMotivo", "Rejeição: CT-e não consta na base de dados da SEFAZ"), E("cUF", chave.Length >= 2 ? chave[..2] : ""));
            return ret;
        }
        // cancelado: responde 101 com os eventos, sem o protocolo de autorização
        var cancelado = Cancelado(chave);
        ret.Add(E("cStat", cancelado ? 101 : 100), E("xMotivo", cancelado ? "Cancelamento de CT-e homologado" : "Autorizado o uso do CT-e"),
            E("cUF", chave[..2]), cancelado ? null : doc.Xml.Element(Cte + "protCTe"),
            EventosCte(chave).Select(e => e.Xml));
        return ret;
    }

    // ------------------------------------------------------------------ eventos

    private static XElement EventoCte(XmlDocument requisicao, X509Certificate2 _)
    {
        var ev = Ler(requisicao);
        var inf = ev.Element(Cte + "infEvento");
        string chave = V(inf, "chCTe"), tpEvento = V(inf, "tpEvento");
        int tpAmb = I(inf, "tpAmb"), nSeq = I(inf, "nSeqEvento");
        XElement Ret(int cStat, string motivo, string? nProt = null) =>
            new(Cte + "retEventoCTe", new XAttribute("versao", "4.00"),
                new XElement(Cte + "infEvento", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    E("tpAmb", tpAmb), E("verAplic", VerAplic), E("cOrgao", V(inf, "cOrgao")), E("cStat", cStat), E("xMotivo", motivo),
                    E("chCTe", chave), E("tpEvento", tpEvento),
                    nProt == null ? null : E("xEvento", V(inf?.Element(Cte + "detEvento"), "descEvento")), E("nSeqEvento", nSeq),
                    nProt == null ? null : E("dhRegEvento", Agora()), nProt == null ? null : E("nProt", nProt)));

        // CC-e: grupoAlterado e campoAlterado são nomes do leiaute (1 a 20 caracteres), não rótulos de tela.
        if (inf?.Descendants(Cte + "infCorrecao").Any(c => !NomeDoLeiaute(V(c, "grupoAlterado")) || !NomeDoLeiaute(V(c, "campoAlterado"))) == true)
            return Ret(215, "Rejeição: Falha no schema XML");
        if (AssinaturaDigital.Verificar(requisicao, "infEvento") == null) return Ret(297, "Rejeição: Assinatura difere do calculado");
        if (inf?.Attribute("Id")?.Value != $"ID{tpEvento}{chave}{nSeq:D3}")
            return Ret(290, "Rejeição: Id do evento não corresponde à concatenação dos campos correspondentes");
        var doc = chave.Length == 44 ? DocumentoCte(chave) : null;
        if (doc == null) return Ret(217, "Rejeição: CT-e não consta na base de dados da SEFAZ");
        var eventos = EventosCte(chave);
        if (eventos.Any(e => V(e.Xml, "tpEvento") == "110111"))
            return tpEvento == "110180" ? Ret(872, "Rejeição: CT-e não está autorizado para o Comprovante de Entrega")
                                        : Ret(218, "Rejeição: CT-e já está cancelado na base de dados da SEFAZ");
        if (eventos.Any(e => V(e.Xml, "tpEvento") == tpEvento && I(e.Xml.Element(Cte + "eventoCTe"), "nSeqEvento") >= nSeq))
            return Ret(573, "Rejeição: Duplicidade de evento");
        var protCte = V(doc.Xml.Element(Cte + "protCTe"), "nProt");
        if (tpEvento == "110111" && V(inf!.Element(Cte + "detEvento"), "nProt") != protCte)
            return Ret(222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
        if (tpEvento == "110111" && MdfeComCte(chave) is { } mdfe)
            return Ret(528, $"Rejeição: CT-e vinculado a MDF-e autorizado ou encerrado [chMDFe:{mdfe}]");

        var nsu = ProximoNsu();
        var nProt = Protocolo(tpAmb, int.TryParse(chave[..2], out var uf) ? uf : 0, nsu);
        var ret = Ret(135, "Evento registrado e vinculado a CT-e", nProt);
        Guardar("eventos", $"{chave}_{tpEvento}_{nSeq:D3}",
            new XElement(Cte + "procEventoCTe", new XAttribute("versao", "4.00"), ev, ret), nsu);
        return ret;
    }

    private static bool NomeDoLeiaute(string nome) => System.Text.RegularExpressions.Regex.IsMatch(nome, "^[A-Za-z][A-Za-z0-9]{0,19}$");

    // ------------------------------------------------------------------ cadastro

    private static XElement ConsultarCadastro(XmlDocument requisicao, X509Certificate2 _)
    {
        var req = Ler(requisicao);
        string uf = V(req, "UF"), cnpj = V(req, "CNPJ");
        var cUF = (int)Enum.Parse(typeof(Unimake.Business.DFe.Servicos.UFBrasil), uf);
        // o contribuinte como aparece no documento autorizado mais recente, um por IE
        var cadastros = Registros("documentos").Reverse().SelectMany(r => Partes(r.Xml))
            .Where(p => Doc(p) == cnpj && V(p, "UF") == uf)
            .GroupBy(p => V(p, "IE")).Select(g => g.First()).ToList();
        XElement N(string nome, params object?[] valor) => new(Nfe + nome, valor);
        var infCons = new XElement(Nfe + "infCons", N("verAplic", VerAplic),
            N("cStat", cadastros.Count == 0 ? 259 : cadastros.Count == 1 ? 111 : 112),
            N("xMotivo", cadastros.Count == 0 ? "Rejeição: CNPJ da consulta não cadastrado como contribuinte na UF"
                       : cadastros.Count == 1 ? "Consulta cadastro com uma ocorrência" : "Consulta cadastro com mais de uma ocorrência"),
            N("UF", uf), N("CNPJ", cnpj), N("dhCons", Agora()), N("cUF", cUF));
        // Taxpayers come only from parties of documents this simulated service authorized, and
        // cSit, indCredNFe and indCredCTe are always 1. The real service answers from the state
        // register, with each taxpayer's actual situation and credit flags.
        foreach (var p in cadastros)
        {
            var ender = p.Elements().First(x => x.Name.LocalName.StartsWith("ender", StringComparison.Ordinal));
            infCons.Add(N("infCad", N("IE", V(p, "IE")), N("CNPJ", cnpj), N("UF", uf), N("cSit", 1), N("indCredNFe", 1), N("indCredCTe", 1),
                N("xNome", V(p, "xNome")),
                N("ender", N("xLgr", V(ender, "xLgr")), N("nro", V(ender, "nro")), N("xBairro", V(ender, "xBairro")),
                    N("cMun", V(ender, "cMun")), N("xMun", V(ender, "xMun")), N("CEP", V(ender, "CEP")))));
        }
        return new XElement(Nfe + "retConsCad", new XAttribute("versao", "2.00"), infCons);
    }

    // ------------------------------------------------------------------ distribuição

    private static XElement DistribuirCte(XmlDocument requisicao, X509Certificate2 _)
    {
        var req = Ler(requisicao);
        var cnpj = V(req, "CNPJ");
        long.TryParse(V(req, "ultNSU"), out var ult);
        var tpAmb = V(req, "tpAmb");
        var maxNsu = UltimoNsu();

        bool Interessado(XElement proc) =>
            V(proc, "tpAmb") == tpAmb && V(proc.Descendants().First(e => e.Name.LocalName == "emit"), "CNPJ") != cnpj
            && Partes(proc).Any(p => p.Name.LocalName != "emit" && Doc(p) == cnpj);

        var achados = Registros("documentos").Concat(Registros("eventos")).Where(r => r.Nsu > ult).OrderBy(r => r.Nsu)
            .Select(r => (r.Nsu, Xml: r.Xml)).Where(r => RaizesCte.Contains(r.Xml.Name.LocalName))
            .Where(r => r.Xml.Name.LocalName != "procEventoCTe" ? Interessado(r.Xml)
                        : DocumentoCte(V(r.Xml, "chCTe")) is { } d && Interessado(d.Xml))
            .Take(50).ToList();

        var lote = new XElement(Cte + "loteDistDFeInt");
        foreach (var (nsu, xml) in achados)
        {
            var schema = xml.Name.LocalName switch { "cteProc" => "procCTe", "cteOSProc" => "procCTeOS", _ => "procEventoCTe" } + "_v4.00.xsd";
            lote.Add(new XElement(Cte + "docZip", new XAttribute("NSU", nsu.ToString("D15")), new XAttribute("schema", schema),
                Compactar(xml.ToString(SaveOptions.DisableFormatting))));
        }
        return new XElement(Cte + "retDistDFeInt", new XAttribute("versao", "1.00"),
            E("tpAmb", tpAmb), E("verAplic", VerAplic),
            E("cStat", achados.Count > 0 ? 138 : 137), E("xMotivo", achados.Count > 0 ? "Documento(s) localizado(s)" : "Nenhum documento localizado"),
            E("dhResp", Agora()), E("ultNSU", (achados.Count > 0 ? achados[^1].Nsu : maxNsu).ToString("D15")), E("maxNSU", maxNsu.ToString("D15")),
            achados.Count > 0 ? lote : null);
    }

    private static string Compactar(string xml)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) { var b = Encoding.UTF8.GetBytes(xml); gz.Write(b, 0, b.Length); }
        return Convert.ToBase64String(ms.ToArray());
    }
}
