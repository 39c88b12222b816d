// SEFAZ simulada (stubs/): atendimento do MDF-e 3.00 — autorização síncrona, eventos (encerramento,
// cancelamento, inclusão de condutor, inclusão de DF-e, confirmação de serviço) e consulta dos não
// encerrados — a partir dos manifestos e eventos que ela guardou (Pasta/mdfe e Pasta/mdfe-eventos).
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Unimake.Business.DFe.Security;

namespace SefazSimulada;

public static partial class Sefaz
{
    private static readonly XNamespace Mdfe = "http://www.portalfiscal.inf.br/mdfe";

    private static XElement M(string nome, object? valor) => new(Mdfe + nome, valor);

    /// <summary>MDF-e autorizado (mdfeProc) pela chave, ou null.</summary>
    private static Registro? DocumentoMdfe(string chave) => Registros("mdfe", chave).FirstOrDefault(r => r.Nome == chave);

    private static List<XElement> EventosMdfe(string chave) => Registros("mdfe-eventos", chave + "_").Select(r => r.Xml).ToList();

    private static bool TemEvento(List<XElement> eventos, string tpEvento) => eventos.Any(e => V(e, "tpEvento") == tpEvento);

    /// <summary>
    /// Chave do MDF-e autorizado ou encerrado (não cancelado) em que o CT-e está, ou null: um CT-e assim
    /// não pode ser cancelado.
    /// </summary>
    public static string? MdfeComCte(string chCTe) =>
        Registros("mdfe").Where(r => r.Xml.Descendants(Mdfe + "chCTe").Any(c => c.Value.Trim() == chCTe))
            .Select(r => r.Nome).FirstOrDefault(ch => !TemEvento(EventosMdfe(ch), "110111"));

    // ------------------------------------------------------------------ autorização

