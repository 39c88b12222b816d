/*
 * Reads an electronic transport document (CT-e) from XML into a flat DacteDados object. DeArquivo
 * and DeConteudo only load an XmlDocument and pass it to De. De finds infCte and fills the
 * identification fields first. It then reads, in order, the protocol, QR code, parties, values,
 * ICMS, IBS/CBS, cargo, NF-e keys, RNTRC, delivery date and notes. Every lookup goes through T, so
 * a missing tag gives an empty string, and Dec turns that into zero. The payer role must be
 * decoded before the parties are read, because DefinirTomador hands back one of the party objects
 * already filled.
 */
using System.Globalization;
using System.Xml;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Every string starts with a value and every party and list is pre-created, so readers need no
/// null checks. The defaults of Modelo, Modal, TipoServico and TipoCte survive only when the object
/// is built outside De, because De overwrites them and a missing tag gives an empty string.
/// </summary>
public sealed class DacteDados
{
    public DactePessoa Emitente { get; set; } = new();
    public DactePessoa Remetente { get; set; } = new();
    public DactePessoa Destinatario { get; set; } = new();
    public DactePessoa Expedidor { get; set; } = new();
    public DactePessoa Recebedor { get; set; } = new();
    /// <summary>
    /// This may be the same instance as one of the other parties, so changing it also changes that
    /// party.
    /// </summary>
    public DactePessoa Tomador { get; set; } = new();

    public string Modelo { get; set; } = "57";
    public string Serie { get; set; } = "";
    public string Numero { get; set; } = "";
    public string DataHoraEmissao { get; set; } = "";
    public string Chave { get; set; } = "";
    public string Protocolo { get; set; } = "";
    public string DataProtocolo { get; set; } = "";
    public string TipoAmbiente { get; set; } = "";
    public string Modal { get; set; } = "Rodoviário";
    public string TipoServico { get; set; } = "Normal";
    public string TipoCte { get; set; } = "Normal";
    public string TomadorPapel { get; set; } = "";
    public string Cfop { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string OrigemPrestacao { get; set; } = "";
    public string DestinoPrestacao { get; set; } = "";

    public decimal ValorCarga { get; set; }
    public decimal ValorTotalPrestacao { get; set; }
    public decimal ValorReceber { get; set; }
    public decimal IcmsBase { get; set; }
    public decimal IcmsAliquota { get; set; }
    public decimal IcmsValor { get; set; }
    public bool SimplesNacional { get; set; }

    public bool ReformaAtiva { get; set; }
    public decimal IbsUf { get; set; }
    public decimal IbsMun { get; set; }
    public decimal Cbs { get; set; }
    /// <summary>
    /// The three parts stay zero when no IBSCBS group was read, so the total is then zero.
    /// </summary>
    public decimal IbsCbsTotal => IbsUf + IbsMun + Cbs;

    public bool Globalizado { get; set; }
    public string ProdutoPredominante { get; set; } = "";
    public string OutrasCaracteristicas { get; set; } = "";
    public List<DacteQuantidade> Quantidades { get; set; } = new();
    public List<DacteComponente> Componentes { get; set; } = new();

    /// <summary>
    /// Each figure is taken from the first quantity whose upper-cased Tipo contains one of the
    /// given fragments; for example, Tipo "Peso Bruto" matches "BRUTO".
    /// </summary>
    public string PesoBruto => PesoStr("BRUTO");
    public string PesoBaseCalculo => PesoStr("BASE");
    public string PesoAferido => PesoStr("AFERIDO");
    public string Cubagem => PesoStr("CUBAGEM", "M3", "M³");
    public string Volumes => PesoStr("VOLUME", "UNIDADE");

    private string PesoStr(params string[] tipos)
    {
        // The match is on Tipo, not on Unidade, and list order decides when several entries match.
        var q = Quantidades.FirstOrDefault(x => tipos.Any(t => x.Tipo.ToUpperInvariant().Contains(t)));
        // A missing entry or a zero quantity both give an empty string. Otherwise N4 uses the
        // current culture, so 1250.5 shows as "1.250,5000" under pt-BR.
        return q != null && q.Quantidade != 0 ? q.Quantidade.ToString("N4") : "";
    }

    public string IcmsSituacao { get; set; } = "";
    public List<string> DocumentosNFe { get; set; } = new();
    public string Rntrc { get; set; } = "";
    public string Observacoes { get; set; } = "";

    public string QrCode { get; set; } = "";
    /// <summary>
    /// This is true only when De found an authorization protocol with a non-blank number.
    /// </summary>
    public bool Autorizado => !string.IsNullOrWhiteSpace(Protocolo);
    /// <summary>
    /// (Length + 3) / 4 is the number of 4-character groups, rounded up. A 44-digit key gives 11
    /// groups, "123456" gives "1234 56", and an empty key gives "".
    /// </summary>
    public string ChaveFormatada => string.Join(" ",
        Enumerable.Range(0, (Chave.Length + 3) / 4)
                  .Select(i => Chave.Substring(i * 4, Math.Min(4, Chave.Length - i * 4))));

    public string Suframa { get; set; } = "";
    public string DataPrevistaEntrega { get; set; } = "";
}

public static class DacteExtractor
{
    /// <summary>
    /// Bound to the prefix "c" in De; elements outside this namespace are not matched by any query.
    /// </summary>
    const string Ns = "http://www.portalfiscal.inf.br/cte";

