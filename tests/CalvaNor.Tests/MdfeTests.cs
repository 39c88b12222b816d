/*
 * Exercises the MDF-e (cargo manifest) services against the simulated SEFAZ, and each test begins
 * from a fresh environment built by Ambiente. CT-e keys are real ones from CteEmissaoService or
 * well-formed ones from ChaveCte, and they go into the Manifesto fixture. Manifests are then sent
 * through MdfeEmissaoService, and later calls to MdfeEventoService and MdfeConsultaService act on
 * the key and protocol that came back. The tests check the status codes that come back for
 * authorization, a reused number, a plate that still has an open manifest, repeated closing,
 * cancelling a closed manifest and cancelling a CT-e that a manifest still carries.
 */
using CalvaNor.Core.Data;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;
using UglyToad.PdfPig;

namespace CalvaNor.Tests;

public class MdfeTests
{
    /// <summary>Banco da empresa, A1 de teste e SEFAZ simulada numa pasta nova.</summary>
    internal static (Empresa Emit, ConfiguracaoEmpresa Cfg) Ambiente()
    {
        // The isolated database is created before the emitter and configuration are built, and
        // every service in the test is constructed from the tuple returned here.
        DadosIsolados.NovoBanco();
        return (FiscalTeste.Emitente(), FiscalTeste.Configurar(TipoAmbiente.Homologacao));
    }

    /// <summary>Chave de CT-e bem formada que a SEFAZ simulada não precisa conhecer.</summary>
    internal static string ChaveCte(int numero) =>
        XMLUtility.MontarChaveDFe(35, DateTimeOffset.Now, FiscalTeste.CnpjEmitente, 57, 1, numero, 1, 12345678 + numero);

    /// <summary>
    /// Only the number, plate and CT-e keys vary between calls, so tests reuse or change them to
    /// trigger the duplicate-number and same-plate rejections. The unloading municipality 2927408
    /// in BA is the same code later passed to Encerrar.
    /// </summary>
    internal static MdfeEmissao Manifesto(int numero, string placa, params string[] chavesCte) => new()
    {
        Numero = numero, UfIni = "SP", UfFim = "BA", Percurso = { "MG" },
        Veiculo = new Veiculo { Placa = placa, Renavam = "12345678901", Uf = "SP", Tara = 8000, CapacidadeKg = 25000, TipoRodado = "03", TipoCarroceria = "02" },
        Reboques = { new Veiculo { Placa = "REB1A23", Uf = "SP", Tara = 6000, CapacidadeKg = 30000, TipoCarroceria = "02" } },
        Condutor = new Motorista { Nome = "José da Silva", Cpf = "123.456.789-09" },
        Lacres = { "LAC-0001" }, ChavesCte = chavesCte.ToList(), ValorCarga = 85000m, PesoKg = 18000m, Rntrc = "12345678",
        CodMunCarrega = "3509502", MunCarrega = "Campinas", CodMunDescarga = "2927408", MunDescarga = "Salvador",
        NomeSeguradora = "Seguradora Boa Viagem", CnpjSeguradora = "11.222.333/0001-81", NumeroApolice = "AP-778899",
        NumeroAverbacao = "AV-1", ProdutoPredominante = "Carga geral",
    };

