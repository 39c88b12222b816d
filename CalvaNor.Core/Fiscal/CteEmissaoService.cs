/*
 * Builds a road-modal CT-e 4.00 object from a CteEmissao, optionally serializes it, and transmits
 * it synchronously through the Unimake library. MontarCte is the core: it fills the
 * identification, parties, values, taxes and cargo, then, depending on TipoCte, attaches
 * referenced documents and billing or a Complementar/Substituição reference block, and finally
 * adds delivery date, fiscal notes and homologation name masking. Emitir and EmitirDeXml both end
 * in Transmitir, which reads the authorization status and packs the result. The small static
 * helpers at the end normalize text, digits, UFs and enum codes for every builder.
 */
using System.Linq;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.CTe;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.CTe;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Fiscal;

/// <summary>Monta o CTe (Unimake) a partir do CteEmissao e o transmite.</summary>
public sealed class CteEmissaoService
{
    /// <summary>
    /// Issuer data used for the emit group, for the ide UF and for nothing per-call; shared by
    /// every emission made with this instance.
    /// </summary>
    private readonly Empresa _emit;
    /// <summary>
    /// Company settings that supply ambiente and tipo de emissão for the XML and the configuration
    /// passed to the Unimake services.
    /// </summary>
    private readonly ConfiguracaoEmpresa _cfg;
    /// <summary>
    /// Optional IBS/CBS options; passed as is, possibly null, to IbsCbsBuilder for the IBSCBS group
    /// and vTotDFe.
    /// </summary>
    private readonly IbsCbsOpcoes? _ibs;

