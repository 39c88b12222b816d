/*
 * Builds a road-modal MDF-e model from an MdfeEmissao request plus the company's data and
 * configuration, then either serializes it or submits it for synchronous authorization. MontarMdfe
 * is the single builder behind both MontarXml and Emitir. It delegates the ANTT block to
 * MontarAntt and the list of crossed states to PercursoParaXml, which falls back to a
 * breadth-first search over a static state-adjacency graph built once from Arestas. Small static
 * helpers strip digits, normalize documents, enforce field lengths and map request codes to
 * library enums. The emitter and configuration are fixed per instance and are only read.
 */
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.MDFe;
using CalvaNor.Core.Models;
using Unimake.Business.DFe.Xml.MDFe;
using Unimake.Business.DFe.Utility;
using Ide = Unimake.Business.DFe.Xml.MDFe.Ide;

namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Emissão da MDF-e (Manifesto Eletrônico de Documentos Fiscais, Modelo 58), modal rodoviário.
/// Uma UF de origem e uma de destino, veículo de tração, reboques, um condutor e os documentos
/// das cargas (CT-es e NF-es) sob um único manifesto.
/// </summary>
public sealed class MdfeEmissaoService
{
    /// <summary>
    /// Issuer data, read for the emitter block, default vehicle UF, insurer responsibility and
    /// freight payee.
    /// </summary>
    private readonly Empresa _emit;
    /// <summary>
    /// Company configuration, used for environment and emission type in the model and, in Emitir,
    /// for the service configuration.
    /// </summary>
    private readonly ConfiguracaoEmpresa _cfg;

    public MdfeEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// <summary>
    /// Produces the same model Emitir would submit, serialized to XML without contacting SEFAZ, so
    /// the same validation exceptions apply.
    /// </summary>
    public System.Xml.XmlDocument MontarXml(MdfeEmissao e)
        => XMLUtility.Serializar(MontarMdfe(e), null);

