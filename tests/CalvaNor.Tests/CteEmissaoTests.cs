using CalvaNor.Core.Fiscal;
using UglyToad.PdfPig;

namespace CalvaNor.Tests;

public class CteEmissaoTests
{
    [Fact]
    public void EmiteCte_AutorizadoLidoDeVoltaENoDacte()
    {
        var cfg = FiscalTeste.Configurar();
        var svc = new CteEmissaoService(FiscalTeste.Emitente(), cfg);

        var res = svc.Emitir(FiscalTeste.Cte(101));

        Assert.True(res.Autorizado, res.CStat + " " + res.Motivo);
        Assert.Equal(100, res.CStat);
        Assert.Equal(44, res.Chave.Length);
        var resumo = CteReader.LerConteudo(res.XmlAutorizado);
        Assert.Equal(res.Chave, resumo.ChaveAcesso);
        Assert.Equal(101, resumo.Numero);
        Assert.Equal(res.Protocolo, resumo.Protocolo);
        Assert.Equal("100 - Autorizado o uso do CT-e", resumo.StatusProtocolo);
        Assert.Equal(1500m, resumo.ValorPrestacao);
        Assert.Equal("Industria Alfa SA", resumo.RemNome);
        Assert.Equal(("SP", "MG"), (resumo.EmitUf, resumo.UfFim));

        var d = DacteExtractor.DeConteudo(res.XmlAutorizado);
        Assert.Equal(2, d.DocumentosNFe.Count);
        Assert.Equal(new[] { "Frete Peso", "Pedagio" }, d.Componentes.Select(c => c.Nome));
        Assert.Equal("00", d.IcmsSituacao);
        Assert.Equal(180m, d.IcmsValor);
        Assert.Equal("Destinatário", d.TomadorPapel);
        Assert.Contains(res.Chave, d.QrCode);
        Assert.Equal("1133334444", d.Emitente.Fone);

        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        using var pdf = PdfDocument.Open(DactePdf.Gerar(d));
        var texto = string.Concat(pdf.GetPages().Select(p => p.Text));
        Assert.Contains(d.ChaveFormatada.Replace(" ", ""), texto.Replace(" ", ""));
        Assert.Contains(res.Protocolo, texto);
        Assert.Contains("Industria Alfa SA", texto);
        Assert.Contains("Comercio Beta Ltda", texto);
        Assert.Contains("1.500,00", texto);
    }
}
