/*
 * Turns a stored CT-e OS XML string into a one-page A4 PDF. Gerar runs in two stages. Extrair
 * reads the XML through XPath queries bound to the CT-e namespace and fills a flat Dados object
 * with display-ready strings and decimals. Montar then lays that object out with QuestPDF as a
 * fixed sequence of bordered sections, each drawn by its own method through the shared Celula cell
 * helper. The only state kept between calls is the static flag that sets the QuestPDF license
 * once. EhCteOs is a separate check a caller can run on an XML before generating.
 */
using System.Globalization;
using System.Linq;
using System.Xml;
using CalvaNor.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CalvaNor.Core.Fiscal;

/// <summary>Representação gráfica do CT-e OS (Outros Serviços) em PDF.</summary>
public static class DacteOsPdf
{
    /// <summary>
    /// Namespace URI bound to the prefix "c" in every XPath below; elements outside it are not
    /// found by those queries.
    /// </summary>
    private const string Ns = "http://www.portalfiscal.inf.br/cte";
    private static readonly string Cinza = Colors.Grey.Darken2;
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Set on the first Montar call so the QuestPDF license is assigned once per process.
    /// </summary>
    private static bool _licenca;

    /// <summary>Identifica se o XML armazenado é um CT-e OS (mod. 67).</summary>
    public static bool EhCteOs(string xml)
    {
        // Blank input is rejected before parsing, so LoadXml never sees an empty string.
        if (string.IsNullOrWhiteSpace(xml)) return false;
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // Accepts either the bare CTeOS root or the cteOSProc wrapper that also carries the
            // protocol, both in the CT-e namespace.
            if (doc.GetElementsByTagName("CTeOS", Ns).Count > 0 || doc.GetElementsByTagName("cteOSProc", Ns).Count > 0) return true;
            // Second pass without a namespace catches a CTeOS element written with no xmlns at
            // all.
            if (doc.GetElementsByTagName("CTeOS").Count > 0) return true;
            var nsm = new XmlNamespaceManager(doc.NameTable); nsm.AddNamespace("c", Ns);
            // Last resort for other roots: reads the model code from ide/mod, and only "67"
            // counts.
            return doc.SelectSingleNode("//c:infCte/c:ide/c:mod", nsm)?.InnerText.Trim() == "67";
        }
        catch (XmlException) { return xml.Contains("<CTeOS", StringComparison.Ordinal) || xml.Contains(":CTeOS", StringComparison.Ordinal); }
    }

    /// <summary>
    /// Parses the XML, attaches the optional logo and renders the PDF in memory. A missing infCte
    /// throws InvalidOperationException, and malformed XML throws XmlException from LoadXml.
    /// </summary>
    public static byte[] Gerar(string xmlConteudo, byte[]? logo = null)
    {
        var d = Extrair(xmlConteudo);
        d.Logo = logo is { Length: > 0 } ? logo : null;   // garante null quando não há logo (evita imagem inválida)
        return Montar(d).GeneratePdf();
    }

    /// <summary>
    /// Same bytes as Gerar, written to disk; an existing file at caminhoPdf is overwritten.
    /// </summary>
    public static void GerarArquivo(string xmlConteudo, string caminhoPdf, byte[]? logo = null)
        => File.WriteAllBytes(caminhoPdf, Gerar(xmlConteudo, logo));

    // ===================================================================
    //  EXTRAÇÃO
    // ===================================================================
    private static Dados Extrair(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("c", Ns);

        // Prefers infCte under a CTeOS root; the looser //c:infCte fallback accepts any document
        // carrying an infCte in the namespace.
        var inf = doc.SelectSingleNode("//c:CTeOS/c:infCte", nsm) ?? doc.SelectSingleNode("//c:infCte", nsm)
            ?? throw new InvalidOperationException("XML não contém um CT-e OS válido.");

        // Missing elements come back from T as "", so every field gets a value and the renderers
        // never see null.
        var d = new Dados
        {
            Chave = new string(Attr(inf, "Id").Where(char.IsDigit).ToArray()),
            Modelo = Nz(T(inf, "c:ide/c:mod", nsm), "67"),
            Serie = T(inf, "c:ide/c:serie", nsm),
            Numero = T(inf, "c:ide/c:nCT", nsm),
            DataHoraEmissao = Data(T(inf, "c:ide/c:dhEmi", nsm)),
            Ambiente = T(inf, "c:ide/c:tpAmb", nsm),
            Cfop = T(inf, "c:ide/c:CFOP", nsm),
            NatOp = T(inf, "c:ide/c:natOp", nsm),
            Modal = Modal(T(inf, "c:ide/c:modal", nsm)),
            TipoCte = TipoCte(T(inf, "c:ide/c:tpCTe", nsm)),
            TipoServico = TipoServico(T(inf, "c:ide/c:tpServ", nsm)),
            Origem = Cidade(T(inf, "c:ide/c:xMunIni", nsm), T(inf, "c:ide/c:UFIni", nsm)),
            Destino = Cidade(T(inf, "c:ide/c:xMunFim", nsm), T(inf, "c:ide/c:UFFim", nsm)),
            Globalizado = T(inf, "c:ide/c:indGlobalizado", nsm) == "1",
            InfGlobalizado = T(inf, "c:infCTeNorm/c:infGlobalizado/c:xObs", nsm),
        };
        // The key is normally the digits of the Id attribute (an Id of "CTe123" gives "123"); when
        // Id is absent, the chCTe from the authorization protocol is used instead.
        if (d.Chave.Length == 0) d.Chave = new string(T(doc, "//c:protCTe/c:infProt/c:chCTe", nsm).Where(char.IsDigit).ToArray());

        // protocolo
        var prot = doc.SelectSingleNode("//c:protCTe/c:infProt", nsm);
        // The pattern binds to T's result, so a cStat of "100", "150" or an empty one is accepted.
        // Any other status leaves Protocolo empty, which makes Dados.Autorizado false and shows
        // the not-authorized banner.
        if (prot != null && T(prot, "c:cStat", nsm) is "100" or "150" or "")
        {
            d.Protocolo = T(prot, "c:nProt", nsm);
            d.DataProtocolo = Data(T(prot, "c:dhRecbto", nsm));
        }
        // The QR content is kept verbatim; an empty value suppresses the QR image in Cabecalho.
        d.QrCode = doc.SelectSingleNode("//c:infCTeSupl/c:qrCodCTe", nsm)?.InnerText.Trim() ?? "";

        d.Emitente = LerPessoa(inf.SelectSingleNode("c:emit", nsm), nsm, "enderEmit");
        d.Tomador = LerPessoa(inf.SelectSingleNode("c:toma", nsm), nsm, "enderToma");

        // serviço prestado
        d.DescServico = T(inf, "c:infCTeNorm/c:infServico/c:xDescServ", nsm);
        var qcarga = T(inf, "c:infCTeNorm/c:infServico/c:infQ/c:qCarga", nsm);
        // qCarga is only formatted when present, so an absent quantity prints blank rather than
        // "0".
        d.Quantidade = string.IsNullOrWhiteSpace(qcarga) ? "" : Qtd(Dec(qcarga));

        // modal rodoviário (dados específicos do OS)
        var rodo = inf.SelectSingleNode("c:infCTeNorm/c:infModal/c:rodoOS", nsm);
        if (rodo != null)
        {
            d.Taf = T(rodo, "c:TAF", nsm);
            var rne = T(rodo, "c:NroRegEstadual", nsm);
            // A register made only of zeros is blanked: "000" trims to "" and becomes "", while
            // "00123" is kept as written.
            d.RegEstadual = rne.Trim('0').Length == 0 ? "" : rne;
            var placa = T(rodo, "c:veic/c:placa", nsm);
            var ufv = T(rodo, "c:veic/c:UF", nsm);
            // Example: placa "abc1234" with UF "SP" becomes "ABC-1234 / SP"; without UF only the
            // formatted plate is stored.
            if (!string.IsNullOrWhiteSpace(placa)) d.Placa = Placa(placa) + (string.IsNullOrWhiteSpace(ufv) ? "" : " / " + ufv);
            var tpf = T(rodo, "c:infFretamento/c:tpFretamento", nsm);
            if (!string.IsNullOrWhiteSpace(tpf))
            {
                // Known codes become words; any other code is shown as written. A trip date, when
                // present, is appended, giving for example "EVENTUAL — VIAGEM" followed by the
                // formatted date.
                d.Fretamento = tpf switch { "1" => "EVENTUAL", "2" => "CONTÍNUO", _ => tpf };
                var dh = T(rodo, "c:infFretamento/c:dhViagem", nsm);
                if (!string.IsNullOrWhiteSpace(dh)) d.Fretamento += " — VIAGEM " + Data(dh);
            }
        }

        // valores da prestação
        d.VTPrest = Dec(T(inf, "c:vPrest/c:vTPrest", nsm));
        d.VRec = Dec(T(inf, "c:vPrest/c:vRec", nsm));
        // Components are added in document order, which is the order they are printed in.
        foreach (XmlNode comp in inf.SelectNodes("c:vPrest/c:Comp", nsm)!)
            d.Componentes.Add((T(comp, "c:xNome", nsm), Dec(T(comp, "c:vComp", nsm))));

        // impostos
        var icms = inf.SelectSingleNode("c:imp/c:ICMS", nsm)?.SelectSingleNode("*");
        if (icms != null)
        {
            var cst = T(icms, "c:CST", nsm);
            // Simples Nacional defaults to CST "90" when none is given; the OutraUF group keeps
            // its raw CST; every other group goes through the SituacaoCst table.
            d.IcmsSituacao = icms.LocalName switch
            {
                "ICMSSN" => Nz(cst, "90") + " - SIMPLES NACIONAL",
                "ICMSOutraUF" => cst + " - ICMS DEVIDO À UF DE ORIGEM",
                _ => SituacaoCst(cst),
            };
            // Each value falls back to its OutraUF counterpart when the regular field is empty; if
            // both are missing, Dec("") yields 0.
            d.IcmsBase = Dec(T(icms, "c:vBC", nsm) is { Length: > 0 } a ? a : T(icms, "c:vBCOutraUF", nsm));
            d.IcmsAliq = Dec(T(icms, "c:pICMS", nsm) is { Length: > 0 } b ? b : T(icms, "c:pICMSOutraUF", nsm));
            d.IcmsValor = Dec(T(icms, "c:vICMS", nsm) is { Length: > 0 } w ? w : T(icms, "c:vICMSOutraUF", nsm));
            var red = T(icms, "c:pRedBC", nsm); var redOut = T(icms, "c:pRedBCOutraUF", nsm);
            var reducao = red is { Length: > 0 } ? red : redOut;
            // Example: "12.5" parses to 12.5 and is shown as "12,50%"; no reduction field leaves
            // the cell empty rather than "0,00%".
            d.IcmsRedBc = string.IsNullOrWhiteSpace(reducao) ? "" : Dec(reducao).ToString("N2", PtBr) + "%";
        }
        // INSS (quando destacado em imp/infTribFed)
        var inss = T(inf, "c:imp/c:infTribFed/c:vINSS", nsm);
        // TemInss adds the extra INSS column in Imposto, so a value present even as "0" still
        // shows the column.
        if (!string.IsNullOrWhiteSpace(inss)) { d.TemInss = true; d.VInss = Dec(inss); }

        // Reforma tributária (IBS / CBS) — quando presente no documento
        var ibscbs = inf.SelectSingleNode("c:imp/c:IBSCBS", nsm);
        if (ibscbs != null)
        {
            // ReformaAtiva is set by the mere presence of IBSCBS; missing inner values parse to 0
            // and still print.
            d.ReformaAtiva = true;
            d.IbsUf = Dec(T(ibscbs, "c:gIBSCBS/c:gIBSUF/c:vIBSUF", nsm));
            d.IbsMun = Dec(T(ibscbs, "c:gIBSCBS/c:gIBSMun/c:vIBSMun", nsm));
            d.Cbs = Dec(T(ibscbs, "c:gIBSCBS/c:gCBS/c:vCBS", nsm));
        }

        // documentos originários
        foreach (XmlNode rf in inf.SelectNodes("c:infCTeNorm/c:infDocRef", nsm)!)
        {
            var chBpe = T(rf, "c:chBPe", nsm);
            // A BP-e key takes priority; the other fields of the same infDocRef are ignored in
            // that case.
            if (!string.IsNullOrWhiteSpace(chBpe)) d.Documentos.Add(new DocRef { Tipo = "BP-e", Descricao = FormatarChave(chBpe) });
            else
            {
                var nDoc = T(rf, "c:nDoc", nsm); var serie = T(rf, "c:serie", nsm);
                var emi = DataDia(T(rf, "c:dEmi", nsm)); var vdoc = T(rf, "c:vDoc", nsm);
                // Parts are joined with three spaces, e.g. nDoc "123" and serie "1" give "Doc. nº
                // 123   Série 1".
                var partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(nDoc)) partes.Add("Doc. nº " + nDoc);
                if (!string.IsNullOrWhiteSpace(serie)) partes.Add("Série " + serie);
                if (!string.IsNullOrWhiteSpace(emi)) partes.Add("Emissão " + emi);
                // Values that parse to zero or less are omitted, as well as unparsable ones, since
                // Dec returns 0 for those.
                if (!string.IsNullOrWhiteSpace(vdoc) && Dec(vdoc) > 0) partes.Add("Valor " + Moeda(Dec(vdoc)));
                // An infDocRef with none of these fields adds no row at all.
                if (partes.Count > 0) d.Documentos.Add(new DocRef { Tipo = "OUTROS", Descricao = string.Join("   ", partes) });
            }
        }
        var subChv = T(inf, "c:infCTeNorm/c:infCteSub/c:chCte", nsm);
        // Substitute and complementary CT-e keys are appended after the originating documents, so
        // the table lists them last.
        if (!string.IsNullOrWhiteSpace(subChv)) d.Documentos.Add(new DocRef { Tipo = "CT-e SUBST.", Descricao = FormatarChave(subChv) });
        foreach (XmlNode comp in inf.SelectNodes("c:infCteComp", nsm)!)
        {
            var chv = T(comp, "c:chCTe", nsm);
            if (!string.IsNullOrWhiteSpace(chv)) d.Documentos.Add(new DocRef { Tipo = "CT-e COMPL.", Descricao = FormatarChave(chv) });
        }

        // observações
        var obs = new List<string>();
        // Observation order is infAdFisco, then xObs, then each ObsCont. Everything is joined into
        // one paragraph with single spaces.
        var af = T(inf, "c:imp/c:infAdFisco", nsm); if (!string.IsNullOrWhiteSpace(af)) obs.Add(af);
        var xObs = T(inf, "c:compl/c:xObs", nsm); if (!string.IsNullOrWhiteSpace(xObs)) obs.Add(xObs);
        foreach (XmlNode oc in inf.SelectNodes("c:compl/c:ObsCont", nsm)!)
        {
            var campo = Attr(oc, "xCampo"); var texto = T(oc, "c:xTexto", nsm);
            // An ObsCont with a field name prints as "campo: texto"; one without text is skipped
            // even if it has a name.
            if (!string.IsNullOrWhiteSpace(texto)) obs.Add(string.IsNullOrWhiteSpace(campo) ? texto : campo + ": " + texto);
        }
        d.Observacoes = string.Join(" ", obs);

        return d;
    }

    /// <summary>
    /// Reads one party (emitter or service taker) from its node. tagEndereco names the address
    /// child, since each party uses a different tag.
    /// </summary>
    private static Pessoa LerPessoa(XmlNode? node, XmlNamespaceManager nsm, string tagEndereco)
    {
        var p = new Pessoa();
        // A missing node yields an all-empty Pessoa, so the renderers print blanks instead of
        // failing.
        if (node == null) return p;
        p.Nome = T(node, "c:xNome", nsm);
        var cnpj = T(node, "c:CNPJ", nsm); var cpf = T(node, "c:CPF", nsm);
        // CNPJ wins over CPF when both are present.
        var doc = string.IsNullOrWhiteSpace(cnpj) ? cpf : cnpj;
        p.Documento = string.IsNullOrWhiteSpace(doc) ? "" : doc.CpfCnpj();
        p.Ie = T(node, "c:IE", nsm);
        p.Fone = T(node, "c:fone", nsm);
        var ende = node.SelectSingleNode("c:" + tagEndereco, nsm);
        if (ende != null)
        {
            var lgr = T(ende, "c:xLgr", nsm); var nro = T(ende, "c:nro", nsm);
            var cpl = T(ende, "c:xCpl", nsm); var bai = T(ende, "c:xBairro", nsm);
            // Example: xLgr "Rua A", nro "10", xCpl "Sala 2", xBairro "Centro" gives "Rua A, 10
            // Sala 2, Centro"; empty pieces drop out with their separators.
            var logr = lgr + (string.IsNullOrWhiteSpace(nro) ? "" : ", " + nro) + (string.IsNullOrWhiteSpace(cpl) ? "" : " " + cpl);
            p.Endereco = string.Join(", ", new[] { logr, bai }.Where(s => !string.IsNullOrWhiteSpace(s)));
            p.Municipio = T(ende, "c:xMun", nsm);
            p.Uf = T(ende, "c:UF", nsm);
            p.Cep = Cep(T(ende, "c:CEP", nsm));
            // A phone on the party node wins; the address phone is only a fallback.
            if (string.IsNullOrWhiteSpace(p.Fone)) p.Fone = T(ende, "c:fone", nsm);
        }
        return p;
    }

    // ===================================================================
    //  MONTAGEM
    // ===================================================================
    private static IDocument Montar(Dados d)
    {
        // ThrowOnMissingFontFamilies is assigned on every call, while the license only on the
        // first.
        if (!_licenca) { QuestPDF.Settings.License = LicenseType.Community; _licenca = true; }
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;   // sem Segoe UI/Arial (fora do Windows) o texto sai na fonte padrão

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Everything sits on a single page; long observations or many documents keep
                // flowing inside one Column.
                page.Size(PageSizes.A4);
                page.Margin(14f);
                page.DefaultTextStyle(t => t.FontSize(6.5f).FontColor(Colors.Black).FontFamily("Segoe UI", "Arial"));

                page.Content().Column(col =>
                {
                    // faixas de aviso ficam sempre no topo
                    if (d.Homologacao)
                    {
                        col.Item().PaddingBottom(2f).Background(Colors.Red.Lighten4).Border(1f).BorderColor(Colors.Red.Medium).PaddingVertical(4f)
                            .AlignCenter().Text("AMBIENTE DE HOMOLOGAÇÃO — DACTE OS SEM VALOR FISCAL").Bold().FontSize(11f).FontColor(Colors.Red.Darken2);
                    }
                    else if (!d.Autorizado)
                    {
                        col.Item().PaddingBottom(2f).Background(Colors.Orange.Lighten4).Border(1f).BorderColor(Colors.Orange.Medium).PaddingVertical(4f)
                            .AlignCenter().Text("CT-e OS NÃO AUTORIZADO — DOCUMENTO SEM VALOR FISCAL").Bold().FontSize(11f).FontColor(Colors.Orange.Darken4);
                    }

                    // Sections are stacked in this fixed order. Each method receives its own
                    // container and draws its own outer border, so reordering lines only moves
                    // blocks.
                    col.Item().Element(x => Canhoto(x, d));
                    col.Item().PaddingTop(4).Element(x => Cabecalho(x, d));
                    col.Item().Element(x => TipoProtocolo(x, d));
                    col.Item().Element(x => Globalizado(x, d));
                    col.Item().Element(x => LinhaCfop(x, d));
                    col.Item().Element(x => Prestacao(x, d));
                    col.Item().Element(x => Tomador(x, d));
                    col.Item().Element(x => Servico(x, d));
                    col.Item().Element(x => Componentes(x, d));
                    col.Item().Element(x => Imposto(x, d));
                    col.Item().Element(x => Documentos(x, d));
                    col.Item().Element(x => Observacoes(x, d));
                    col.Item().Element(x => ModalRodoviario(x, d));
                    col.Item().Element(UsoFisco);

                    // Small footer credit after the fiscal block, right aligned in grey.
                    col.Item().PaddingTop(2).AlignRight().Text("Emitido por CalvaNor").FontSize(6f).FontColor(Cinza);
                });
            });
        });
    }

    /// <summary>
    /// Receipt stub at the top: a declaration plus blank cells with a 20pt minimum height for
    /// handwriting. The right box repeats number and series.
    /// </summary>
    private static void Canhoto(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(row =>
        {
            row.RelativeItem(4).Column(col =>
            {
                col.Item().Border(0.5f).PaddingHorizontal(3).PaddingVertical(1).Text("DECLARO QUE RECEBI OS VOLUMES DESTE CONHECIMENTO EM PERFEITO ESTADO PELO QUE DOU POR CUMPRIDO O PRESENTE CONTRATO DE TRANSPORTE").FontSize(5.5f);
                col.Item().Row(rr =>
                {
                    rr.RelativeItem(2).Element(x => Celula(x, "NOME", "", 8f, altura: 20f));
                    rr.RelativeItem(1).Element(x => Celula(x, "CHEGADA DATA/HORA", "", 8f, altura: 20f));
                    rr.RelativeItem(1).Element(x => Celula(x, "SAÍDA DATA/HORA", "", 8f, altura: 20f));
                });
                col.Item().Row(rr =>
                {
                    rr.RelativeItem(2).Element(x => Celula(x, "RG", "", 8f, altura: 20f));
                    rr.RelativeItem(2).Element(x => Celula(x, "ASSINATURA / CARIMBO", "", 8f, altura: 20f));
                });
            });
            row.RelativeItem(1).Border(0.5f).Padding(3).AlignCenter().AlignMiddle().Column(col =>
            {
                col.Item().AlignCenter().Text("CT-e OS").Bold().FontSize(11f);
                col.Item().AlignCenter().Text("Nº " + d.Numero).FontSize(9f);
                col.Item().AlignCenter().Text("SÉRIE: " + d.Serie).FontSize(8f);
            });
        });
    }

    /// <summary>
    /// Header row split 4:5:2 between emitter data, the DACTE OS title block and the modal/QR
    /// column.
    /// </summary>
    private static void Cabecalho(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(row =>
        {
            // EMITENTE
            row.RelativeItem(4).Border(0.5f).Padding(4).Column(col =>
            {
                if (d.Logo != null)
                    col.Item().AlignCenter().Height(42f).Image(d.Logo).FitArea();   // até 42pt de altura, proporcional
                else
                    col.Item().Height(10f);   // sem logo: apenas um respiro
                col.Item().PaddingTop(4).Text(d.Emitente.Nome).Bold().FontSize(9f);
                if (!string.IsNullOrWhiteSpace(d.Emitente.Endereco)) col.Item().Text(d.Emitente.Endereco);
                if (!string.IsNullOrWhiteSpace(d.Emitente.CidadeUfCep)) col.Item().Text(d.Emitente.CidadeUfCep);
                if (!string.IsNullOrWhiteSpace(d.Emitente.Documento)) col.Item().Text("CNPJ: " + d.Emitente.Documento);
                if (!string.IsNullOrWhiteSpace(d.Emitente.Ie)) col.Item().Text("INSCRIÇÃO ESTADUAL: " + d.Emitente.Ie);
                if (!string.IsNullOrWhiteSpace(d.Emitente.Fone)) col.Item().Text("TELEFONE: " + Fone(d.Emitente.Fone));
            });

            // DACTE OS — título e dados em caixas com borda
            row.RelativeItem(5).Border(0.5f).Padding(4).Column(col =>
            {
                col.Item().AlignCenter().Text("DACTE OS").Bold().FontSize(13f);
                col.Item().AlignCenter().Text("Documento Auxiliar do CT-e para Outros Serviços").FontSize(5.5f);
                col.Item().PaddingTop(2).Row(rr =>
                {
                    rr.RelativeItem(2).Element(x => Celula(x, "MODAL", d.Modal, 7, centralizado: true));
                    rr.RelativeItem(1).Element(x => Celula(x, "MODELO", d.Modelo, 7, centralizado: true));
                    rr.RelativeItem(1).Element(x => Celula(x, "SÉRIE", d.Serie, 7, centralizado: true));
                    rr.RelativeItem(2).Element(x => Celula(x, "NÚMERO", d.Numero, 8, centralizado: true));
                    rr.RelativeItem(1).Element(x => Celula(x, "FOLHA", "1/1", 7, centralizado: true));
                });
                col.Item().Element(x => Celula(x, "DATA E HORA DE EMISSÃO", d.DataHoraEmissao, 8, centralizado: true));
                // The barcode is only drawn when the key has exactly 44 digits; any other length
                // prints just the formatted text below.
                if (d.Chave.Length == 44) col.Item().PaddingTop(3).Svg(DactePdf.BarcodeSvg(d.Chave, 30));
                col.Item().PaddingTop(1).Text("CHAVE DE ACESSO").FontSize(5).FontColor(Cinza);
                col.Item().Text(d.ChaveFormatada).FontSize(7.5f);
                col.Item().PaddingTop(1).Text("Consulta de autenticidade no portal nacional do CT-e, no site da SEFAZ autorizadora, ou em http://www.cte.fazenda.gov.br/portal").FontSize(5f);
            });

            // MODAL
            row.RelativeItem(2).Border(0.5f).Padding(3).Column(col =>
            {
                col.Item().AlignCenter().Text("MODAL").FontSize(5.5f).FontColor(Cinza);
                col.Item().AlignCenter().Text(d.Modal.ToUpperInvariant()).Bold().FontSize(9f);
                if (!string.IsNullOrWhiteSpace(d.QrCode))
                    col.Item().PaddingTop(6).AlignCenter().Width(80).Height(80).Svg(DactePdf.QrSvg(d.QrCode));
            });
        });
    }

    private static void TipoProtocolo(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(r =>
        {
            r.RelativeItem(2).Element(x => Celula(x, "TIPO DO CT-e", d.TipoCte));
            r.RelativeItem(2).Element(x => Celula(x, "TIPO DO SERVIÇO", d.TipoServico));
            // Autorizado depends on Protocolo being non-empty, which Extrair only fills for an
            // accepted cStat.
            if (d.Autorizado)
                r.RelativeItem(4).Element(x => Celula(x, "PROTOCOLO DE AUTORIZAÇÃO DE USO", d.Protocolo + "   " + d.DataProtocolo, 8f, negrito: true));
            else
                r.RelativeItem(4).Element(x => Celula(x, "PROTOCOLO DE AUTORIZAÇÃO DE USO", "NÃO AUTORIZADO — SEM VALOR FISCAL", 8f, negrito: true, cor: Colors.Red.Darken2));
        });
    }

    private static void Globalizado(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(r =>
        {
            r.RelativeItem(2).Element(x => Celula(x, "INDICADOR DO CT-e GLOBALIZADO", d.Globalizado ? "SIM" : "NÃO"));
            r.RelativeItem(6).Element(x => Celula(x, "INFORMAÇÕES DO CT-e GLOBALIZADO", d.InfGlobalizado));
        });
    }

    private static void LinhaCfop(IContainer c, Dados d)
    {
        // Without a CFOP only the nature of operation is shown, so no leading " - " appears.
        c.Border(0.6f).Element(x => Celula(x, "CFOP - NATUREZA DA OPERAÇÃO",
            string.IsNullOrWhiteSpace(d.Cfop) ? d.NatOp.ToUpperInvariant() : $"{d.Cfop} - {d.NatOp.ToUpperInvariant()}"));
    }

    private static void Prestacao(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(r =>
        {
            r.RelativeItem(1).Element(x => Celula(x, "ORIGEM DA PRESTAÇÃO", d.Origem.ToUpperInvariant()));
            r.RelativeItem(1).Element(x => Celula(x, "DESTINO DA PRESTAÇÃO", d.Destino.ToUpperInvariant()));
        });
    }

    private static void Tomador(IContainer c, Dados d)
    {
        c.Border(0.6f).Padding(3).Column(col =>
        {
            var p = d.Tomador;
            col.Item().Text("TOMADOR DO SERVIÇO").FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Text(string.IsNullOrWhiteSpace(p.Nome) ? "—" : p.Nome).FontSize(8f);
            if (!string.IsNullOrWhiteSpace(p.Endereco)) col.Item().Text(p.Endereco);
            if (!string.IsNullOrWhiteSpace(p.CidadeUfCep)) col.Item().Text(p.CidadeUfCep);
            // This line is always printed, even when document and IE are empty, unlike the
            // optional lines around it.
            col.Item().Text("CNPJ/CPF: " + p.Documento + "    IE: " + p.Ie);
            if (!string.IsNullOrWhiteSpace(p.Fone)) col.Item().Text("FONE: " + Fone(p.Fone));
        });
    }

    private static void Servico(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(r =>
        {
            r.RelativeItem(8).Element(x => Celula(x, "DESCRIÇÃO DO SERVIÇO PRESTADO", d.DescServico));
            r.RelativeItem(2).Element(x => Celula(x, "QUANTIDADE", d.Quantidade));
            // "—" marks the absence of charter data; description and quantity stay blank when
            // empty.
            r.RelativeItem(5).Element(x => Celula(x, "FRETAMENTO", string.IsNullOrWhiteSpace(d.Fretamento) ? "—" : d.Fretamento, 7.5f));
        });
    }

    private static void Componentes(IContainer c, Dados d)
    {
        c.Border(0.6f).Row(row =>
        {
            row.RelativeItem(11).Border(0.5f).Padding(3).Column(col =>
            {
                col.Item().Text("COMPONENTES DO VALOR DA PRESTAÇÃO DE SERVIÇO").FontSize(5.5f).FontColor(Cinza).Bold();
                // A dash stands in for an empty component list so the box keeps its height.
                if (d.Componentes.Count == 0) col.Item().Text("—");
                foreach (var (nome, valor) in d.Componentes)
                    col.Item().Row(rr =>
                    {
                        rr.RelativeItem(3).Text(nome.ToUpperInvariant());
                        // Names take three quarters of the width, and values are right aligned in
                        // pt-BR money format.
                        rr.RelativeItem(1).AlignRight().Text(Moeda(valor));
                    });
            });
            row.RelativeItem(4).Column(col =>
            {
                col.Item().Element(x => Celula(x, "VALOR TOTAL DO SERVIÇO", Moeda(d.VTPrest), 10f, negrito: true));
                col.Item().Element(x => Celula(x, "VALOR A RECEBER", Moeda(d.VRec), 10f, negrito: true));
            });
        });
    }

    private static void Imposto(IContainer c, Dados d)
    {
        c.Border(0.6f).Column(col =>
        {
            col.Item().PaddingHorizontal(3).Text("INFORMAÇÕES RELATIVAS AO IMPOSTO").FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Row(r =>
            {
                r.RelativeItem(3).Element(x => Celula(x, "SITUAÇÃO TRIBUTÁRIA", d.IcmsSituacao));
                r.RelativeItem(2).Element(x => Celula(x, "BASE DE CÁLCULO", Moeda(d.IcmsBase)));
                r.RelativeItem(1).Element(x => Celula(x, "ALÍQ. ICMS", d.IcmsAliq.ToString("N2", PtBr) + "%"));
                r.RelativeItem(2).Element(x => Celula(x, "VALOR ICMS", Moeda(d.IcmsValor)));
                r.RelativeItem(1).Element(x => Celula(x, "% RED.BC", d.IcmsRedBc));
                // The INSS cell adds a sixth column, so the other cells narrow when it appears.
                if (d.TemInss) r.RelativeItem(1).Element(x => Celula(x, "VALOR INSS", Moeda(d.VInss)));
            });
            if (d.ReformaAtiva)
            {
                col.Item().Row(r =>
                {
                    r.RelativeItem(2).Element(x => Celula(x, "IBS ESTADUAL", Moeda(d.IbsUf)));
                    r.RelativeItem(2).Element(x => Celula(x, "IBS MUNICIPAL", Moeda(d.IbsMun)));
                    r.RelativeItem(2).Element(x => Celula(x, "CBS", Moeda(d.Cbs)));
                    // The total is the sum of the three reform values, e.g. 1,00 + 0,50 + 2,00
                    // prints as "3,50".
                    r.RelativeItem(3).Element(x => Celula(x, "TOTAL IBS + CBS (REFORMA)", Moeda(d.IbsUf + d.IbsMun + d.Cbs), 8f, negrito: true));
                });
            }
        });
    }

    private static void Documentos(IContainer c, Dados d)
    {
        c.Border(0.6f).Padding(3).Column(col =>
        {
            col.Item().Text("DOCUMENTOS ORIGINÁRIOS").FontSize(5.5f).FontColor(Cinza).Bold();
            // cabeçalho de colunas
            col.Item().Row(rr => { rr.RelativeItem(1).Text("TP DOC.").FontSize(5f).FontColor(Cinza); rr.RelativeItem(6).Text("CHAVE DO DF-e / NÚMERO").FontSize(5f).FontColor(Cinza); });
            // Documents print in the order Extrair added them: originating, then substitute, then
            // complementary.
            if (d.Documentos.Count == 0) col.Item().Text("—");
            foreach (var doc in d.Documentos)
                // sem fonte fixa: segue o DefaultTextStyle
                col.Item().Row(rr => { rr.RelativeItem(1).Text(doc.Tipo); rr.RelativeItem(6).Text(doc.Descricao); });
        });
    }

    private static void Observacoes(IContainer c, Dados d)
    {
        c.Border(0.6f).Padding(3).Column(col =>
        {
            col.Item().Text("OBSERVAÇÕES").FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Text(string.IsNullOrWhiteSpace(d.Observacoes) ? "—" : d.Observacoes);
        });
    }

    private static void ModalRodoviario(IContainer c, Dados d)
    {
        c.Border(0.6f).Column(col =>
        {
            col.Item().PaddingHorizontal(3).Text("DADOS ESPECÍFICOS DO MODAL RODOVIÁRIO").FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Row(r =>
            {
                // Traco turns each empty value into a dash so the cells never look unfilled.
                r.RelativeItem(2).Element(x => Celula(x, "TAF", Traco(d.Taf)));
                r.RelativeItem(3).Element(x => Celula(x, "Nº DO REGISTRO ESTADUAL", Traco(d.RegEstadual)));
                r.RelativeItem(2).Element(x => Celula(x, "PLACA / UF DO VEÍCULO", Traco(d.Placa)));
                // Empty label: Celula skips the label line and shows only the statement text.
                r.RelativeItem(4).Element(x => Celula(x, "", "ESTE CONHECIMENTO DE TRANSPORTE ATENDE À LEGISLAÇÃO DE TRANSPORTE RODOVIÁRIO EM VIGOR", 6f));
            });
        });
    }

    private static void UsoFisco(IContainer c)
    {
        c.Border(0.6f).Row(row =>
        {
            // Two blank boxes of at least 40pt each, kept free for handwritten or stamped notes.
            row.RelativeItem().Border(0.5f).MinHeight(40).Padding(3).Text("USO EXCLUSIVO DO EMISSOR DO CT-e").FontSize(5.5f).FontColor(Cinza).Bold();
            row.RelativeItem().Border(0.5f).MinHeight(40).Padding(3).Text("RESERVADO AO FISCO").FontSize(5.5f).FontColor(Cinza).Bold();
        });
    }

    // ===================================================================
    //  CÉLULA FORMULÁRIO
    // ===================================================================
    private static void Celula(IContainer c, string label, string valor, float tamanho = 8f, bool centralizado = false, bool negrito = false, float altura = 0, string? cor = null)
    {
        var box = c.Border(0.5f);
        // altura of 0 (the default) means the cell grows only with its content.
        if (altura > 0) box = box.MinHeight(altura);
        box.PaddingHorizontal(3).PaddingVertical(1).Column(col =>
        {
            // An empty label omits the label line entirely, so the value sits at the top of the
            // cell.
            if (!string.IsNullOrEmpty(label))
            {
                var l = col.Item().Text(label).FontSize(5.5f).FontColor(Cinza);
                if (centralizado) l.AlignCenter();
            }
            // A null value is printed as "" so the Text call always gets a string.
            var t = col.Item().Text(valor ?? "").FontSize(tamanho);
            if (negrito) t.Bold();
            if (cor != null) t.FontColor(cor);
            if (centralizado) t.AlignCenter();
        });
    }

    // ===================================================================
    //  UTILITÁRIOS
    // ===================================================================
    private static string Attr(XmlNode n, string a) => n.Attributes?[a]?.Value ?? "";
    /// <summary>
    /// Runs an XPath relative to ctx and returns the trimmed text, or "" when nothing matches;
    /// every read in Extrair relies on this never returning null.
    /// </summary>
    private static string T(XmlNode ctx, string xp, XmlNamespaceManager nsm) => ctx.SelectSingleNode(xp, nsm)?.InnerText.Trim() ?? "";
    private static string Nz(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
    private static string Traco(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
    /// <summary>
    /// Parses with the invariant culture, so "1,234.50" gives 1234.50; empty or unparsable text
    /// gives 0.
    /// </summary>
    private static decimal Dec(string s) => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    /// <summary>
    /// pt-BR grouping and two decimals: 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Moeda(decimal v) => v.ToString("N2", PtBr);
    /// <summary>
    /// Whole numbers use grouping with no decimals (1500 becomes "1.500"); fractions keep up to
    /// four decimals, so 1.23456 becomes "1,2346".
    /// </summary>
    private static string Qtd(decimal v) => v == decimal.Truncate(v) ? v.ToString("N0", PtBr) : v.ToString("0.####", PtBr);
    /// <summary>
    /// Shows the date and time in the offset written in the XML, without conversion; text that does
    /// not parse is returned unchanged.
    /// </summary>
    private static string Data(string s) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy HH:mm") : s;
    private static string DataDia(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : s;
    /// <summary>
    /// Example: ("Campinas", "SP") gives "Campinas/SP"; a missing municipality leaves just the UF,
    /// a missing UF just the municipality.
    /// </summary>
    private static string Cidade(string mun, string uf) => string.IsNullOrWhiteSpace(mun) ? uf : (string.IsNullOrWhiteSpace(uf) ? mun : mun + "/" + uf);
    /// <summary>
    /// Eight digits are split as 5-3, so "12345678" becomes "12345-678"; any other length returns
    /// the input unchanged.
    /// </summary>
    private static string Cep(string s) { var d = new string((s ?? "").Where(char.IsDigit).ToArray()); return d.Length == 8 ? d[..5] + "-" + d[5..] : s ?? ""; }
    /// <summary>
    /// Returns the phone as stored, with no formatting.
    /// </summary>
    private static string Fone(string s) => s;

    private static string Placa(string p)
    {
        p = p.Replace("-", "").Trim().ToUpperInvariant();
        // Example: "abc-1234" becomes "ABC1234" and then "ABC-1234"; "ABC1D23" has a letter at
        // index 4 and is returned as "ABC1D23".
        return p.Length == 7 && char.IsDigit(p[4]) ? p[..3] + "-" + p[3..] : p;
    }

    private static string FormatarChave(string ch)
    {
        ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
        // Groups the digits in fours from the left: a 44-digit key gives 11 groups, ten digits
        // give "1234 5678 90", and an empty input gives "".
        return string.Join(" ", Enumerable.Range(0, (ch.Length + 3) / 4).Select(i => ch.Substring(i * 4, Math.Min(4, ch.Length - i * 4))));
    }

    /// <summary>
    /// An empty code defaults to "Rodoviário"; unknown codes pass through as written.
    /// </summary>
    private static string Modal(string m) => m switch { "01" => "Rodoviário", "02" => "Aéreo", "03" => "Aquaviário", "04" => "Ferroviário", "05" => "Dutoviário", "06" => "Multimodal", "" => "Rodoviário", _ => m };
    private static string TipoCte(string t) => t switch { "0" => "Normal", "1" => "Complementar", "2" => "Anulação", "3" => "Substituto", "" => "Normal", _ => t };
    /// <summary>
    /// Unlike the tables above, there is no default for an empty code, so it stays "".
    /// </summary>
    private static string TipoServico(string t) => t switch { "6" => "Transporte de Pessoas", "7" => "Transporte de Valores", "8" => "Excesso de Bagagem", _ => t };
    /// <summary>
    /// Only the CSTs listed here get a description; any other code is printed bare.
    /// </summary>
    private static string SituacaoCst(string cst) => cst switch { "00" => "00 - TRIBUTAÇÃO NORMAL", "20" => "20 - COM REDUÇÃO DE BC", "40" => "40 - ISENTA", "41" => "41 - NÃO TRIBUTADA", "51" => "51 - DIFERIDA", "60" => "60 - COBRADO ANTERIORMENTE POR ST", "90" => "90 - OUTROS", _ => cst };

    // ===================================================================
    //  ESTRUTURAS
    // ===================================================================
    private sealed class Pessoa
    {
        public string Nome = "", Documento = "", Ie = "", Endereco = "", Municipio = "", Uf = "", Cep = "", Fone = "";
        public string CidadeUfCep
        {
            get
            {
                var p = new List<string>();
                // Example: "Campinas", "SP" and a CEP of "12345-678" give "Campinas/SP  —  CEP
                // 12345-678"; empty parts are left out.
                if (!string.IsNullOrWhiteSpace(Municipio)) p.Add(Municipio + (string.IsNullOrWhiteSpace(Uf) ? "" : "/" + Uf));
                if (!string.IsNullOrWhiteSpace(Cep)) p.Add("CEP " + Cep);
                return string.Join("  —  ", p);
            }
        }
    }

    private sealed class DocRef { public string Tipo = "", Descricao = ""; }

    private sealed class Dados
    {
        /// <summary>
        /// Single mutable bag filled by Extrair and then only read by the section renderers.
        /// </summary>
        public Pessoa Emitente = new(), Tomador = new();
        /// <summary>
        /// Chave holds only digits, since Extrair filters out everything else.
        /// </summary>
        public string Chave = "", Modelo = "67", Serie = "", Numero = "", DataHoraEmissao = "";
        public string Protocolo = "", DataProtocolo = "";
        public string Ambiente = "", Modal = "Rodoviário", TipoCte = "", TipoServico = "";
        public string Cfop = "", NatOp = "", Origem = "", Destino = "";
        public bool Globalizado; public string InfGlobalizado = "";
        public string QrCode = "";
        public string DescServico = "", Quantidade = "", Fretamento = "";
        public decimal VTPrest, VRec;
        public List<(string Nome, decimal Valor)> Componentes = new();
        public string IcmsSituacao = "", IcmsRedBc = "";
        public decimal IcmsBase, IcmsAliq, IcmsValor;
        public List<DocRef> Documentos = new();
        public string Observacoes = "";
        public string Taf = "", RegEstadual = "", Placa = "";
        public bool ReformaAtiva;
        public decimal IbsUf, IbsMun, Cbs;
        public decimal VInss; public bool TemInss;
        public byte[]? Logo;   // logo do emitente (incorporado no PDF; null -> sem logo)

        /// <summary>
        /// Ambiente "2" turns on the homology banner, which takes precedence over the
        /// not-authorized one.
        /// </summary>
        public bool Homologacao => Ambiente == "2";
        /// <summary>
        /// Any non-empty protocol number counts as authorized.
        /// </summary>
        public bool Autorizado => !string.IsNullOrWhiteSpace(Protocolo);
        /// <summary>
        /// Same grouping in fours as FormatarChave, without the digit filter, because Chave already
        /// holds only digits.
        /// </summary>
        public string ChaveFormatada => string.Join(" ", Enumerable.Range(0, (Chave.Length + 3) / 4).Select(i => Chave.Substring(i * 4, Math.Min(4, Chave.Length - i * 4))));
    }
}
