/*
 * Builds CT-e event XML documents with LINQ to XML and sends them through the Unimake
 * RecepcaoEvento service, turning the response into an EventoResultado. Each public event method
 * assembles its own detEvento block and passes it to MontarEvento with an event type code and a
 * sequence number. MontarEvento wraps it in the eventoCTe/infEvento envelope, and the resulting
 * string goes to Enviar. The issuer (Empresa) and company configuration given to the constructor
 * are read on every call for the state, environment, CNPJ and transmission settings. Dig strips
 * non-digits from keys and protocol numbers, and Dh formats timestamps with their UTC offset.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.CTe;

namespace CalvaNor.Core.Fiscal;

/// <summary>Resultado de um evento (cancelamento ou carta de correção).</summary>
public sealed record EventoResultado(bool Sucesso, int CStat, string Motivo, string Protocolo, string DataHora, string XmlProc);

/// <summary>Dados do Comprovante de Entrega do CT-e.</summary>
public sealed class ComprovanteEntregaDados
{
    /// <summary>
    /// Only the digits of this value reach the XML, because Dig drops dots, dashes and spaces.
    /// </summary>
    public string ProtocoloCte { get; set; } = "";
    public DateTime DataEntrega { get; set; } = DateTime.Now;
    public string DocRecebedor { get; set; } = "";
    public string NomeRecebedor { get; set; } = "";
    public string Latitude { get; set; } = "";
    public string Longitude { get; set; } = "";
    /// <summary>
    /// Written into hashEntrega exactly as given, with no trimming or encoding; HashSha1Base64
    /// produces a value in this Base64 form.
    /// </summary>
    public string HashEntrega { get; set; } = "";
    public DateTime DataHash { get; set; } = DateTime.Now;
    /// <summary>
    /// Entries that do not reduce to exactly 44 digits are skipped when the event is built, without
    /// raising an error.
    /// </summary>
    public List<string> ChavesNfe { get; set; } = new();
}

/// <summary>Dados do Insucesso na Entrega do CT-e.</summary>
public sealed class InsucessoEntregaDados
{
    public string ProtocoloCte { get; set; } = "";
    public DateTime DataTentativa { get; set; } = DateTime.Now;
    /// <summary>
    /// Both values are written as plain integers through ToString, and the defaults of 1 apply when
    /// the caller sets nothing.
    /// </summary>
    public int NumeroTentativa { get; set; } = 1;
    public int TipoMotivo { get; set; } = 1;
    public string Justificativa { get; set; } = "";
    public string Latitude { get; set; } = "";
    public string Longitude { get; set; } = "";
    public string HashTentativa { get; set; } = "";
    public DateTime DataHash { get; set; } = DateTime.Now;
    public List<string> ChavesNfe { get; set; } = new();
}

/// <summary>Eventos do próprio CT-e — RecepcaoEvento. A Unimake não tem componente de evento,
/// então o XML de evento é montado aqui e enviado com Unimake.Business.DFe.</summary>
public sealed class EventoService
{
    /// <summary>
    /// Every element created through X lives in this namespace, so all children of eventoCTe carry
    /// it instead of an empty namespace.
    /// </summary>
    private const string NsCte = "http://www.portalfiscal.inf.br/cte";
    /// <summary>CONVÊNIO/SINIEF 06/89.</summary>
    private const string CondUsoCCe =
        "A Carta de Correção é disciplinada pelo Art. 58-B do CONVÊNIO/SINIEF 06/89: Fica "
      + "permitida a utilização de carta de correção, para regularização de erro ocorrido na emissão "
      + "de documentos fiscais relativos à prestação de serviço de transporte, desde que o erro não "
      + "esteja relacionado com: I - as variáveis que determinam o valor do imposto tais como: base "
      + "de cálculo, alíquota, diferença de preço, quantidade, valor da prestação;"
      + "II - a correção de dados cadastrais que implique mudança do emitente, tomador, remetente ou "
      + "do destinatário;III - a data de emissão ou de saída.";

    /// <summary>
    /// Read-only references kept for the service's lifetime: MontarEvento takes Uf and Cnpj from
    /// _emit, and both MontarEvento and Enviar read _cfg.
    /// </summary>
    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public EventoService(Empresa emit, ConfiguracaoEmpresa cfg)
    {
        _emit = emit;
        _cfg = cfg;
    }

    // ---------- Monta o <infEvento> (pré-certificado) ----------

    public string MontarXmlCancelamento(string chaveCte, string protocolo, string justificativa)
    {
        // Builds the cancellation detail without checking the justification's length, so callers
        // that skip Cancelar get no minimum; the protocol is reduced to digits and a null
        // justification becomes empty.
        var det = new XElement(X("detEvento"),
            new XAttribute("versaoEvento", "4.00"),
            new XElement(X("evCancCTe"),
                new XElement(X("descEvento"), "Cancelamento"),
                new XElement(X("nProt"), Dig(protocolo)),
                new XElement(X("xJust"), (justificativa ?? "").Trim())));
        // Cancellation always uses sequence number 1.
        return MontarEvento(chaveCte, "110111", 1, det);
    }

    public EventoResultado Cancelar(string chaveCte, string protocolo, string justificativa)
    {
        // Trimming before the length test means leading or trailing spaces do not count toward the
        // 15-character minimum; null is treated as empty and also throws.
        justificativa = (justificativa ?? "").Trim();
        if (justificativa.Length < 15) throw new InvalidOperationException("A justificativa do cancelamento deve ter no mínimo 15 caracteres.");
        return Enviar(MontarXmlCancelamento(chaveCte, protocolo, justificativa));
    }

    /// <summary>
    /// Adds one infCorrecao per entry in list order, followed by the fixed xCondUso text as the
    /// last child of evCCeCTe.
    /// </summary>
    public string MontarXmlCartaCorrecao(string chaveCte, IReadOnlyList<Correcao> correcoes, int nSeqEvento = 1)
    {
        var evCCe = new XElement(X("evCCeCTe"),
            new XElement(X("descEvento"), "Carta de Correcao"));
        // nroItemAlterado is emitted only when Item has at least one digit; otherwise the
        // conditional yields null, which XElement ignores, so the element is left out. For example
        // Item "02" produces nroItemAlterado 02, while "" or "abc" produces nothing.
        foreach (var c in correcoes)
            evCCe.Add(new XElement(X("infCorrecao"),
                new XElement(X("grupoAlterado"), c.Grupo),
                new XElement(X("campoAlterado"), c.Campo),
                new XElement(X("valorAlterado"), c.Valor),
                Dig(c.Item) is { Length: > 0 } item ? new XElement(X("nroItemAlterado"), item) : null));
        evCCe.Add(new XElement(X("xCondUso"), CondUsoCCe));

        var det = new XElement(X("detEvento"), new XAttribute("versaoEvento", "4.00"), evCCe);
        return MontarEvento(chaveCte, "110110", nSeqEvento, det);
    }

    public EventoResultado CartaCorrecao(string chaveCte, IReadOnlyList<Correcao> correcoes, int nSeqEvento = 1)
    {
        // An empty list is rejected here, but MontarXmlCartaCorrecao called directly would build
        // an event with no infCorrecao.
        if (correcoes.Count == 0) throw new InvalidOperationException("Informe ao menos uma correção.");
        return Enviar(MontarXmlCartaCorrecao(chaveCte, correcoes, nSeqEvento));
    }

    /// <summary>Prestação em Desacordo (PED) — 610110.</summary>
    public EventoResultado PrestacaoDesacordo(string chaveCte, string observacao, int nSeq = 1)
    {
        // Same rule as for cancellation: the text is trimmed, null becomes empty, and fewer than
        // 15 characters throws before any XML is built.
        observacao = (observacao ?? "").Trim();
        if (observacao.Length < 15) throw new InvalidOperationException("Descreva o desacordo com no mínimo 15 caracteres.");
        var det = new XElement(X("detEvento"),
            new XAttribute("versaoEvento", "4.00"),
            new XElement(X("evPrestDesacordo"),
                new XElement(X("descEvento"), "Prestação do Serviço em Desacordo"),
                new XElement(X("indDesacordoOper"), "1"),
                new XElement(X("xObs"), observacao)));
        return Enviar(MontarEvento(chaveCte, "610110", nSeq, det));
    }

    public EventoResultado CancelarDesacordo(string chaveCte, string protocoloDesacordo, int nSeq = 1)
    {
        // Only the digits of the desacordo protocol are written to nProtEvPrestDes, and nothing
        // else is checked here.
        var det = new XElement(X("detEvento"),
            new XAttribute("versaoEvento", "4.00"),
            new XElement(X("evCancPrestDesacordo"),
                new XElement(X("descEvento"), "Cancelamento Prestação do Serviço em Desacordo"),
                new XElement(X("nProtEvPrestDes"), Dig(protocoloDesacordo))));
        return Enviar(MontarEvento(chaveCte, "610111", nSeq, det));
    }

    // ---------- Mercadoria entregue — 110180 / 110181 ----------

    /// <summary>Comprovante de Entrega do CT-e — 110180.</summary>
    public EventoResultado ComprovanteEntrega(string chaveCte, ComprovanteEntregaDados d, int nSeq = 1)
    {
        // Child order follows the Add calls: protocol, delivery time, receiver document and name,
        // optional coordinates, hash, hash time, and then one infEntrega per NF-e key.
        var evCe = new XElement(X("evCECTe"),
            new XElement(X("descEvento"), "Comprovante de Entrega do CT-e"),
            new XElement(X("nProt"), Dig(d.ProtocoloCte)),
            new XElement(X("dhEntrega"), Dh(d.DataEntrega)),
            new XElement(X("nDoc"), Dig(d.DocRecebedor)),
            new XElement(X("xNome"), (d.NomeRecebedor ?? "").Trim()));
        // Latitude and longitude are added independently, so one can appear without the other;
        // blank or whitespace values are left out.
        if (!string.IsNullOrWhiteSpace(d.Latitude))  evCe.Add(new XElement(X("latitude"),  d.Latitude.Trim()));
        if (!string.IsNullOrWhiteSpace(d.Longitude)) evCe.Add(new XElement(X("longitude"), d.Longitude.Trim()));
        evCe.Add(new XElement(X("hashEntrega"), d.HashEntrega));
        evCe.Add(new XElement(X("dhHashEntrega"), Dh(d.DataHash)));
        // Each key is stripped to digits twice, once to filter and once to write. A key typed with
        // spaces or dots still passes if it holds 44 digits, while a 43-digit key is dropped.
        foreach (var ch in d.ChavesNfe.Where(c => Dig(c).Length == 44))
            evCe.Add(new XElement(X("infEntrega"), new XElement(X("chNFe"), Dig(ch))));

        var det = new XElement(X("detEvento"), new XAttribute("versaoEvento", "4.00"), evCe);
        return Enviar(MontarEvento(chaveCte, "110180", nSeq, det));
    }

    /// <summary>Cancelamento do Comprovante de Entrega — 110181.</summary>
    public EventoResultado CancelarComprovante(string chaveCte, string protocoloCte, string protocoloComprovante, int nSeq = 1)
    {
        var det = new XElement(X("detEvento"),
            new XAttribute("versaoEvento", "4.00"),
            new XElement(X("evCancCECTe"),
                new XElement(X("descEvento"), "Cancelamento do Comprovante de Entrega do CT-e"),
                new XElement(X("nProt"), Dig(protocoloCte)),
                new XElement(X("nProtCE"), Dig(protocoloComprovante))));
        return Enviar(MontarEvento(chaveCte, "110181", nSeq, det));
    }

    /// <summary>Insucesso na Entrega do CT-e — 110190.</summary>
    public EventoResultado InsucessoEntrega(string chaveCte, InsucessoEntregaDados d, int nSeq = 1)
    {
        // Follows the same layout as the delivery proof, with the attempt number and reason type
        // in place of the receiver data.
        var evIe = new XElement(X("evIECTe"),
            new XElement(X("descEvento"), "Insucesso na Entrega do CT-e"),
            new XElement(X("nProt"), Dig(d.ProtocoloCte)),
            new XElement(X("dhTentativaEntrega"), Dh(d.DataTentativa)),
            new XElement(X("nTentativa"), d.NumeroTentativa.ToString()),
            new XElement(X("tpMotivo"), d.TipoMotivo.ToString()));
        // The reason text is optional here: an empty or whitespace Justificativa leaves
        // xJustMotivo out.
        if (!string.IsNullOrWhiteSpace(d.Justificativa)) evIe.Add(new XElement(X("xJustMotivo"), d.Justificativa.Trim()));
        if (!string.IsNullOrWhiteSpace(d.Latitude))      evIe.Add(new XElement(X("latitude"),  d.Latitude.Trim()));
        if (!string.IsNullOrWhiteSpace(d.Longitude))     evIe.Add(new XElement(X("longitude"), d.Longitude.Trim()));
        evIe.Add(new XElement(X("hashTentativaEntrega"), d.HashTentativa));
        evIe.Add(new XElement(X("dhHashTentativaEntrega"), Dh(d.DataHash)));
        foreach (var ch in d.ChavesNfe.Where(c => Dig(c).Length == 44))
            evIe.Add(new XElement(X("infEntrega"), new XElement(X("chNFe"), Dig(ch))));

        var det = new XElement(X("detEvento"), new XAttribute("versaoEvento", "4.00"), evIe);
        return Enviar(MontarEvento(chaveCte, "110190", nSeq, det));
    }

    /// <summary>Cancelamento do Insucesso de Entrega — 110191.</summary>
    public EventoResultado CancelarInsucesso(string chaveCte, string protocoloCte, string protocoloInsucesso, int nSeq = 1)
    {
        var det = new XElement(X("detEvento"),
            new XAttribute("versaoEvento", "4.00"),
            new XElement(X("evCancIECTe"),
                new XElement(X("descEvento"), "Cancelamento do Insucesso de Entrega do CT-e"),
                new XElement(X("nProt"), Dig(protocoloCte)),
                new XElement(X("nProtIE"), Dig(protocoloInsucesso))));
        return Enviar(MontarEvento(chaveCte, "110191", nSeq, det));
    }

    /// <summary>Hash SHA-1 em Base64 — formato usado em hashEntrega/hashTentativaEntrega.</summary>
    public static string HashSha1Base64(byte[] conteudo)
    {
        // Computes the SHA-1 digest of the raw bytes and returns it as Base64; the 20-byte digest
        // always becomes a 28-character string.
        using var sha1 = SHA1.Create();
        return Convert.ToBase64String(sha1.ComputeHash(conteudo));
    }

    /// <summary>
    /// The offset comes from converting the DateTime to a DateTimeOffset: local or unspecified
    /// kinds get the machine's local offset, and UTC kind gets +00:00. The zzz specifier writes it
    /// as ±hh:mm.
    /// </summary>
    private static string Dh(DateTime d) => new DateTimeOffset(d).ToString("yyyy-MM-ddTHH:mm:sszzz");

    // ---------- Envelope eventoCTe ----------

    private string MontarEvento(string chave, string tpEvento, int nSeq, XElement detEvento)
    {
        // Only the digits of the key are used, both in chCTe and inside the Id attribute.
        var chaveLimpa = Dig(chave);
        // If the issuer's Uf string is not a UFBrasil member name, the code falls back to PA; the
        // enum's numeric value becomes cOrgao.
        if (!Enum.TryParse<UFBrasil>(_emit.Uf, out var uf)) uf = UFBrasil.PA;
        var cOrgao = ((int)uf).ToString();

        // The Id joins "ID", the event type, the digit-only key and the sequence number padded to
        // three digits, so type 110110 with a 44-digit key and nSeq 2 gives "ID110110" + key +
        // "002". dhEvento is read from the clock when the XML is built, not when it is sent.
        var infEvento = new XElement(X("infEvento"),
            new XAttribute("Id", $"ID{tpEvento}{chaveLimpa}{nSeq:D3}"),
            new XElement(X("cOrgao"), cOrgao),
            new XElement(X("tpAmb"), (int)_cfg.Ambiente),
            new XElement(X("CNPJ"), Documentos.Normalizar(_emit.Cnpj)),
            new XElement(X("chCTe"), chaveLimpa),
            new XElement(X("dhEvento"), DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
            new XElement(X("tpEvento"), tpEvento),
            new XElement(X("nSeqEvento"), nSeq),
            detEvento);

        var eventoCTe = new XElement(X("eventoCTe"),
            new XAttribute("versao", "4.00"),
            infEvento);

        // DisableFormatting keeps the output on one line, with no indentation whitespace between
        // elements.
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), eventoCTe);
        return doc.ToString(SaveOptions.DisableFormatting);
    }

    private EventoResultado Enviar(string xmlEvento)
    {
        // The configuration is rebuilt for each send, so changes to _cfg take effect on the next
        // event.
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.CTe);
        var svc = new RecepcaoEvento(xmlEvento, cfg);
        svc.Executar();

        // A missing result or InfEvento leaves cStat at 0, the strings empty and Sucesso false,
        // without throwing.
        var inf = svc.Result?.InfEvento;
        var cStat = inf?.CStat ?? 0;
        var motivo = inf?.XMotivo ?? "";
        var protocolo = inf?.NProt ?? "";
        var dh = inf?.DhRegEvento.ToString("dd/MM/yyyy HH:mm:ss") ?? "";
        var sucesso = cStat == 135 || cStat == 136;   // 136 = evento registrado, sem vincular ao CT-e

        // XML do retorno fica como comprovante, se existir
        string xmlProc = "";
        // The processed XML is kept only for accepted events; any exception while generating it is
        // discarded and XmlProc stays empty.
        try { if (sucesso && svc.ProcEventoCTeResult is not null) xmlProc = svc.ProcEventoCTeResult.GerarXML().OuterXml; } catch { }

        return new EventoResultado(sucesso, cStat, motivo, protocolo, dh, xmlProc);
    }

    private static XName X(string local) => XName.Get(local, NsCte);
    /// <summary>
    /// Keeps only digit characters and maps null to an empty string, so "12.345-6" becomes
    /// "123456".
    /// </summary>
    private static string Dig(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
}
