/*
 * Builds the DACTE PDF for a CT-e with QuestPDF. Gerar calls Montar, which applies the one-time
 * QuestPDF settings and lays out one A4 page template as a single column of blocks in a fixed
 * order. Each block is drawn by its own static method from the same DacteDados. Most blocks are
 * built from Celula, the bordered label-plus-value cell, and format money through Moeda. The
 * header embeds two SVG strings built here: a barcode whose bar widths come from
 * Code128.CodificarNumerico, and a QR code from QRCoder.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Gerador do DACTE em PDF (QuestPDF, layout 100 % vetorial).
///
/// Reproduz a estrutura da representação gráfica do CT-e modal rodoviário,
/// mais os valores da Reforma Tributária do Consumo (IBS/CBS) quando ativa.
///
/// Layout em folha A4, retrato, com margem de 14 pt, fontes compactas e
/// bordas finas.
///
/// A renderização retorna byte[] (GenerateExtensions.GeneratePdf) e o código
/// de barras e o QR Code são gerados como SVG.
/// </summary>
public static class DactePdf
{
    /// <summary>
    /// Grey for the small captions and section titles, so they stand apart from the black default
    /// text of the values.
    /// </summary>
    private static readonly string Cinza = Colors.Grey.Darken2;
    /// <summary>
    /// Makes Montar apply the global QuestPDF settings only on its first call. Being static, the
    /// flag is shared by every document generated in the process.
    /// </summary>
    private static bool _licenca;

    public static byte[] Gerar(DacteDados d)
    {
        // GeneratePdf lays out and renders the whole document in memory and returns the finished
        // file as a byte array.
        return Montar(d).GeneratePdf();
    }

    private static IDocument Montar(DacteDados d)
    {
        // The license has to be set before QuestPDF generates anything, which is why this runs
        // ahead of Document.Create.
        if (!_licenca)
        {
            QuestPDF.Settings.License = LicenseType.Professional;
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;   // sem Segoe UI/Arial (fora do Windows) o texto sai na fonte padrão
            _licenca = true;
        }

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 page with 14 pt margins and a 6.5 pt default text size. Individual blocks
                // override the size for captions and headline values.
                page.Size(PageSizes.A4);
                page.Margin(14, Unit.Point);
                page.DefaultTextStyle(t => t
                    .FontFamily("Segoe UI", "Arial")
                    .FontSize(6.5f)
                    .FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    // The test-environment banner appears only when TipoAmbiente equals this exact
                    // upper-case, accented text. Any other spelling or casing prints no banner.
                    if (d.TipoAmbiente == "HOMOLOGAÇÃO")
                        col.Item().PaddingBottom(2).Background(Colors.Red.Lighten4)
                           .Border(1).BorderColor(Colors.Red.Medium)
                           .PaddingVertical(4).AlignCenter()
                           .Text("AMBIENTE DE HOMOLOGAÇÃO — DACTE SEM VALOR FISCAL")
                           .FontSize(11).Bold().FontColor(Colors.Red.Darken2);

                    // Blocks stack top to bottom in this order, each taking the full column width,
                    // so reordering these lines reorders the printed form.
                    col.Item().Element(x => Canhoto(x, d));
                    col.Item().PaddingTop(2).Element(x => Cabecalho(x, d));
                    col.Item().Element(x => TipoProtocolo(x, d));
                    col.Item().Element(x => Globalizado(x, d));
                    col.Item().Element(x => LinhaCfop(x, d));
                    col.Item().Element(x => Prestacao(x, d));
                    col.Item().Element(x => Participantes(x, d));
                    col.Item().Element(x => Carga(x, d));
                    col.Item().Element(x => Pesos(x, d));
                    col.Item().Element(x => Componentes(x, d));
                    col.Item().Element(x => Icms(x, d));
                    col.Item().Element(x => Documentos(x, d));
                    col.Item().Element(x => Observacoes(x, d));
                    col.Item().Element(x => ModalRodoviario(x, d));
                    col.Item().Element(x => UsoFisco(x, d));

                    col.Item().PaddingTop(2).AlignRight().Text("Emitido por CalvaNor")
                       .FontSize(6).FontColor(Cinza);
                });
            });
        });
    }

    // ---------------- blocos -------------------------------------------

    private static void Canhoto(IContainer c, DacteDados d)
    {
        // The receipt stub splits its width 4:1. The signature fields get an empty value at size
        // 8, which keeps a blank writing line under each caption. The narrow box on the right
        // repeats the number and series.
        c.Border(0.6f).Row(r =>
        {
            r.RelativeItem(4).Column(col =>
            {
                col.Item().Border(0.5f).PaddingHorizontal(3).PaddingVertical(1)
                   .Text("DECLARO QUE RECEBI OS VOLUMES DESTE CONHECIMENTO EM PERFEITO ESTADO PELO QUE DOU POR CUMPRIDO O PRESENTE CONTRATO DE TRANSPORTE")
                   .FontSize(5.5f);

                col.Item().Row(rr =>
                {
                    Celula(rr.RelativeItem(2), "NOME", "", 8);
                    Celula(rr.RelativeItem(1), "CHEGADA DATA/HORA", "", 8);
                    Celula(rr.RelativeItem(1), "SAÍDA DATA/HORA", "", 8);
                });
                col.Item().Row(rr =>
                {
                    Celula(rr.RelativeItem(2), "RG", "", 8);
                    Celula(rr.RelativeItem(2), "ASSINATURA / CARIMBO", "", 8);
                });
            });

            r.RelativeItem(1).Border(0.5f).Padding(3).AlignCenter().Column(col =>
            {
                col.Item().AlignCenter().Text("CT-e").FontSize(11).Bold();
                col.Item().AlignCenter().Text("Nº " + d.Numero).FontSize(9);
                col.Item().AlignCenter().Text("SÉRIE: " + d.Serie).FontSize(8);
            });
        });
    }

    private static void Cabecalho(IContainer c, DacteDados d)
    {
        // Three boxes in the ratio 4:5:2. Out of 11 parts of the row width, the central
        // identification box takes 5, the issuer box 4 and the modal/QR box 2.
        c.Border(0.6f).Row(r =>
        {
            // emitente
            r.RelativeItem(4).Border(0.5f).Padding(4).Column(col =>
            {
                col.Item().Text(d.Emitente.Nome).FontSize(9).Bold();
                if (!string.IsNullOrWhiteSpace(d.Emitente.Endereco))
                    col.Item().Text(d.Emitente.Endereco);
                col.Item().Text(d.Emitente.CidadeUfCep);
                col.Item().Text($"CNPJ: {d.Emitente.Documento}");
                col.Item().Text($"INSCRIÇÃO ESTADUAL: {d.Emitente.Ie}");
                if (!string.IsNullOrWhiteSpace(d.Emitente.Fone))
                    col.Item().Text($"TELEFONE: {d.Emitente.Fone}");
            });

            // identificação do DACTE
            r.RelativeItem(5).Border(0.5f).Padding(4).Column(col =>
            {
                col.Item().AlignCenter().Text("DACTE").FontSize(13).Bold();
                col.Item().AlignCenter()
                    .Text("Documento Auxiliar do Conhecimento de Transporte Eletrônico")
                    .FontSize(5.5f);

                // Modal | Modelo | Série | Número | Folha
                col.Item().PaddingTop(2).Row(rr =>
                {
                    Celula(rr.RelativeItem(2), "MODAL", d.Modal, 7, true);
                    Celula(rr.RelativeItem(1), "MODELO", d.Modelo, 7, true);
                    Celula(rr.RelativeItem(1), "SÉRIE", d.Serie, 7, true);
                    Celula(rr.RelativeItem(2), "NÚMERO", d.Numero, 8, true);
                    // The sheet indicator is the fixed text 1/1. It is not computed from the
                    // rendered page count.
                    Celula(rr.RelativeItem(1), "FOLHA", "1/1", 7, true);
                });

                Celula(col.Item(), "DATA E HORA DE EMISSÃO", d.DataHoraEmissao, 8, true);

                // Bars are drawn only when the key has at least 44 characters. A shorter key still
                // prints as text below, without a barcode. The 30 passed in only sets the SVG
                // viewBox height.
                if (d.Chave.Length >= 44)
                    col.Item().PaddingTop(2).Svg(BarcodeSvg(d.Chave, 30));

                col.Item().Text("CHAVE DE ACESSO").FontSize(5).FontColor(Cinza);
                col.Item().Text(d.ChaveFormatada).FontSize(7.5f);

                col.Item().PaddingTop(1).Text(
                    "Consulta de autenticidade no portal nacional do CT-e, no site da SEFAZ "
                  + "autorizadora, ou em http://www.cte.fazenda.gov.br/portal")
                    .FontSize(5);
            });

            // caixa modal + QR
            r.RelativeItem(2).Border(0.5f).Padding(3).Column(col =>
            {
                col.Item().AlignCenter().Text("MODAL").FontSize(5.5f).FontColor(Cinza);
                col.Item().AlignCenter().Text(d.Modal.ToUpperInvariant()).FontSize(9).Bold();
                col.Item().PaddingTop(1).Text("INSC. SUFRAMA DO DESTINATÁRIO").FontSize(5)
                   .FontColor(Cinza);
                col.Item().Text(string.IsNullOrWhiteSpace(d.Suframa) ? "—" : d.Suframa)
                   .FontSize(7);
                // The QR code is drawn only when QrCode has content. Its width is held to 70 pt,
                // and the vector image scales to fit.
                if (!string.IsNullOrWhiteSpace(d.QrCode))
                    col.Item().PaddingTop(3).AlignCenter().Width(70)
                       .Svg(QrSvg(d.QrCode));
            });
        });
    }

    private static void TipoProtocolo(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            Celula(r.RelativeItem(2), "TIPO DO CT-e", d.TipoCte);
            Celula(r.RelativeItem(2), "TIPO DO SERVIÇO", d.TipoServico);
            // When authorized, the protocol number and date share one bold cell. Otherwise the
            // same space states the environment and that the document has no fiscal value.
            if (d.Autorizado)
                Celula(r.RelativeItem(4), "PROTOCOLO DE AUTORIZAÇÃO DE USO",
                       $"{d.Protocolo}   {d.DataProtocolo}", 8, false, true);
            else
                Celula(r.RelativeItem(4), "SITUAÇÃO",
                       $"AMBIENTE {d.TipoAmbiente} — SEM VALOR FISCAL", 7.5f, false);
        });
    }

    private static void Globalizado(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            Celula(r.RelativeItem(2), "INDICADOR DO CT-e GLOBALIZADO",
                   d.Globalizado ? "SIM" : "NÃO");
            // The details cell is always printed with an empty value, leaving a blank box.
            Celula(r.RelativeItem(6), "INFORMAÇÕES DO CT-e GLOBALIZADO", "");
        });
    }

    /// <summary>
    /// A single full-width cell whose value reads "{Cfop} - {NaturezaOperacao}".
    /// </summary>
    private static void LinhaCfop(IContainer c, DacteDados d)
        => c.Border(0.6f).Element(x =>
            Celula(x, "CFOP - NATUREZA DA OPERAÇÃO", $"{d.Cfop} - {d.NaturezaOperacao}"));

    private static void Prestacao(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            Celula(r.RelativeItem(1), "ORIGEM DA PRESTAÇÃO", d.OrigemPrestacao);
            Celula(r.RelativeItem(1), "DESTINO DA PRESTAÇÃO", d.DestinoPrestacao);
        });
    }

    private static void Participantes(IContainer c, DacteDados d)
    {
        // Five party boxes in three rows. The first two rows hold equal halves, and the taker
        // spans the full width with its role placed in the title.
        c.Column(col =>
        {
            col.Item().Border(0.6f).Row(r =>
            {
                CaixaPessoa(r.RelativeItem(1), "REMETENTE", d.Remetente);
                CaixaPessoa(r.RelativeItem(1), "DESTINATÁRIO", d.Destinatario);
            });

            col.Item().Border(0.6f).Row(r =>
            {
                CaixaPessoa(r.RelativeItem(1), "EXPEDIDOR", d.Expedidor);
                CaixaPessoa(r.RelativeItem(1), "RECEBEDOR", d.Recebedor);
            });

            col.Item().Border(0.6f).Element(x =>
                    CaixaPessoa(x, $"TOMADOR DO SERVIÇO ({d.TomadorPapel})", d.Tomador));
        });
    }

    private static void CaixaPessoa(IContainer c, string titulo, DactePessoa p)
    {
        c.Border(0.5f).Padding(3).Column(col =>
        {
            col.Item().Text(titulo).FontSize(5.5f).FontColor(Cinza).Bold();
            // When Preenchido is false, only the title and a dash are drawn, and the address,
            // document and phone lines are skipped.
            col.Item().Text(p.Preenchido ? p.Nome : "—").FontSize(7.5f);
            if (p.Preenchido)
            {
                if (!string.IsNullOrWhiteSpace(p.Endereco))
                    col.Item().Text(p.Endereco);
                col.Item().Text(p.CidadeUfCep);
                // Document and state registration are printed on one line. Unlike address and
                // phone, they are printed even when blank.
                col.Item().Text($"CNPJ/CPF: {p.Documento}    IE: {p.Ie}");
                if (!string.IsNullOrWhiteSpace(p.Fone))
                    col.Item().Text($"FONE: {p.Fone}");
            }
        });
    }

    private static void Carga(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            Celula(r.RelativeItem(3), "PRODUTO PREDOMINANTE", d.ProdutoPredominante);
            Celula(r.RelativeItem(3), "OUTRAS CARACTERÍSTICAS DA CARGA",
                   d.OutrasCaracteristicas);
            // The cargo value is shown in bold at size 8, formatted by Moeda.
            Celula(r.RelativeItem(2), "VALOR TOTAL DA MERCADORIA",
                   Moeda(d.ValorCarga), 8, false, true);
        });
    }

    private static void Pesos(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            // Weights, cubage and volume count are strings and are printed as given, with no
            // numeric formatting here.
            Celula(r.RelativeItem(1), "PESO BRUTO (Kg)", d.PesoBruto);
            Celula(r.RelativeItem(1), "PESO BASE CÁLC. (Kg)", d.PesoBaseCalculo);
            Celula(r.RelativeItem(1), "PESO AFERIDO (Kg)", d.PesoAferido);
            Celula(r.RelativeItem(1), "CUBAGEM (M³)", d.Cubagem);
            Celula(r.RelativeItem(1), "QTDE. VOLUMES (Unid)", d.Volumes);
        });
    }

    private static void Componentes(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            // Components take 5 of 7 parts of the row and the two totals take 2. The totals are
            // stacked, in bold at size 10.
            r.RelativeItem(5).Border(0.5f).Padding(3).Column(col =>
            {
                col.Item().Text("COMPONENTES DO VALOR DA PRESTAÇÃO DE SERVIÇO")
                   .FontSize(5.5f).FontColor(Cinza).Bold();
                // Each component is a row splitting name and value 3:1, with the value
                // right-aligned. An empty list leaves only the title.
                foreach (var comp in d.Componentes)
                    col.Item().Row(rr =>
                    {
                        rr.RelativeItem(3).Text(comp.Nome);
                        rr.RelativeItem(1).AlignRight().Text(Moeda(comp.Valor));
                    });
            });
            r.RelativeItem(2).Column(col =>
            {
                Celula(col.Item(), "VALOR TOTAL DO SERVIÇO",
                       Moeda(d.ValorTotalPrestacao), 10, false, true);
                Celula(col.Item(), "VALOR A RECEBER",
                       Moeda(d.ValorReceber), 10, false, true);
            });
        });
    }

    private static void Icms(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Column(col =>
        {
            col.Item().PaddingHorizontal(3).Text("INFORMAÇÕES RELATIVAS AO IMPOSTO")
               .FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Row(r =>
            {
                // With SimplesNacional the code is followed by " - SIMPLES NACIONAL". Otherwise it
                // is prefixed with "CST ", so a situation of 00 reads "CST 00".
                Celula(r.RelativeItem(3), "SITUAÇÃO TRIBUTÁRIA",
                    d.SimplesNacional ? d.IcmsSituacao + " - SIMPLES NACIONAL"
                                      : "CST " + d.IcmsSituacao);
                Celula(r.RelativeItem(2), "BASE DE CÁLCULO",
                       Moeda(d.IcmsBase));
                // The rate uses "N2" in the current culture plus a percent sign. For example, 12
                // becomes "12.00%" or "12,00%" depending on the culture.
                Celula(r.RelativeItem(1), "ALÍQ. ICMS",
                       d.IcmsAliquota.ToString("N2") + "%");
                Celula(r.RelativeItem(2), "VALOR ICMS", Moeda(d.IcmsValor));
                Celula(r.RelativeItem(1), "% RED.BC",
                       d.IcmsBase > 0 ? "" : "");
            });

            // The IBS/CBS row is added only when ReformaAtiva is set. The total is printed from
            // IbsCbsTotal as supplied and is not summed here.
            if (d.ReformaAtiva)
            {
                col.Item().Row(r =>
                {
                    Celula(r.RelativeItem(2), "IBS ESTADUAL", Moeda(d.IbsUf));
                    Celula(r.RelativeItem(2), "IBS MUNICIPAL", Moeda(d.IbsMun));
                    Celula(r.RelativeItem(2), "CBS", Moeda(d.Cbs));
                    Celula(r.RelativeItem(3), "TOTAL IBS + CBS (REFORMA)",
                           Moeda(d.IbsCbsTotal), 8, false, true);
                });
            }
        });
    }

    private static void Documentos(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Padding(3).Column(col =>
        {
            col.Item().Text("DOCUMENTOS ORIGINÁRIOS").FontSize(5.5f)
               .FontColor(Cinza).Bold();
            col.Item().Row(rr =>
            {
                rr.RelativeItem(1).Text("TP DOC.").FontSize(5).FontColor(Cinza);
                rr.RelativeItem(6).Text("CHAVE DO DF-e / NÚMERO").FontSize(5)
                  .FontColor(Cinza);
            });
            // The column header is always printed. With no NF-e keys, a single dash stands in for
            // the list.
            if (d.DocumentosNFe.Count == 0)
                col.Item().Text("—");
            foreach (var ch in d.DocumentosNFe)
                col.Item().Row(rr =>
                {
                    rr.RelativeItem(1).Text("NF-e").FontSize(6.5f);
                    // Each key is reformatted by FormatarChave into digit groups of four, and
                    // every entry is labelled NF-e.
                    rr.RelativeItem(6).Text(FormatarChave(ch)).FontSize(6.5f);
                });
        });
    }

    private static void Observacoes(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Padding(3).Column(col =>
        {
            col.Item().Text("OBSERVAÇÕES").FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Text(string.IsNullOrWhiteSpace(d.Observacoes) ? "—"
                                                                     : d.Observacoes)
               .FontSize(6.5f);
        });
    }

    private static void ModalRodoviario(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Column(col =>
        {
            col.Item().PaddingHorizontal(3).Text("DADOS ESPECÍFICOS DO MODAL RODOVIÁRIO")
               .FontSize(5.5f).FontColor(Cinza).Bold();
            col.Item().Row(r =>
            {
                Celula(r.RelativeItem(1), "RNTRC DA EMPRESA",
                    string.IsNullOrWhiteSpace(d.Rntrc) ? "—" : d.Rntrc);
                Celula(r.RelativeItem(1), "DATA PREVISTA DE ENTREGA",
                    string.IsNullOrWhiteSpace(d.DataPrevistaEntrega) ? "—" : d.DataPrevistaEntrega);
                // The empty label makes Celula skip its caption, so the statement text fills the
                // cell at size 6.
                Celula(r.RelativeItem(2), "",
                    "ESTE CONHECIMENTO DE TRANSPORTE ATENDE À LEGISLAÇÃO DE TRANSPORTE RODOVIÁRIO EM VIGOR",
                    6, false);
            });
        });
    }

    private static void UsoFisco(IContainer c, DacteDados d)
    {
        c.Border(0.6f).Row(r =>
        {
            // MinHeight 34 keeps both boxes tall enough to write in even though they hold only a
            // caption.
            r.RelativeItem(1).Border(0.5f).MinHeight(34).Padding(3)
             .Text("USO EXCLUSIVO DO EMISSOR DO CT-e")
             .FontSize(5.5f).Bold().FontColor(Cinza);
            r.RelativeItem(1).Border(0.5f).MinHeight(34).Padding(3)
             .Text("RESERVADO AO FISCO")
             .FontSize(5.5f).Bold().FontColor(Cinza);
        });
    }

    /// <summary>Célula rotulada (label pequena + valor).</summary>
    private static void Celula(IContainer c, string label, string valor,
                               float tamanho = 8, bool centralizado = false,
                               bool negrito = false)
    {
        // Label and value are separate column items, so the caption sits on its own line above the
        // value.
        c.Border(0.5f).PaddingHorizontal(3).PaddingVertical(1).Column(col =>
        {
            // The caption is omitted when the label is null or empty, leaving only the value.
            if (!string.IsNullOrEmpty(label))
            {
                var lt = col.Item().Text(label).FontSize(5.5f).FontColor(Cinza);
                // The centralizado flag aligns both caption and value, while negrito applies only
                // to the value.
                if (centralizado) lt.AlignCenter();
            }
            // A null value prints as empty text, which still reserves a line at the requested
            // size.
            var vt = col.Item().Text(valor ?? "").FontSize(tamanho);
            if (negrito) vt.Bold();
            if (centralizado) vt.AlignCenter();
        });
    }

    /// <summary>
    /// "N2" uses the current culture's separators with two decimals. For example, 1234.5 becomes
    /// "1,234.50" under en-US or "1.234,50" under pt-BR.
    /// </summary>
    private static string Moeda(decimal v) => v.ToString("N2");

    /// <summary>Formata chave em grupos de 4 (padrão DACTE).</summary>
    private static string FormatarChave(string ch)
    {
        // All non-digit characters are dropped first, and a null key becomes empty. For example,
        // "1234-5678 9" becomes "123456789".
        ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
        var grupos = new System.Text.StringBuilder();
        for (int i = 0; i < ch.Length; i++)
        {
            // A space goes before each index that is a multiple of 4, other than the first.
            // Continuing the example, "123456789" becomes "1234 5678 9".
            if (i > 0 && i % 4 == 0) grupos.Append(' ');
            grupos.Append(ch[i]);
        }
        return grupos.ToString();
    }

    /// <summary>
    /// Gera o código de barras da chave de acesso como SVG vetorial.
    /// </summary>
    internal static string BarcodeSvg(string chave, float altura)
    {
        // The result is a sequence of pairs: a flag for bar or gap, and a width in modules. Their
        // sum is the total barcode width in modules.
        var modulos = Code128.CodificarNumerico(chave);
        int total = modulos.Sum(m => m.Item2);

        var sb = new System.Text.StringBuilder();
        // The viewBox is total modules wide and altura (truncated to int) high. With
        // preserveAspectRatio none, the bars stretch to whatever box QuestPDF gives the image.
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {total} {(int)altura}' preserveAspectRatio='none'>");
        int x = 0;
        // Only bars become rectangles, but gaps still advance x. For example, pairs
        // (bar,2),(gap,1),(bar,3) give total 6 and rectangles at x=0 width 2 and x=3 width 3.
        foreach (var (barra, m) in modulos)
        {
            if (barra)
                sb.Append($"<rect x='{x}' y='0' width='{m}' height='{(int)altura}' fill='black'/>");
            x += m;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>QR Code como SVG vetorial.</summary>
    internal static string QrSvg(string texto)
    {
        // Error correction level M is used, and GetGraphic(4) draws 4 units per QR module. The
        // generator and the code data are disposed once the SVG string is built.
        using var qr = new QRCodeGenerator();
        using var data = qr.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(4);
    }
}
