using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalvaNor.Core.Servicos;

namespace CalvaNor.Tests;

/// <summary>Serviços que buscam dados por HTTP, apontados (pelas configurações) para servidores em 127.0.0.1.</summary>
public class ConsultasWebTests
{
    [Fact]
    public async Task BannerAtivoTrazImagemRelativaAoJson_InativoNaoAparece()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        using var srv = new ServidorLocal(new()
        {
            ["/banner.json"] = Encoding.UTF8.GetBytes("{\"id\":\"promo-7\",\"imagem\":\"img/b.png\",\"link\":\"https://loja.example/\",\"altura\":120}"),
            ["/img/b.png"] = png,
            ["/inativo.json"] = Encoding.UTF8.GetBytes("{\"id\":\"promo-8\",\"imagem\":\"img/b.png\",\"ativo\":false}"),
        });

        var info = await BannerService.VerificarAsync(srv.Url + "banner.json");
        Assert.NotNull(info);
        Assert.Equal(("promo-7", srv.Url + "img/b.png", "https://loja.example/", 120), (info!.Id, info.Imagem, info.Link, info.Altura));
        Assert.Equal(png, await BannerService.BaixarImagemAsync(info.Imagem));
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
        Assert.Equal((new Version(999, 1, 0), "https://x.example/d", "Correções"), (nova!.Versao, nova.Url, nova.Notas));
        Assert.Null(await AtualizacaoService.VerificarAsync(srv.Url + "velha.json"));
    }

    /// <summary>Servidor HTTP mínimo em 127.0.0.1 (porta livre) que entrega os arquivos dados por caminho.</summary>
    private sealed class ServidorLocal : IDisposable
    {
        private readonly HttpListener _http = new();
        public string Url { get; }

        public ServidorLocal(Dictionary<string, byte[]> arquivos)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start(); int porta = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            Url = $"http://127.0.0.1:{porta}/";
            _http.Prefixes.Add(Url);
            _http.Start();
            Task.Run(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); } catch { return; }
                    if (arquivos.TryGetValue(ctx.Request.Url.AbsolutePath, out var b)) ctx.Response.OutputStream.Write(b, 0, b.Length);
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }
}
