/*
 * Holds plain rows for the reference tables. Only Ncm adds any logic: a formatted view of its
 * code.
 */
namespace CalvaNor.Core.Models;

// Linhas das tabelas de referência (Municipios, Cfops, Paises, Unidades, Ncms).

public sealed class Municipio
{
    /// <summary>
    /// Codes are kept as text, so leading zeros survive.
    /// </summary>
    public string CodIbge { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Uf { get; set; } = "";
}

public sealed class Cfop
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
}

public sealed class Pais
{
    public string Codigo { get; set; } = "";
    public string Nome { get; set; } = "";
}

public sealed class Unidade
{
    public string Sigla { get; set; } = "";
    public string Descricao { get; set; } = "";
}

public sealed class Ncm
{
    /// <summary>
    /// For "85171231", CodigoFormatado gives "8517.12.31". A code that is not exactly 8 digits is
    /// returned unchanged, and null gives "".
    /// </summary>
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";

    /// <summary>0000.00.00 quando o código tem 8 dígitos.</summary>
    public string CodigoFormatado => Codigo is { Length: 8 } c && c.All(char.IsDigit) ? $"{c[..4]}.{c[4..6]}.{c[6..]}" : Codigo ?? "";
}