    /// <summary>
    /// Autoriza o manifesto na SEFAZ (autorização síncrona). Só é considerado autorizado com cStat 100.
    /// </summary>
    public MdfeEmissaoResultado Emitir(MdfeEmissao e)
    {
        // Building first means a missing vehicle, driver or document list throws before any
        // service configuration or network call.
        var mdfe = MontarMdfe(e);
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.MDFe);
        var servico = new AutorizacaoSinc(mdfe, cfg);
        servico.Executar();
        var ret = servico.Result;
        // The batch-level status is only a fallback; when a protocol is present, its status,
        // reason, key and number replace it.
        var cStat = ret.CStat;
        var xMotivo = ret.XMotivo ?? "";
        var chave = "";
        var protocolo = "";
        var inf = ret.ProtMDFe?.InfProt;
        if (inf != null)
        {
            cStat = inf.CStat;
            // The protocol's reason wins, but a null one keeps the batch reason rather than
            // blanking it.
            xMotivo = inf.XMotivo ?? xMotivo;
            chave = inf.ChMDFe ?? "";
            protocolo = inf.NProt ?? "";
        }
        // Only status 100 counts as authorized; any other code, including one from the protocol,
        // yields autorizada false with the reason kept for display.
        var autorizada = cStat == 100;
        var xmlAut = "";
        // The processed XML (manifest plus protocol) is taken only on authorization, and only the
        // first entry is used since a single manifest is sent.
        if (autorizada && servico.MDFeProcResults.Count > 0)
            xmlAut = servico.MDFeProcResults.Values.First().GerarXML().OuterXml;
        // The signed XML is returned even on rejection, empty when the service produced none.
        return new MdfeEmissaoResultado(autorizada, cStat, xMotivo, chave, protocolo, xmlAut,
            servico.ConteudoXMLAssinado?.OuterXml ?? "");
    }

    /// <summary>
    /// Throws InvalidOperationException when the vehicle or driver is missing or when neither key
    /// list has entries, before any part of the model is built.
    /// </summary>
    private MDFe MontarMdfe(MdfeEmissao e)
    {
        var v = e.Veiculo ?? throw new InvalidOperationException("Informe o veículo de tração.");
        var co = e.Condutor ?? throw new InvalidOperationException("Informe o condutor.");
        if (e.ChavesCte.Count == 0 && e.ChavesNfe.Count == 0)
            throw new InvalidOperationException("Informe ao menos um CT-e ou NF-e para o manifesto.");

        // Codes in the request are translated here with fallbacks: TipoEmitente 2 means own-cargo
        // carrier and any other value means service provider; TipoTransportador 1, 2, 3 map to
        // ETC, TAC, CTC and anything else leaves TpTransp null; any emission type other than
        // Normal is sent as FS-IA contingency.
        var mdfe = new MDFe
        {
            InfMDFe = new InfMDFe
            {
                Versao = "3.00",
                Ide = new Ide
                {
                    CUF = Uf(_emit.Uf),
                    TpAmb = _cfg.Ambiente,
                    TpEmit = e.TipoEmitente == 2 ? TipoEmitenteMDFe.TransportadorCargaPropria : TipoEmitenteMDFe.PrestadorServicoTransporte,
                    TpTransp = e.TipoTransportador switch
                    {
                        1 => TipoTransportadorMDFe.ETC,
                        2 => TipoTransportadorMDFe.TAC,
                        3 => TipoTransportadorMDFe.CTC,
                        _ => null
                    },
                    Mod = ModeloDFe.MDFe,
                    Serie = e.Serie,
                    NMDF = e.Numero,
                    Modal = ModalidadeTransporteMDFe.Rodoviario,
                    DhEmi = new DateTimeOffset(e.DataEmissao),
                    TpEmis = _cfg.TipoEmissao == Unimake.Business.DFe.Servicos.TipoEmissao.Normal
                        ? Unimake.Business.DFe.Servicos.TipoEmissao.Normal : Unimake.Business.DFe.Servicos.TipoEmissao.ContingenciaFSIA,
                    ProcEmi = ProcessoEmissao.AplicativoContribuinte,
                    VerProc = "CalvaNor 1.0",
                    UFIni = Uf(e.UfIni),
                    UFFim = Uf(e.UfFim),
                    InfPercurso = PercursoParaXml(e.Percurso, e.UfIni, e.UfFim),
                    InfMunCarrega = new List<InfMunCarrega> { new InfMunCarrega { CMunCarrega = Long(e.CodMunCarrega), XMunCarrega = e.MunCarrega } },
                    DhIniViagem = new DateTimeOffset(e.DataInicioViagem)
                },
                Emit = new Emit
                {
                    CNPJ = Doc(_emit.Cnpj),
                    IE = _emit.InscricaoEstadual,
                    XNome = _emit.RazaoSocial,
                    XFant = string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? _emit.RazaoSocial : _emit.NomeFantasia,
                    EnderEmit = new EnderEmit
                    {
                        XLgr = _emit.Logradouro,
                        Nro = Nz(_emit.Numero, "S/N"),
                        XBairro = _emit.Bairro,
                        CMun = Int(_emit.CodigoMunicipio),
                        XMun = _emit.Municipio,
                        CEP = So(_emit.Cep),
                        UF = Uf(_emit.Uf),
                        Fone = So(_emit.Telefone),
                        Email = string.IsNullOrWhiteSpace(_emit.Email) ? null : _emit.Email
                    }
                },
                InfModal = new InfModal
                {
                    VersaoModal = "3.00",
                    Rodo = new Rodo
                    {
                        InfANTT = MontarAntt(e),
                        VeicTracao = new VeicTracao
                        {
                            Placa = v.Placa,
                            RENAVAM = string.IsNullOrWhiteSpace(v.Renavam) ? null : v.Renavam,
                            Tara = v.Tara,
                            CapKG = v.CapacidadeKg,
                            CapM3 = v.CapacidadeM3,
                            TpRod = Rodado(v.TipoRodado),
                            TpCar = Carroceria(v.TipoCarroceria),
                            UF = Uf(string.IsNullOrWhiteSpace(v.Uf) ? _emit.Uf : v.Uf),
                            Condutor = new List<Unimake.Business.DFe.Xml.MDFe.Condutor>
                            {
                                new Unimake.Business.DFe.Xml.MDFe.Condutor
                                {
                                    // Exactly one driver is sent; the CPF keeps only its digits,
                                    // so "123.456.789-09" becomes "12345678909".
                                    XNome = co.Nome,
                                    CPF = So(co.Cpf)
                                }
                            }
                        },
                        VeicReboque = e.Reboques.Count > 0 ? e.Reboques.Select(rb => new VeicReboque
                        {
                            Placa = rb.Placa,
                            RENAVAM = string.IsNullOrWhiteSpace(rb.Renavam) ? null : rb.Renavam,
                            Tara = rb.Tara,
                            CapKG = rb.CapacidadeKg,
                            CapM3 = rb.CapacidadeM3,
                            TpCar = Carroceria(rb.TipoCarroceria),
                            UF = Uf(string.IsNullOrWhiteSpace(rb.Uf) ? _emit.Uf : rb.Uf)
                        }).ToList() : null,
                        LacRodo = e.Lacres.Count > 0 ? e.Lacres.Where(NaoVazio).Select(l => new LacRodo { NLacre = l.Trim() }).ToList() : null
                    }
                },
                InfDoc = new InfDocInfMDFe
                {
                    InfMunDescarga = new List<InfMunDescarga>
                    {
                        new InfMunDescarga
                        {
                            // All documents go to a single unloading municipality; blank keys are
                            // skipped and the rest reduced to digits, and Tot below counts with
                            // the same NaoVazio filter so the totals match the listed keys.
                            CMunDescarga = Long(e.CodMunDescarga),
                            XMunDescarga = e.MunDescarga,
                            InfCTe = e.ChavesCte.Where(NaoVazio).Select(c => new InfMunDescargaInfCTe { ChCTe = So(c) }).ToList(),
                            InfNFe = e.ChavesNfe.Where(NaoVazio).Select(c => new InfMunDescargaInfNFe { ChNFe = So(c) }).ToList()
                        }
                    }
                },
                Tot = new Tot
                {
                    QCTe = e.ChavesCte.Count(NaoVazio),
                    QNFe = e.ChavesNfe.Count(NaoVazio),
                    VCarga = (double)e.ValorCarga,
                    CUnid = e.Unidade?.ToUpperInvariant() == "TON" ? CodigoUnidadeMedidaMDFe.TON : CodigoUnidadeMedidaMDFe.KG,
                    QCarga = (double)e.PesoKg
                }
            }
        };

        // Produto predominante (opcional)
        if (!string.IsNullOrWhiteSpace(e.ProdutoPredominante))
        {
            // Predominant product is added only when a description exists; NCM is optional.
            var prod = new ProdPred
            {
                TpCarga = Carga(e.TipoCarga),
                XProd = e.ProdutoPredominante
            };
            if (!string.IsNullOrWhiteSpace(e.NcmProduto)) prod.NCM = So(e.NcmProduto);
            // Lotação data needs both CEPs; with only one of them the block is omitted entirely.
            if (!string.IsNullOrWhiteSpace(e.CepCarrega) && !string.IsNullOrWhiteSpace(e.CepDescarga))
            {
                prod.InfLotacao = new InfLotacao
                {
                    InfLocalCarrega = new InfLocalCarrega { CEP = So(e.CepCarrega) },
                    InfLocalDescarrega = new InfLocalDescarrega { CEP = So(e.CepDescarga) }
                };
            }
            mdfe.InfMDFe.ProdPred = prod;
        }

        // Seguro da carga.
        var temSeguro = !string.IsNullOrWhiteSpace(e.NomeSeguradora);
        // The insurance block is also emitted with no insurer name whenever the emitter is a
        // service provider (TipoEmitente other than 2), so responsibility is still declared.
        bool transportadoraPrincipal = e.TipoEmitente != 2;
        if (temSeguro || transportadoraPrincipal)
        {
            // RespSeguro 2 assigns responsibility to the contracting party; any other value makes
            // the emitter responsible.
            var respSeg = e.RespSeguro == 2 ? ResponsavelSeguroMDFe.ContratanteServicoTransporte : ResponsavelSeguroMDFe.EmitenteMDFe;
            var resp = new InfResp { RespSeg = respSeg };
            switch (respSeg)
            {
                case ResponsavelSeguroMDFe.EmitenteMDFe:
                    resp.CNPJ = Doc(_emit.Cnpj);
                    break;
                default:
                    // The contractor document is classified by length: 14 characters sets CNPJ, 11
                    // sets CPF, any other length leaves both unset.
                    var docContratante = Doc(e.DocContratante);
                    if (docContratante.Length == 14) resp.CNPJ = docContratante;
                    else if (docContratante.Length == 11) resp.CPF = docContratante;
                    break;
            }
            var seg = new Seg { InfResp = resp };
            // The insurer block needs both name and CNPJ; the name is collapsed and cut to 30
            // characters.
            if (temSeguro && !string.IsNullOrWhiteSpace(e.CnpjSeguradora))
                seg.InfSeg = new InfSeg { XSeg = Trunc(e.NomeSeguradora, 30), CNPJ = Doc(e.CnpjSeguradora) };
            // Policy and endorsement numbers lose leading zeros only when too long, then are cut
            // to 20 and 40 characters.
            if (!string.IsNullOrWhiteSpace(e.NumeroApolice)) seg.NApol = CabeNoLimite(e.NumeroApolice, 20);
            if (!string.IsNullOrWhiteSpace(e.NumeroAverbacao))
                seg.NAver = new List<string> { CabeNoLimite(e.NumeroAverbacao, 40) };

            mdfe.InfMDFe.Seg = new List<Seg> { seg };
        }

        return mdfe;
    }

    /// <summary>Resumo da viagem rodoviária (RNTRC, contratante, CIOT, vale-pedágio, pagamento).</summary>
    private InfANTT MontarAntt(MdfeEmissao e)
    {
        // Uses the request's PIX key when given, otherwise the fallback passed in, which is the
        // payee's own document.
        string Pix(string padrao) => string.IsNullOrWhiteSpace(e.ChavePix) ? padrao : e.ChavePix.Trim();
        var antt = new InfANTT();

        // RNTRC is set only when exactly 8 digits remain; "1234" stays four digits and is dropped.
        var rntrc8 = Rntrc8(e.Rntrc);
        if (rntrc8.Length == 8) antt.RNTRC = rntrc8;

        if (!string.IsNullOrWhiteSpace(e.NomeContratante))
        {
            var doc = Doc(e.DocContratante);
            var cont = new InfContratante { XNome = e.NomeContratante };
            // Same length rule as elsewhere: 11 characters sets CPF, 14 sets CNPJ, anything else
            // sets neither.
            if (doc.Length == 11) cont.CPF = doc; else if (doc.Length == 14) cont.CNPJ = doc;
            antt.InfContratante = new List<InfContratante> { cont };
        }

        // The CIOT flag gates both the toll voucher and the choice of payee below.
        bool temCiot = !string.IsNullOrWhiteSpace(e.Ciot);
        if (temCiot)
        {
            var docRespCiot = Doc(e.DocRespCiot);
            var ciot = new InfCIOT { CIOT = So(e.Ciot) };
            if (docRespCiot.Length == 11) ciot.CPF = docRespCiot; else if (docRespCiot.Length == 14) ciot.CNPJ = docRespCiot;
            antt.InfCIOT = new List<InfCIOT> { ciot };

            // Vale-pedágio (somente com CIOT informado, fornecedor com CNPJ e valor positivo).
            var docForn = Doc(e.ValePedForn);
            // The toll voucher is nested under CIOT and needs a 14-character supplier document and
            // a positive value; otherwise no ValePed is sent.
            if (docForn.Length == 14 && e.ValePedValor > 0m)
            {
                // Voucher type values 1 to 4 are cast directly to the enum, and any other value
                // falls back to Tag.
                var disp = new Disp
                {
                    CNPJForn = docForn,
                    NCompra = string.IsNullOrWhiteSpace(e.ValePedComprovante) ? null : e.ValePedComprovante.Trim(),
                    VValePed = (double)e.ValePedValor,
                    TpValePed = e.ValePedTipo is >= 1 and <= 4
                        ? (TipoValePedagio)e.ValePedTipo : TipoValePedagio.Tag
                };
                var valePed = new ValePed { Disp = new List<Disp> { disp } };
                // Vehicle category is cast only inside 2 to 14; other values leave it unset.
                if (e.CategCombVeic is >= 2 and <= 14)
                    valePed.CategCombVeic = (CategoriaCombinacaoVeicular)e.CategCombVeic;
                antt.ValePed = new List<ValePed> { valePed };
            }
        }

        // Informações de pagamento do frete (valor do contrato ou, na falta dele, o da carga)
        var valorFrete = (double)(e.ValorContrato > 0 ? e.ValorContrato : e.ValorCarga);
        // With neither contract value nor cargo value above zero, no payment block is produced.
        if (valorFrete > 0)
        {
            var comp = new List<Comp>
            {
                new Comp { TpComp = TipoComponenteMDFe.ValorFrete, VComp = valorFrete, XComp = "Frete" }
            };

            // IndPagamento 1 means installments; any other value means cash payment with no
            // InfPrazo.
            var indPag = e.IndPagamento == 1 ? IndicadorPagamento.PagamentoPrazo : IndicadorPagamento.PagamentoVista;
            List<InfPrazo>? prazos = null;
            if (indPag == IndicadorPagamento.PagamentoPrazo)
            {
                // Only positive installments count; if none remain, one installment "001" due
                // today for the full freight is created, so a deferred payment always carries at
                // least one entry.
                var parcelas = e.Parcelas.Where(p => p.Valor > 0).ToList();
                if (parcelas.Count == 0)
                    parcelas = new List<ParcelaFrete> { new("001", DateTime.Today, (decimal)valorFrete) };
                // A blank installment number is filled from its position, so the third entry
                // becomes "003".
                prazos = parcelas.Select((p, i) => new InfPrazo
                {
                    NParcela = string.IsNullOrWhiteSpace(p.Numero) ? (i + 1).ToString("000") : p.Numero.Trim(),
                    DVenc = p.Vencimento,
                    VParcela = (double)p.Valor
                }).ToList();
            }

            // Com CIOT e CPF do prestador, o pagamento é do transportador autônomo; senão, do emitente.
            var docPrestF = Doc(e.PrestadorCpf);
            // The autonomous-carrier payee needs both a CIOT and an 11-character provider
            // document; otherwise the emitter is the payee.
            if (temCiot && docPrestF.Length == 11)
            {
                // The name falls back from provider name to driver name to a fixed label, and PIX
                // defaults to the CPF.
                var pagAuto = new InfPag
                {
                    XNome = !string.IsNullOrWhiteSpace(e.PrestadorNome) ? e.PrestadorNome
                          : e.Condutor?.Nome ?? "Transportador autônomo",
                    CPF = docPrestF,
                    Comp = comp,
                    VContrato = valorFrete,
                    IndPag = indPag,
                    InfBanc = new InfBanc { PIX = Pix(docPrestF) }
                };
                if (prazos != null && prazos.Count > 0) pagAuto.InfPrazo = prazos;
                antt.InfPag = new List<InfPag> { pagAuto };
            }
            else
            {
                // Emitter as payee: company name and CNPJ, with PIX defaulting to the CNPJ.
                var pag = new InfPag
                {
                    XNome = _emit.RazaoSocial,
                    CNPJ = Doc(_emit.Cnpj),
                    Comp = comp,
                    VContrato = valorFrete,
                    IndPag = indPag,
                    InfBanc = new InfBanc { PIX = Pix(Doc(_emit.Cnpj)) }
                };
                if (prazos != null && prazos.Count > 0) pag.InfPrazo = prazos;
                antt.InfPag = new List<InfPag> { pag };
            }
        }

        return antt;
    }

    // ===================== percurso rodoviário por adjacência (UFs) =====================

    /// <summary>
    /// Adjacências rodoviárias entre as UFs do Brasil (com Distrito Federal).
    /// Cada par indica continuidade da malha rodoviária entre os dois Estados.
    /// </summary>
    private static readonly string[] Arestas =
    {
        "AC-AM", "AC-RO", "AL-BA", "AL-PE", "AL-SE", "AM-RO", "AM-RR", "AM-PA", "AM-MT",
        "AP-PA", "BA-SE", "BA-PE", "BA-PI", "BA-TO", "BA-GO", "BA-MG", "BA-ES",
        "CE-PI", "CE-RN", "CE-PB", "CE-PE", "DF-GO", "DF-MG", "ES-MG", "ES-RJ",
        "GO-MT", "GO-TO", "GO-MG", "GO-MS",
        "MA-PA", "MA-TO", "MA-PI",
        "MT-RO", "MT-PA", "MT-TO", "MT-MS", "MS-MG", "MS-SP", "MS-PR",
        "MG-SP", "MG-RJ", "PA-RR", "PA-TO", "PB-RN", "PB-PE",
        "PR-SP", "PR-SC", "PE-PI", "PI-TO", "RJ-SP", "RS-SC"
    };

    /// <summary>
    /// Static initializers run in textual order, so Arestas must stay declared above this field;
    /// otherwise MontarGrafo would read a null array.
    /// </summary>
    private static readonly Dictionary<string, List<string>> Vizinhos = MontarGrafo();

    /// <summary>
    /// Turns each "XX-YY" pair into entries in both directions, giving an undirected graph whose
    /// neighbor order follows the order of the pairs.
    /// </summary>
    private static Dictionary<string, List<string>> MontarGrafo()
    {
        var g = new Dictionary<string, List<string>>();
        void Liga(string a, string b)
        {
            // Creates the neighbor list on first sight of a state; the Contains check keeps
            // repeated pairs from duplicating neighbors.
            if (!g.TryGetValue(a, out var lst)) g[a] = lst = new List<string>();
            if (!lst.Contains(b)) lst.Add(b);
        }
        foreach (var e in Arestas)
        {
            var p = e.Split('-');
            Liga(p[0], p[1]);
            Liga(p[1], p[0]);
        }
        return g;
    }

    /// <summary>
    /// Percurso informado pelo usuário, ou sugerido por BFS quando ele não veio.
    /// Retorna null quando não há UF intermediária a informar.
    /// </summary>
    private static List<InfPercurso>? PercursoParaXml(List<string>? explicito, string? ufIni, string? ufFim)
    {
        // An explicit non-empty list wins over the suggestion; entries are trimmed and uppercased,
        // and any that are not two characters long are dropped.
        var lista = (explicito != null && explicito.Count > 0 ? explicito : SugerirPercurso(ufIni, ufFim))
            .Select(u => (u ?? "").Trim().ToUpperInvariant())
            .Where(u => u.Length == 2)
            .ToList();
        // Null rather than an empty list, so no route element is set when there is no intermediate
        // state.
        if (lista.Count == 0) return null;
        return lista.Select(uf => new InfPercurso { UFPer = Uf(uf) }).ToList();
    }

    /// <summary>
    /// Caminho mais curto pelas adjacências rodoviárias BR. Devolve só as UFs intermediárias;
    /// lista vazia se as UFs forem iguais, adjacentes ou sem caminho.
    /// </summary>
    public static List<string> SugerirPercurso(string? ufIni, string? ufFim)
    {
        // Both ends are normalized like the explicit route, and anything not two characters long
        // or equal ends yields no states.
        var a = (ufIni ?? "").Trim().ToUpperInvariant();
        var b = (ufFim ?? "").Trim().ToUpperInvariant();
        if (a.Length != 2 || b.Length != 2 || a == b) return new List<string>();

        // Se já são adjacentes, não há UF intermediária.
        if (Vizinhos.TryGetValue(a, out var daA) && daA.Contains(b)) return new List<string>();

        var fila = new Queue<string>();
        fila.Enqueue(a);
        // Each visited state maps to its predecessor; the origin maps to "", which ends the walk
        // back.
        var ant = new Dictionary<string, string> { [a] = "" };
        while (fila.Count > 0)
        {
            var atual = fila.Dequeue();
            // BFS visits states in order of hop count, so the first path found to the destination
            // uses the fewest states.
            if (atual == b) break;
            if (!Vizinhos.TryGetValue(atual, out var vizs)) continue;
            foreach (var viz in vizs)
            {
                if (ant.ContainsKey(viz)) continue;
                ant[viz] = atual;
                fila.Enqueue(viz);
            }
        }
        // A destination never reached, such as an unknown code, gives an empty list.
        if (!ant.ContainsKey(b)) return new List<string>();

        // Reconstrói o caminho (origem → destino) e tira as pontas.
        var caminho = new List<string>();
        // Example SP to BA: SP is reached first, then MG is reached from SP and BA from MG, so
        // walking back gives BA, MG, SP.
        for (var cur = b; cur != ""; cur = ant[cur]) caminho.Add(cur);
        caminho.Reverse();
        // After reversal the path is SP, MG, BA; dropping the first and last leaves [MG]. Adjacent
        // ends were returned earlier, so the path has at least three states here.
        return caminho.Skip(1).Take(caminho.Count - 2).ToList();
    }

    private static UFBrasil Uf(string uf) => Enum.TryParse(uf, out UFBrasil u) ? u : UFBrasil.PA;
    private static bool NaoVazio(string s) => !string.IsNullOrWhiteSpace(s);

    private static string Nz(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
    /// <summary>
    /// Keeps only digits; null gives "".
    /// </summary>
    private static string So(string? s) => new(s?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
    /// <summary>
    /// Document normalization is delegated; callers then decide CPF or CNPJ by the result's length.
    /// </summary>
    private static string Doc(string s) => Utils.Documentos.Normalizar(s);
    private static string Trunc(string s, int max)
    {
        // Collapses whitespace runs before cutting, so "A  B C" with max 3 becomes "A B C" and
        // then "A B".
        s = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();
        return s.Length <= max ? s : s[..max].TrimEnd();
    }
    /// <summary>RNTRC numérico de até 8 dígitos (o schema do MDF-e exige 8).</summary>
    private static string Rntrc8(string s)
    {
        s = So(s);
        // Leading zeros go only when over 8 digits, so "000012345678" becomes "12345678"; a longer
        // value keeps its last 8 digits, so "123456789" becomes "23456789".
        if (s.Length > 8) s = s.TrimStart('0');
        if (s.Length > 8) s = s[^8..];
        return s;
    }
    /// <summary>
    /// Leading zeros are removed only when the value is over the limit, then whitespace is
    /// collapsed and the value truncated.
    /// </summary>
    private static string CabeNoLimite(string s, int max)
    {
        s = (s ?? "").Trim();
        if (s.Length > max) s = s.TrimStart('0');
        return Trunc(s, max);
    }
    /// <summary>
    /// Digits that are missing or overflow the type parse to 0.
    /// </summary>
    private static int Int(string s) => int.TryParse(So(s), out var v) ? v : 0;
    private static long Long(string s) => long.TryParse(So(s), out var v) ? v : 0;

    /// <summary>Tipo do rodado do veículo de tração (tpRod — códigos 01 a 06).</summary>
    private static TipoRodado Rodado(string c) => c switch
    {
        "01" => TipoRodado.Truck,
        "02" => TipoRodado.Toco,
        "03" => TipoRodado.CavaloMecanico,
        "04" => TipoRodado.VAN,
        "05" => TipoRodado.Utilitario,
        _ => TipoRodado.Outros
    };
    /// <summary>
    /// Unknown carroceria codes map to NaoAplicavel; used for both tractor and trailers.
    /// </summary>
    private static TipoCarroceriaMDFe Carroceria(string c) => c switch
    {
        "01" => TipoCarroceriaMDFe.Aberta,
        "02" => TipoCarroceriaMDFe.FechadaBau,
        "03" => TipoCarroceriaMDFe.Granelera,
        "04" => TipoCarroceriaMDFe.PortaContainer,
        "05" => TipoCarroceriaMDFe.Sider,
        _ => TipoCarroceriaMDFe.NaoAplicavel
    };
    /// <summary>
    /// Codes outside 1 to 6 fall back to CargaGeral, the same as code 5.
    /// </summary>
    private static TipoCargaMDFe Carga(int c) => c switch
    {
        1 => TipoCargaMDFe.GranelSolido,
        2 => TipoCargaMDFe.GranelLiquido,
        3 => TipoCargaMDFe.Frigorificada,
        4 => TipoCargaMDFe.Conteinerizada,
        5 => TipoCargaMDFe.CargaGeral,
        6 => TipoCargaMDFe.Neogranel,
        _ => TipoCargaMDFe.CargaGeral
    };
}
