/*
 * Builds a GNRE lot from a GnreEmissao, and either serializes it to XML or sends it to SEFAZ and
 * then queries the result by receipt. MontarLote checks the input and maps the emitter, items,
 * values, references and recipients into a single TDadosGNRE. Transmitir sends the lot and, once
 * SEFAZ returns a receipt, immediately calls ConsultarInterno; ConsultarResultado uses the same
 * query for later lookups. Every outcome is a GnreResultado: a failure when no receipt comes back,
 * a pending result when the query has no guide yet, and otherwise the first guide's payment data,
 * PDF and raw XML.
 */
using System.Xml;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.GNRE;
using Unimake.Business.DFe.Xml.GNRE;

namespace CalvaNor.Core.Fiscal
{
public sealed class GnreEmissaoService
{
    private readonly CalvaNor.Core.Models.Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public GnreEmissaoService(CalvaNor.Core.Models.Empresa emit, ConfiguracaoEmpresa cfg)
    {
        _emit = emit;
        _cfg = cfg;
    }
    /// <summary>
    /// Builds the same lot that Transmitir would send and serializes it without contacting SEFAZ,
    /// so validation exceptions from MontarLote surface here too.
    /// </summary>
    public XmlDocument MontarXml(GnreEmissao e) => XMLUtility.Serializar<TLoteGNRE>(MontarLote(e), null);

    public GnreResultado Transmitir(GnreEmissao e)
    {
        var lote = MontarLote(e);
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.GNRE);
        var recepcao = new LoteRecepcao(lote, cfg) { SalvarXmlEmDisco = false };
        recepcao.Executar();
        // Uses the signed XML if there is one, then the original, then an empty string, so the
        // result always carries some sent-XML text.
        string xmlEnviado = recepcao.ConteudoXMLAssinado?.OuterXml ?? recepcao.ConteudoXMLOriginal?.OuterXml ?? "";
        var rec = recepcao.Result;
        string numero = rec?.Recibo?.Numero ?? "";
        var sr = rec?.SituacaoRecepcao;
        string motivo = sr == null ? "" : $"{sr.Codigo} - {sr.Descricao}";
        // An empty receipt number means the lot was not accepted, so no result query is attempted
        // and the raw web-service response is kept for diagnosis.
        if (string.IsNullOrWhiteSpace(numero))
            return Falha(motivo.Length > 0 ? motivo : "Lote não recebido pela SEFAZ.",
                         xmlEnviado, recepcao.RetornoWSXML?.OuterXml ?? "");

