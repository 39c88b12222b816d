/*
 * Builds MDF-e event XML (closing, cancellation, driver inclusion, NF-e inclusion and transport
 * service confirmation) and sends it through the Unimake RecepcaoEvento service. Each public
 * method builds a type-specific detEvento element. MontarEvento wraps it in infEvento and
 * eventoMDFe, with an Id made from event type, key and sequence. Enviar runs the service and maps
 * its return into an EventoResultado. The two static helpers read rejection messages to recover
 * the key, protocol and registration time of an event already on record.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.MDFe;
using Unimake.Business.DFe.Xml.MDFe;

namespace CalvaNor.Core.Fiscal;

// O schema de evento do MDF-e declara o namespace da MDFe em todos os campos do evento — por isso cada
// elemento é produzido com XName.Get(local, NsMdfe).
public sealed class MdfeEventoService
{
    /// <summary>
    /// Applied to every element through X, so the event and all its children carry the same
    /// namespace.
    /// </summary>
    private const string NsMdfe = "http://www.portalfiscal.inf.br/mdfe";

    /// <summary>
    /// The issuer supplies the UF for cOrgao and the CNPJ; the configuration supplies tpAmb and the
    /// Unimake settings used in Enviar.
    /// </summary>
    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    // ===== Helpers de reconciliação de evento já registrado na SEFAZ =====

    // Captura a chave do MDF-e (44 dígitos) e o protocolo da mensagem de rejeição.
    public static (string Chave, string Protocolo) ExtrairNaoEncerrado(string motivo)
    {
        // A null message becomes empty, so both regexes fail to match and the tuple comes back
        // with two empty strings instead of throwing.
        motivo ??= "";
        // Takes the first 44 consecutive digits after "chMDFe", skipping any non-digit separators;
        // with no match, Groups[1].Value is an empty string.
        var chave = Regex.Match(motivo, @"chMDFe[^\d]*(\d{44})", RegexOptions.IgnoreCase).Groups[1].Value;
        // Any of the three labels is accepted, case-insensitively, but only when at least six
        // digits follow.
        var prot = Regex.Match(motivo, @"(?:NroProtocolo|nProt|Protocolo)[^\d]*(\d{6,})", RegexOptions.IgnoreCase).Groups[1].Value;
        return (chave, prot);
    }

    // Lê o dhRegEvento da mensagem e devolve como DateTime local.
    public static DateTime? DataDoEventoDuplicado(string motivo)
    {
        // The capture allows only digits, T, colon, hyphen and plus, so an offset like "-03:00" is
        // kept but a fractional-second dot ends the capture.
        var m = Regex.Match(motivo ?? "", @"dhRegEvento:([0-9T:\-+]+)");
        // Returns null when the label is missing or the captured text does not parse as a date
        // with offset.
        if (m == null || !m.Success || !DateTimeOffset.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
        // The offset is converted to this machine's local time.
        return d.LocalDateTime;
    }

    public MdfeEventoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    // ===== Encerramento (evento 110112) =====

    // Monta o evEncMDFe com nProt + dtEnc + cUF + cMun.
    public string MontarXmlEncerramento(string chaveMdfe, string protocolo, DateTime dataEnc, string ufEnc, string codMunEnc)
    {
        // Enum.TryParse is case-sensitive here, so a lowercase or unknown UF falls back to PA's
        // numeric code.
        var cUF = Enum.TryParse(ufEnc, out UFBrasil u) ? ((int)u).ToString() : ((int)UFBrasil.PA).ToString();
        // dtEnc carries only the date; the protocol and municipality code are reduced to digits.
        var evEnc = new XElement(X("evEncMDFe"),
            new XElement(X("descEvento"), "Encerramento"),
            new XElement(X("nProt"), So(protocolo)),
            new XElement(X("dtEnc"), dataEnc.ToString("yyyy-MM-dd")),
            new XElement(X("cUF"), cUF),
            new XElement(X("cMun"), So(codMunEnc)));
        // Closing is always sent with sequence 1.
        return MontarEvento(chaveMdfe, "110112", 1, new XElement(X("detEvento"), new XAttribute("versaoEvento", "3.00"), evEnc));
    }

    /// <summary>
    /// Unlike Cancelar, no input is checked before building and sending.
    /// </summary>
    public EventoResultado Encerrar(string chaveMdfe, string protocolo, DateTime dataEnc, string ufEnc, string codMunEnc)
        => Enviar(MontarXmlEncerramento(chaveMdfe, protocolo, dataEnc, ufEnc, codMunEnc));

    // ===== Cancelamento (evento 110111) =====
    public string MontarXmlCancelamento(string chaveMdfe, string protocolo, string justificativa)
    {
        // The justification is trimmed here as well, so calling the builder directly gives the
        // same text Cancelar sends.
        var evCanc = new XElement(X("evCancMDFe"),
            new XElement(X("descEvento"), "Cancelamento"),
            new XElement(X("nProt"), So(protocolo)),
            new XElement(X("xJust"), (justificativa ?? "").Trim()));
        // Cancelamento usa sempre nSeqEvento = 1.
        return MontarEvento(chaveMdfe, "110111", 1,
            new XElement(X("detEvento"), new XAttribute("versaoEvento", "3.00"), evCanc));
    }

    public EventoResultado Cancelar(string chaveMdfe, string protocolo, string justificativa)
    {
        justificativa = (justificativa ?? "").Trim();
        // Checked after trimming, so null or whitespace-only text fails and nothing is sent.
        if (justificativa.Length < 15)
            throw new InvalidOperationException("A justificativa do cancelamento deve ter no mínimo 15 caracteres.");
        return Enviar(MontarXmlCancelamento(chaveMdfe, protocolo, justificativa));
    }

    // ===== Inclusao de Condutor (evento 110114) =====
    // <evIncCondutorMDFe> = descEvento + condutor (xNome + CPF).
    public string MontarXmlInclusaoCondutor(string chaveMdfe, string nomeCondutor, string cpfCondutor, int nSeq)
    {
        // The name is trimmed and the CPF keeps only its digits.
        var evInc = new XElement(X("evIncCondutorMDFe"),
            new XElement(X("descEvento"), "Inclusao Condutor"),
            new XElement(X("condutor"),
                new XElement(X("xNome"), (nomeCondutor ?? "").Trim()),
                new XElement(X("CPF"), So(cpfCondutor))));
        return MontarEvento(chaveMdfe, "110114", nSeq, new XElement(X("detEvento"), new XAttribute("versaoEvento", "3.00"), evInc));
    }

    public EventoResultado IncluirCondutor(string chaveMdfe, string nomeCondutor, string cpfCondutor, int nSeq = 1)
    {
        // Validation runs on digits only, so "123.456.789-01" passes; nSeq is not checked.
        if (string.IsNullOrWhiteSpace(nomeCondutor) || So(cpfCondutor).Length != 11)
            throw new InvalidOperationException("Informe o nome e o CPF (11 dígitos) do condutor.");
        return Enviar(MontarXmlInclusaoCondutor(chaveMdfe, nomeCondutor, cpfCondutor, nSeq));
    }

    // ===== Inclusao de DF-e (evento 110115) =====
    // <evIncDFeMDFe> = descEvento + nProt + cMunCarrega + xMunCarrega + infDoc{cMunDescarga + xMunDescarga + chNFe} por NF-e.
    public EventoResultado IncluirDFe(string chaveMdfe, string protocolo,
                                       string codMunCarrega, string munCarrega, string codMunDescarga, string munDescarga,
                                       IReadOnlyList<string> chavesNfe, int nSeq = 1)
    {
        // Entries that do not come to exactly 44 digits are dropped silently, and duplicates are
        // kept; a null list throws here.
        var chaves = chavesNfe.Select(So).Where(c => c.Length == 44).ToList();
        if (chaves.Count == 0)
            throw new InvalidOperationException("Informe ao menos uma chave de NF-e (44 dígitos) para incluir.");

        // um infDoc por NF-e, cada um com o município de descarga
        var infDoc = chaves.Select(ch => new XElement(X("infDoc"),
            new XElement(X("cMunDescarga"), So(codMunDescarga)),
            new XElement(X("xMunDescarga"), (munDescarga ?? "").Trim()),
            new XElement(X("chNFe"), ch)));

        // Every infDoc shares the same unloading municipality, and all of them are appended after
        // xMunCarrega.
        var evInc = new XElement(X("evIncDFeMDFe"),
            new XElement(X("descEvento"), "Inclusão DF-e"),
            new XElement(X("nProt"), So(protocolo)),
            new XElement(X("cMunCarrega"), So(codMunCarrega)),
            new XElement(X("xMunCarrega"), (munCarrega ?? "").Trim()),
            infDoc);
        // There is no separate builder for this event, so the XML is built and sent in one step.
        return Enviar(MontarEvento(chaveMdfe, "110115", nSeq, new XElement(X("detEvento"), new XAttribute("versaoEvento", "3.00"), evInc)));
    }

    // ===== Confirmacao de Servico de Transporte (evento 110117) =====
    // <evConfirmaServMDFe> = descEvento + nProt.
    public EventoResultado ConfirmarServico(string chaveMdfe, string protocolo, int nSeq = 1)
    {
        // This event carries only the description and the protocol.
        var evConf = new XElement(X("evConfirmaServMDFe"),
            new XElement(X("descEvento"), "Confirmação Serviço Transporte"),
            new XElement(X("nProt"), So(protocolo)));
        return Enviar(MontarEvento(chaveMdfe, "110117", nSeq, new XElement(X("detEvento"), new XAttribute("versaoEvento", "3.00"), evConf)));
    }

    private string MontarEvento(string chave, string tpEvento, int nSeq, XElement detEvento)
    {
        // The same digit-only key feeds both the Id and chMDFe, so the two always agree.
        var chaveLimpa = So(chave);
        var cOrgao = Enum.TryParse(_emit.Uf, out UFBrasil uf) ? ((int)uf).ToString() : ((int)UFBrasil.PA).ToString();
        // Example: tpEvento "110112", a 44-digit key and nSeq 1 give "ID110112" + key + "01", 54
        // characters. D2 is a minimum width, so nSeq 100 yields three digits.
        var id = $"ID{tpEvento}{chaveLimpa}{nSeq:D2}";
        // Local time with its offset, for example "-03:00" at the end.
        var dh = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

        // tpAmb is written as the enum's integer value.
        var inf = new XElement(X("infEvento"),
            new XAttribute("Id", id),
            new XElement(X("cOrgao"), cOrgao),
            new XElement(X("tpAmb"), (int)_cfg.Ambiente),
            new XElement(X("CNPJ"), Documentos.Normalizar(_emit.Cnpj)),
            new XElement(X("chMDFe"), chaveLimpa),
            new XElement(X("dhEvento"), dh),
            new XElement(X("tpEvento"), tpEvento),
            new XElement(X("nSeqEvento"), nSeq),
            detEvento);

        var root = new XElement(X("eventoMDFe"), new XAttribute("versao", "3.00"), inf);
        // DisableFormatting keeps the string free of indentation whitespace.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString(SaveOptions.DisableFormatting);
    }

    private EventoResultado Enviar(string xmlEvento)
    {
        // The Unimake configuration is rebuilt on every send from the company settings.
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.MDFe);
        var svc = new RecepcaoEvento(xmlEvento, cfg);
        svc.Executar();

        // A missing result yields cStat 0 and empty motivo, protocol and date, so the outcome
        // counts as not registered.
        var ret = svc.Result?.InfEvento;
        var cStat = ret?.CStat ?? 0;
        var motivo = ret?.XMotivo ?? "";
        var prot = ret?.NProt ?? "";
        var dhReg = ret != null ? ret.DhRegEvento.ToString("dd/MM/yyyy HH:mm:ss") : "";
        // Only statuses 135 and 136 count as registered.
        var homologado = cStat is 135 or 136;

        // Guarda o XML do evento processado (<procEventoMDFe>) quando homologado, para o gerenciador exibir/persistir.
        var xmlProc = "";
        // Any exception while serializing the processed event leaves xmlProc empty, and the result
        // is still returned.
        try { if (homologado && svc.ProcEventoMDFeResult != null) xmlProc = svc.ProcEventoMDFeResult.GerarXML().OuterXml; }
        catch { }
        return new EventoResultado(homologado, cStat, motivo, prot, dhReg, xmlProc);
    }

    private static XName X(string local) => XName.Get(local, NsMdfe);
    /// <summary>
    /// Keeps only digits, and null becomes an empty string; for example "12.345-6" becomes
    /// "123456".
    /// </summary>
    private static string So(string s) => new(s?.Where(char.IsDigit).ToArray() ?? []);
}
