/*
 * Turns an authorized MDF-e XML string into a PDF byte array. Gerar hands the XML to Montar, which
 * first reads every value it needs into local variables and then builds the QuestPDF layout from
 * them as a vertical stack of bordered rows. Several of those rows appear only when their data
 * exists. Small helpers below turn raw XML text into display strings, and two generators produce
 * SVG markup for the access-key barcode and the QR code. The only shared state is the namespace
 * and a flag that sets the QuestPDF license before the first document is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CalvaNor.Core.Utils;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CalvaNor.Core.Fiscal
{
    /// <summary>
    /// Gera o DAMDFE (Documento Auxiliar do MDF-e) em PDF a partir do XML autorizado (namespace do MDF-e):
    /// cabeçalho do emitente + box fiscal DAMDFE + chave (Code128) + QR + grid modal/viagem/percurso +
    /// trajeto + identificação do veículo + seguro + documentos vinculados (CT-e/NF-e).
    /// </summary>
    public static class DamdfePdf
    {
        /// <summary>
        /// Every element lookup is prefixed with this namespace, so elements written without it are
        /// not found and read as empty text; the Id attribute is read without a namespace.
        /// </summary>
        private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/mdfe";
        /// <summary>
        /// Starts false; Montar assigns the QuestPDF license on its first call and sets this so
        /// later calls skip the assignment.
        /// </summary>
        private static bool _licenca;

        /// <summary>
        /// Malformed XML makes XDocument.Parse throw, and XML without an infMDFe element makes
        /// Montar throw InvalidOperationException, so no partial PDF is returned in either case.
        /// </summary>
        public static byte[] Gerar(string xmlMdfe)
        {
            return Montar(xmlMdfe).GeneratePdf();
        }

        private static IDocument Montar(string xmlMdfe)
        {
            if (!_licenca) { QuestPDF.Settings.License = LicenseType.Professional; _licenca = true; }
            var doc = XDocument.Parse(xmlMdfe);
            // Searched at any depth, so the MDF-e may be the root or be wrapped inside another
            // element.
            var infMdfe = doc.Descendants(Ns + "infMDFe").FirstOrDefault()
                ?? throw new InvalidOperationException("XML não contém um MDF-e válido.");
            var ide = infMdfe.Element(Ns + "ide");
            var emit = infMdfe.Element(Ns + "emit");
            var rodo = infMdfe.Descendants(Ns + "rodo").FirstOrDefault();
            var veic = rodo?.Element(Ns + "veicTracao");
            var tot = infMdfe.Element(Ns + "tot");
            // Searched from the document root rather than inside infMDFe, because the protocol
            // lies outside it; when it is absent the header box leaves out the protocol lines.
            var infProt = doc.Descendants(Ns + "infProt").FirstOrDefault();
            // The key is the Id attribute with the text MDFe removed; a missing Id gives an empty
            // key, which later suppresses the barcode and prints an empty key line.
            var chave = (infMdfe.Attribute("Id")?.Value ?? "").Replace("MDFe", "");
            // An empty result here means the QR column is left out of the key row entirely.
            var qrCod = doc.Descendants(Ns + "infMDFeSupl").FirstOrDefault()
                ?.Element(Ns + "qrCodMDFe")?.Value ?? "";
            // Only the value 2 turns on the red banner at the top; any other or missing value
            // prints no banner.
            bool homolog = Texto(ide, "tpAmb") == "2";

            // Loading towns keep repeats in document order, and entries with an empty name are
            // dropped.
            var munCarr = infMdfe.Descendants(Ns + "infMunCarrega").Select(m => Texto(m, "xMunCarrega")).Where(s => s.Length > 0).ToList();
            // Unloading towns pass through Distinct, so a town listed under several unloading
            // entries prints once.
            var munDesc = infMdfe.Descendants(Ns + "infMunDescarga").Select(m => Texto(m, "xMunDescarga")).Where(s => s.Length > 0).Distinct().ToList();
            var percurso = infMdfe.Descendants(Ns + "infPercurso").Select(p => Texto(p, "UFPer")).Where(s => s.Length > 0).ToList();
            // Start UF, every crossed UF and end UF are chained and blanks removed; for example
            // UFIni SP, one infPercurso PR and UFFim SC give "SP › PR › SC".
            var rota = string.Join(" › ", new[] { Texto(ide, "UFIni") }.Concat(percurso).Append(Texto(ide, "UFFim")).Where(s => s.Length > 0));

            var prodPred = infMdfe.Descendants(Ns + "prodPred").FirstOrDefault()?.Element(Ns + "xProd")?.Value ?? "";

            // Each driver becomes the name followed by the formatted CPF in parentheses; with no
            // rodo element this and the next two lists are empty rather than null.
            var condutores = rodo?.Descendants(Ns + "condutor").Select(c => Texto(c, "xNome") + " (" + Cpf(Texto(c, "CPF")) + ")").ToList() ?? new List<string>();
            // Only direct veicReboque children of rodo are read, giving one summary line per
            // trailer.
            var reboques = rodo?.Elements(Ns + "veicReboque").Select(x =>
                $"Placa {Texto(x,"placa")} ({Texto(x,"UF")})  RENAVAM {Texto(x,"RENAVAM")}  Tara {Texto(x,"tara")}kg  Cap {Texto(x,"capKG")}kg").ToList() ?? new List<string>();
            var lacres = rodo?.Descendants(Ns + "lacRodo").Select(l => Texto(l, "nLacre")).Where(s => s.Length > 0).ToList() ?? new List<string>();

            // seguro
            var seg = infMdfe.Descendants(Ns + "seg").FirstOrDefault();
            // A missing seg or respSeg yields null, which falls to the default arm and gives an
            // empty string; codes other than 1 and 2 also print empty.
            string segResp = seg?.Element(Ns + "infResp")?.Element(Ns + "respSeg")?.Value switch { "1" => "Emitente", "2" => "Contratante", _ => "" };
            string segNome = seg?.Element(Ns + "infSeg")?.Element(Ns + "xSeg")?.Value ?? "";
            string segApol = seg?.Element(Ns + "nApol")?.Value ?? "";

            // contratante + CIOT + vale pedágio + autônomo (infPag)
            var cont = rodo?.Descendants(Ns + "infContratante").FirstOrDefault();
            string contrNome = cont?.Element(Ns + "xNome")?.Value ?? "";
            // CNPJ is preferred over CPF when both are present; for the payment party below the
            // order is reversed.
            string contrDoc = cont?.Element(Ns + "CNPJ")?.Value ?? cont?.Element(Ns + "CPF")?.Value ?? "";
            string ciot = rodo?.Descendants(Ns + "infCIOT").FirstOrDefault()?.Element(Ns + "CIOT")?.Value ?? "";
            // Only the first disp of the first valePed is read, and its supplier and value are
            // printed only inside the CIOT block.
            var vp = rodo?.Descendants(Ns + "valePed").FirstOrDefault()?.Element(Ns + "disp");
            string vpForn = vp?.Element(Ns + "CNPJForn")?.Value ?? "";
            string vpValor = vp?.Element(Ns + "vValePed")?.Value ?? "";
            var infPag = rodo?.Descendants(Ns + "infPag").FirstOrDefault();
            string pagNome = infPag?.Element(Ns + "xNome")?.Value ?? "";
            string pagDoc = infPag?.Element(Ns + "CPF")?.Value ?? infPag?.Element(Ns + "CNPJ")?.Value ?? "";

            // documentos vinculados ao MDF-e (CT-e / NF-e)
            var ctes = infMdfe.Descendants(Ns + "infCTe").Select(x => x.Element(Ns + "chCTe")?.Value ?? "").Where(s => s.Length > 0).ToList();
            var nfes = infMdfe.Descendants(Ns + "infNFe").Select(x => x.Element(Ns + "chNFe")?.Value ?? "").Where(s => s.Length > 0).ToList();

            // informações complementares/fisco
            var infAdic = infMdfe.Element(Ns + "infAdic");
            string infCpl = infAdic?.Element(Ns + "infCpl")?.Value ?? "";
            string infFisco = infAdic?.Element(Ns + "infAdFisco")?.Value ?? "";

            return Document.Create(container => container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(14);
                page.DefaultTextStyle(t => t.FontSize(7.5f).FontColor(Colors.Black));
                page.Content().Column(col =>
                {
                    // The banner is placed before the header, so it is the first item on the page.
                    if (homolog)
                        col.Item().PaddingBottom(4).Background(Colors.Red.Lighten4).Border(1).BorderColor(Colors.Red.Medium).PaddingVertical(4)
                           .AlignCenter().Text("AMBIENTE DE HOMOLOGAÇÃO — DAMDFE SEM VALOR FISCAL").Bold().FontSize(11).FontColor(Colors.Red.Darken2);

                    // Cabeçalho: emitente | box fiscal
                    col.Item().Border(0.6f).Row(r =>
                    {
                        // The emitter box and the fiscal box share the row in a 4 to 5 width
                        // ratio.
                        r.RelativeItem(4).Border(0.5f).Padding(5).Column(c =>
                        {
                            c.Item().Text(Texto(emit, "xNome")).Bold().FontSize(10);
                            var end = emit?.Element(Ns + "enderEmit");
                            c.Item().Text($"{Texto(end, "xLgr")}, {Texto(end, "nro")} - {Texto(end, "xBairro")}");
                            c.Item().Text($"{Texto(end, "xMun")}/{Texto(end, "UF")}  CEP {Texto(end, "CEP")}");
                            c.Item().Text("CNPJ: " + Cnpj(Texto(emit, "CNPJ")) + "   IE: " + Texto(emit, "IE"));
                        });
                        r.RelativeItem(5).Border(0.5f).Padding(5).Column(c =>
                        {
                            c.Item().AlignCenter().Text("DAMDFE").Bold().FontSize(14);
                            c.Item().AlignCenter().Text("Documento Auxiliar do MDF-e").FontSize(6);
                            // Without a protocol the box shows only the title and subtitle.
                            if (infProt != null)
                            {
                                c.Item().AlignCenter().PaddingTop(6).Text("PROTOCOLO DE AUTORIZAÇÃO").FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                                c.Item().AlignCenter().Text(Texto(infProt, "nProt")).Bold().FontSize(9);
                                c.Item().AlignCenter().Text(Data(Texto(infProt, "dhRecbto"))).FontSize(6.5f);
                            }
                        });
                    });

                    // Chave + códigos de barras + QR
                    col.Item().Border(0.6f).Row(r =>
                    {
                        r.RelativeItem().Padding(4).Column(c =>
                        {
                            c.Item().AlignCenter().Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                            // The barcode is drawn only for keys of at least 44 characters;
                            // shorter keys still print as grouped digits below.
                            if (chave.Length >= 44) c.Item().PaddingVertical(3).Svg(BarcodeSvg(chave));
                            c.Item().AlignCenter().Text(Chave(chave)).Bold().FontSize(8);
                        });
                        // The QR cell has a fixed width, so the key column takes whatever width
                        // remains; without QR text the key column spans the whole row.
                        if (qrCod.Length > 0)
                            r.ConstantItem(92).BorderLeft(0.5f).Padding(5).AlignMiddle().AlignCenter()
                                .Height(82).Svg(QrSvg(qrCod));
                    });

                    // ide
                    col.Item().Border(0.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "MODELO", Texto(ide, "mod"));
                        Cel(r.RelativeItem(1), "SÉRIE", Texto(ide, "serie"));
                        Cel(r.RelativeItem(1), "NÚMERO", Texto(ide, "nMDF"));
                        // The modal is fixed text and is not read from the XML.
                        Cel(r.RelativeItem(1), "MODAL", "Rodoviário");
                        Cel(r.RelativeItem(2), "EMISSÃO", Data(Texto(ide, "dhEmi")));
                        Cel(r.RelativeItem(2), "INÍCIO DA VIAGEM", Data(Texto(ide, "dhIniViagem")));
                        Cel(r.RelativeItem(1), "UF INÍCIO", Texto(ide, "UFIni"));
                        Cel(r.RelativeItem(1), "UF FIM", Texto(ide, "UFFim"));
                    });

                    // Trajeto
                    col.Item().Border(0.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(2), "MUNICÍPIO(S) DE CARREGAMENTO", string.Join(", ", munCarr));
                        Cel(r.RelativeItem(2), "MUNICÍPIO(S) DE DESCARREGAMENTO", string.Join(", ", munDesc));
                        Cel(r.RelativeItem(3), "PERCURSO (UF)", rota);
                    });

                    // Veículo
                    col.Item().Border(0.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "PLACA", Texto(veic, "placa"));
                        Cel(r.RelativeItem(1), "RENAVAM", Texto(veic, "RENAVAM"));
                        Cel(r.RelativeItem(1), "TARA (kg)", Texto(veic, "tara"));
                        Cel(r.RelativeItem(1), "CAP. (kg)", Texto(veic, "capKG"));
                        // Takes the first RNTRC found anywhere under rodo, or an empty string when
                        // there is none.
                        Cel(r.RelativeItem(1), "RNTRC", rodo?.Descendants(Ns + "RNTRC").FirstOrDefault()?.Value ?? "");
                        Cel(r.RelativeItem(3), "CONDUTOR(ES)", string.Join(", ", condutores));
                    });
                    if (reboques.Count > 0)
                        col.Item().Border(0.6f).Padding(4).Column(c =>
                        {
                            c.Item().Text("REBOQUE(S) / SEMIRREBOQUE(S)").FontSize(5.5f).FontColor(Colors.Grey.Darken2).Bold();
                            foreach (var rq in reboques)
                                c.Item().Text(rq).FontSize(6.5f);
                        });
                    if (lacres.Count > 0)
                        col.Item().Border(0.6f).Row(r =>
                        {
                            Cel(r.RelativeItem(1), "LACRES", string.Join(", ", lacres));
                        });

                    // Carga
                    col.Item().Border(0.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "QTD. CT-e", Texto(tot, "qCTe"));
                        Cel(r.RelativeItem(1), "QTD. NF-e", Texto(tot, "qNFe"));
                        Cel(r.RelativeItem(2), "PRODUTO PREDOMINANTE", prodPred);
                        // For example, vCarga 1234.5 is parsed with the invariant culture and
                        // printed with two decimals, so it becomes "R$ 1,234.50" under an English
                        // culture or "R$ 1.234,50" under a Brazilian one.
                        Cel(r.RelativeItem(2), "VALOR TOTAL DA CARGA", "R$ " + Moeda(Texto(tot, "vCarga")));
                        Cel(r.RelativeItem(2), "PESO TOTAL", Moeda(Texto(tot, "qCarga")) + " " + Unid(Texto(tot, "cUnid")));
                    });

                    // Seguro (junto da carga, antes das seções de serviço)
                    if (seg != null)
                        col.Item().Border(0.6f).Row(r =>
                        {
                            // These rows appear whenever a seg element exists, even if all three
                            // values are empty.
                            Cel(r.RelativeItem(1), "RESP. PELO SEGURO", segResp);
                            Cel(r.RelativeItem(2), "SEGURADORA", segNome);
                            Cel(r.RelativeItem(2), "APÓLICE", segApol);
                        });

                    // The contractor row is shown when either the name or the document is present.
                    if (contrNome.Length > 0 || contrDoc.Length > 0)
                        col.Item().Border(0.6f).Row(r =>
                        {
                            Cel(r.RelativeItem(3), "CONTRATANTE DO SERVIÇO", contrNome);
                            Cel(r.RelativeItem(2), "CNPJ/CPF CONTRATANTE", FormatarCpfCnpj(contrDoc));
                        });
                    // The vale-pedágio values and the autonomous driver row are only reachable
                    // inside this block, so without a CIOT they are never printed even if present
                    // in the XML.
                    if (ciot.Length > 0)
                    {
                        col.Item().Border(0.6f).Row(r =>
                        {
                            Cel(r.RelativeItem(2), "CIOT", ciot);
                            // A dash stands in for a missing supplier or value so the cell does
                            // not look blank.
                            Cel(r.RelativeItem(2), "VALE-PEDÁGIO (FORNECEDOR)", vpForn.Length > 0 ? FormatarCpfCnpj(vpForn) : "—");
                            Cel(r.RelativeItem(1), "VALOR VALE-PED.", vpValor.Length > 0 ? "R$ " + Moeda(vpValor) : "—");
                        });
                        if (pagNome.Length > 0 || pagDoc.Length > 0)
                            col.Item().Border(0.6f).Row(r =>
                            {
                                Cel(r.RelativeItem(3), "MOTORISTA AUTÔNOMO (RECEBE O FRETE)", pagNome);
                                Cel(r.RelativeItem(2), "CPF/CNPJ DO AUTÔNOMO", FormatarCpfCnpj(pagDoc));
                            });
                    }

                    // Documentos fiscais vinculados
                    col.Item().Border(0.6f).Padding(4).Column(c =>
                    {
                        c.Item().Text("DOCUMENTOS FISCAIS VINCULADOS").FontSize(5.5f).FontColor(Colors.Grey.Darken2).Bold();
                        foreach (var ch in ctes)
                            c.Item().Text("CT-e: " + Chave(ch)).FontSize(6.5f);
                        foreach (var ch in nfes)
                            c.Item().Text("NF-e: " + Chave(ch)).FontSize(6.5f);
                        // The section is always printed; with no linked keys it holds a single
                        // dash.
                        if (ctes.Count == 0 && nfes.Count == 0)
                            c.Item().Text("—");
                    });

                    // Informações complementares / fisco
                    if (infCpl.Length > 0 || infFisco.Length > 0)
                        col.Item().Border(0.6f).Padding(4).Column(c =>
                        {
                            c.Item().Text("INFORMAÇÕES ADICIONAIS").FontSize(5.5f).FontColor(Colors.Grey.Darken2).Bold();
                            if (infCpl.Length > 0) c.Item().Text(infCpl).FontSize(6.5f);
                            if (infFisco.Length > 0) c.Item().PaddingTop(2).Text("Fisco: " + infFisco).FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                        });
                });
            }));
        }

        /// <summary>
        /// Draws a small grey label above its value inside a thin border; a null value prints as
        /// empty text.
        /// </summary>
        private static void Cel(IContainer c, string label, string? valor) =>
            c.Border(0.5f).PaddingHorizontal(3).PaddingVertical(1).Column(col =>
            {
                col.Item().Text(label).FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                col.Item().Text(valor ?? "");
            });

        // ===== format =====
        // Texto: null-safe para child-elements.
        internal static string Texto(XElement? p, string n) => p?.Element(Ns + n)?.Value ?? "";
        internal static string FormatarCpfCnpj(string? d) => CalvaNor.Core.Utils.Documentos.FormatarCpfCnpj(d);
        /// <summary>
        /// NumberStyles.Any lets signs, thousands separators and exponents parse, and text that
        /// does not parse is returned unchanged; the output uses the current culture because no
        /// culture is passed to ToString.
        /// </summary>
        private static string Moeda(string v) => decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x.ToString("N2") : v;
        /// <summary>Tradução do cUnid de peso da NF-e (01 = KG, 02 = TON) para a unidade do MDF-e (KG | TON).</summary>
        private static string Unid(string c) => c switch { "01" => "KG", "02" => "TON", "KG" => "KG", "TON" => "TON", _ => c };
        /// <summary>
        /// Text that isn't a date is shown as-is. A timestamp with an offset keeps the time written
        /// with it, not converted to this machine's zone.
        /// </summary>
        private static string Data(string s) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy HH:mm") : s;
        /// <summary>
        /// Cnpj and Cpf call the same formatter, so the choice between them does not change the
        /// output.
        /// </summary>
        private static string Cnpj(string s) => Core.Models.Formatadores.CpfCnpj(s);
        private static string Cpf(string s) => Core.Models.Formatadores.CpfCnpj(s);
        /// <summary>
        /// Keeps only digits and splits them into groups of four separated by spaces; for example a
        /// 44-digit key becomes 11 groups, and empty or null input gives an empty string.
        /// </summary>
        private static string Chave(string ch)
        {
            ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
            var sb = new StringBuilder();
            // Math.Min keeps the last group from reading past the end when the digit count is not
            // a multiple of four, and the trailing space is removed by Trim.
            for (int i = 0; i < ch.Length; i += 4) sb.Append(ch.Substring(i, Math.Min(4, ch.Length - i))).Append(' ');
            return sb.ToString().Trim();
        }
        // ===== QR Code =====
        private static string QrSvg(string texto)
        {
            // Uses error correction level M; the generator and the QR data are disposed when the
            // method returns, after the SVG string has been built.
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(texto, QRCoder.QRCodeGenerator.ECCLevel.M);
            return new QRCoder.SvgQRCode(data).GetGraphic(4); // SVG preto no branco; 4 px por módulo
        }

        // ===== Code128 SVG =====
        private static string BarcodeSvg(string chave)
        {
            // Each element pairs a flag with a width; a true flag draws a black bar of that many
            // units and a false flag leaves a gap of the same width.
            var mods = Code128.CodificarNumerico(chave);
            int total = mods.Sum(m => m.Item2);
            // The height is one fourteenth of the total width, with a minimum of 1; for example a
            // total width of 300 units gives a height of 21.
            int alt = Math.Max(1, total / 14);
            var sb = new StringBuilder();
            // With preserveAspectRatio none, the drawing stretches to fill the container, so the
            // viewBox sets only the bar proportions and not the printed size.
            sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {total} {alt}' preserveAspectRatio='none'>");
            int x = 0;
            foreach (var (bar, w) in mods)
            {
                if (bar) sb.Append($"<rect x='{x}' y='0' width='{w}' height='{alt}' fill='black'/>");
                // x advances for gaps as well as bars, which keeps every bar at its true offset.
                x += w;
            }
            sb.Append("</svg>");
            return sb.ToString();
        }
    }
}