    public static DacteDados DeArquivo(string caminho)
    {
        var doc = new XmlDocument();
        doc.Load(caminho);
        return De(doc);
    }

    public static DacteDados DeConteudo(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return De(doc);
    }

    /// <summary>
    /// Throws when no infCte is found; otherwise every field is filled on a best-effort basis and
    /// missing data is left empty or zero.
    /// </summary>
    public static DacteDados De(XmlDocument doc)
    {
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("c", Ns);
        // The leading // matches a CTe at any depth, so a bare CTe and one wrapped together with
        // its protCTe both work.
        var inf = doc.SelectSingleNode("//c:CTe/c:infCte", nsm)
                  ?? throw new InvalidOperationException("XML não contém um CT-e válido.");

        // The key comes from the Id attribute with its prefix removed, e.g. "CTe3519…" becomes
        // "3519…".
        var d = new DacteDados
        {
            Chave = Attr(inf, "Id").Replace("CTe", ""),
            Modelo = T(inf, "c:ide/c:mod", nsm),
            Serie = T(inf, "c:ide/c:serie", nsm),
            Numero = T(inf, "c:ide/c:nCT", nsm),
            DataHoraEmissao = Data(T(inf, "c:ide/c:dhEmi", nsm)),
            TipoAmbiente = T(inf, "c:ide/c:tpAmb", nsm) == "1" ? "PRODUÇÃO" : "HOMOLOGAÇÃO",
            Cfop = T(inf, "c:ide/c:CFOP", nsm),
            NaturezaOperacao = T(inf, "c:ide/c:natOp", nsm),
            Modal = Modal(T(inf, "c:ide/c:modal", nsm)),
            TipoServico = TipoServico(T(inf, "c:ide/c:tpServ", nsm)),
            TipoCte = TipoCte(T(inf, "c:ide/c:tpCTe", nsm)),
            OrigemPrestacao = Cidade(T(inf, "c:ide/c:xMunIni", nsm), T(inf, "c:ide/c:UFIni", nsm)),
            DestinoPrestacao = Cidade(T(inf, "c:ide/c:xMunFim", nsm), T(inf, "c:ide/c:UFFim", nsm)),
            TomadorPapel = TomadorPapel(inf, nsm)
        };

        // Protocolo
        var prot = doc.SelectSingleNode("//c:protCTe/c:infProt", nsm);
        // Without protCTe, Protocolo stays empty and Autorizado is false.
        if (prot != null)
        {
            d.Protocolo = T(prot, "c:nProt", nsm);
            d.DataProtocolo = Data(T(prot, "c:dhRecbto", nsm));
        }

        // QR Code
        var qrNode = doc.SelectSingleNode("//c:infCTeSupl/c:qrCodCTe", nsm);
        // Searched from the document root, because infCTeSupl is not under infCte.
        d.QrCode = qrNode?.InnerText.Trim() ?? "";

        d.Globalizado = T(inf, "c:ide/c:indGlobalizado", nsm) == "1";
        d.Suframa = T(inf, "c:dest/c:ISUF", nsm);

        // Pessoas
        d.Emitente = Pessoa(inf.SelectSingleNode("c:emit", nsm), nsm, "enderEmit");
        d.Remetente = Pessoa(inf.SelectSingleNode("c:rem", nsm), nsm, "enderReme");
        d.Destinatario = Pessoa(inf.SelectSingleNode("c:dest", nsm), nsm, "enderDest");
        d.Expedidor = Pessoa(inf.SelectSingleNode("c:exped", nsm), nsm, "enderExped");
        d.Recebedor = Pessoa(inf.SelectSingleNode("c:receb", nsm), nsm, "enderReceb");
        // For "Outros" the payer is read from toma4 with its own address tag. Otherwise the
        // matching party read just above is reused as the same object.
        d.Tomador = d.TomadorPapel == "Outros" ? Pessoa(inf.SelectSingleNode("c:ide/c:toma4", nsm), nsm, "enderToma") : DefinirTomador(d);

        // Valores
        d.ValorTotalPrestacao = Dec(T(inf, "c:vPrest/c:vTPrest", nsm));
        d.ValorReceber = Dec(T(inf, "c:vPrest/c:vRec", nsm));
        // With no Comp elements the list stays empty; the values are not summed against vTPrest.
        foreach (XmlNode comp in inf.SelectNodes("c:vPrest/c:Comp", nsm)!)
        {
            d.Componentes.Add(new DacteComponente
            {
                Nome = T(comp, "c:xNome", nsm),
                Valor = Dec(T(comp, "c:vComp", nsm))
            });
        }

        // ICMS
        var icms = inf.SelectSingleNode("c:imp/c:ICMS", nsm)?.FirstChild;
        // FirstChild is the concrete ICMS group, such as ICMS00 or ICMSSN, and its fields are read
        // relative to it.
        if (icms != null)
        {
            d.IcmsSituacao = T(icms, "c:CST", nsm);
            // Only the exact local name ICMSSN marks Simples Nacional.
            d.SimplesNacional = icms.LocalName == "ICMSSN";
            // The regular tag is tried first and then the OutraUF variant (vBCOutraUF...).
            d.IcmsBase = Dec(T(icms, "c:vBC", nsm) is { Length: > 0 } a ? a : T(icms, "c:vBCOutraUF", nsm));
            // The rate and the value follow the same fallback as the base; when both tags are
            // absent the result is 0.
            d.IcmsAliquota = Dec(T(icms, "c:pICMS", nsm) is { Length: > 0 } b ? b : T(icms, "c:pICMSOutraUF", nsm));
            d.IcmsValor = Dec(T(icms, "c:vICMS", nsm) is { Length: > 0 } w ? w : T(icms, "c:vICMSOutraUF", nsm));
        }

        // IBS/CBS
        var ibs = inf.SelectSingleNode("c:imp/c:IBSCBS", nsm);
        if (ibs != null)
        {
            // The presence of the group alone turns this on, even when the values inside are
            // missing and stay zero.
            d.ReformaAtiva = true;
            d.IbsUf = Dec(T(ibs, "c:gIBSCBS/c:gIBSUF/c:vIBSUF", nsm));
            d.IbsMun = Dec(T(ibs, "c:gIBSCBS/c:gIBSMun/c:vIBSMun", nsm));
            d.Cbs = Dec(T(ibs, "c:gIBSCBS/c:gCBS/c:vCBS", nsm));
        }

        // Carga
        var carga = inf.SelectSingleNode("c:infCTeNorm/c:infCarga", nsm);
        if (carga != null)
        {
            d.ProdutoPredominante = T(carga, "c:proPred", nsm);
            d.OutrasCaracteristicas = T(carga, "c:xOutCat", nsm);
            d.ValorCarga = Dec(T(carga, "c:vCarga", nsm));
            // Each infQ adds one entry in document order, and PesoStr depends on that order.
            foreach (XmlNode q in carga.SelectNodes("c:infQ", nsm)!)
            {
                d.Quantidades.Add(new DacteQuantidade
                {
                    Tipo = T(q, "c:tpMed", nsm),
                    Unidade = Unidade(T(q, "c:cUnid", nsm)),
                    Quantidade = Dec(T(q, "c:qCarga", nsm))
                });
            }
        }

        // Documentos NFe
        foreach (XmlNode nf in inf.SelectNodes("c:infCTeNorm/c:infDoc/c:infNFe", nsm)!)
        {
            // The key is added even when it is empty, so the count always equals the number of
            // infNFe elements.
            d.DocumentosNFe.Add(T(nf, "c:chave", nsm));
        }

        // RNTRC
        d.Rntrc = T(inf, "c:infCTeNorm/c:infModal/c:rodo/c:RNTRC", nsm);

        // Entrega prevista
        var dProgEntrega = T(inf, "c:compl/c:Entrega/c:comData/c:dProg", nsm);
        var dPeriodoIni = T(inf, "c:compl/c:Entrega/c:noPeriodo/c:dIni", nsm);
        var dPeriodoFim = T(inf, "c:compl/c:Entrega/c:noPeriodo/c:dFim", nsm);
        // A fixed date (comData) wins over a period. A period is shown as "start a end", and a
        // missing end leaves the text after "a" blank or unparsed.
        if (!string.IsNullOrWhiteSpace(dProgEntrega))
            d.DataPrevistaEntrega = DataDia(dProgEntrega);
        else if (!string.IsNullOrWhiteSpace(dPeriodoIni))
            d.DataPrevistaEntrega = $"{DataDia(dPeriodoIni)} a {DataDia(dPeriodoFim)}";

        // Observações
        var xObs = T(inf, "c:compl/c:xObs", nsm);
        var fisco = T(inf, "c:imp/c:infAdFisco", nsm);
        // Blank parts are dropped, so with only one note present there is no stray line break.
        d.Observacoes = string.Join("\n", new[] { xObs, fisco }.Where(s => !string.IsNullOrWhiteSpace(s)));

        return d;
    }

