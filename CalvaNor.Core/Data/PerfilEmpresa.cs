using System.Text.Json.Serialization;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Data;

/// <summary>
/// Perfil de uma empresa: identificação (Id, Nome, CNPJ) e a pasta onde
/// ficam os seus dados.
/// </summary>
public sealed class PerfilEmpresa
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Cnpj { get; set; } = "";
    public string Pasta { get; set; } = "";

    [JsonIgnore]
    public string CnpjFormatado =>
        Documentos.Normalizar(Cnpj) is { Length: 14 } n ? Documentos.FormatarCnpj(n) : Cnpj ?? "";
}
