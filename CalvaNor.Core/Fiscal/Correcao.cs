namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Uma correção: o par (campo) → (valor válido), mais o <c>nItem</c> do grupo
/// repetido.
///
/// Ex.: <c>infCTe/infCTeNorm/infCarga/infQ[2]/nItem = 2</c>.
/// </summary>
public sealed class Correcao
{
    /// <summary>Caminho até o elemento, ex.: <c>emit/CNPJ</c>.</summary>
    public string Grupo { get; set; } = "";

    /// <summary>Campo (tag) cujo valor está errado, ex.: <c>qCarga</c>.</summary>
    public string Campo { get; set; } = "";

    /// <summary>Valor correto (texto).</summary>
    public string Valor { get; set; } = "";

    /// <summary>"nItem" do grupo repetido, ex.: primeiro item de infCarga = 1.</summary>
    public string Item { get; set; } = "1";

    public Correcao() { }

    public Correcao(string grupo, string campo, string valor, string item = "1")
    {
        Grupo = grupo; Campo = campo; Valor = valor; Item = item;
    }
}
