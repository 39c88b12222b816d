// Portal GNRE simulado (stubs/): o PDF das guias aceitas (pdfGuias), uma por página, com os dados da guia,
// a linha digitável e o código de barras de arrecadação (intercalado 2 de 5, desenhado pelo ZXing.Net).
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SefazSimulada;

internal static class GuiaGnrePdf
{
    public static byte[] Gerar(IEnumerable<XElement> guias)
    {
        QuestPDF.Settings.License ??= LicenseType.Community;
        return Document.Create(doc =>
        {
            foreach (var g in guias) doc.Page(p => Pagina(p, g));
        }).GeneratePdf();
    }

    private static string V(XElement? e, string local) => Sefaz.V(e, local);

    private static void Pagina(PageDescriptor page, XElement g)
    {
        var emit = g.Descendants().FirstOrDefault(e => e.Name.LocalName == "contribuinteEmitente");
        var dest = g.Descendants().FirstOrDefault(e => e.Name.LocalName == "contribuinteDestinatario");
        var item = g.Descendants().FirstOrDefault(e => e.Name.LocalName == "item");
        var origem = item?.Elements().FirstOrDefault(e => e.Name.LocalName == "documentoOrigem");
        var valores = item?.Elements().Where(e => e.Name.LocalName == "valor")
            .Select(v => ((string?)v.Attribute("tipo")) switch
            {
                "11" => "Principal", "12" => "FECP", "31" => "Multa", "41" => "Juros", "51" => "Atualização monetária", var t => "Tipo " + t
            } + ": R$ " + Moeda(v.Value)) ?? Enumerable.Empty<string>();
        var linha = V(g, "linhaDigitavel");
        var linhas = new (string, string)[]
        {
            ("UF favorecida", V(g, "ufFavorecida")),
            ("Receita", V(item, "receita") + (V(item, "detalhamentoReceita") is { Length: > 0 } d ? " / detalhamento " + d : "")
                        + (V(item, "produto") is { Length: > 0 } pr ? " / produto " + pr : "")),
            ("Contribuinte emitente", $"{V(emit, "razaoSocial")}  {V(emit, "CNPJ")}{V(emit, "CPF")}  {V(emit, "IE")}"),
            ("Endereço", $"{V(emit, "endereco")}  {V(emit, "municipio")}/{V(emit, "uf")}  CEP {V(emit, "cep")}"),
            ("Documento de origem", origem == null ? "" : $"{origem.Value} (tipo {(string?)origem.Attribute("tipo")})"),
            ("Referência", string.Join(" ", new[] { V(item, "periodo"), $"{V(item, "mes")}/{V(item, "ano")}", V(item, "parcela") }.Where(p => p.Trim('/').Length > 0))),
            ("Destinatário", dest == null ? "" : $"{V(dest, "razaoSocial")}  {V(dest, "CNPJ")}{V(dest, "CPF")}  {V(dest, "IE")}"),
            ("Convênio", V(item, "convenio")),
            ("Valores", string.Join("   ", valores)),
            ("Vencimento", DateTime.TryParse(V(g, "dataLimitePagamento"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy") : ""),
            ("Total a recolher", "R$ " + Moeda(V(g, "valorGNRE"))),
            ("Nº de controle", V(g, "representacaoNumerica")),
        };
        page.Size(PageSizes.A4);
        page.Margin(28);
        page.DefaultTextStyle(t => t.FontSize(9));
        page.Content().Column(col =>
        {
            col.Item().Text("GNRE — Guia Nacional de Recolhimento de Tributos Estaduais").Bold().FontSize(13);
            col.Item().PaddingBottom(8).Text("Portal GNRE simulado (substituto de testes)").FontSize(7).FontColor(Colors.Grey.Darken1);
            foreach (var (rotulo, valor) in linhas.Where(l => l.Item2.Length > 0))
                col.Item().BorderBottom(0.5f).PaddingVertical(3).Row(r =>
                {
                    r.ConstantItem(130).Text(rotulo).FontColor(Colors.Grey.Darken2);
                    r.RelativeItem().Text(valor);
                });
            col.Item().PaddingTop(14).Text(string.Join(" ", Enumerable.Range(0, 4).Select(i => linha.Substring(i * 12, 11) + "-" + linha[i * 12 + 11])))
                .Bold().FontSize(11);
            col.Item().PaddingTop(6).Width(400).Svg(Itf(V(g, "codigoBarras")));
        });
    }

    private static string Moeda(string v) =>
        decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) ? x.ToString("N2", new CultureInfo("pt-BR")) : v;

    /// <summary>Barras do intercalado 2 de 5 como SVG (um módulo por unidade do viewBox, 8:1).</summary>
    private static string Itf(string codigo)
    {
        var m = new ZXing.OneD.ITFWriter().encode(codigo, ZXing.BarcodeFormat.ITF, 0, 0);
        int alt = m.Width / 8;
        var svg = new StringBuilder($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {m.Width} {alt}'>");
        for (int x = 0; x < m.Width; x++)
            if (m[x, 0]) svg.Append($"<rect x='{x}' y='0' width='1' height='{alt}' fill='black'/>");
        return svg.Append("</svg>").ToString();
    }
}
