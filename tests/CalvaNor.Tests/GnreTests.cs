/*
 * Tests the GNRE services directly against the simulated portal. It covers UF configuration with
 * its fallbacks, a transmission whose bar code, digitable line and PDF are checked and then
 * fetched again by receipt, and a rejection for a field the UF requires. MdfeTests.Ambiente
 * supplies the issuer and configuration, and GuiaDoCte builds a one-item guide tied to a CT-e key.
 */
using CalvaNor.Core.Fiscal;
using UglyToad.PdfPig;

namespace CalvaNor.Tests;

public class GnreTests
{
    private static GnreEmissao GuiaDoCte(string uf, string chaveCte) => new()
    {
        UfFavorecida = uf, EmitCnpj = "12.345.678/0001-95", EmitIe = "153456789", EmitRazao = "Transportes Teste Ltda",
        EmitEndereco = "Rua A, 10", EmitMunicipio = "1501402", EmitUf = "PA", EmitCep = "66000-000", CteChave = chaveCte,
        Itens =
        {
            new GnreItemEmissao
            {
                // Principal 150.00 plus fine 2.50 gives the 152.50, and the due date gives the
                // 20300520, that the transmission test looks for in the bar code.
                Receita = "100099", DocOrigemTipo = "22", DocOrigemValor = chaveCte, ValorPrincipal = 150.00m, ValorMulta = 2.50m,
                DataVencimento = new DateTime(2030, 5, 20),
            },
        },
    };

    [Fact]
    public void ConfigUf_DoPortalDepoisDaCopiaEmDiscoENaRecusaAsReceitasComuns()
    {
        var (_, cfg) = MdfeTests.Ambiente();
        // The in-memory cache is cleared so that Obter really queries the portal.
        GnreConfigUfService.LimparCache();
        var servico = new GnreConfigUfService();

        var sp = servico.Obter("SP", cfg);
        Assert.True(sp.Online);
        var rec = sp.Receitas.Single(r => r.Codigo == "100099");
        Assert.True(rec.ExigeDetalhamento && rec.ExigeDocumentoOrigem && rec.ExigeDataVencimento && !rec.ExigeContribuinteDestinatario);
        Assert.Equal(new[] { "10", "22" }, rec.TiposDocOrigem.Select(t => t.Codigo));
        // Single also asserts that RJ lists exactly one additional field for this receipt.
        Assert.Equal(107, servico.Obter("RJ", cfg).Receitas.Single(r => r.Codigo == "100099").CamposAdicionais.Single().Codigo);

        // portal inalcançável (certificado não abre): a última cópia em disco
        GnreConfigUfService.LimparCache();
        // With a wrong password the portal cannot be reached, so Obter must fall back to the disk
        // copy left by the SP query above and report EmCache.
        cfg.CertificadoSenha = "errada";
        var doDisco = servico.Obter("SP", cfg);
        Assert.True(doDisco.EmCache);
        Assert.Equal(sp.Receitas.Select(r => r.Codigo), doDisco.Receitas.Select(r => r.Codigo));

        // o portal recusa a UF: as receitas comuns
        cfg.CertificadoSenha = "1234";
        var ex = Assert.Throws<InvalidOperationException>(() => servico.ConsultarSemFallback("EX", cfg));
        Assert.StartsWith("SEFAZ 451", ex.Message);
        // After the refusal, Obter returns the common receipts list with neither Online nor
        // EmCache set.
        var comuns = servico.Obter("EX", cfg);
        Assert.False(comuns.Online || comuns.EmCache);
        Assert.Equal(GnreReceitasComuns.Lista().Select(r => r.Codigo), comuns.Receitas.Select(r => r.Codigo));
    }

    [Fact]
    public void TransmitirGnreDoCte_AceitaComCodigosEPdf_EAConsultaPeloReciboDaOMesmoResultado()
    {
        var (emit, cfg) = MdfeTests.Ambiente();
        var chave = MdfeTests.ChaveCte(55);
        var servico = new GnreEmissaoService(emit, cfg);

        var r = servico.Transmitir(GuiaDoCte("GO", chave));

        Assert.True(r.Autorizada, r.Motivo);
        Assert.Equal(44, r.CodigoBarras.Length);
        Assert.Equal(48, r.LinhaDigitavel.Length);
        // valor (R$ 152,50) e vencimento no código de barras; a linha digitável é o código em 4 blocos com DV
        Assert.StartsWith("856", r.CodigoBarras);
        // Positions 4 to 14 hold the amount in cents, padded to 11 digits: 152.50 becomes
        // 00000015250.
        Assert.Equal("00000015250", r.CodigoBarras.Substring(4, 11));
        Assert.Contains("20300520" + r.NumeroControle, r.CodigoBarras);
        // Each of the four 12-character blocks of the digitable line starts with 11 bar-code
        // digits, so joining those 4 × 11 = 44 characters must rebuild the bar code.
        Assert.Equal(r.CodigoBarras, string.Concat(Enumerable.Range(0, 4).Select(i => r.LinhaDigitavel.Substring(i * 12, 11))));
        Assert.Contains(chave, r.XmlEnviado);
        using (var pdf = PdfDocument.Open(Convert.FromBase64String(r.PdfBase64)))
        {
            // Spaces and hyphens are removed from the extracted text, so the formatted line in the
            // PDF matches the unformatted value.
            var texto = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "").Replace("-", "");
            Assert.Contains(r.LinhaDigitavel, texto);
            Assert.Contains(r.NumeroControle, texto);
        }

        var denovo = servico.ConsultarResultado(r.Recibo);
        Assert.Equal((true, r.NumeroControle, r.LinhaDigitavel, r.CodigoBarras, r.PdfBase64),
            (denovo.Autorizada, denovo.NumeroControle, denovo.LinhaDigitavel, denovo.CodigoBarras, denovo.PdfBase64));
    }

    [Fact]
    public void Transmitir_SemCampoQueAReceitaDaUfExige_Recusada()
    {
        var (emit, cfg) = MdfeTests.Ambiente();

        // MG exige o contribuinte destinatário na receita 100099
        var r = new GnreEmissaoService(emit, cfg).Transmitir(GuiaDoCte("MG", MdfeTests.ChaveCte(56)));

        Assert.False(r.Autorizada);
        // The batch itself is received but the guide is refused, so no digitable line or PDF comes
        // back.
        Assert.True(r.LoteRecebido);
        Assert.Contains("campo: contribuinteDestinatario", r.Motivo);
        Assert.Equal("", r.LinhaDigitavel);
        Assert.Equal("", r.PdfBase64);
    }
}
