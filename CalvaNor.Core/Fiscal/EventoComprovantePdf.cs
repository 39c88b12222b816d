/*
 * Builds a one-page A4 PDF receipt for a stored CT-e event with QuestPDF and returns its bytes.
 * Gerar applies the library settings on the first call, then stacks a title, label/value rows
 * drawn by Linha, a bordered details box drawn by Bloco and a footer note. The access key is
 * printed through Chave in groups of four digits.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Fiscal;

/// <summary>Comprovante impresso de um evento (cancelamento, carta de correção etc.).</summary>
public static class EventoComprovantePdf
{
    /// <summary>
    /// Process-wide flag, so the license and font settings are applied only on the first call and
    /// later calls skip that block.
    /// </summary>
    private static bool _licenca;

    public static byte[] Gerar(EventoArmazenado evt, string nomeEmitente)
    {
        if (!_licenca)
        {
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;   // sem Segoe UI/Arial (fora do Windows) o texto sai na fonte padrão
            _licenca = true;
        }

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(9).FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    col.Item().AlignCenter().Text("COMPROVANTE DE " + evt.TipoEvento.ToUpperInvariant()).Bold().FontSize(14);
                    col.Item().AlignCenter().Text("Documento Auxiliar de Evento do CT-e").FontSize(8).FontColor(Colors.Grey.Darken1);

                    col.Item().PaddingTop(12).Element(x => Linha(x, "Emitente", nomeEmitente));
                    col.Item().Element(x => Linha(x, "Chave do CT-e", Chave(evt.ChaveCte)));
                    col.Item().Element(x => Linha(x, "Evento", $"{evt.TipoEvento}  (sequência {evt.NSeq})"));
                    col.Item().Element(x => Linha(x, "Situação", $"{evt.CStat} - {evt.Motivo}"));
                    col.Item().Element(x => Linha(x, "Protocolo", evt.Protocolo));
                    col.Item().Element(x => Linha(x, "Data/Hora do registro", evt.DataHora));
                    col.Item().PaddingTop(8).Element(x => Bloco(x, "Detalhes", evt.Descricao));

                    col.Item().AlignCenter().PaddingTop(20)
                        .Text("Este documento é a representação do evento registrado na SEFAZ.")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                });
            });
        }).GeneratePdf();
    }

    private static void Linha(IContainer c, string rotulo, string valor)
    {
        c.PaddingVertical(2).Row(r =>
        {
            // The label column is fixed at 150 points, and the value takes the rest of the row; a
            // null value prints as empty text.
            r.ConstantItem(150).Text(rotulo + ":").SemiBold();
            r.RelativeItem().Text(valor ?? "");
        });
    }

    private static void Bloco(IContainer c, string titulo, string texto)
    {
        c.Border(0.5f).Padding(8).Column(col =>
        {
            col.Item().Text(titulo).SemiBold();
            // Empty or whitespace text shows a dash, so the box never appears blank.
            col.Item().PaddingTop(4).Text(string.IsNullOrWhiteSpace(texto) ? "—" : texto);
        });
    }

    private static string Chave(string ch)
    {
        var d = new string((ch ?? "").Where(char.IsDigit).ToArray());
        // Keeps only the digits and splits them into groups of four. For example, 10 digits give
        // (10+3)/4 = 3 groups of 4, 4 and 2; no digits give an empty string.
        return string.Join(" ", Enumerable.Range(0, (d.Length + 3) / 4).Select(i => d.Substring(i * 4, Math.Min(4, d.Length - i * 4))));
    }
}