        // Consulta imediata do resultado pelo recibo.
        var res = ConsultarInterno(numero, cfg);
        // ConsultarInterno leaves the sent XML empty, so the copy fills it in together with the
        // receipt and sets the received flag.
        return res with { Recibo = numero, XmlEnviado = xmlEnviado, LoteRecebido = true };
    }
    /// <summary>
    /// Queries a receipt obtained from an earlier Transmitir; the sent XML stays empty because
    /// nothing is sent here.
    /// </summary>
    public GnreResultado ConsultarResultado(string recibo)
    {
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.GNRE);
        var r = ConsultarInterno(recibo, cfg);
        return r with { Recibo = recibo, LoteRecebido = true };
    }

    /// <summary>
    /// Requests the guide PDFs, payment file and notices along with the result. Only the first
    /// guide is read, which matches the single TDadosGNRE that MontarLote puts in each lot.
    /// </summary>
    private GnreResultado ConsultarInterno(string recibo, Unimake.Business.DFe.Servicos.Configuracao cfg)
    {
        var cons = new ConsultaResultadoLote(
            new TConsLoteGNRE
            {
                Ambiente = _cfg.Ambiente,
                NumeroRecibo = recibo,
                IncluirPDFGuias = SimNaoLetra.Sim,
                IncluirArquivoPagamento = SimNaoLetra.Sim,
                IncluirNoticias = SimNaoLetra.Sim
            }, cfg)
        { SalvarXmlEmDisco = false };
        cons.Executar();
        string retornoXml = cons.RetornoWSXML?.OuterXml ?? "";

        var tRes = cons.Result;
        var sp = tRes?.SituacaoProcess;
        string spMsg = sp == null ? "" : $"{sp.Codigo} - {sp.Descricao}";

        var guia = tRes?.Resultado?.Guia?.FirstOrDefault();
        // No guide yet: the result is not OK but marked as received, and the third flag is set,
        // which happens only in this branch.
        if (guia == null)
        {
            // Lote ainda em processamento ou resultado sem código de barras.
            return new GnreResultado(false, true, true, spMsg.Length > 0 ? spMsg : "Em processamento na SEFAZ.",
                "", recibo, "", "", "", "", "", "", retornoXml);
        }

        // Any situation other than Autorizada counts as not authorized, and only then are the
        // rejection reasons collected.
        bool ok = guia.SituacaoGuia == SituacaoGuiaGNRE.Autorizada;
        string motivoRejeicao = ok ? "" : JuntarMotivos(guia.MotivosRejeicao);
        string pdfBase64 = tRes?.Resultado?.PDFGuias ?? "";
        return new GnreResultado(ok, true, false, ok ? "Processada com sucesso" : $"Não autorizada ({guia.SituacaoGuia})",
            motivoRejeicao, recibo, guia.RepresentacaoNumerica ?? "", guia.LinhaDigitavel ?? "",
            guia.CodigoBarras ?? "", guia.QrcodePayload ?? "", pdfBase64, "", retornoXml);
    }

    /// <summary>
    /// Formats each reason as "code - description", adding " (campo: X)" when a field is named, and
    /// joins the reasons with newlines. For example, two reasons with one field give "1 - A (campo:
    /// X)\n2 - B". A null or empty list gives "".
    /// </summary>
    private static string JuntarMotivos(MotivosRejeicao m)
    {
        var motivos = m?.Motivo;
        if (motivos == null || motivos.Count == 0) return "";
        return string.Join("\n", motivos.Select(x =>
            x.Codigo + " - " + x.Descricao + (string.IsNullOrWhiteSpace(x.Campo) ? "" : " (campo: " + x.Campo + ")")));
    }
    /// <summary>
    /// All three flags are false and there is no receipt; the sent and returned XML are kept so the
    /// rejection can be inspected.
    /// </summary>
    private static GnreResultado Falha(string motivo, string xmlEnviado, string xmlRetorno) =>
        new(false, false, false, "Lote não recebido", motivo, "", "", "", "", "", "", xmlEnviado, xmlRetorno);

    private TLoteGNRE MontarLote(GnreEmissao e)
    {
        // Rejects a lot with no items before anything is built.
        if (e.Itens.Count == 0) throw new InvalidOperationException("Informe ao menos uma receita para a GNRE.");
        // The favored UF is trimmed and upper-cased before parsing, so " sp " becomes SP. An
        // unparseable value throws, while an unparseable emitter UF further down only becomes
        // null.
        if (!Enum.TryParse<UFBrasil>((e.UfFavorecida ?? "").Trim().ToUpperInvariant(), out var ufFav))
            throw new InvalidOperationException("Informe a UF favorecida da GNRE.");

        var dados = new TDadosGNRE
        {
            Versao = "2.00",
            UfFavorecida = ufFav,
            TipoGNRE = (TipoGuiaGNRE)e.TipoGuia,
            ContribuinteEmitente = new Unimake.Business.DFe.Xml.GNRE.ContribuinteEmitente
            {
                Identificacao = MontarId(e.EmitCnpj, e.EmitCpf, e.EmitIe),
                RazaoSocial = e.EmitRazao,
                Endereco = Nz(e.EmitEndereco),
                Municipio = MunGnre(e.EmitMunicipio),
                UF = Enum.TryParse<UFBrasil>((e.EmitUf ?? "").Trim().ToUpperInvariant(), out var uu) ? uu : null,
                CEP = So(e.EmitCep),
                Telefone = So(e.EmitTelefone)
            },
            ItensGNRE = new ItensGNRE { Item = new System.Collections.Generic.List<Unimake.Business.DFe.Xml.GNRE.Item>() },
            DataPagamento = e.DataPagamento
        };

        // The guide total is the sum of each item's own Total, not of the Valor entries added
        // below.
        decimal total = 0m;
        foreach (GnreItemEmissao it in e.Itens)
        {
            var item = new Unimake.Business.DFe.Xml.GNRE.Item
            {
                Receita = it.Receita,
                DetalhamentoReceita = Nz(it.DetalhamentoReceita),
                Produto = Nz(it.Produto),
                DataVencimento = it.DataVencimento,
                Valor = new System.Collections.Generic.List<Unimake.Business.DFe.Xml.GNRE.Valor>()
            };
            if (!string.IsNullOrWhiteSpace(it.DocOrigemValor))
                item.DocumentoOrigem = new Unimake.Business.DFe.Xml.GNRE.DocumentoOrigem
                {
                    Tipo = it.DocOrigemTipo,
                    Value = it.DocOrigemValor.Trim()
                };
            // The reference group is emitted only if at least one part is present. A month outside
            // 1 to 12 is dropped to null instead of being rejected.
            if (it.Periodo != null || it.Mes != null || !string.IsNullOrWhiteSpace(it.Ano) || !string.IsNullOrWhiteSpace(it.Parcela))
                item.Referencia = new Unimake.Business.DFe.Xml.GNRE.Referencia
                {
                    Periodo = it.Periodo,
                    Mes = it.Mes is >= 1 and <= 12 ? (Meses?)it.Mes.Value : null,
                    Ano = Nz(it.Ano),
                    Parcela = Nz(it.Parcela)
                };

            // The principal value is always added, even when it is zero. FECP, fine, interest and
            // adjustment are added only when positive.
            item.Valor.Add(NovoValor(Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo.ValorPrincipal, it.ValorPrincipal));
            if (it.ValorFecp > 0) item.Valor.Add(NovoValor(Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo.FECP, it.ValorFecp));
            if (it.ValorMulta > 0) item.Valor.Add(NovoValor(Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo.Multa, it.ValorMulta));
            if (it.ValorJuros > 0) item.Valor.Add(NovoValor(Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo.Juros, it.ValorJuros));
            if (it.ValorAtualizacao > 0) item.Valor.Add(NovoValor(Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo.Atualizacao, it.ValorAtualizacao));

            // Blank extra fields are skipped, at most the first three non-blank ones are kept, and
            // their values are trimmed. If none remain, no group is emitted.
            if (it.CamposExtras is { Count: > 0 })
            {
                var extras = it.CamposExtras.Where(c => !string.IsNullOrWhiteSpace(c.Valor))
                    .Take(3)
                    .Select(c => new Unimake.Business.DFe.Xml.GNRE.CampoExtra { Codigo = c.Codigo, Valor = c.Valor.Trim() })
                    .ToList();
                if (extras.Count > 0) item.CamposExtras = new CamposExtras { CampoExtra = extras };
            }

            // The recipient group is created only when a CNPJ, CPF or name is present, using the
            // same normalization rules as MontarId.
            if (TemDoc(it.DestCnpj, it.DestCpf) || !string.IsNullOrWhiteSpace(it.DestRazao))
                item.ContribuinteDestinatario = new Unimake.Business.DFe.Xml.GNRE.ContribuinteDestinatario
                {
                    Identificacao = MontarId(it.DestCnpj, it.DestCpf, it.DestIe),
                    RazaoSocial = Nz(it.DestRazao),
                    Municipio = MunGnre(it.DestMunicipio)
                };
            if (!string.IsNullOrWhiteSpace(it.Convenio)) item.Convenio = it.Convenio.Trim();

            dados.ItensGNRE.Item.Add(item);
            total += it.Total;
        }
        // The decimal total is converted to double here, and NovoValor does the same for each
        // value.
        dados.ValorGNRE = (double)total;

        return new TLoteGNRE
        {
            Versao = "2.00",
            Guias = new Guias { TDadosGNRE = new System.Collections.Generic.List<TDadosGNRE> { dados } }
        };
    }

    private static Unimake.Business.DFe.Xml.GNRE.Valor NovoValor(
        Unimake.Business.DFe.Xml.GNRE.Valor.ItemValorTipo tipo, decimal v) =>
        new() { Tipo = tipo, ValorOriginal = (double)v };

    /// <summary>
    /// A normalized CNPJ takes precedence, and the CPF is used only when the CNPJ is empty. The IE
    /// is set independently whenever it has digits.
    /// </summary>
    private static Unimake.Business.DFe.Xml.GNRE.Identificacao MontarId(string cnpj, string cpf, string ie)
    {
        var id = new Unimake.Business.DFe.Xml.GNRE.Identificacao();
        string c = Documentos.Normalizar(cnpj);
        if (c.Length > 0) id.CNPJ = c;
        else
        {
            string f = So(cpf);
            if (f.Length > 0) id.CPF = f;
        }
        string i = So(ie);
        if (i.Length > 0) id.IE = i;
        return id;
    }
    private static bool TemDoc(string cnpj, string cpf) => Documentos.Normalizar(cnpj).Length > 0 || So(cpf).Length > 0;
    private static string So(string s) => Documentos.SoDigitos(s);
    /// <summary>
    /// Blank input becomes null so the element is treated as absent; any other value is trimmed.
    /// </summary>
    private static string? Nz(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Código do município no formato da GNRE (até 5 dígitos), obtido a partir do código IBGE.
    /// </summary>
    private static string? MunGnre(string codIbge)
    {
        // Examples: "3550308" gives "50308", a six-digit "355030" gives "55030", and fewer than
        // five digits or an empty value give null.
        string s = So(codIbge);
        if (s.Length == 7) return s[2..]; // tabela IBGE de município: 2 dígitos de UF + 5 do município
        if (s.Length == 5) return s;      // já no formato GNRE
        return s.Length > 5 ? s[^5..] : null; // último recurso: aproveita os 5 últimos dígitos
    }
}
}