    private static XElement AutorizarMdfe(XmlDocument requisicao, X509Certificate2 _)
    {
        var mdfe = Ler(requisicao);
        var inf = mdfe.Element(Mdfe + "infMDFe");
        var ide = inf?.Element(Mdfe + "ide");
        int tpAmb = I(ide, "tpAmb"), cUF = I(ide, "cUF");
        var chave = (inf?.Attribute("Id")?.Value ?? "").Replace("MDFe", "");
        XElement Ret(int cStat, string motivo, XElement? prot = null) =>
            new(Mdfe + "retMDFe", new XAttribute("versao", "3.00"),
                M("tpAmb", tpAmb), M("cUF", cUF), M("verAplic", VerAplic), M("cStat", cStat), M("xMotivo", motivo), prot);

        if (inf == null || ide == null) return Ret(215, "Rejeição: Falha no schema XML");
        // Only the XML signature is checked here, and the certificate argument goes unused. So
        // this stub authorizes any emitter whatever certificate made the request, while the real
        // SEFAZ rejects an MDF-e whose emitter CNPJ base differs from that of the certificate.
        if (AssinaturaDigital.Verificar(requisicao, "infMDFe") == null) return Ret(297, "Rejeição: Assinatura difere do calculado");
        var emit = inf.Element(Mdfe + "emit")!;
        if (!ChaveConfere(chave, ide, emit, "nMDF", "cMDF"))
            return Ret(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");

        if (DocumentoMdfe(chave) is { } mesmo)
            return Ret(204, $"Rejeição: Duplicidade de MDF-e [nProt:{V(mesmo.Xml, "nProt")}][dhAut:{V(mesmo.Xml, "dhRecbto")}]");
        // emitente (6-20), modelo (20-22), série (22-25) e número (25-34) iguais, chave diferente
        var outro = Registros("mdfe").FirstOrDefault(r => r.Nome[6..34] == chave[6..34]);
        if (outro != null)
            return Ret(539, $"Rejeição: Duplicidade de MDF-e, com diferença na Chave de Acesso [chMDFe:{outro.Nome}][nProt:{V(outro.Xml, "nProt")}][dhAut:{V(outro.Xml, "dhRecbto")}]");

        // Um manifesto do mesmo emitente, para a mesma placa e a mesma UF de descarregamento, ainda aberto.
        var placa = V(inf.Element(Mdfe + "infModal")?.Descendants(Mdfe + "veicTracao").FirstOrDefault(), "placa");
        var aberto = Registros("mdfe").Select(r => (r.Nome, r.Xml)).FirstOrDefault(r =>
            V(r.Xml.Descendants(Mdfe + "emit").FirstOrDefault(), "CNPJ") == V(emit, "CNPJ") && V(r.Xml, "tpAmb") == tpAmb.ToString()
            && V(r.Xml.Descendants(Mdfe + "veicTracao").FirstOrDefault(), "placa") == placa && V(r.Xml, "UFFim") == V(ide, "UFFim")
            && V(r.Xml, "tpEmit") == V(ide, "tpEmit")
            && !EventosMdfe(r.Nome).Any(e => V(e, "tpEvento") is "110111" or "110112"));
        if (aberto.Xml != null)
            return Ret(611, "Rejeição: Existe MDF-e não encerrado para esta placa, tipo de emitente e UF descarregamento " +
                            $"[chMDFe Não Encerrada:{aberto.Nome}][NroProtocolo:{V(aberto.Xml, "nProt")}]");

        var nsu = ProximoNsu();
        var nProt = Protocolo(tpAmb, cUF, nsu);
        var digVal = requisicao.GetElementsByTagName("DigestValue", "http://www.w3.org/2000/09/xmldsig#").Item(0)?.InnerText ?? "";
        var prot = new XElement(Mdfe + "protMDFe", new XAttribute("versao", "3.00"),
            new XElement(Mdfe + "infProt", new XAttribute("Id", "MDFe" + nProt),
                M("tpAmb", tpAmb), M("verAplic", VerAplic), M("chMDFe", chave), M("dhRecbto", Agora()),
                M("nProt", nProt), M("digVal", digVal), M("cStat", 100), M("xMotivo", "Autorizado o uso do MDF-e")));
        Guardar("mdfe", chave, new XElement(Mdfe + "mdfeProc", new XAttribute("versao", "3.00"), mdfe, prot), nsu);
        return Ret(100, "Autorizado o uso do MDF-e", prot);
    }

    // ------------------------------------------------------------------ eventos

    private static XElement EventoMdfe(XmlDocument requisicao, X509Certificate2 _)
    {
        var ev = Ler(requisicao);
        var inf = ev.Element(Mdfe + "infEvento");
        var det = inf?.Element(Mdfe + "detEvento");
        string chave = V(inf, "chMDFe"), tpEvento = V(inf, "tpEvento");
        int tpAmb = I(inf, "tpAmb"), nSeq = I(inf, "nSeqEvento");
        var dhReg = Agora();
        XElement Ret(int cStat, string motivo, string? nProt = null) =>
            new(Mdfe + "retEventoMDFe", new XAttribute("versao", "3.00"),
                new XElement(Mdfe + "infEvento", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    M("tpAmb", tpAmb), M("verAplic", VerAplic), M("cOrgao", V(inf, "cOrgao")), M("cStat", cStat), M("xMotivo", motivo),
                    M("chMDFe", chave), M("tpEvento", tpEvento), nProt == null ? null : M("xEvento", V(det, "descEvento")),
                    M("nSeqEvento", nSeq), M("dhRegEvento", dhReg), nProt == null ? null : M("nProt", nProt)));

        if (AssinaturaDigital.Verificar(requisicao, "infEvento") == null) return Ret(297, "Rejeição: Assinatura difere do calculado");
        if (inf?.Attribute("Id")?.Value != $"ID{tpEvento}{chave}{nSeq:D2}")
            return Ret(290, "Rejeição: Id do evento não corresponde à concatenação dos campos correspondentes");
        // This stub accepts only these five event types and answers 491 for any other. The real
        // MDF-e service also registers further events, such as the payment of the transport
        // operation (110116).
        if (tpEvento is not ("110111" or "110112" or "110114" or "110115" or "110117"))
            return Ret(491, "Rejeição: O tpEvento informado inválido");
        var doc = chave.Length == 44 ? DocumentoMdfe(chave) : null;
        if (doc == null) return Ret(217, "Rejeição: MDF-e não consta na base de dados da SEFAZ");

        var eventos = EventosMdfe(chave);
        var igual = eventos.FirstOrDefault(e => V(e, "tpEvento") == tpEvento && I(e.Descendants(Mdfe + "eventoMDFe").FirstOrDefault(), "nSeqEvento") == nSeq);
        if (igual != null)
            return Ret(631, $"Rejeição: Duplicidade de evento [nProt:{V(igual.Descendants(Mdfe + "retEventoMDFe").FirstOrDefault(), "nProt")}]" +
                            $"[dhRegEvento:{V(igual.Descendants(Mdfe + "retEventoMDFe").FirstOrDefault(), "dhRegEvento")}]");
        if (TemEvento(eventos, "110111")) return Ret(218, "Rejeição: MDF-e já está cancelado na base de dados da SEFAZ");
        if (TemEvento(eventos, "110112")) return Ret(609, "Rejeição: MDF-e já está encerrado na base de dados da SEFAZ");
        // os eventos que citam a autorização têm de trazer o protocolo dela
        if (tpEvento != "110114" && V(det, "nProt") != V(doc.Xml, "nProt"))
            return Ret(222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");

        var nsu = ProximoNsu();
        var nProt = Protocolo(tpAmb, I(inf, "cOrgao"), nsu);
        var ret = Ret(135, "Evento registrado e vinculado a MDF-e", nProt);
        Guardar("mdfe-eventos", $"{chave}_{tpEvento}_{nSeq:D2}",
            new XElement(Mdfe + "procEventoMDFe", new XAttribute("versao", "3.00"), ev, ret), nsu);
        return ret;
    }

    // ------------------------------------------------------------------ não encerrados

    private static XElement NaoEncerradosMdfe(XmlDocument requisicao, X509Certificate2 _)
    {
        var req = Ler(requisicao);
        var tpAmb = V(req, "tpAmb");
        var abertos = Registros("mdfe")
            .Select(r => r.Xml)
            .Where(x => V(x.Descendants(Mdfe + "emit").FirstOrDefault(), "CNPJ") == V(req, "CNPJ") && V(x, "tpAmb") == tpAmb)
            .Where(x => !EventosMdfe(V(x, "chMDFe")).Any(e => V(e, "tpEvento") is "110111" or "110112"))
            .ToList();
        return new XElement(Mdfe + "retConsMDFeNaoEnc", new XAttribute("versao", "3.00"),
            M("tpAmb", tpAmb), M("verAplic", VerAplic),
            M("cStat", abertos.Count > 0 ? 111 : 112),
            M("xMotivo", abertos.Count > 0 ? "Consulta não encerrados localizou MDF-e nessa situação"
                                           : "Consulta não encerrados não localizou MDF-e nessa situação"),
            abertos.Count > 0 ? M("cUF", V(abertos[0], "cUF")) : null,
            abertos.Select(x => new XElement(Mdfe + "infMDFe", M("chMDFe", V(x, "chMDFe")), M("nProt", V(x, "nProt")))));
    }
}
