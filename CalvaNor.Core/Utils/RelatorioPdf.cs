/*
 * Builds A4 PDF reports with QuestPDF and returns them as byte arrays. ConhecimentosPeriodo turns
 * stored CT-e records into text rows, totals and a title, then passes them to Tabela. Tabela does
 * the layout: company and title header, a weighted-column table, an optional summary line and page
 * numbering. Licenca runs at the start of each Tabela call to set QuestPDF's global settings.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Utils;

/// <summary>Relatórios gerenciais em PDF.</summary>
public static class RelatorioPdf
{
    /// <summary>
    /// Static flag, so the license is assigned only once per process.
    /// </summary>
    private static bool _licenca;
    private static void Licenca()
    {
        if (!_licenca) { QuestPDF.Settings.License = LicenseType.Professional; _licenca = true; }
        // Runs on every call, not just the first.
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;   // sem Segoe UI/Arial (fora do Windows) o texto sai na fonte padrão
    }

    /// <summary>
    /// Sums ValorPrestacao and ValorReceber over the whole list and builds seven strings per
    /// record, in the order of the seven headers and seven weights.
    /// </summary>
    public static byte[] ConhecimentosPeriodo(IReadOnlyList<CteArmazenado> ctes, DateTime ini, DateTime fim, string empresa)
    {
        var totalValor = ctes.Sum(c => c.ValorPrestacao);
        var totalReceber = ctes.Sum(c => c.ValorReceber);
        string[] cab = { "Número", "Série", "Emissão", "Destinatário", "Cidade/UF", "Valor", "Situação" };
        float[] pesos = { 1.2f, 0.8f, 1.4f, 4f, 2f, 1.6f, 1.6f };
        var linhas = ctes.Select(c => new[]
        {
            c.Numero.ToString(), c.Serie.ToString(), c.DataEmissao, c.DestinatarioNome,
            c.MunicipioFim + "/" + c.UfFim, c.ValorPrestacao.ToString("N2"), c.Situacao
        });

        // Only the sixth column (Valor) is right-aligned. The footer formats the totals with N2,
        // so 1234.5 prints as 1,234.50 or 1.234,50 depending on the current culture.
        return Tabela($"Conhecimentos no Período ({ini:dd/MM/yyyy} a {fim:dd/MM/yyyy})", empresa, cab, linhas, pesos,
            rodape: $"Total de conhecimentos: {ctes.Count}    |    Valor total: R$ {totalValor:N2}    |    A receber: R$ {totalReceber:N2}",
            alinharDireita: new[] { false, false, false, false, false, true, false });
    }

    /// <summary>
    /// The length of pesos sets the column count. QuestPDF fills cells left to right, so each row
    /// needs exactly that many entries or the following cells shift onto the next row.
    /// </summary>
    public static byte[] Tabela(string titulo, string empresa, string[] cabecalhos, IEnumerable<string[]> linhas,
                                float[] pesos, string? rodape = null, bool[]? alinharDireita = null)
    {
        Licenca();
        // Enumerates the rows once, before layout, which forces any lazy Select to run.
        var dados = linhas.ToList();
        return Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(24);
            page.DefaultTextStyle(t => t.FontSize(8).FontColor(Colors.Black));

            page.Header().Column(col =>
            {
                col.Item().Text(empresa).FontSize(11).Bold();
                col.Item().Text(titulo).FontSize(9).FontColor(Colors.Grey.Darken2);
                col.Item().PaddingTop(4).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
            });

            page.Content().PaddingVertical(6).Table(table =>
            {
                table.ColumnsDefinition(cd => { foreach (var p in pesos) cd.RelativeColumn(p); });

                // Table header cells are repeated at the top of every page the table spans.
                table.Header(h =>
                {
                    for (int i = 0; i < cabecalhos.Length; i++)
                    {
                        var txt = h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text(cabecalhos[i])
                                   .SemiBold().FontSize(8);
                        // A null alinharDireita leaves every column left-aligned.
                        if (alinharDireita?[i] == true) txt.AlignRight();
                    }
                });

                foreach (var linha in dados)
                    for (int i = 0; i < linha.Length; i++)
                    {
                        var txt = table.Cell().BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2)
                                    .Padding(3).Text(linha[i] ?? "").FontSize(7.5f);
                        if (alinharDireita?[i] == true) txt.AlignRight();
                    }
            });

            page.Footer().Column(col =>
            {
                // The summary line is drawn only when rodape has visible text; the page counter
                // below it is always drawn.
                if (!string.IsNullOrWhiteSpace(rodape))
                    col.Item().PaddingTop(4).Text(rodape).FontSize(8.5f).SemiBold();
                col.Item().AlignRight().Text(t =>
                {
                    t.Span("CalvaNor — pág. "); t.CurrentPageNumber(); t.Span("/"); t.TotalPages();
                });
            });
        })).GeneratePdf();
    }
}
