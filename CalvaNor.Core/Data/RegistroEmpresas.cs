using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNor.Core.Data;

/// <summary>
/// Empresas cadastradas nesta estação e qual está ativa — empresas.json na raiz dos dados
/// (<see cref="EmpresaContexto.RaizDados"/>). Cada empresa tem a sua pasta (banco, config.json, certificados).
/// </summary>
public sealed class RegistroEmpresas
{
    public List<PerfilEmpresa> Empresas { get; set; } = new();
    public string AtivaId { get; set; } = "";

    [JsonIgnore]
    public PerfilEmpresa? Ativa => Empresas.FirstOrDefault(e => e.Id == AtivaId);

    private static string Caminho => Path.Combine(EmpresaContexto.RaizDados, "empresas.json");

    public static RegistroEmpresas Carregar()
    {
        try
        {
            if (File.Exists(Caminho))
                return JsonSerializer.Deserialize<RegistroEmpresas>(File.ReadAllText(Caminho)) ?? new RegistroEmpresas();
        }
        catch { }
        return new RegistroEmpresas();
    }

    public void Salvar()
    {
        Directory.CreateDirectory(EmpresaContexto.RaizDados);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Nova empresa com pasta própria ("emp2", "emp3"...) dentro da raiz dos dados; grava o registro.</summary>
    public PerfilEmpresa Adicionar(string nome)
    {
        int n = 2;
        while (Empresas.Any(e => e.Id == "emp" + n) || Directory.Exists(Path.Combine(EmpresaContexto.RaizDados, "emp" + n))) n++;
        var p = new PerfilEmpresa { Id = "emp" + n, Nome = nome.Trim(), Pasta = Path.Combine(EmpresaContexto.RaizDados, "emp" + n) };
        Directory.CreateDirectory(p.Pasta);
        Empresas.Add(p);
        Salvar();
        return p;
    }

    /// <summary>As empresas cobertas por um plano de <paramref name="limite"/> empresas: as primeiras cadastradas
    /// (a principal antes de todas). Limite zero ou menor = plano ilimitado.</summary>
    public IReadOnlyCollection<string> IdsDentroDoPlano(int limite) =>
        (limite <= 0 ? Empresas : Empresas.Take(limite)).Select(e => e.Id).ToList();
}
