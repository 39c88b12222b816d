/*
 * Calls the SEFAZ query services (status, situation by access key, taxpayer registry and document
 * distribution) with the configuration from FiscalTeste.Configurar. The tests emit their own CT-e
 * first, with distinct numbers, and then query what was emitted. The distribution test has another
 * carrier issue a CT-e that names us as taker, and checks that only that document comes back.
 */
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;

namespace CalvaNor.Tests;

public class ConsultasSefazTests
{
    [Fact]
    public void StatusESituacaoPelaChave_AntesEDepoisDoCancelamento()
    {
        var cfg = FiscalTeste.Configurar();
        var sefaz = new SefazService(cfg);
        var status = sefaz.ConsultarStatus();
        Assert.True(status.Online);
        // The status query reports online with cStat 107.
        Assert.Equal(107, status.CStat);

        var cte = new CteEmissaoService(FiscalTeste.Emitente(), cfg).Emitir(FiscalTeste.Cte(40));
        var antes = sefaz.ConsultarSituacao(cte.Chave);
        // Right after emission the situation is cStat 100, with the same protocol and key that
        // emission returned.
        Assert.Equal((100, cte.Protocolo, cte.Chave), (antes.cStat, antes.protocolo, antes.chave));

        Assert.True(new EventoService(FiscalTeste.Emitente(), cfg).Cancelar(cte.Chave, cte.Protocolo, "Emitido em duplicidade por engano").Sucesso);
        // After cancellation the same key reports 101; a key never emitted, passed with spaces
        // every four digits, reports 217.
        Assert.Equal(101, sefaz.ConsultarSituacao(cte.Chave).cStat);
        Assert.Equal(217, sefaz.ConsultarSituacao("3526 1211 2223 3300 0181 5700 1000 0099 9910 0000 0010").cStat);
    }

    [Fact]
    public void ConsultaCadastro_ContribuinteConhecidoEDesconhecido()
    {
        var cfg = FiscalTeste.Configurar();
        Assert.True(new CteEmissaoService(FiscalTeste.Emitente(), cfg).Emitir(FiscalTeste.Cte(41)).Autorizado);
        var svc = new CadastroService(cfg);

        // The UF has spaces and lower case and the CNPJ is punctuated, yet the query returns 111
        // with a single contributor.
        var r = svc.ConsultarCnpj(" mg ", "33.444.555/0001-63");
        Assert.Equal(111, r.CStat);
        var c = Assert.Single(r.Contribuintes);
        Assert.Equal(("Comercio Beta Ltda", "0623456789", "MG", "Habilitada"), (c.Nome, c.Ie, c.Uf, c.Situacao));
        Assert.Equal(("Avenida Brasil, 500 Industrial", "Belo Horizonte"), (c.Endereco, c.Municipio));

        // The same CNPJ under SP returns 259 and no contributors; an unknown UF like "XX" throws
        // instead of returning a code.
        var nada = svc.ConsultarCnpj("SP", "33444555000163");
        Assert.Equal(259, nada.CStat);
        Assert.Empty(nada.Contribuintes);
        Assert.Throws<InvalidOperationException>(() => svc.ConsultarCnpj("XX", "33444555000163"));
    }

    [Fact]
    public void Distribuicao_TrazCteEmQueSomosTomador()
    {
        var cfg = FiscalTeste.Configurar();
        var nos = FiscalTeste.Emitente();
        var outra = FiscalTeste.Emitente();
        outra.Cnpj = "44555666000154"; outra.RazaoSocial = "Outra Transportadora SA";
        var cte = FiscalTeste.Cte(900);
        cte.Tomador = 4;   // toma4, com o nosso nome antes do emit
        // The taker is built from our own emitter data, so the other carrier's CT-e names us as
        // taker.
        cte.TomadorOutros = FiscalTeste.Cliente(nos.RazaoSocial, nos.Cnpj, nos.InscricaoEstadual, nos.Municipio, nos.CodigoMunicipio, "SP");
        var recebido = new CteEmissaoService(outra, cfg).Emitir(cte);
        Assert.True(recebido.Autorizado);
        Assert.True(new CteEmissaoService(nos, cfg).Emitir(FiscalTeste.Cte(901)).Autorizado);   // nosso: não vem

        var svc = new DistribuicaoService(nos, cfg);
        // Starting with an empty NSU returns 138 and one document: the other carrier's CT-e, not
        // our own number 901.
        var r = svc.Baixar("");
        Assert.Equal(138, r.CStat);
        var doc = Assert.Single(r.Novos);
        Assert.Equal(("CT-e", recebido.Chave, "Outra Transportadora SA"), (doc.Tipo, doc.Chave, doc.Emitente));
        // The summary joins the origin and destination municipalities of the CT-e with an arrow.
        Assert.Equal("Campinas → Belo Horizonte", doc.Resumo);
        Assert.Equal(1500d, doc.Valor);
        // The last NSU equals this document's NSU; passing it back returns 137 and no new
        // documents.
        Assert.Equal(doc.Nsu, r.UltNSU);

        var depois = svc.Baixar(r.UltNSU);
        Assert.Equal(137, depois.CStat);
        Assert.Empty(depois.Novos);
    }
}
