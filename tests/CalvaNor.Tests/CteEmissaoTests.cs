/*
 * Emits CT-e and CT-e OS with the FiscalTeste configuration and checks the whole path. The
 * authorized XML is read back with CteReader, DACTE fields are extracted with DacteExtractor, and
 * the PDF text is read with PdfPig. Other tests only build the XML with MontarXml and check tax
 * groups, the taker's IE indicator, document type codes and the time shown on the DACTE. Repeating
 * a number or resending a signed XML checks the duplicate codes 539 and 204. Each emitting test
 * uses its own CT-e numbers.
 */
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

        // The failure message carries cStat and reason, so a rejection explains itself.
        Assert.True(res.Autorizado, res.CStat + " " + res.Motivo);
        Assert.Equal(100, res.CStat);
        // The access key has 44 characters.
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
        // Components come out in XML order: freight by weight first, then toll.
        Assert.Equal(new[] { "Frete Peso", "Pedagio" }, d.Componentes.Select(c => c.Nome));
        Assert.Equal("00", d.IcmsSituacao);
        Assert.Equal(180m, d.IcmsValor);
        Assert.Equal("Destinatário", d.TomadorPapel);
        Assert.Contains(res.Chave, d.QrCode);
        Assert.Equal("1133334444", d.Emitente.Fone);

        // pt-BR formats 1500 as "1.500,00", the form the PDF assertion below looks for.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        using var pdf = PdfDocument.Open(DactePdf.Gerar(d));
        var texto = string.Concat(pdf.GetPages().Select(p => p.Text));
        // Spaces are removed on both sides, so the key matches however spacing differs between the
        // formatted key and the extracted text.
        Assert.Contains(d.ChaveFormatada.Replace(" ", ""), texto.Replace(" ", ""));
        Assert.Contains(res.Protocolo, texto);
        Assert.Contains("Industria Alfa SA", texto);
        Assert.Contains("Comercio Beta Ltda", texto);
        Assert.Contains("1.500,00", texto);
    }

    [Fact]
    public void NumeroJaAutorizadoNaSerie_539_EAMesmaChaveDeNovo_204()
    {
        var svc = new CteEmissaoService(FiscalTeste.Emitente(), FiscalTeste.Configurar());
        var primeiro = svc.Emitir(FiscalTeste.Cte(7));
        Assert.True(primeiro.Autorizado);

        // The same number again returns 539, with the first key in the reason and no authorized
        // XML.
        var outro = svc.Emitir(FiscalTeste.Cte(7));
        Assert.Equal(539, outro.CStat);
        Assert.Contains(primeiro.Chave, outro.Motivo);
        Assert.Equal("", outro.XmlAutorizado);

        // Resending the first signed XML returns 204. The next number, 8, is still authorized
        // afterwards.
        var reenvio = svc.EmitirDeXml(primeiro.XmlAssinado);
        Assert.Equal(204, reenvio.CStat);
        Assert.True(svc.Emitir(FiscalTeste.Cte(8)).Autorizado);
    }

    [Fact]
    public void SimplesNacional_IcmsSnCst90ComAvisoNoFisco()
    {
        // Only builds the XML, with the Simples Nacional flag; nothing is sent.
        var xml = new CteEmissaoService(FiscalTeste.Emitente(), FiscalTeste.Configurar()).MontarXml(FiscalTeste.Cte(9, simples: true));
        var d = DacteExtractor.De(xml);
        Assert.True(d.SimplesNacional);
        Assert.Equal("90", d.IcmsSituacao);
        Assert.Equal(0m, d.IcmsValor);
        // ICMS comes out as situation 90 with zero value, and the observations carry the Simples
        // Nacional notice.
        Assert.Contains("optante pelo Simples Nacional", d.Observacoes);
    }

    [Fact]
    public void TomadorRemetente_IndIETomaDoRemetente()
    {
        var e = FiscalTeste.Cte(11);
        // Taker 0 with a recipient that has a CPF, no IE and IndicadorIE 9. The expected indIEToma
        // 1 therefore comes from the sender, not the recipient.
        e.Tomador = 0;
        e.Destinatario = FiscalTeste.Cliente("Maria Souza", "12345678909", "", "Belo Horizonte", "3106200", "MG");
        e.Destinatario.IndicadorIE = 9;
        var xml = new CteEmissaoService(FiscalTeste.Emitente(), FiscalTeste.Configurar()).MontarXml(e).OuterXml;
        Assert.Contains("<indIEToma>1</indIEToma>", xml);
    }

    [Fact]
    public void Dacte_IcmsOutraUfEHorarioComOFusoDoXml()
    {
        // The emission time is 23:30 at -03:00 and must display as 23:30 on the 10th, the clock
        // time written in the XML. Base, rate and value come from the ICMSOutraUF group.
        var d = DacteExtractor.DeConteudo("<CTe xmlns=\"http://www.portalfiscal.inf.br/cte\"><infCte Id=\"CTe1\"><ide><dhEmi>2026-03-10T23:30:00-03:00</dhEmi></ide>"
            + "<imp><ICMS><ICMSOutraUF><CST>90</CST><vBCOutraUF>1500.00</vBCOutraUF><pICMSOutraUF>12.00</pICMSOutraUF>"
            + "<vICMSOutraUF>180.00</vICMSOutraUF></ICMSOutraUF></ICMS></imp></infCte></CTe>");
        Assert.Equal(("10/03/2026 23:30", 1500m, 12m, 180m), (d.DataHoraEmissao, d.IcmsBase, d.IcmsAliquota, d.IcmsValor));
    }

    [Fact]
    public void DocumentosDaListaSaemComOCodigoDoLeiaute()
    {
        var e = FiscalTeste.Cte(10);
        // An Outros entry must produce tpDoc 99.
        e.Documentos.Add(new DocRef { Tipo = TipoDocRef.Outros, Numero = "77", Valor = 10m });
        // A paper transport document with TpDocPapel 6 must produce tpDoc 13 inside idDocAntPap.
        e.Documentos.Add(new DocRef { Tipo = TipoDocRef.TransportePapel, TpDocPapel = 6, Numero = "5", EmiDoc = "44555666000154", EmiNome = "Anterior", EmiUf = "PR" });
        var xml = new CteEmissaoService(FiscalTeste.Emitente(), FiscalTeste.Configurar()).MontarXml(e).OuterXml;
        Assert.Contains("<infOutros><tpDoc>99</tpDoc>", xml);
        Assert.Contains("<idDocAntPap><tpDoc>13</tpDoc>", xml);
    }

    [Fact]
    public void EmiteCteOs_TransporteDePessoas_AutorizadoComDacteOsEReleitura()
    {
        var cfg = FiscalTeste.Configurar();
        var os = new CteOsEmissao
        {
            Numero = 55, TipoServico = 6, Cfop = "6357", DescricaoServico = "Fretamento de onibus", Quantidade = 42,
            CodMunIni = "3550308", MunIni = "São Paulo", UfIni = "SP", CodMunFim = "3304557", MunFim = "Rio de Janeiro", UfFim = "RJ",
            TomadorDoc = "22333444000172", TomadorIe = "222333444555", TomadorNome = "Industria Alfa SA", TomLogradouro = "Avenida Brasil",
            TomNumero = "500", TomBairro = "Industrial", TomCodMun = "3509502", TomMun = "Campinas", TomCep = "13010000", TomUf = "SP",
            ValorTotal = 3200m, ValorReceber = 3200m, NroRegEstadual = "123456", Placa = "ABC-1D23", PlacaUf = "SP",
            TipoFretamento = 1, DhViagem = new DateTime(2026, 3, 10, 14, 30, 0), DocNumero = "881", DocSerie = "1", DocValor = 3200m,
            SimplesNacional = false,   // o emitente é do Regime Normal
        };

        var res = new CteOsEmissaoService(FiscalTeste.Emitente(), cfg).Emitir(os);

        Assert.True(res.Autorizado, res.CStat + " " + res.Motivo);
        // Characters 20–21 of the access key hold the model, which is 67 for CT-e OS.
        Assert.Equal("67", res.Chave.Substring(20, 2));
        Assert.True(DacteOsPdf.EhCteOs(res.XmlAutorizado));
        // A Regime Normal emitter gets the ICMS90 group and no Simples Nacional group.
        Assert.Contains("<ICMS90><CST>90</CST>", res.XmlAutorizado);
        Assert.DoesNotContain("ICMSSN", res.XmlAutorizado);
        var lido = CteOsXmlLeitor.Ler(res.XmlAutorizado)!;
        Assert.Equal((55, 6, "Fretamento de onibus", 42m), (lido.Numero, lido.TipoServico, lido.DescricaoServico, lido.Quantidade));
        Assert.Equal(("22333444000172", "Industria Alfa SA", "Campinas"), (lido.TomadorDoc, lido.TomadorNome, lido.TomMun));
        // The plate "ABC-1D23" is read back without the hyphen.
        Assert.Equal(("ABC1D23", "SP", 1), (lido.Placa, lido.PlacaUf, lido.TipoFretamento));
        Assert.Equal(new DateTime(2026, 3, 10, 14, 30, 0), lido.DhViagem);
        Assert.Equal((3200m, "881", "Rio de Janeiro"), (lido.ValorTotal, lido.DocNumero, lido.MunFim));

        using var pdf = PdfDocument.Open(DacteOsPdf.Gerar(res.XmlAutorizado));
        var texto = string.Concat(pdf.GetPages().Select(p => p.Text));
        Assert.Contains(res.Protocolo, texto);
        Assert.Contains("Industria Alfa SA", texto);
        Assert.Contains("EVENTUAL", texto);
        // Hyphens are removed from the PDF text, so the plate matches with or without one.
        Assert.Contains("ABC1D23", texto.Replace("-", ""));
    }
}
