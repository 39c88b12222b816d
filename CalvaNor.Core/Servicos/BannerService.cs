using System.Text.Json;

namespace CalvaNor.Core.Servicos;

/// <summary>Banner de destaque publicado: imagem (URL absoluta), link ao clicar, altura em pixels.</summary>
public sealed record BannerInfo(string Id, string Imagem, string Link, int Altura);

/// <summary>Busca o banner de destaque/promoção num JSON publicado (endereço em Configurações: BannerUrl).</summary>
public static class BannerService
{
    /// <summary>
    /// Lê o JSON {"id", "imagem" (absoluta ou relativa ao JSON), "link", "altura", "ativo"}. Retorna null se a URL
    /// está vazia, se o banner está com "ativo": false ou se falta id/imagem. Falha de rede ou JSON inválido chega
    /// ao chamador como exceção.
    /// </summary>
    public static async Task<BannerInfo?> VerificarAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CalvaNor");
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
        var el = doc.RootElement;
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (el.TryGetProperty("ativo", out var ativo) && ativo.ValueKind == JsonValueKind.False) return null;
        string id = Ler(el, "id"), imagem = Ler(el, "imagem");
        if (id == "" || imagem == "") return null;
        int altura = el.TryGetProperty("altura", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var h) && h > 0 ? h : 90;
        return new BannerInfo(id, new Uri(new Uri(url), imagem).ToString(), Ler(el, "link"), altura);
    }

    /// <summary>Baixa a imagem do banner; null se a URL está vazia.</summary>
    public static async Task<byte[]?> BaixarImagemAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CalvaNor");
        return await http.GetByteArrayAsync(url);
    }

    private static string Ler(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
