using System.Reflection;
using CalvaNor.Core.Data;

namespace CalvaNor.Tests;

/// <summary>
/// Aponta a raiz dos dados (EmpresaContexto.RaizDados, que o programa resolve para a pasta do
/// executável) para uma pasta temporária nova, e a empresa ativa para ela: cada teste tem o seu
/// empresas.json, banco.json, config.json e calvanor.db.
/// </summary>
internal static class DadosIsolados
{
    public static string NovaRaiz()
    {
        var raiz = Path.Combine(Path.GetTempPath(), "calvanor-testes", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(raiz);
        Usar(raiz);
        return raiz;
    }

    /// <summary>Volta a uma raiz já criada (com a empresa principal ativa).</summary>
    public static void Usar(string raiz)
    {
        typeof(EmpresaContexto).GetField("_raiz", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, raiz);
        Db.RecarregarConfig();
        EmpresaContexto.Ativar(raiz);
    }

    /// <summary>Raiz nova com o banco da empresa principal já criado.</summary>
    public static string NovoBanco()
    {
        var raiz = NovaRaiz();
        Db.Inicializar();
        return raiz;
    }
}
