using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CalvaNor.App.Licenca;

/// <summary>Resposta do servidor de licenças.</summary>
public sealed class ResultadoAtivacao
{
    /// <summary>O servidor respondeu (falso = offline, tempo esgotado ou resposta ilegível).</summary>
    public bool Conectou { get; init; }
    /// <summary>Assinatura ativa para o e-mail/instalação.</summary>
    public bool Ok { get; init; }
    public string? Serial { get; init; }
    public DateTime? ValidoAte { get; init; }
    public int EmpresasPermitidas { get; init; }
    /// <summary>Texto do servidor (ou do erro de conexão) para mostrar ao usuário.</summary>
    public string Mensagem { get; init; } = "";
}

/// <summary>
/// Cliente do servidor de licenças do fornecedor: JSON por HTTP POST em {servidor}/ativar e
/// {servidor}/verificar. O endereço vem da variável de ambiente CALVANOR_LICENCA_URL.
/// Nenhum await volta ao contexto da tela: Program espera as tarefas com Wait.
/// </summary>
public static class AtivacaoOnline
{
    public const string VariavelServidor = "CALVANOR_LICENCA_URL";
    public const string UrlPadrao = "https://licencas.example/calvanor";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string Servidor =>
        Environment.GetEnvironmentVariable(VariavelServidor) is { Length: > 0 } url ? url : UrlPadrao;

    /// <summary>Pede o serial desta instalação para a assinatura do e-mail.</summary>
    public static Task<ResultadoAtivacao> AtivarAsync(string codigoInstalacao, string? email, int qtdEmpresas)
        => ChamarAsync("ativar", codigoInstalacao, email, qtdEmpresas);

    /// <summary>Confere se a assinatura do e-mail continua ativa (e até quando).</summary>
    public static Task<ResultadoAtivacao> VerificarAsync(string codigoInstalacao, string? email, int qtdEmpresas)
        => ChamarAsync("verificar", codigoInstalacao, email, qtdEmpresas);

    private static async Task<ResultadoAtivacao> ChamarAsync(string acao, string codigo, string? email, int qtdEmpresas)
    {
        string corpo = JsonSerializer.Serialize(new { codigoInstalacao = codigo, email = email?.Trim() ?? "", qtdEmpresas });
        string texto;
        try
        {
            using var conteudo = new StringContent(corpo, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(Servidor.TrimEnd('/') + "/" + acao, conteudo).ConfigureAwait(false);
            texto = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new ResultadoAtivacao { Mensagem = ex is TaskCanceledException ? "O servidor de licenças não respondeu a tempo." : ex.Message };
        }

        // Only a JSON verdict counts as an answer: an error page from a proxy is treated as offline,
        // so that AplicarRevalidacao does not drop a licence because of it.
        try
        {
            using var doc = JsonDocument.Parse(texto);
            var el = doc.RootElement;
            return new ResultadoAtivacao
            {
                Conectou = true,
                Ok = el.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                Serial = Ler(el, "serial"),
                ValidoAte = DateTime.TryParseExact(Ler(el, "validoAte"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var v) ? v : null,
                EmpresasPermitidas = el.TryGetProperty("empresasPermitidas", out var emp) && emp.TryGetInt32(out var n) ? n : 0,
                Mensagem = Ler(el, "mensagem") ?? ""
            };
        }
        catch (Exception)
        {
            return new ResultadoAtivacao { Mensagem = "Resposta inválida do servidor de licenças." };
        }
    }

    private static string? Ler(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
