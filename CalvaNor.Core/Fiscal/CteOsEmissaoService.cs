/*
 * Builds a CT-e OS document (model 67, layout 4.00) from a CteOsEmissao, using the issuer company
 * and its configuration. It either serializes the document to XML or sends it through Unimake's
 * Autorizacao. MontarXml and Emitir both call MontarOs, so the document that is previewed and the
 * one that is sent are built the same way. Small helpers clean input by keeping only digits,
 * collapsing whitespace, truncating text and parsing the UF. IndIETomador is used for both
 * Ide.IndIEToma and the tomador IE, so the two values always agree.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.CTeOS;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.CTeOS;
using CTeOS = Unimake.Business.DFe.Xml.CTeOS.CTeOS;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Fiscal;

/// <summary>CT-e OS (modelo 67), leiaute 4.00.</summary>
public sealed class CteOsEmissaoService
{
    /// <summary>
    /// Replaces the tomador name whenever the configured environment is homologation.
    /// </summary>
    private const string TesteHomolog = "CTE EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
    private readonly Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;
    /// <summary>
    /// Optional IBS/CBS settings, passed to IbsCbsBuilder.Montar together with the total value;
    /// null is accepted.
    /// </summary>
    private readonly IbsCbsOpcoes? _ibs;

    public CteOsEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg, IbsCbsOpcoes? ibs = null)
    {
        _emit = emit; _cfg = cfg; _ibs = ibs;
    }

    /// <summary>
    /// Only serializes the built document and sends nothing.
    /// </summary>
    public XmlDocument MontarXml(CteOsEmissao e) =>
        XMLUtility.Serializar<CTeOS>(MontarOs(e))!;

    public CteEmissaoResultado Emitir(CteOsEmissao e)
    {
        // A new document and a new Unimake configuration for TipoDFe.CTeOS are built on each call,
        // so Emitir keeps no state between emissions.
        var autorizacao = new Autorizacao(MontarOs(e), UnimakeConfig.Montar(_cfg, TipoDFe.CTeOS));
        autorizacao.Executar();

        var ret    = autorizacao.Result;
        var protCte= ret?.ProtCTe?.InfProt;
        // Values from the protocol take priority, and the batch-level return is the fallback; with
        // neither, the status is 0 and the texts are empty.
        var cStat  = protCte?.CStat ?? ret?.CStat ?? 0;
        var xMotivo= protCte?.XMotivo ?? ret?.XMotivo ?? "";
        var chCte  = protCte?.ChCTe ?? "";
        var nProt  = protCte?.NProt ?? "";
        // Only status 100 counts as authorized.
        var ok     = cStat == 100;
        var xml    = "";
        // The processed XML is filled only when the CT-e is authorized and at least one result
        // exists; the first result is used.
        if (ok && autorizacao.CteOSProcResults.Count > 0)
            xml = autorizacao.CteOSProcResults.Values.First().GerarXML().OuterXml;

        // The signed XML is returned even on rejection, so it can be inspected, and is empty when
        // none exists.
        return new CteEmissaoResultado(ok, cStat, xMotivo, chCte, nProt, xml,
            autorizacao.ConteudoXMLAssinado?.OuterXml ?? "");
    }

    // ── montagem ─────────────────────────────────────────────────────────────

    private CTeOS MontarOs(CteOsEmissao e)
    {
        var ufEmit = Uf(_emit.Uf);
        // Code 6 means transport of people and 7 means transport of valuables; any other value,
        // including 0, falls back to excess baggage.
        var tipoServ = e.TipoServico switch
        {
            6 => TipoServicoCTeOS.TransportePessoas,
            7 => TipoServicoCTeOS.TransporteValores,
            _ => TipoServicoCTeOS.ExcessoBagagem
        };
        var homolog = _cfg.Ambiente == TipoAmbiente.Homologacao;

        // infCTeNorm
        var infNorm = new InfCTeNorm
        {
            InfServico = new InfServico
            {
                XDescServ = Truncar(string.IsNullOrWhiteSpace(e.DescricaoServico) ? e.NaturezaOperacao : e.DescricaoServico, 30),
                InfQ = new InfQ { QCarga = (double)e.Quantidade }
            }
        };

        // infDocRef (chave BP-e ou demais documentos)
        var chBPe = So(e.DocChaveBPe);
        // A 44-digit key, counted after stripping non-digits, takes precedence; otherwise a plain
        // document is referenced only when it has a number, and with neither, InfDocRef stays
        // unset.
        if (chBPe.Length == 44)
            infNorm.InfDocRef = new List<InfDocRef> { new() { ChBPe = chBPe } };
        else if (!string.IsNullOrWhiteSpace(e.DocNumero))
            infNorm.InfDocRef = new List<InfDocRef>
            {
                new() { NDoc = e.DocNumero, Serie = e.DocSerie, DEmi = e.DocData, VDoc = (double)e.DocValor }
            };

        // infModal / rodoOS (omitido no transporte de valores - tipoServ 7)
        if (tipoServ != TipoServicoCTeOS.TransporteValores)
        {
            var rodoOS = new RodoOS();
            // For transport of people, the registration number is reduced to its digits and
            // left-padded to 25 characters, so "123" becomes 22 zeros followed by "123". Otherwise
            // TAF is used when given, and with neither, 25 zeros are sent.
            if (tipoServ == TipoServicoCTeOS.TransportePessoas && !string.IsNullOrWhiteSpace(e.NroRegEstadual))
                rodoOS.NroRegEstadual = So(e.NroRegEstadual).PadLeft(25, '0');   // só p/ transporte de pessoas
            else if (!string.IsNullOrWhiteSpace(e.Taf))
                rodoOS.TAF = So(e.Taf);
            else
                rodoOS.NroRegEstadual = new string('0', 25);

            // The plate has hyphens removed and is upper-cased; its UF falls back to the issuer's
            // UF when blank.
            if (!string.IsNullOrWhiteSpace(e.Placa))
                rodoOS.Veic = new Veic
                {
                    Placa = e.Placa.Replace("-", "").Trim().ToUpperInvariant(),
                    UF = Uf(string.IsNullOrWhiteSpace(e.PlacaUf) ? _emit.Uf : e.PlacaUf)
                };

            if (tipoServ == TipoServicoCTeOS.TransportePessoas)
            {
                // 1 selects eventual chartering and any other value selects continuous; the trip
                // date is set only for eventual chartering that has a date.
                var tipoFret = e.TipoFretamento == 1 ? TipoFretamentoCTeOS.Eventual : TipoFretamentoCTeOS.Continuo;
                var infFret = new InfFretamento { TpFretamento = tipoFret };
                if (tipoFret == TipoFretamentoCTeOS.Eventual && e.DhViagem.HasValue)
                    infFret.DhViagem = new DateTimeOffset(e.DhViagem.Value);
                rodoOS.InfFretamento = infFret;
            }

            infNorm.InfModal = new InfModal { VersaoModal = "4.00", RodoOS = rodoOS };
        }

        // The version "4.00" is set on both the root and infCte. The service always has a single
        // "Frete" component equal to the total value.
        var cte = new CTeOS { Versao = "4.00" };
        // Blank start or end municipality and UF fall back to the issuer's. CRT maps 3 to normal
        // regime, 4 to MEI, 2 to sublimit excess, and anything else to Simples Nacional. INSS info
        // is added when the tomador document has 14 characters or INSS is positive. ICMS is ICMSSN
        // with CST 90 for Simples Nacional, ICMS45 for CST 40/41/51, and otherwise ICMS90.
        cte.InfCTe = new InfCTe
        {
            Versao = "4.00",
            Ide = new Ide
            {
                CUF = ufEmit,
                CFOP = e.Cfop,
                NatOp = Truncar(e.NaturezaOperacao, 60),
                Mod = ModeloDFe.CTeOS,
                Serie = e.Serie,
                NCT = e.Numero,
                DhEmi = new DateTimeOffset(e.DataEmissao),
                TpImp = FormatoImpressaoDACTE.NormalRetrato,
                TpEmis = _cfg.TipoEmissao,
                TpAmb = _cfg.Ambiente,
                TpCTe = TipoCTe.Normal,
                ProcEmi = ProcessoEmissao.AplicativoContribuinte,
                VerProc = "CalvaNor 1.0",
                CMunEnv = _emit.CodigoMunicipio,
                XMunEnv = _emit.Municipio,
                UFEnv = ufEmit,
                Modal = ModalidadeTransporteCTe.Rodoviario,
                TpServ = tipoServ,
                IndIEToma = (IndicadorIEDestinatario)IndIETomador(e),
                CMunIni = Nz(e.CodMunIni, _emit.CodigoMunicipio),
                XMunIni = Nz(e.MunIni, _emit.Municipio),
                UFIni = Uf(Nz(e.UfIni, _emit.Uf)),
                CMunFim = Nz(e.CodMunFim, _emit.CodigoMunicipio),
                XMunFim = Nz(e.MunFim, _emit.Municipio),
                UFFim = Uf(Nz(e.UfFim, _emit.Uf))
            },
            Emit = new Emit
            {
                CNPJ = Doc(_emit.Cnpj),
                IE = So(_emit.InscricaoEstadual),
                XNome = Truncar(_emit.RazaoSocial, 60),
                XFant = string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? null : Truncar(_emit.NomeFantasia, 60),
                CRT = _emit.RegimeTributario switch
                {
                    3 => CRT.RegimeNormal,
                    4 => CRT.SimplesNacionalMEI,
                    2 => CRT.SimplesNacionalExcessoSublimite,
                    _ => CRT.SimplesNacional
                },
                EnderEmit = new EnderEmit
                {
                    XLgr = _emit.Logradouro,
                    Nro = string.IsNullOrWhiteSpace(_emit.Numero) ? "S/N" : _emit.Numero,
                    XBairro = _emit.Bairro,
                    CMun = Int(_emit.CodigoMunicipio),
                    XMun = _emit.Municipio,
                    CEP = So(_emit.Cep),
                    UF = ufEmit,
                    Fone = So(_emit.Telefone)
                }
            },
            Toma = MontarToma(e, homolog),
            VPrest = new VPrest
            {
                VTPrest = (double)e.ValorTotal,
                VRec = (double)e.ValorReceber,
                Comp = new List<Comp>
                {
                    new() { XNome = "Frete", VComp = (double)e.ValorTotal }
                }
            },
            InfCTeNorm = infNorm,
            Imp = new Imp
            {
                // Simples Nacional: ICMSSN; Regime Normal: CST 40, 41 e 51 no ICMS45 (sem valores), os demais como 90
                ICMS = e.SimplesNacional ? new ICMS
                {
                    ICMSSN = new ICMSSN
                    {
                        CST = "90",
                        IndSN = SimNao.Sim
                    }
                } : e.IcmsCst is "40" or "41" or "51" ? new ICMS { ICMS45 = new ICMS45 { CST = e.IcmsCst } }
                  : new ICMS { ICMS90 = new ICMS90 { CST = "90" } },
                InfTribFed = Doc(e.TomadorDoc).Length == 14 || e.ValorInss > 0
                    ? new InfTribFed { VINSS = (double)e.ValorInss } : null,
                IBSCBS = IbsCbsBuilder.Montar(_ibs, e.ValorTotal),
                VTotDFe = (double)e.ValorTotal
            }
        };

        // Simples Nacional issuers get a fixed note for the tax authority about ICMS credit.
        if (e.SimplesNacional)
            cte.InfCTe.Imp.InfAdFisco =
                "Documento emitido por ME ou EPP optante pelo Simples Nacional; Não gera direito a crédito fiscal de ICMS.";

        // Observations are whitespace-collapsed and capped at 2000 characters.
        if (!string.IsNullOrWhiteSpace(e.Observacoes))
            cte.InfCTe.Compl = new Compl { XObs = Truncar(e.Observacoes, 2000) };

        return cte;
    }

    /// <summary>indIEToma: 1 = contribuinte (com IE), 2 = isento de IE, 9 = não contribuinte.
    /// Só declara contribuinte quando a IE do tomador tem dígitos.</summary>
    public static int IndIETomador(CteOsEmissao e)
    {
        // An explicit TomadorIndIE of 1, 2 or 9 wins. Otherwise digits in the IE give 1, a value
        // starting with "ISENT" gives 2, and anything else gives 9. For example, TomadorIndIE 0
        // with "Isento" gives 2.
        var ie = (e.TomadorIe ?? "").Trim();
        var isento = ie.StartsWith("ISENT", StringComparison.OrdinalIgnoreCase);
        var temDigitos = So(ie).Length > 0;
        var ind = e.TomadorIndIE is >= 1 and <= 2 or 9 ? e.TomadorIndIE : temDigitos ? 1 : isento ? 2 : 9;
        // Example: TomadorIndIE 1 with a blank IE is downgraded to 9, or to 2 if the text says
        // exempt.
        if (ind == 1 && !temDigitos)   // não pode declarar "contribuinte" sem a IE de fato
            ind = isento ? 2 : 9;
        return ind switch { 1 => 1, 2 => 2, _ => 9 };
    }

    private Toma MontarToma(CteOsEmissao e, bool homolog)
    {
        var doc = Doc(e.TomadorDoc);
        // IE holds the digits for 1, the text "ISENTO" for 2, and is omitted for 9. Country is
        // fixed to Brazil.
        var toma = new Toma
        {
            IE = IndIETomador(e) switch { 1 => So(e.TomadorIe), 2 => "ISENTO", _ => null },
            XNome = homolog ? TesteHomolog : Truncar(e.TomadorNome, 60),
            Fone = string.IsNullOrWhiteSpace(e.TomadorFone) ? null : So(e.TomadorFone),
            Email = string.IsNullOrWhiteSpace(e.TomadorEmail) ? null : e.TomadorEmail,
            EnderToma = new EnderToma
            {
                XLgr = e.TomLogradouro,
                Nro = string.IsNullOrWhiteSpace(e.TomNumero) ? "S/N" : e.TomNumero,
                XBairro = e.TomBairro,
                CMun = Int(e.TomCodMun),
                XMun = e.TomMun,
                CEP = So(e.TomCep),
                UF = Uf(e.TomUf),
                CPais = 1058,
                XPais = "BRASIL"
            }
        };

        // CNPJ is set for 14 characters and CPF for 11; any other length leaves both empty.
        if (doc.Length == 14) toma.CNPJ = doc;
        else if (doc.Length == 11) toma.CPF = doc;

        return toma;
    }

    /// <summary>
    /// A blank or unrecognized UF falls back to PA.
    /// </summary>
    private static UFBrasil Uf(string? uf) =>
        System.Enum.TryParse<UFBrasil>((uf ?? "").Trim().ToUpperInvariant(), out var v) ? v : UFBrasil.PA;

    /// <summary>
    /// Keeps only digit characters; null gives an empty string.
    /// </summary>
    private static string So(string? s) => new(((s ?? "")).Where(char.IsDigit).ToArray());
    private static string Doc(string? s) => CalvaNor.Core.Utils.Documentos.Normalizar(s);
    /// <summary>
    /// Non-numeric text or a value too large for int gives 0.
    /// </summary>
    private static int Int(string? s) => int.TryParse(So(s), out var n) ? n : 0;
    private static string Nz(string? a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Collapses whitespace runs to one space, trims, and then cuts to max. For example, "  a   b "
    /// with max 2 becomes "a b", then "a ", and finally "a".
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
        return s.Length <= max ? s : s[..max].TrimEnd();
    }
}
