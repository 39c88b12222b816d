// Substituto local do servidor de licenças do fornecedor (que não se obtém aqui). Atende
// POST /ativar e /verificar em 127.0.0.1 no formato que AtivacaoOnline envia, confere o pedido
// e SEMPRE recusa: nunca devolve serial nem validade. Uso: mono LicencaServidor.exe [porta]
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicencaServidor;

public static class ServidorLicencas
{
    /// <summary>Começa a atender em http://127.0.0.1:{porta}/ (Stop() no listener encerra).</summary>
    public static HttpListener Iniciar(int porta)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
        listener.Start();
        var t = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Atender(ctx); } catch { try { ctx.Response.Abort(); } catch { } }
            }
        }) { IsBackground = true };
        t.Start();
        return listener;
    }

    private static void Atender(HttpListenerContext ctx)
    {
        string rota = ctx.Request.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
        if (ctx.Request.HttpMethod != "POST" || rota is not ("ativar" or "verificar"))
        {
            Responder(ctx, 404, $"Rota desconhecida: {ctx.Request.HttpMethod} /{rota}");
            return;
        }

        string corpo;
        using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
        string codigo, email;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            codigo = doc.RootElement.GetProperty("codigoInstalacao").GetString() ?? "";
            email = doc.RootElement.GetProperty("email").GetString() ?? "";
        }
        catch (Exception ex)
        {
            Responder(ctx, 400, "Pedido inválido: " + ex.Message);
            return;
        }

        string normalizado = new string(codigo.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (normalizado.Length != 12)
            Responder(ctx, 400, $"Código de instalação inválido: \"{codigo}\".");
        else if (email.IndexOf('@') <= 0 || email.IndexOf('@') == email.Length - 1)
            Responder(ctx, 400, "Informe o e-mail da assinatura.");
        else
            Responder(ctx, 403, $"Nenhuma assinatura ativa para {email.Trim()} (instalação {codigo}).");
    }

    private static void Responder(HttpListenerContext ctx, int status, string mensagem)
    {
        byte[] dados = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, mensagem }));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = dados.Length;
        ctx.Response.OutputStream.Write(dados, 0, dados.Length);
        ctx.Response.Close();
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Url!.AbsolutePath} -> {status} {mensagem}");
    }

    static void Main(string[] args)
    {
        int porta = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8765;
        var listener = Iniciar(porta);
        Console.WriteLine($"Servidor de licenças (recusa sempre) em http://127.0.0.1:{porta}/ — Ctrl+C encerra.");
        Thread.Sleep(Timeout.Infinite);
        GC.KeepAlive(listener);
    }
}