    /// <summary>
    /// A missing node gives an empty person rather than null, so callers can read its fields
    /// freely.
    /// </summary>
    static DactePessoa Pessoa(XmlNode? node, XmlNamespaceManager nsm, string tagEndereco)
    {
        var p = new DactePessoa();
        if (node == null) return p;
        p.Nome = T(node, "c:xNome", nsm);
        p.Fantasia = T(node, "c:xFant", nsm);
        var cnpj = T(node, "c:CNPJ", nsm);
        var cpf = T(node, "c:CPF", nsm);
        // CNPJ is preferred, and CPF is used only when CNPJ is blank.
        p.Documento = Formatadores.CpfCnpj(string.IsNullOrWhiteSpace(cnpj) ? cpf : cnpj);
        p.Ie = T(node, "c:IE", nsm);
        p.Fone = T(node, "c:fone", nsm) is { Length: > 0 } fone ? fone : T(node, $"c:{tagEndereco}/c:fone", nsm);   // o emitente tem o fone no enderEmit
        p.Email = T(node, "c:email", nsm);
        var e = node.SelectSingleNode($"c:{tagEndereco}", nsm);
        if (e != null)
        {
            var logradouro = T(e, "c:xLgr", nsm);
            var numero = T(e, "c:nro", nsm);
            var bairro = T(e, "c:xBairro", nsm);
            // For example, xLgr "Rua A", nro "10" and xBairro "Centro" give "Rua A, 10, Centro";
            // without nro the result is "Rua A, Centro".
            p.Endereco = string.Join(", ", new[] { logradouro + (string.IsNullOrWhiteSpace(numero) ? "" : ", " + numero), bairro }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            p.Municipio = T(e, "c:xMun", nsm);
            p.Uf = T(e, "c:UF", nsm);
            p.Cep = Cep(T(e, "c:CEP", nsm));
        }
        return p;
    }

    /// <summary>
    /// An unknown or missing role falls back to the recipient; "Outros" is read from toma4 by the caller.
    /// </summary>
    static DactePessoa DefinirTomador(DacteDados d) => d.TomadorPapel switch
    {
        "Remetente" => d.Remetente,
        "Expedidor" => d.Expedidor,
        "Recebedor" => d.Recebedor,
        "Destinatário" => d.Destinatario,
        _ => d.Destinatario
    };

    /// <summary>
    /// toma3 is tried first and toma4 only when it is blank. An unknown code returns "", which
    /// DefinirTomador then maps to the recipient.
    /// </summary>
    static string TomadorPapel(XmlNode inf, XmlNamespaceManager nsm)
    {
        // toma3 ou toma4
        var toma3 = T(inf, "c:ide/c:toma3/c:toma", nsm);
        var toma = string.IsNullOrWhiteSpace(toma3) ? T(inf, "c:ide/c:toma4/c:toma", nsm) : toma3;
        return toma switch
        {
            "0" => "Remetente",
            "1" => "Expedidor",
            "2" => "Recebedor",
            "3" => "Destinatário",
            "4" => "Outros",
            _ => ""
        };
    }

    static string Attr(XmlNode n, string a) => n.Attributes?[a]?.Value ?? "";
    /// <summary>
    /// Returns the trimmed text of the first match, or "" when there is none, so callers never
    /// receive null.
    /// </summary>
    static string T(XmlNode ctx, string xp, XmlNamespaceManager nsm) =>
        ctx.SelectSingleNode(xp, nsm)?.InnerText.Trim() ?? "";

    /// <summary>
    /// Parsing uses the invariant culture, so "1234.56" gives 1234.56; empty or unparseable text
    /// gives 0.
    /// </summary>
    static decimal Dec(string s) =>
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Dates that fail to parse are returned unchanged instead of being blanked. The time is the
    /// one written with its UTC offset, not converted to this machine's zone.
    /// </summary>
    static string Data(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy HH:mm") : s;

    /// <summary>
    /// This is the date-only variant used for delivery dates; text that fails to parse is returned
    /// unchanged.
    /// </summary>
    static string DataDia(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy") : s;

    /// <summary>
    /// For example, "Campinas" and "SP" give "Campinas/SP"; a blank UF returns the town alone.
    /// </summary>
    static string Cidade(string mun, string uf) =>
        string.IsNullOrWhiteSpace(uf) ? mun : $"{mun}/{uf}";

    /// <summary>
    /// Only an 8-digit result is reformatted, e.g. "12345678" becomes "12345-678"; any other length
    /// returns the original text.
    /// </summary>
    static string Cep(string s)
    {
        var digitos = new string((s ?? "").Where(char.IsDigit).ToArray());
        return digitos.Length == 8 ? $"{digitos[..5]}-{digitos[5..]}" : s ?? "";
    }

    /// <summary>
    /// Unknown codes, including an empty one, pass through unchanged, as in the other code-to-label
    /// helpers below.
    /// </summary>
    static string Modal(string m) => m switch
    {
        "01" => "Rodoviário",
        "02" => "Aéreo",
        "03" => "Aquaviário",
        "04" => "Ferroviário",
        "05" => "Dutoviário",
        "06" => "Multimodal",
        _ => m
    };

    static string TipoServico(string t) => t switch
    {
        "0" => "Normal",
        "1" => "Subcontratação",
        "2" => "Redespacho",
        "3" => "Redespacho Intermediário",
        "4" => "Serviço Vinculado a Multimodal",
        _ => t
    };

    static string TipoCte(string t) => t switch
    {
        "0" => "Normal",
        "1" => "Complementar",
        "2" => "Anulação",
        "3" => "Substituto",
        _ => t
    };

    /// <summary>
    /// Translates the cUnid code of each cargo quantity; unlisted codes are kept as written.
    /// </summary>
    static string Unidade(string u) => u switch
    {
        "00" => "M³",
        "01" => "KG",
        "02" => "TON",
        "03" => "UNIDADE",
        "04" => "LITROS",
        "05" => "MMBTU",
        _ => u
    };
}
