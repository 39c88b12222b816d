/*
 * Checks that NfeChave reads an NF-e's access key and data from its XML and from DANFE PDFs. Each
 * file is written to a new temporary folder, and the expected values come from the fixed key
 * Chave. One PDF carries the data as text. The other has only the CODE-128 bars of the key, drawn
 * as SVG rectangles, so the key can only be recovered from the barcode.
 */
using CalvaNor.Core.Fiscal;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Unimake.Business.DFe.Utility;

namespace CalvaNor.Tests;

public class NfeChaveTests
{
    /// <summary>
    /// A fixed date and fixed codes give the same 44-digit key on every run.
    /// </summary>
    private static readonly string Chave =
        XMLUtility.MontarChaveDFe(35, new DateTimeOffset(2024, 1, 5, 0, 0, 0, TimeSpan.Zero), "22333444000172", 55, 1, 1234, 1, 10001234);

    /// <summary>
    /// Each call creates a new uniquely named temporary folder, so files from different tests never
    /// collide.
    /// </summary>
    private static string Arquivo(string nome) =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvanor-nfe-" + Guid.NewGuid().ToString("N"))).FullName, nome);

    [Fact]
    public void DadosDaNfeEmXml_ChaveValorPesoEItemPrincipal()
    {
        var caminho = Arquivo("nfe.xml");
        File.WriteAllText(caminho, $@"<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe""><NFe><infNFe Id=""NFe{Chave}"" versao=""4.00"">
<det nItem=""1""><prod><xProd>Parafuso</xProd><NCM>73181500</NCM><vProd>207.70</vProd></prod></det>
<det nItem=""2""><prod><xProd> Bloco do motor </xProd><NCM>8409.91.12</NCM><vProd>2000.00</vProd></prod></det>
<total><ICMSTot><vNF>2207.70</vNF></ICMSTot></total>
<transp><vol><pesoB>100.500</pesoB></vol><vol><pesoB>20</pesoB></vol></transp></infNFe></NFe></nfeProc>");

        // The value comes from vNF. The weight is the sum of the pesoB values, 100.500 + 20 =
        // 120.5. The NCM and product come from the item with the highest vProd (2000.00 over
        // 207.70), with the dots removed and the name trimmed.
        Assert.Equal(new NfeDados(Chave, 2207.70m, 120.5m, "84099112", "Bloco do motor"), NfeChave.DadosDeArquivo(caminho));
        Assert.Equal(Chave, NfeChave.DeArquivo(caminho));
    }

    [Fact]
    public void DanfeEmPdf_ChavePeloTextoEPeloCodigoDeBarras()
    {
        // Without these settings QuestPDF would not generate the document in the test environment.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        var comTexto = Arquivo("danfe.pdf");
        File.WriteAllBytes(comTexto, Document.Create(c => c.Page(p => p.Content().Padding(30).DefaultTextStyle(t => t.FontSize(7)).Column(col =>
        {
            col.Item().Text("RAZÃO SOCIAL: INDUSTRIA ALFA SA");
            col.Item().Text("CNPJ 22.333.444/0001-72");
            col.Item().Text("DESTINATÁRIO CNPJ 33.444.555/0001-63");
            // The key is printed as 11 groups of 4 digits separated by spaces, as on a DANFE.
            col.Item().Text("CHAVE DE ACESSO " + string.Join(" ", Enumerable.Range(0, 11).Select(i => Chave.Substring(i * 4, 4))));
            col.Item().Text("VALOR TOTAL DA NOTA: 2.207,70");
            col.Item().Text("FRETE POR CONTA 1 - DESTINATÁRIO (FOB)");
        }))).GeneratePdf());
        var d = NfeChave.DadosDePdf(comTexto);
        // Both CNPJ values come back without punctuation. "FRETE POR CONTA 1" yields ModFrete 1,
        // which marks the destinatário as the payer.
        Assert.Equal((Chave, 2207.70m, "22333444000172", "33444555000163", 1), (d.Chave, d.Valor, d.EmitCnpj, d.DestCnpj, d.ModFrete));
        Assert.True(d.TomadorEhDestinatario);
        Assert.Equal(new[] { Chave }, NfeChave.ChavesDePdf(comTexto));

        // DANFE escaneada: só as barras (CODE-128 da chave), nenhum texto
        var x = 0;
        // x accumulates the width of every module. The second ternary always yields "" and only
        // exists to advance x. Rectangles are drawn only for bar modules, so spaces stay as gaps.
        var barras = string.Concat(Code128.CodificarNumerico(Chave).Select(m => (m.Barra ? $"<rect x='{x}' width='{m.Modulos}' height='40'/>" : "") + ((x += m.Modulos) > 0 ? "" : "")));
        var soBarras = Arquivo("danfe-imagem.pdf");
        // The viewBox is x units wide and the aspect ratio is not preserved, so the whole barcode
        // is stretched across the 420-point box.
        File.WriteAllBytes(soBarras, Document.Create(c => c.Page(p => p.Content().Padding(40).Width(420).Height(60)
            .Svg($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {x} 40' preserveAspectRatio='none'>{barras}</svg>"))).GeneratePdf());
        Assert.Equal(new[] { Chave }, NfeChave.ChavesDePdf(soBarras));
    }
}