    /// <summary>
    /// PDF text extraction can split or join words, so all whitespace is removed before matching,
    /// which is why the driver is searched as "JosédaSilva".
    /// </summary>
    private static string SemEspacos(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    [Fact]
    public void EmitirMdfe_AutorizaDamdfeMostraOsDadosEOsCtesFicamVinculados()
    {
        var (emit, cfg) = Ambiente();
        var ctes = new CteEmissaoService(emit, cfg);
        // The two CT-e are emitted first so that the manifest carries keys the simulated SEFAZ
        // actually authorized.
        string cte1 = ctes.Emitir(FiscalTeste.Cte(101)).Chave, cte2 = ctes.Emitir(FiscalTeste.Cte(102)).Chave;

        var r = new MdfeEmissaoService(emit, cfg).Emitir(Manifesto(1, "ABC1D23", cte1, cte2));

        Assert.True(r.Autorizado, r.Motivo);
        Assert.Equal(100, r.CStat);
        // An access key has 44 digits.
        Assert.Equal(44, r.Chave.Length);
        using (var pdf = PdfDocument.Open(DamdfePdf.Gerar(r.XmlAutorizado)))
        {
            // Text from all pages is joined and stripped, so the key and protocol match even if
            // the DAMDFE prints them in groups.
            var texto = SemEspacos(string.Concat(pdf.GetPages().Select(p => p.Text)));
            foreach (var esperado in new[] { r.Chave, r.Protocolo, "ABC1D23", "JosédaSilva", cte1, cte2 })
                Assert.Contains(esperado, texto);
        }
        var repo = new MdfeRepositorio();
        // The record is stored with Ambiente 2, and the same value is passed to
        // ChavesCteVinculadas below. Sorting the result makes the comparison independent of the
        // order the repository returns.
        repo.Inserir(new MdfeArmazenado { Numero = 1, Chave = r.Chave, Situacao = "Autorizado", Ambiente = 2, XmlAutorizado = r.XmlAutorizado, XmlAssinado = r.XmlAssinado });
        Assert.Equal(new[] { cte1, cte2 }, repo.ChavesCteVinculadas(2).OrderBy(c => c));
    }

    [Fact]
    public void Eventos_EncerraIncluiCondutorCancelaEConsultaOsNaoEncerrados()
    {
        var (emit, cfg) = Ambiente();
        var emissao = new MdfeEmissaoService(emit, cfg);
        // Each manifest uses its own plate so that none is refused for sharing a plate with one
        // still open.
        var a = emissao.Emitir(Manifesto(1, "AAA1A11", ChaveCte(1)));
        var b = emissao.Emitir(Manifesto(2, "BBB2B22", ChaveCte(2)));
        var c = emissao.Emitir(Manifesto(3, "CCC3C33", ChaveCte(3)));
        var eventos = new MdfeEventoService(emit, cfg);

        var enc = eventos.Encerrar(a.Chave, a.Protocolo, DateTime.Today, "BA", "2927408");
        Assert.True(enc.Sucesso, enc.Motivo);
        Assert.Contains("<procEventoMDFe", enc.XmlProc);
        Assert.True(eventos.IncluirCondutor(b.Chave, "Maria Souza", "98765432100").Sucesso);
        var inclusao = eventos.IncluirDFe(b.Chave, b.Protocolo, "3550308", "São Paulo", "2927408", "Salvador",
            new[] { "35240122333444000172550010000012341000012345", "35240122333444000172550010000012351000012340" });
        Assert.True(inclusao.Sucesso, inclusao.Motivo);
        // Each NF-e key from IncluirDFe must appear in its own infDoc, which gives one chNFe in
        // each of two infDoc elements.
        Assert.Equal(new[] { 1, 1 }, System.Xml.Linq.XDocument.Parse(inclusao.XmlProc).Descendants()
            .Where(x => x.Name.LocalName == "infDoc").Select(x => x.Elements().Count(c => c.Name.LocalName == "chNFe")));
        Assert.True(eventos.Cancelar(c.Chave, c.Protocolo, "Manifesto emitido com erro de placa").Sucesso);

        // a is closed and c is cancelled, so b is the only open manifest, and the query answers
        // 111 with b's key.
        var abertos = new MdfeConsultaService(emit, cfg).NaoEncerrados();
        Assert.Equal(111, abertos.CStat);
        Assert.Equal(new[] { b.Chave }, abertos.Chaves);

        // Cancelling after closing is refused with 609.
        var cancEncerrado = eventos.Cancelar(a.Chave, a.Protocolo, "Tentativa de cancelar manifesto encerrado");
        Assert.False(cancEncerrado.Sucesso);
        Assert.Equal(609, cancEncerrado.CStat);
    }

    [Fact]
    public void Emitir_NumeroJaAutorizadoEPlacaComManifestoAberto_SaoRecusados()
    {
        var (emit, cfg) = Ambiente();
        var emissao = new MdfeEmissaoService(emit, cfg);
        var a = emissao.Emitir(Manifesto(7, "ABC1D23", ChaveCte(1)));

        // Number 7 is reused with a different plate and CT-e. It is refused with 539, and no
        // authorized XML is returned.
        var mesmoNumero = emissao.Emitir(Manifesto(7, "XYZ9Z99", ChaveCte(2)));
        Assert.False(mesmoNumero.Autorizado);
        Assert.Equal(539, mesmoNumero.CStat);
        Assert.Equal("", mesmoNumero.XmlAutorizado);

        // mesma placa e mesma UF de descarregamento com o manifesto 7 ainda aberto
        var mesmaPlaca = emissao.Emitir(Manifesto(8, "ABC1D23", ChaveCte(3)));
        Assert.Equal(611, mesmaPlaca.CStat);
        // ExtrairNaoEncerrado reads the key and protocol of the blocking manifest from the
        // rejection text, and the test expects exactly manifest 7.
        Assert.Equal((a.Chave, a.Protocolo), MdfeEventoService.ExtrairNaoEncerrado(mesmaPlaca.Motivo));

        new MdfeEventoService(emit, cfg).Encerrar(a.Chave, a.Protocolo, DateTime.Today, "BA", "2927408");
        // Once manifest 7 is closed, the same number 8 that was refused before is authorized.
        Assert.True(emissao.Emitir(Manifesto(8, "ABC1D23", ChaveCte(3))).Autorizado);
    }

    [Fact]
    public void Encerrar_SegundaVez_RecusaComADataDoPrimeiroEncerramento()
    {
        var (emit, cfg) = Ambiente();
        var a = new MdfeEmissaoService(emit, cfg).Emitir(Manifesto(1, "ABC1D23", ChaveCte(1)));
        var eventos = new MdfeEventoService(emit, cfg);
        var primeiro = eventos.Encerrar(a.Chave, a.Protocolo, DateTime.Today, "BA", "2927408");

        var segundo = eventos.Encerrar(a.Chave, a.Protocolo, DateTime.Today, "BA", "2927408");

        Assert.False(segundo.Sucesso);
        Assert.Equal(631, segundo.CStat);
        // DataDoEventoDuplicado parses the date of the first closing from the 631 rejection text.
        // It is formatted as dd/MM/yyyy HH:mm:ss to compare with the DataHora string of the first
        // result.
        Assert.Equal(primeiro.DataHora, MdfeEventoService.DataDoEventoDuplicado(segundo.Motivo)?.ToString("dd/MM/yyyy HH:mm:ss"));
    }

    [Fact]
    public void CancelarCte_NumMdfeAutorizadoOuEncerrado_Recusado528_ENumCanceladoAceito()
    {
        var (emit, cfg) = Ambiente();
        var cte = new CteEmissaoService(emit, cfg).Emitir(FiscalTeste.Cte(200));
        var mdfe = new MdfeEmissaoService(emit, cfg).Emitir(Manifesto(1, "ABC1D23", cte.Chave));
        var eventosMdfe = new MdfeEventoService(emit, cfg);
        var eventosCte = new EventoService(emit, cfg);
        const string just = "Cancelamento do conhecimento para teste";

        // The CT-e is refused with 528 while its manifest is authorized, and it is still refused
        // after the manifest is closed.
        Assert.Equal(528, eventosCte.Cancelar(cte.Chave, cte.Protocolo, just).CStat);
        eventosMdfe.Encerrar(mdfe.Chave, mdfe.Protocolo, DateTime.Today, "BA", "2927408");
        Assert.Equal(528, eventosCte.Cancelar(cte.Chave, cte.Protocolo, just).CStat);

        var cte2 = new CteEmissaoService(emit, cfg).Emitir(FiscalTeste.Cte(201));
        var comCte2 = new MdfeEmissaoService(emit, cfg).Emitir(Manifesto(3, "KLM4K44", cte2.Chave));
        // Once the manifest that carries it is cancelled, the CT-e itself can be cancelled.
        Assert.True(eventosMdfe.Cancelar(comCte2.Chave, comCte2.Protocolo, "Manifesto emitido por engano").Sucesso);
        Assert.True(eventosCte.Cancelar(cte2.Chave, cte2.Protocolo, just).Sucesso);
    }
}
