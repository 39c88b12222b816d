using System.Net;
using System.Text.Json;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Servicos;

/// <summary>Dados cadastrais de um CNPJ na Receita Federal.</summary>
public sealed class DadosCnpj
{
    public string RazaoSocial { get; set; } = "";
    public string Situacao { get; set; } = "";       // situação cadastral ("ATIVA", "BAIXADA"...)
    public bool Ativa { get; set; }
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string CodMunicipio { get; set; } = "";   // IBGE
    public string Uf { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
}

/// <summary>Consulta um CNPJ num serviço público (JSON por HTTP; endereço em Configurações: CnpjUrl).</summary>
public static class ConsultaCnpj
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static ConsultaCnpj()
    {
        _http.DefaultRequestHeaders.Add("User-Agent", "CalvaNor/1.0");
    }

    public static async Task<DadosCnpj> ConsultarAsync(string cnpj)
    {
        var limpo = Documentos.Normalizar(cnpj);
        if (limpo.Length != 14)
            throw new ArgumentException("O CNPJ deve ter 14 caracteres.");

        using var resp = await _http.GetAsync(string.Format(AppSettings.Carregar().CnpjUrl, limpo));
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("CNPJ não encontrado na Receita.");
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Falha na consulta do CNPJ (HTTP {(int)resp.StatusCode}).");

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        // Textos e números (o código IBGE vem como número) viram texto; ausentes ou null, "".
        string Get(string k) => root.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? v.ToString().Trim() : "";

        string situacao = Get("descricao_situacao_cadastral"), tipo = Get("descricao_tipo_de_logradouro"), lgr = Get("logradouro");
        return new DadosCnpj
        {
            RazaoSocial = Get("razao_social"),
            Situacao = situacao,
            Ativa = situacao.Equals("ATIVA", StringComparison.OrdinalIgnoreCase),
            // O tipo ("RUA", "AVENIDA") vem à parte; junta-o ao nome quando este ainda não o traz.
            Logradouro = lgr.StartsWith(tipo, StringComparison.OrdinalIgnoreCase) ? lgr : $"{tipo} {lgr}",
            Numero = Get("numero"),
            Bairro = Get("bairro"),
            Cep = Get("cep"),
            Municipio = Get("municipio"),
            CodMunicipio = Get("codigo_municipio_ibge"),
            Uf = Get("uf"),
            Telefone = Get("ddd_telefone_1"),
            Email = Get("email")
        };
    }
}