    public CteEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg, IbsCbsOpcoes? ibs = null)
    {
        _ibs = ibs;
        _emit = emit;
        _cfg = cfg;
    }

    /// <summary>Só monta o XML (sem assinar/transmitir) — útil para testes.</summary>
    public System.Xml.XmlDocument MontarXml(CteEmissao e) => XMLUtility.Serializar(MontarCte(e));

    /// <summary>
    /// Builds the CT-e and a fresh Unimake CT-e configuration on each call, then sends both to the
    /// synchronous authorization service.
    /// </summary>
    public CteEmissaoResultado Emitir(CteEmissao e)
    {
        var cte = MontarCte(e);
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.CTe);
        return Transmitir(new AutorizacaoSinc(cte, cfg));
    }

    /// <summary>Transmite um CT-e já montado em XML (cte.xml puro, sem enviCTe).</summary>
    public CteEmissaoResultado EmitirDeXml(string xml)
    {
        // Same path as Emitir, but the caller supplies the XML text, so none of the MontarCte
        // rules run.
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.CTe);
        return Transmitir(new AutorizacaoSinc(xml, cfg));
    }

    /// <summary>
    /// Executes the request and reduces the reply to one result; cStat and xMotivo start from the
    /// batch reply and are replaced by the protocol values when protCTe/infProt exists.
    /// </summary>
    private CteEmissaoResultado Transmitir(AutorizacaoSinc servico)
    {
        servico.Executar();
        var ret = servico.Result;
        int cStat = ret.CStat;
        string xMotivo = ret.XMotivo ?? "";
        string chave = "", nProt = "";
        var inf = ret.ProtCTe?.InfProt;
        // xMotivo keeps the batch text when infProt has none, and chave and nProt stay empty when
        // infProt is absent.
        if (inf != null) { cStat = inf.CStat; xMotivo = inf.XMotivo ?? xMotivo; chave = inf.ChCTe ?? ""; nProt = inf.NProt ?? ""; }
        // Only status 100 counts as success; any other code, including batch-level codes, yields
        // ok=false.
        bool ok = cStat == 100;
        // The processed cteProc XML is taken from the first entry only when authorized and at
        // least one result exists; otherwise it is an empty string.
        string cteProcXml = ok && servico.CteProcResults.Count > 0
            ? servico.CteProcResults.Values.First().GerarXML().OuterXml : "";
        // The signed XML that was sent is returned even on rejection, or empty when the service
        // exposes none.
        string enviado = servico.ConteudoXMLAssinado?.OuterXml ?? "";
        return new CteEmissaoResultado(ok, cStat, xMotivo, chave, nProt, cteProcXml, enviado);
    }

    // ---------------------------------------------------------------- montagem

    private Unimake.Business.DFe.Xml.CTe.CTe MontarCte(CteEmissao e)
    {
        // Remetente and destinatário are mandatory; a missing one throws before anything is built.
        var rem = e.Remetente ?? throw new System.InvalidOperationException("Informe o remetente.");
        var dest = e.Destinatario ?? throw new System.InvalidOperationException("Informe o destinatário.");
        // indIEToma é o do tomador (0 remetente, 1 expedidor, 2 recebedor, 3 destinatário, 4 outros)
        var toma = e.Tomador switch { 0 => rem, 1 => e.Expedidor, 2 => e.Recebedor, 4 => e.TomadorOutros, _ => dest } ?? dest;

        var cte = new Unimake.Business.DFe.Xml.CTe.CTe();
        var inf = new InfCTe { Versao = "4.00" };

        // Envio municipality and UF default to the start of the service when blank: with CodMunEnv
        // 0 and MunEnv empty, CMunEnv and XMunEnv become CodMunIni and MunIni. NatOp is cut to 60
        // characters and TpServ is cast straight from the integer TipoServico.
        inf.Ide = new Ide
        {
            CUF = Uf(_emit.Uf), CFOP = e.Cfop, NatOp = Truncar(e.NaturezaOperacao, 60),
            Mod = ModeloDFe.CTe, Serie = e.Serie, NCT = e.Numero,
            DhEmi = new System.DateTimeOffset(e.DataEmissao),
            TpImp = FormatoImpressaoDACTE.NormalRetrato, TpEmis = _cfg.TipoEmissao,
            TpAmb = _cfg.Ambiente, TpCTe = TipoCTe.Normal,
            ProcEmi = ProcessoEmissao.AplicativoContribuinte, VerProc = "CalvaNor 1.0",
            CMunEnv = Nz(e.CodMunEnv, e.CodMunIni), XMunEnv = Nz(e.MunEnv, e.MunIni), UFEnv = Uf(NzUf(e.UfEnv, e.UfIni)),
            Modal = ModalidadeTransporteCTe.Rodoviario,
            TpServ = (TipoServicoCTe)e.TipoServico,
            CMunIni = e.CodMunIni, XMunIni = e.MunIni, UFIni = Uf(e.UfIni),
            CMunFim = e.CodMunFim, XMunFim = e.MunFim, UFFim = Uf(e.UfFim),
            Retira = SimNao.Sim, IndIEToma = MapIndIE(toma.IndicadorIE),
        };

        inf.Emit = MontarEmit();
        inf.Rem = MontarRem(rem);
        inf.Dest = MontarDest(dest);

        // VPrest / Comp
        inf.VPrest = new VPrest
        {
            VTPrest = (double)e.ValorTotalPrestacao, VRec = (double)e.ValorReceber,
            Comp = e.Componentes.Count > 0
                ? e.Componentes.Select(c => new Comp { XNome = Truncar(c.Nome, 15), VComp = (double)c.Valor }).ToList()
                : new System.Collections.Generic.List<Comp> { new Comp { XNome = "Frete", VComp = (double)e.ValorTotalPrestacao } },
        };

        // Imp combines ICMS from the CST rules below with IBS/CBS and vTotDFe from the reform
        // builder; infAdFisco is added later only if there are notes.
        inf.Imp = new Imp
        {
            ICMS = MontarIcms(e),
            IBSCBS = MontarIbsCbs(e),
            VTotDFe = TotalDFeReforma(e),
        };

        // The normal-CT-e block is always created here, with cargo quantities and the RNTRC
        // sanitized to 8 digits or ISENTO; a Complementar later removes it.
        inf.InfCTeNorm = new InfCTeNorm
        {
            InfCarga = new InfCarga
            {
                VCarga = (double)e.ValorCarga,
                ProPred = Truncar(e.ProdutoPredominante, 30),
                XOutCat = string.IsNullOrWhiteSpace(e.OutrasCaracteristicasCarga) ? null : Truncar(e.OutrasCaracteristicasCarga, 30),
                InfQ = MontarInfQ(e),
            },
            InfModal = new InfModal
            {
                VersaoModal = "4.00",
                Rodo = new Rodo { RNTRC = NormalizarRntrc(e.Rntrc) },
            },
        };

        // Everything below works on cte.InfCTe, so it has to be attached before the tomador,
        // reference and document steps run.
        cte.InfCTe = inf;

        // Toma
        if (e.Tomador == 4 && e.TomadorOutros != null) cte.InfCTe.Ide.Toma4 = MontarToma4(e.TomadorOutros);
        else cte.InfCTe.Ide.Toma3 = new Toma3 { Toma = (TomadorServicoCTe)System.Math.Min(e.Tomador, 3) };

        if (e.Globalizado) cte.InfCTe.Ide.IndGlobalizado = SimNao.Sim;

        // Non-zero TipoCte goes to AplicarTipoCte, which throws for 2 and for a bad key, drops
        // documents and billing for 1, and adds them after the substitution block for 3. Any other
        // value only gets the key check, with no documents, billing, expedidor or recebedor.
        if (e.TipoCte != 0)
            AplicarTipoCte(cte, e);   // Complementar/Substituição referencia CT-e.
        else { AplicarDocumentos(cte, e); AplicarCobranca(cte, e); }

        // Expedidor and recebedor groups are added only to a normal CT-e.
        if (e.TipoCte == 0)
        {
            if (e.Expedidor != null) cte.InfCTe.Exped = MontarExped(e.Expedidor);
            if (e.Recebedor != null) cte.InfCTe.Receb = MontarReceb(e.Recebedor);
        }

        if (e.PrevisaoEntrega.HasValue)
        {
            var d = e.PrevisaoEntrega.Value;
            // Compl is created on demand because this is the only place in this class that fills
            // it.
            cte.InfCTe.Compl ??= new Unimake.Business.DFe.Xml.CTe.Compl();
            cte.InfCTe.Compl.Entrega = new Entrega
            {
                ComData = new ComData { TpPer = TipoPeriodoEntregaCTe.NaData, DProg = d.Date },
                SemHora = new SemHora { TpHor = TipoHoraEntregaCTe.Sem },
            };
        }

        // Observações → infAdFisco.
        var partesObs = new System.Collections.Generic.List<string>();
        // Notes are joined with single spaces; Truncar also collapses line breaks inside
        // Observacoes, and the total is cut to 2000 characters.
        if (e.SimplesNacional) partesObs.Add("Documento emitido por ME ou EPP optante pelo Simples Nacional; Não gera direito a crédito fiscal de ICMS.");
        if (!string.IsNullOrWhiteSpace(e.FormaPagamento)) partesObs.Add("Frete " + e.FormaPagamento + ".");
        if (!string.IsNullOrWhiteSpace(e.Observacoes)) partesObs.Add(e.Observacoes.Trim());
        if (partesObs.Count > 0) cte.InfCTe.Imp.InfAdFisco = Truncar(string.Join(" ", partesObs), 2000);

        // Runs after every party group exists, so each name that was built, including Toma4, Exped
        // and Receb, is replaced by the homologation notice.
        if (_cfg.Ambiente == TipoAmbiente.Homologacao)
        {
            const string aviso = "CTE EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
            if (cte.InfCTe.Rem != null) cte.InfCTe.Rem.XNome = aviso;
            if (cte.InfCTe.Dest != null) cte.InfCTe.Dest.XNome = aviso;
            if (cte.InfCTe.Ide.Toma4 != null) cte.InfCTe.Ide.Toma4!.XNome = aviso;
            if (cte.InfCTe.Exped != null) cte.InfCTe.Exped.XNome = aviso;
            if (cte.InfCTe.Receb != null) cte.InfCTe.Receb.XNome = aviso;
        }
        return cte;
    }

    /// <summary>Cabeçalho de referência do CT-e Complementar/Substituição (CT-e 4.0): tpCTe=1 + infCteComp /
    /// tpCTe=3 + infCteSub. O Complementar não leva documentos nem Cobr.</summary>
    private void AplicarTipoCte(Unimake.Business.DFe.Xml.CTe.CTe cte, CteEmissao e)
    {
        // The referenced key is reduced to digits, so punctuated or spaced input is accepted, but
        // anything other than 44 digits throws.
        string chCTe = new string((e.ChaveReferenciada ?? "").Where(char.IsDigit).ToArray());
        if (chCTe.Length != 44) throw new System.InvalidOperationException("Informe a chave (44 dígitos) do CT-e referenciado.");

        switch (e.TipoCte)
        {
            // Complementar carries only infCteComp; setting InfCTeNorm to null also means no
            // documents or billing are attached.
            case 1: // Complementar
                cte.InfCTe.Ide.TpCTe = TipoCTe.Complementar;           // 1
                cte.InfCTe.InfCTeNorm = null!;
                cte.InfCTe.InfCteComp = new InfCteComp { ChCTe = chCTe };
                break;

            case 2: // Anulação — descontinuado no CT-e 4.00
                throw new System.InvalidOperationException("O CT-e de Anulação (tpCTe=2) foi descontinuado no CT-e 4.00. Para corrigir valores/participantes, o tomador registra o evento \"Prestação de Serviço em Desacordo\" e você emite um CT-e de Substituição.");

            // Substituição keeps the normal block; RefCteAnu is set only when ChaveAnulacao yields
            // exactly 44 digits, otherwise null.
            case 3: // Substituição
                cte.InfCTe.Ide.TpCTe = TipoCTe.Substituto;             // 3
                string refAnu = new string((e.ChaveAnulacao ?? "").Where(char.IsDigit).ToArray());
                cte.InfCTe.InfCTeNorm!.InfCteSub = new InfCteSub
                {
                    ChCte = chCTe,
                    RefCteAnu = refAnu.Length == 44 ? refAnu : null!,
                    IndAlteraToma = e.AlteraTomador ? SimNao.Sim : SimNao.Nao,
                };
                // Documents and billing are added after InfCteSub so they land in the same
                // InfCTeNorm; AplicarDocumentos can still overwrite TpCTe and InfCteSub from
                // document entries.
                AplicarDocumentos(cte, e);
                AplicarCobranca(cte, e);
                break;
        }
    }

    /// <summary>
    /// Turns the document list into infDoc, docAnt and reference groups inside InfCTeNorm; it needs
    /// InfCTeNorm to be non-null.
    /// </summary>
    private void AplicarDocumentos(Unimake.Business.DFe.Xml.CTe.CTe cte, CteEmissao e)
    {
        // Loose NF-e keys are merged into a copy of Documentos, skipping any whose digits match an
        // NF-e already in the list; as the list grows, a key repeated in ChavesNFe is added once.
        var docs = new System.Collections.Generic.List<DocRef>(e.Documentos);
        foreach (var ch in e.ChavesNFe.Where(c => !string.IsNullOrWhiteSpace(c)))
            if (!docs.Any(d => d.Tipo == TipoDocRef.NFe && SoDigitos(d.Chave) == SoDigitos(ch)))
                docs.Add(new DocRef { Tipo = TipoDocRef.NFe, Chave = ch });
        // With no documents at all, InfDoc, DocAnt and the references are left unset.
        if (docs.Count == 0) return;

        // Every document group below is written into this normal-CT-e block, which must already be
        // attached to the CT-e.
        var norm = cte.InfCTe.InfCTeNorm;

        // infDoc: NF-e / NF modelo 1-1A / Outros
        var nfes = docs.Where(d => d.Tipo == TipoDocRef.NFe)
            .Select(d => new InfNFe { Chave = SoDigitos(d.Chave) })
            .Where(x => x.Chave.Length == 44).ToList();
        // NF-e entries whose keys do not reduce to 44 digits are dropped; NF and Outros entries
        // are kept without such a check.
        var nfs = docs.Where(d => d.Tipo == TipoDocRef.NF)
            .Select(MontarInfNF).ToList();
        var outros = docs.Where(d => d.Tipo == TipoDocRef.Outros)
            .Select(MontarInfOutros).ToList();
        // InfDoc is created only when at least one list has items, and each empty list stays null.
        if (nfes.Count > 0 || nfs.Count > 0 || outros.Count > 0)
        {
            norm.InfDoc = new InfDoc();
            if (nfes.Count > 0) norm.InfDoc.InfNFe = nfes;
            if (nfs.Count > 0) norm.InfDoc.InfNF = nfs;
            if (outros.Count > 0) norm.InfDoc.InfOutros = outros;
        }

        // documentos de transporte anteriores
        var anteriores = docs.Where(d => d.Tipo is TipoDocRef.TransporteEletronico or TipoDocRef.TransportePapel).ToList();
        if (anteriores.Count > 0)
        {
            // Previous transport documents are grouped by issuer document, IE, UF and name,
            // producing one EmiDocAnt per distinct issuer.
            norm.DocAnt = new DocAnt
            {
                EmiDocAnt = anteriores
                    .GroupBy(d => (doc: Doc(d.EmiDoc), ie: d.EmiIe ?? "", uf: d.EmiUf ?? "", nome: d.EmiNome ?? ""))
                    .Select(g => MontarEmiDocAnt(g.ToList())).ToList()
            };
        }

        // ref. CT-e Complementar (tpCTe=1) ou Substituição (tpCTe=3)
        var comp = docs.FirstOrDefault(d => d.Tipo == TipoDocRef.CteComplementado && SoDigitos(d.Chave).Length == 44);
        // The first CteComplementado entry with a 44-digit key sets TpCTe to Complementar;
        // documents and InfCTeNorm are kept in this path.
        if (comp != null)
        {
            cte.InfCTe.Ide.TpCTe = TipoCTe.Complementar;
            cte.InfCTe.InfCteComp = new InfCteComp { ChCTe = SoDigitos(comp.Chave) };
        }
        var sub = docs.FirstOrDefault(d => d.Tipo == TipoDocRef.CteSubstituicao && SoDigitos(d.Chave).Length == 44);
        // Applied after the complementar check, so when both kinds are present TpCTe ends as
        // Substituto.
        if (sub != null)
        {
            cte.InfCTe.Ide.TpCTe = TipoCTe.Substituto;
            string refAnu = SoDigitos(sub.ChaveAnulacao);
            norm.InfCteSub = new InfCteSub
            {
                ChCte = SoDigitos(sub.Chave),
                RefCteAnu = refAnu.Length == 44 ? refAnu : null!,
                IndAlteraToma = sub.AlteraTomador ? SimNao.Sim : SimNao.Nao,
            };
        }
    }

    /// <summary>
    /// Simples Nacional ignores every ICMS field and sends ICMSSN with CST 90. Otherwise a blank
    /// CST counts as 00, and decimals are converted to double.
    /// </summary>
    private static ICMS MontarIcms(CteEmissao e)
    {
        if (e.SimplesNacional)
            return new ICMS { ICMSSN = new ICMSSN { CST = "90", IndSN = SimNao.Sim } };

        string cst = string.IsNullOrWhiteSpace(e.IcmsCst) ? "00" : e.IcmsCst;
        double bc = (double)e.IcmsBaseCalculo, aliq = (double)e.IcmsAliquota, vl = (double)e.IcmsValor, red = (double)e.IcmsReducaoBase;
        // CSTs 40, 41 and 51 share ICMS45 and keep their own code; 60 puts base, rate and value
        // into the retained-ST fields; any other code, such as 10, is sent as ICMS90 with CST
        // forced to 90.
        return cst switch
        {
            "00" => new ICMS { ICMS00 = new ICMS00 { CST = "00", VBC = bc, PICMS = aliq, VICMS = vl } },
            "20" => new ICMS { ICMS20 = new ICMS20 { CST = "20", PRedBC = red, VBC = bc, PICMS = aliq, VICMS = vl } },
            "40" or "41" or "51" => new ICMS { ICMS45 = new ICMS45 { CST = cst } },
            "60" => new ICMS { ICMS60 = new ICMS60 { CST = "60", VBCSTRet = bc, PICMSSTRet = aliq, VICMSSTRet = vl } },
            _ => new ICMS { ICMS90 = new ICMS90 { CST = "90", PRedBC = red, VBC = bc, PICMS = aliq, VICMS = vl } },
        };
    }

    /// <summary>Reforma tributária (IBS/CBS): imp/IBSCBS dentro do grupo Imp (CST + alíquotas + vBC).</summary>
    private Unimake.Business.DFe.Xml.CTe.IBSCBS? MontarIbsCbs(CteEmissao e) => IbsCbsBuilder.Montar(_ibs, e.ValorTotalPrestacao);
    /// <summary>
    /// vTotDFe is delegated to IbsCbsBuilder with the same options and total used for the IBSCBS
    /// group.
    /// </summary>
    private double TotalDFeReforma(CteEmissao e) => IbsCbsBuilder.TotalDFe(_ibs, e.ValorTotalPrestacao);

    /// <summary>cobr/fat + cobr/dup (dados da fatura e duplicatas).</summary>
    private static void AplicarCobranca(Unimake.Business.DFe.Xml.CTe.CTe cte, CteEmissao e)
    {
        // A duplicata is kept if it has a number or a positive value; blank zero rows are ignored.
        var dups = e.Duplicatas.Where(d => !string.IsNullOrWhiteSpace(d.Numero) || d.Valor > 0).ToList();
        bool temFat = !string.IsNullOrWhiteSpace(e.FaturaNumero) || e.FaturaValorOriginal > 0;
        // No fatura data and no duplicatas means no cobr group at all.
        if (!temFat && dups.Count == 0) return;

        // Fat and Dup are filled independently, so cobr may carry either one or both.
        var cobr = new Unimake.Business.DFe.Xml.CTe.Cobr();
        if (temFat)
            cobr.Fat = new Fat
            {
                NFat = string.IsNullOrWhiteSpace(e.FaturaNumero) ? null : e.FaturaNumero!.Trim(),
                VOrig = (double)e.FaturaValorOriginal,
                VDesc = (double)e.FaturaDesconto,
                VLiq = (double)(e.FaturaLiquido > 0 ? e.FaturaLiquido : e.FaturaValorOriginal - e.FaturaDesconto)
            };
        // A blank duplicata number becomes null; the value is taken as entered.
        if (dups.Count > 0)
            cobr.Dup = dups.Select(d => new Dup { NDup = string.IsNullOrWhiteSpace(d.Numero) ? null! : d.Numero.Trim(), DVenc = d.Vencimento, VDup = (double)d.Valor }).ToList();
        // Callers only reach here for a normal or substitution CT-e, where InfCTeNorm is present.
        cte.InfCTe.InfCTeNorm.Cobr = cobr;
    }

    /// <summary>Monta um infNF (NF modelo 1/1A): VBC/VICMS/VBCST/VST/VPROD + NCFOP opcional.</summary>
    private static InfNF MontarInfNF(DocRef d) => new InfNF
    {
        NRoma = string.IsNullOrWhiteSpace(d.NumeroRomaneio) ? null : d.NumeroRomaneio,
        NPed = string.IsNullOrWhiteSpace(d.NumeroPedido) ? null : d.NumeroPedido,
        Mod = d.ModeloNF == "04" ? ModeloNF.ModeloNF4 : ModeloNF.ModeloNF1,
        Serie = Nz(d.Serie, "1"),
        NDoc = SoDigitos(d.Numero),
        DEmi = d.Emissao,
        VBC = (double)d.BcIcms,
        VICMS = (double)d.ValorIcms,
        VBCST = (double)d.BcIcmsSt,
        VST = (double)d.ValorIcmsSt,
        VProd = (double)(d.ValorProdutos > 0 ? d.ValorProdutos : d.Valor),
        VNF = (double)d.Valor,
        NCFOP = Nz(SoDigitos(d.Cfop), null),
        NPeso = d.PesoKg > 0 ? (double)d.PesoKg : 0,
    };

    /// <summary>
    /// The document type is clamped to 0..4; the number keeps only digits, or the raw text when it
    /// has none, and the description defaults to "Documento".
    /// </summary>
    private static InfOutros MontarInfOutros(DocRef d) => new InfOutros
    {
        TpDoc = (TipoDocumentoOriginarioCTe)System.Math.Clamp(d.TpDocOutros, 0, 4),
        DescOutros = Nz(d.Descricao, "Documento"),
        NDoc = Nz(SoDigitos(d.Numero), d.Numero ?? ""),
        DEmi = d.Emissao,
        VDocFisc = (double)d.Valor,
    };

    /// <summary>
    /// Receives one issuer group from AplicarDocumentos; the first entry supplies the issuer
    /// fields, so the group must hold at least one document.
    /// </summary>
    private static EmiDocAnt MontarEmiDocAnt(System.Collections.Generic.List<DocRef> docs)
    {
        var first = docs[0];
        var ea = new EmiDocAnt
        {
            IE = string.IsNullOrWhiteSpace(first.EmiIe) ? null : first.EmiIe,
            UF = Uf(first.EmiUf),
            XNome = Nz(first.EmiNome, "Transportador anterior"),
            IdDocAnt = new System.Collections.Generic.List<IdDocAnt>()
        };
        string doc = Doc(first.EmiDoc);
        // An 11-digit document is a CPF, any other non-empty one a CNPJ, and an empty one sets
        // neither.
        if (doc.Length == 11) ea.CPF = doc; else if (doc.Length > 0) ea.CNPJ = doc;

        // Electronic previous documents need a 44-digit key; those without one are dropped.
        var ele = docs.Where(d => d.Tipo == TipoDocRef.TransporteEletronico && SoDigitos(d.Chave).Length == 44)
                      .Select(d => new IdDocAntEle { ChCTe = SoDigitos(d.Chave) }).ToList();
        // Paper types are clamped to 0..6, series defaults to 1 and a blank subseries is omitted.
        var pap = docs.Where(d => d.Tipo == TipoDocRef.TransportePapel).Select(d => new IdDocAntPap
        {
            TpDoc = (Unimake.Business.DFe.Servicos.TipoDocumentoTransporteAnteriorCTe)System.Math.Clamp(d.TpDocPapel, 0, 6),
            Serie = Nz(d.Serie, "1"), Subser = string.IsNullOrWhiteSpace(d.Subserie) ? null : d.Subserie,
            NDoc = SoDigitos(d.Numero), DEmi = d.Emissao,
        }).ToList();

        // Both lists go into a single IdDocAnt; if both are empty it is still added with nothing
        // set.
        var idDocAnt = new IdDocAnt();
        if (ele.Count > 0) idDocAnt.IdDocAntEle = ele;
        if (pap.Count > 0) idDocAnt.IdDocAntPap = pap;
        ea.IdDocAnt.Add(idDocAnt);
        return ea;
    }

    /// <summary>
    /// Fantasy name falls back to the corporate name, and the number to "S/N"; municipality code,
    /// CEP and phone keep only digits.
    /// </summary>
    private Emit MontarEmit() => new Emit
    {
        CNPJ = Doc(_emit.Cnpj), IE = _emit.InscricaoEstadual,
        XNome = Truncar(_emit.RazaoSocial, 60),
        XFant = Truncar(string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? _emit.RazaoSocial : _emit.NomeFantasia, 60),
        CRT = MapCrt(_emit.RegimeTributario),
        EnderEmit = new EnderEmit
        {
            XLgr = Truncar(_emit.Logradouro, 60), Nro = Nz(_emit.Numero, "S/N"),
            XCpl = Truncar(_emit.Complemento, 60), XBairro = Truncar(_emit.Bairro, 60),
            CMun = Int(_emit.CodigoMunicipio), XMun = Truncar(_emit.Municipio, 60),
            CEP = SoDigitos(_emit.Cep), UF = Uf(_emit.Uf),
            Fone = SoDigitos(_emit.Telefone),
        }
    };

    /// <summary>
    /// Rem and the builders below share one pattern: text is normalized and cut to 60, a blank
    /// number becomes "S/N", and country defaults to code 1058 and BRASIL; CPF or CNPJ is set
    /// afterwards by AplicarDoc.
    /// </summary>
    private static Rem MontarRem(Cliente c)
    {
        var r = new Rem
        {
            IE = c.InscricaoEstadual, XNome = Truncar(c.RazaoSocial, 60),
            XFant = string.IsNullOrWhiteSpace(c.Fantasia) ? null : Truncar(c.Fantasia, 60),
            Fone = SoDigitos(c.Telefone), Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderReme = MontarEnderReme(c),
        };
        AplicarDoc(c, doc => r.CNPJ = doc, cpf => r.CPF = cpf);
        return r;
    }

    private static Dest MontarDest(Cliente c)
    {
        var d = new Dest
        {
            IE = c.InscricaoEstadual, XNome = Truncar(c.RazaoSocial, 60),
            Fone = SoDigitos(c.Telefone), Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderDest = MontarEnderDest(c),
        };
        AplicarDoc(c, doc => d.CNPJ = doc, cpf => d.CPF = cpf);
        return d;
    }

    /// <summary>
    /// Tomador "outros" group; its Toma code is always Outros regardless of the incoming Tomador
    /// value.
    /// </summary>
    private static Toma4 MontarToma4(Cliente c)
    {
        var t = new Toma4
        {
            Toma = TomadorServicoCTe.Outros, IE = c.InscricaoEstadual, XNome = Truncar(c.RazaoSocial, 60),
            XFant = string.IsNullOrWhiteSpace(c.Fantasia) ? null : Truncar(c.Fantasia, 60),
            Fone = SoDigitos(c.Telefone), Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderToma = new EnderToma
            {
                XLgr = Truncar(c.Logradouro, 60), Nro = Nz(c.Numero, "S/N"), XCpl = Truncar(c.Complemento, 60),
                XBairro = Truncar(c.Bairro, 60), CMun = Int(c.CodMunicipio), XMun = Truncar(c.Municipio, 60),
                CEP = SoDigitos(c.Cep), UF = Uf(c.Uf), CPais = Int(Nz(c.CodPais, "1058")), XPais = Nz(c.Pais, "BRASIL")
            }
        };
        AplicarDoc(c, doc => t.CNPJ = doc, cpf => t.CPF = cpf);
        return t;
    }

    private static Exped MontarExped(Cliente c)
    {
        var x = new Exped
        {
            IE = c.InscricaoEstadual, XNome = Truncar(c.RazaoSocial, 60), Fone = SoDigitos(c.Telefone),
            Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderExped = new EnderExped
            {
                XLgr = Truncar(c.Logradouro, 60), Nro = Nz(c.Numero, "S/N"), XCpl = Truncar(c.Complemento, 60),
                XBairro = Truncar(c.Bairro, 60), CMun = Int(c.CodMunicipio), XMun = Truncar(c.Municipio, 60),
                CEP = SoDigitos(c.Cep), UF = Uf(c.Uf), CPais = Int(Nz(c.CodPais, "1058")), XPais = Nz(c.Pais, "BRASIL")
            }
        };
        AplicarDoc(c, doc => x.CNPJ = doc, cpf => x.CPF = cpf);
        return x;
    }

    private static Receb MontarReceb(Cliente c)
    {
        var x = new Receb
        {
            IE = c.InscricaoEstadual, XNome = Truncar(c.RazaoSocial, 60), Fone = SoDigitos(c.Telefone),
            Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderReceb = new EnderReceb
            {
                XLgr = Truncar(c.Logradouro, 60), Nro = Nz(c.Numero, "S/N"), XCpl = Truncar(c.Complemento, 60),
                XBairro = Truncar(c.Bairro, 60), CMun = Int(c.CodMunicipio), XMun = Truncar(c.Municipio, 60),
                CEP = SoDigitos(c.Cep), UF = Uf(c.Uf), CPais = Int(Nz(c.CodPais, "1058")), XPais = Nz(c.Pais, "BRASIL")
            }
        };
        AplicarDoc(c, doc => x.CNPJ = doc, cpf => x.CPF = cpf);
        return x;
    }

    private static EnderReme MontarEnderReme(Cliente c) => new()
    {
        XLgr = Truncar(c.Logradouro, 60), Nro = Nz(c.Numero, "S/N"), XCpl = Truncar(c.Complemento, 60),
        XBairro = Truncar(c.Bairro, 60), CMun = Int(c.CodMunicipio), XMun = Truncar(c.Municipio, 60),
        CEP = SoDigitos(c.Cep), UF = Uf(c.Uf), CPais = Int(Nz(c.CodPais, "1058")), XPais = Nz(c.Pais, "BRASIL")
    };

    private static EnderDest MontarEnderDest(Cliente c) => new()
    {
        XLgr = Truncar(c.Logradouro, 60), Nro = Nz(c.Numero, "S/N"), XCpl = Truncar(c.Complemento, 60),
        XBairro = Truncar(c.Bairro, 60), CMun = Int(c.CodMunicipio), XMun = Truncar(c.Municipio, 60),
        CEP = SoDigitos(c.Cep), UF = Uf(c.Uf), CPais = Int(Nz(c.CodPais, "1058")), XPais = Nz(c.Pais, "BRASIL")
    };

    /// <summary>
    /// CPF is chosen when TipoPessoa is "F" or the document has 11 digits, otherwise CNPJ. Example:
    /// "123.456.789-09" normalizes to 11 digits and becomes a CPF even without TipoPessoa.
    /// </summary>
    private static void AplicarDoc(Cliente c, System.Action<string> setCnpj, System.Action<string> setCpf)
    {
        string doc = Doc(c.CpfCnpj);
        if (c.TipoPessoa == "F" || doc.Length == 11) setCpf(doc);
        else setCnpj(doc);
    }

    /// <summary>
    /// Parses the UF name with the case-sensitive Enum.TryParse; null or unknown text gives PA.
    /// </summary>
    private static UFBrasil Uf(string? uf) => System.Enum.TryParse<UFBrasil>(uf, out var u) ? u : UFBrasil.PA;

    /// <summary>
    /// Blank first argument returns the second.
    /// </summary>
    private static string? NzUf(string? a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Whitespace-only input counts as blank; the fallback may itself be null, which leaves
    /// optional XML fields out.
    /// </summary>
    private static string? Nz(string? a, string? fallback) => string.IsNullOrWhiteSpace(a) ? fallback : a;

    /// <summary>
    /// Collapses any whitespace run to one space, trims, then cuts to max and trims again. Example:
    /// "  Rua\n  Central " with max 60 becomes "Rua Central"; null becomes "".
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        s = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();   // XSD proíbe quebras/tab e espaço duplo
        return s.Length <= max ? s : s[..max].TrimEnd();
    }

    /// <summary>
    /// Keeps only digits before parsing; empty input or a value too large for int gives 0.
    /// </summary>
    private static int Int(string? s) => int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var i) ? i : 0;

    private static string SoDigitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Documento (CPF/CNPJ) apenas dígitos, preservando zeros à esquerda.</summary>
    private static string Doc(string? s) => Documentos.Normalizar(s);

    /// <summary>RNTRC do emitente: 8 dígitos ou "ISENTO". Sanitiza na montagem.</summary>
    private static string NormalizarRntrc(string? rntrc)
    {
        var raw = (rntrc ?? "").Trim();
        // ISENTO is accepted in any letter case and returned uppercase.
        if (string.Equals(raw, "ISENTO", System.StringComparison.OrdinalIgnoreCase)) return "ISENTO";
        var digitos = SoDigitos(raw) ?? "";
        // Overlong input first loses leading zeros ("080000000" gives "80000000"), then keeps the
        // last 8 digits: "1234567890" becomes "34567890". Anything under 8 digits returns
        // "ISENTO".
        if (digitos.Length > 8) digitos = digitos.TrimStart('0');   // "080000000" → "80000000"
        if (digitos.Length > 8) digitos = digitos[^8..];
        return digitos.Length == 8 ? digitos : "ISENTO";
    }

    /// <summary>
    /// Client indicator 1 is contributor, 2 exempt, and every other value non-contributor.
    /// </summary>
    private static IndicadorIEDestinatario MapIndIE(int indicadorCliente) => indicadorCliente switch
    {
        1 => IndicadorIEDestinatario.ContribuinteICMS,
        2 => IndicadorIEDestinatario.ContribuinteIsento,
        _ => IndicadorIEDestinatario.NaoContribuinte,
    };

    /// <summary>CRT do emitente: 1 Simples Nacional | 2 Simples — excesso de sublimite de receita bruta | 3 Regime Normal | 4 Simples — MEI.</summary>
    private static CRT MapCrt(int regime) => regime switch
    {
        1 => CRT.SimplesNacional,
        2 => CRT.SimplesNacionalExcessoSublimite,
        3 => CRT.RegimeNormal,
        4 => CRT.SimplesNacionalMEI,
        _ => CRT.SimplesNacional,
    };

    /// <summary>
    /// The first quantity always exists and comes from PesoKg, with "PESO BRUTO" as the default
    /// measure type cut to 20 characters.
    /// </summary>
    private static System.Collections.Generic.List<InfQ> MontarInfQ(CteEmissao e)
    {
        var infQ = new System.Collections.Generic.List<InfQ>
        {
            new InfQ { CUnid = Unidade(e.UnidadeMedida), TpMed = Truncar(string.IsNullOrWhiteSpace(e.TipoMedida) ? "PESO BRUTO" : e.TipoMedida, 20)!, QCarga = (double)e.PesoKg },
        };
        foreach (var m in e.MedidasExtras)
        {
            // Extra measures with zero or negative quantity or no type are skipped.
            if (m.Quantidade <= 0 || string.IsNullOrWhiteSpace(m.TipoMedida)) continue;
            infQ.Add(new InfQ { CUnid = Unidade(m.Unidade), TpMed = Truncar(m.TipoMedida, 20)!, QCarga = (double)m.Quantidade });
        }
        return infQ;
    }

    /// <summary>
    /// Matching is case-insensitive; null or any unlisted unit, including "KG", maps to KG.
    /// </summary>
    private static CodigoUnidadeMedidaCTe Unidade(string? u) => u?.ToUpperInvariant() switch
    {
        "TON" => CodigoUnidadeMedidaCTe.TON,
        "UNIDADE" or "UN" => CodigoUnidadeMedidaCTe.Unidade,
        "LITROS" or "L" => CodigoUnidadeMedidaCTe.Litros,
        "M3" => CodigoUnidadeMedidaCTe.M3,
        "MMBTU" => CodigoUnidadeMedidaCTe.MMBTU,
        _ => CodigoUnidadeMedidaCTe.KG,
    };
}
