/*
 * Looks up a postal code over HTTP and maps the JSON reply into a DadosCep. The input is reduced
 * to digits and must have exactly 8 before it is formatted into the URL template from AppSettings.
 * A non-success status or an "erro" property throws instead of returning data. One shared
 * HttpClient, with a 15-second timeout and a fixed User-Agent, serves every call.
 */
using System.Net.Http.Json;

namespace CalvaNor.Core.Servicos;

public sealed class DadosCep
{
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Municipio { get; set; } = "";      // xMun (nome)
    public string CodMunicipio { get; set; } = "";   // cMun (IBGE)
    public string Uf { get; set; } = "";
}

public static class ConsultaCep
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static ConsultaCep()
    {
        _http.DefaultRequestHeaders.Add("User-Agent", "CalvaNor/1.0");
    }

    public static async Task<DadosCep> ConsultarAsync(string cep)
    {
        // Every non-digit is stripped, so "01310-100" becomes "01310100"; null is treated as empty
        // and fails the length check.
        var limpo = new string((cep ?? "").Where(char.IsDigit).ToArray());
        if (limpo.Length != 8)
            throw new ArgumentException("O CEP deve ter 8 dígitos.");

        // Settings are reloaded on each lookup, and the digits fill the template's {0}
        // placeholder.
        using var resp = await _http.GetAsync(string.Format(AppSettings.Carregar().CepUrl, limpo));
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Falha na consulta do CEP (HTTP {(int)resp.StatusCode}).");

        using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        // The mere presence of "erro", whatever its value, counts as not found.
        if (root.TryGetProperty("erro", out _))
            throw new InvalidOperationException("CEP não encontrado.");

        // Missing or non-string fields become "", so no DadosCep property is left null.
        string Get(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";

        return new DadosCep
        {
            Cep = limpo,
            Logradouro = Get("logradouro"),
            Bairro = Get("bairro"),
            Municipio = Get("localidade"),
            CodMunicipio = Get("ibge"),
            Uf = Get("uf")
        };
    }
}
