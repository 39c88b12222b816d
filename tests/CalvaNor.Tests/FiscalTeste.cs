/*
 * Builds the shared fiscal scenario for the tests: a self-signed A1 certificate created once per
 * process with openssl, a company configuration, and sample issuer, customers and CT-e.
 * Certificado caches the PFX path in a static field. Configurar replaces the static SefazSimulada
 * folder on every call, so every service created afterwards talks to that fresh SEFAZ.
 */
using System.Diagnostics;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Tests;

/// <summary>
/// Cenário fiscal dos testes: certificado A1 de teste feito na hora (openssl, 3DES como o Mono lê),
/// a SEFAZ simulada numa pasta temporária nova e emitente/clientes de exemplo.
/// </summary>
internal static class FiscalTeste
{
    public const string CnpjEmitente = "11222333000181";
    /// <summary>
    /// Null until the first Certificado call; after that, every call returns the same file.
    /// </summary>
    private static string? _pfx;

    public static string Certificado()
    {
        if (_pfx != null) return _pfx;
        var dir = Path.Combine(Path.GetTempPath(), "calvanor-cert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // First a self-signed certificate valid for two days, whose CN ends with the issuer CNPJ
        // and whose key is unencrypted. Then a PKCS#12 bundle protected by the password 1234,
        // which Configurar and the screen tests must repeat.
        Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=TRANSPORTES-TESTE:" + CnpjEmitente);
        Openssl(dir, "pkcs12 -export -in c.pem -inkey k.pem -out teste.pfx -passout pass:1234 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
        return _pfx = Path.Combine(dir, "teste.pfx");
    }

    private static void Openssl(string dir, string args)
    {
        using var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit, because waiting first could block
        // if openssl fills the redirected pipe. A nonzero exit turns that text into the exception
        // message.
        var erro = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("openssl: " + erro);
    }

    /// <summary>SEFAZ simulada numa pasta nova e a configuração da empresa com o A1 de teste.</summary>
    public static ConfiguracaoEmpresa Configurar(TipoAmbiente ambiente = TipoAmbiente.Producao)
    {
        // Each call replaces the folder, discarding whatever the previous test left in the
        // simulated SEFAZ.
        SefazSimulada.Sefaz.Pasta = Path.Combine(Path.GetTempPath(), "calvanor-sefaz-" + Guid.NewGuid().ToString("N"));
        return new ConfiguracaoEmpresa { Uf = UFBrasil.SP, Ambiente = ambiente, CertificadoArquivo = Certificado(), CertificadoSenha = "1234" };
    }

    public static Empresa Emitente() => new()
    {
        RazaoSocial = "Transportes Teste Ltda", NomeFantasia = "Teste Cargas", Cnpj = CnpjEmitente, InscricaoEstadual = "111222333444",
        Rntrc = "12345678", RegimeTributario = 3, Logradouro = "Rua das Flores", Numero = "100", Bairro = "Centro",
        CodigoMunicipio = "3550308", Municipio = "São Paulo", Uf = "SP", Cep = "01001000", Telefone = "1133334444",
    };

    public static Cliente Cliente(string nome, string cnpj, string ie, string municipio, string codMun, string uf) => new()
    {
        RazaoSocial = nome, CpfCnpj = cnpj, InscricaoEstadual = ie, Logradouro = "Avenida Brasil", Numero = "500",
        Bairro = "Industrial", CodMunicipio = codMun, Municipio = municipio, Uf = uf, Cep = "13010000",
    };

    /// <summary>
    /// These are static readonly instances shared by every Cte call, so changing one of their
    /// properties affects every later test in the process.
    /// </summary>
    public static readonly Cliente Remetente = Cliente("Industria Alfa SA", "22333444000172", "222333444555", "Campinas", "3509502", "SP");
    /// <summary>
    /// Cte below uses this as its destination, and its values add up: components 1200 + 300 = 1500,
    /// the total and the amount to receive, and 12% ICMS on a 1500 base gives 180, the guide value
    /// the GNRE screen test expects.
    /// </summary>
    public static readonly Cliente Destinatario = Cliente("Comercio Beta Ltda", "33444555000163", "0623456789", "Belo Horizonte", "3106200", "MG");

    /// <summary>CT-e normal, tomador destinatário, com duas NF-e e dois componentes.</summary>
    public static CteEmissao Cte(int numero, bool simples = false) => new()
    {
        Numero = numero, Serie = 1, Cfop = "6353", TipoServico = 0, Tomador = 3,
        CodMunIni = "3509502", MunIni = "Campinas", UfIni = "SP", CodMunFim = "3106200", MunFim = "Belo Horizonte", UfFim = "MG",
        ValorTotalPrestacao = 1500m, ValorReceber = 1500m, ValorCarga = 48000m, ProdutoPredominante = "Autopecas", PesoKg = 1200m,
        Componentes = { new ComponenteValor("Frete Peso", 1200m), new ComponenteValor("Pedagio", 300m) },
        ChavesNFe = { "35240122333444000172550010000012341000012345", "35240122333444000172550010000012351000012340" },
        SimplesNacional = simples, IcmsCst = "00", IcmsBaseCalculo = 1500m, IcmsAliquota = 12m, IcmsValor = 180m,
        Rntrc = "12345678", Remetente = Remetente, Destinatario = Destinatario,
    };
}
