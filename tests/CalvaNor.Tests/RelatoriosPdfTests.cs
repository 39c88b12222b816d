/*
 * Builds a period report PDF from two CT-es, reads its text back with PdfPig, and checks the
 * heading, a row, the destination column and the totals.
 */
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;
using UglyToad.PdfPig;

namespace CalvaNor.Tests;

public class RelatoriosPdfTests
{
    private static string Texto(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Joins the text of all pages with newlines, so an assertion matches wherever the line
        // landed.
        return string.Join("\n", doc.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void RelatorioDoPeriodo_LinhasETotais()
    {
        var ctes = new List<CteArmazenado>
        {
            new() { Numero = 101, Serie = 1, DataEmissao = "2026-03-02", DestinatarioNome = "Comercio Beta Ltda", MunicipioFim = "Belo Horizonte", UfFim = "MG", ValorPrestacao = 1500, ValorReceber = 1500, Situacao = "Autorizada" },
            new() { Numero = 102, Serie = 1, DataEmissao = "2026-03-05", DestinatarioNome = "Loja Gama", MunicipioFim = "Curitiba", UfFim = "PR", ValorPrestacao = 500, ValorReceber = 400, Situacao = "Cancelada" },
        };
        var texto = Texto(RelatorioPdf.ConhecimentosPeriodo(ctes, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), "Transportes Teste Ltda"));
        Assert.Contains("Conhecimentos no Período (01/03/2026 a 31/03/2026)", texto);
        Assert.Contains("Comercio Beta Ltda", texto);
        Assert.Contains("Curitiba/PR", texto);
        // The totals include the cancelled CT-e: 1500 + 500 = 2000 in value and 1500 + 400 = 1900
        // to receive. The expected strings use N2 in the current culture.
        Assert.Contains("Total de conhecimentos: 2", texto);
        Assert.Contains("Valor total: R$ " + 2000d.ToString("N2"), texto);
        Assert.Contains("A receber: R$ " + 1900d.ToString("N2"), texto);
    }
}
