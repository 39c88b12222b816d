using System.Net.Http.Json;
using System.Reflection;

namespace CalvaNor.Core.Servicos;

/// <summary>Dados da versão mais nova publicada.</summary>
public sealed record VersaoInfo(Version Versao, string VersaoTexto, string Url, string Notas);

/// <summary>Verifica nova versão num JSON publicado.</summary>
public static class AtualizacaoService
{
    public const string UrlPadrao = "https://updates.example/app/versao.json";

    /// <summary>Versão atual do executável.</summary>
    public static Version VersaoAtual =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// Consulta o JSON remoto. Retorna os dados se houver versão MAIOR que a atual;
    /// null se está em dia, se a URL está vazia ou se a versão publicada não é válida.
    /// </summary>
    public static async Task<VersaoInfo?> VerificarAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CalvaNor");

        // A request or parse failure is not caught here; it reaches the caller as an exception,
        // not as null.
        using var doc = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(url, ct));
        var el = doc.RootElement;
        // Accepts several field names so the same check reads either this program's own JSON or a
        // release-style JSON with tag_name and html_url.
        string? vTxt = Ler(el, "versao") ?? Ler(el, "version") ?? Ler(el, "tag_name");
        string? link = Ler(el, "url") ?? Ler(el, "html_url") ?? "";
        string? notas = Ler(el, "notas") ?? Ler(el, "body") ?? "";
        if (string.IsNullOrWhiteSpace(vTxt)) return null;

        // Keeps only digits and dots, so "v2.3.1-beta" becomes "2.3.1"; a text without a dot
        // yields no valid Version and returns null.
        var limpa = new string(vTxt.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (!Version.TryParse(limpa, out var v)) return null;
        // Only a strictly greater version is reported; the original text is kept for display.
        return v > VersaoAtual ? new VersaoInfo(v, vTxt, link ?? "", notas ?? "") : null;
    }

    private static string? Ler(System.Text.Json.JsonElement e, string nome)
        => e.ValueKind == System.Text.Json.JsonValueKind.Object
           && e.TryGetProperty(nome, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
              ? v.GetString() : null;
}
