/*
 * Tests the services that fetch data over HTTP (CNPJ, CEP, banner and update check) against
 * servers on 127.0.0.1. Before each test, the constructor creates a new data root and saves CepUrl
 * and CnpjUrl pointing at Substituto. Substituto is a separate ConsultasWeb.exe process, fed a
 * JSON data file that the fixture writes, and it announces its base URL as its first line of
 * standard output. The banner and update tests use ServidorLocal instead: an in-process
 * HttpListener that serves a fixed path-to-bytes map and answers 404 to anything else. xUnit
 * creates one Substituto for the class, and ConfiguracoesTelasTests reuses the same fixture type.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalvaNor.Core;
using CalvaNor.Core.Servicos;

namespace CalvaNor.Tests;

/// <summary>Serviços que buscam dados por HTTP, apontados (pelas configurações) para servidores em 127.0.0.1.</summary>
public class ConsultasWebTests : IClassFixture<ConsultasWebTests.Substituto>
{
    public ConsultasWebTests(Substituto sub)
    {
        DadosIsolados.NovaRaiz();
        // The {0} placeholder receives the CEP or CNPJ being queried.
        new AppSettings { CepUrl = sub.Url + "ws/{0}/json/", CnpjUrl = sub.Url + "api/cnpj/v1/{0}" }.Salvar();
    }

    [Fact]
    public async Task CnpjConsultadoTrazRazaoEnderecoESituacao()
    {
        // The punctuated CNPJ must reach the data key 11222333000181, and the street joins
        // "AVENIDA" with "PAULISTA". The numeric IBGE code comes back as the string "3550308".
        var d = await ConsultaCnpj.ConsultarAsync("11.222.333/0001-81");
        Assert.Equal(("TRANSPORTES MODELO LTDA", "AVENIDA PAULISTA", "1000", "BELA VISTA", "01310100", "SAO PAULO", "3550308", "SP"),
            (d.RazaoSocial, d.Logradouro, d.Numero, d.Bairro, d.Cep, d.Municipio, d.CodMunicipio, d.Uf));
        Assert.True(d.Ativa);
        // A record whose situation is "BAIXADA" yields Ativa false.
        Assert.False((await ConsultaCnpj.ConsultarAsync("11222333000262")).Ativa);
        // This CNPJ has no entry in the data file, so the lookup throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConsultaCnpj.ConsultarAsync("99888777000166"));
    }

    [Fact]
    public async Task CepConsultadoTrazEndereco_CepDesconhecidoEAvisado()
    {
        // "01001-000" reaches the data key 01001000; localidade becomes Municipio and ibge becomes
        // CodMunicipio.
        var d = await ConsultaCep.ConsultarAsync("01001-000");
        Assert.Equal(("Praça da Sé", "Sé", "São Paulo", "3550308", "SP"), (d.Logradouro, d.Bairro, d.Municipio, d.CodMunicipio, d.Uf));
        // An unknown CEP throws, and its message contains "não encontrado".
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ConsultaCep.ConsultarAsync("99999-999"));
        Assert.Contains("não encontrado", ex.Message);
    }

    [Fact]
    public async Task BannerAtivoTrazImagemRelativaAoJson_InativoNaoAparece()
    {
        // The exact bytes served at /img/b.png must come back unchanged from BaixarImagemAsync.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        using var srv = new ServidorLocal(new()
        {
            ["/banner.json"] = Encoding.UTF8.GetBytes("{\"id\":\"promo-7\",\"imagem\":\"img/b.png\",\"link\":\"https://loja.example/\",\"altura\":120}"),
            ["/img/b.png"] = png,
            ["/inativo.json"] = Encoding.UTF8.GetBytes("{\"id\":\"promo-8\",\"imagem\":\"img/b.png\",\"ativo\":false}"),
        });

        var info = await BannerService.VerificarAsync(srv.Url + "banner.json");
        Assert.NotNull(info);
        // The relative "img/b.png" is resolved against the JSON's URL, giving srv.Url +
        // "img/b.png". banner.json has no "ativo" field and still counts as active.
        Assert.Equal(("promo-7", srv.Url + "img/b.png", "https://loja.example/", 120), (info!.Id, info.Imagem, info.Link, info.Altura));
        Assert.Equal(png, await BannerService.BaixarImagemAsync(info.Imagem));
        // "ativo": false makes VerificarAsync return null.
        Assert.Null(await BannerService.VerificarAsync(srv.Url + "inativo.json"));
    }

    [Fact]
    public async Task AtualizacaoSoAvisaVersaoMaiorQueAInstalada()
    {
        using var srv = new ServidorLocal(new()
        {
            ["/nova.json"] = Encoding.UTF8.GetBytes("{\"tag_name\":\"v999.1.0\",\"html_url\":\"https://x.example/d\",\"body\":\"Correções\"}"),
            ["/velha.json"] = Encoding.UTF8.GetBytes("{\"versao\":\"0.0.1\"}"),
        });

        var nova = await AtualizacaoService.VerificarAsync(srv.Url + "nova.json");
        // "v999.1.0" becomes Version 999.1.0, html_url becomes Url and body becomes Notas.
        Assert.Equal((new Version(999, 1, 0), "https://x.example/d", "Correções"), (nova!.Versao, nova.Url, nova.Notas));
        // A document with versao 0.0.1 yields null, so nothing is offered.
        Assert.Null(await AtualizacaoService.VerificarAsync(srv.Url + "velha.json"));
    }

    /// <summary>O substituto stubs/ConsultasWeb rodando num processo, com o arquivo de dados escrito aqui.</summary>
    public sealed class Substituto : IDisposable
    {
        private readonly Process _proc;
        /// <summary>
        /// A GUID makes the folder unique to each fixture instance; Dispose deletes it.
        /// </summary>
        public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "calvanor-web-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }

        public Substituto()
        {
            Directory.CreateDirectory(Pasta);
            string dados = Path.Combine(Pasta, "dados.json");
            // CEP entries are keyed by CEP digits and CNPJ entries by CNPJ digits. The second CNPJ
            // has only a name and situation, so it exercises partial data.
            File.WriteAllText(dados, @"{
  ""cep"": { ""01001000"": { ""cep"": ""01001-000"", ""logradouro"": ""Praça da Sé"", ""bairro"": ""Sé"", ""localidade"": ""São Paulo"", ""uf"": ""SP"", ""ibge"": ""3550308"" } },
  ""cnpj"": {
    ""11222333000181"": { ""razao_social"": ""TRANSPORTES MODELO LTDA"", ""descricao_situacao_cadastral"": ""ATIVA"", ""descricao_tipo_de_logradouro"": ""AVENIDA"",
                          ""logradouro"": ""PAULISTA"", ""numero"": ""1000"", ""bairro"": ""BELA VISTA"", ""cep"": ""01310100"", ""municipio"": ""SAO PAULO"",
                          ""codigo_municipio_ibge"": 3550308, ""uf"": ""SP"", ""ddd_telefone_1"": ""1133334444"", ""email"": null },
    ""11222333000262"": { ""razao_social"": ""TRANSPORTES ANTIGOS LTDA"", ""descricao_situacao_cadastral"": ""BAIXADA"" } }
}");
            string exe = Path.Combine(AppContext.BaseDirectory, "ConsultasWeb.exe");
            // Under Mono the exe is started through the mono launcher, with the exe path as the
            // first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _proc = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"\"{dados}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
            // Standard error is drained in the background; if a redirected stream is left unread,
            // the child can block once the pipe buffer fills.
            _proc.BeginErrorReadLine();
            // The test waits for the first output line, the base URL; if the process ends without
            // printing it, the constructor throws.
            Url = _proc.StandardOutput.ReadLine() ?? throw new InvalidOperationException("O substituto ConsultasWeb não iniciou.");
        }

        public void Dispose()
        {
            // Errors are ignored, e.g. when the process has already exited; the wait is capped at
            // five seconds.
            try { _proc.Kill(); _proc.WaitForExit(5000); } catch { }
            _proc.Dispose();
            // A folder that cannot be deleted is left behind rather than failing the test run.
            try { Directory.Delete(Pasta, true); } catch { }
        }
    }

    /// <summary>Servidor HTTP mínimo em 127.0.0.1 (porta livre) que entrega os arquivos dados por caminho.</summary>
    private sealed class ServidorLocal : IDisposable
    {
        private readonly HttpListener _http = new();
        public string Url { get; }

        public ServidorLocal(Dictionary<string, byte[]> arquivos)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the OS choose a free port, and the TCP listener is stopped
            // so that HttpListener can take it.
            t.Start(); int porta = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            Url = $"http://127.0.0.1:{porta}/";
            _http.Prefixes.Add(Url);
            _http.Start();
            // A background loop serves one request at a time until Dispose closes the listener,
            // which makes GetContext throw and ends the loop.
            Task.Run(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); } catch { return; }
                    // Lookup uses AbsolutePath, so query strings are ignored; unknown paths get
                    // 404 with an empty body.
                    if (arquivos.TryGetValue(ctx.Request.Url.AbsolutePath, out var b)) ctx.Response.OutputStream.Write(b, 0, b.Length);
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }
}
