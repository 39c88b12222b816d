using System.Text.Json;
using CalvaNor.Core.Dominio;

namespace CalvaNor.Core.Data;

/// <summary>
/// Onde o sistema guarda os dados — escolhido pelo usuário na tela de configuração.
///   SQLite    : um arquivo local (sem servidor).
///   Postgresql: servidor na rede; vários computadores podem usar o mesmo.
/// A escolha é deste computador (guardada na raiz dos dados), não do sistema inteiro.
/// </summary>
public sealed class BancoConfig
{
    public MotorBanco Motor { get; set; }

    public string Host { get; set; } = "localhost";
    public int Porta { get; set; } = 5432;
    public string Database { get; set; } = "calvanor";
    public string Usuario { get; set; } = "postgres";
    public string Senha { get; set; } = "";

    /// <summary>
    /// Stored under the data root, so the choice applies per machine.
    /// </summary>
    static string Caminho => Path.Combine(EmpresaContexto.RaizDados, "banco.json");

    public static BancoConfig Carregar()
    {
        try
        {
            // A missing, unreadable or invalid file, or a JSON null, yields the default settings.
            if (File.Exists(Caminho))
                return JsonSerializer.Deserialize<BancoConfig>(File.ReadAllText(Caminho)) ?? new BancoConfig();
        }
        catch { }
        return new BancoConfig();
    }

    public void Salvar()
    {
        // Creates the data root first, since the write fails if the folder is missing.
        Directory.CreateDirectory(EmpresaContexto.RaizDados);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
