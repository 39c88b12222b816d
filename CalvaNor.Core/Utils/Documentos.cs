namespace CalvaNor.Core.Utils;

/// <summary>CPF/CNPJ: normalização e máscara. O CNPJ pode ser alfanumérico (letras maiúsculas e dígitos).</summary>
public static class Documentos
{
    /// <summary>Só letras e dígitos, em maiúsculas: "12.abc.345/0001-9x" vira "12ABC34500019X".</summary>
    public static string Normalizar(string? s) =>
        new string((s ?? "").Where(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z').ToArray()).ToUpperInvariant();

    public static string SoDigitos(string? s) => new string((s ?? "").Where(c => c is >= '0' and <= '9').ToArray());

    /// <summary>00.000.000/0000-00 quando há 14 caracteres; senão, o texto como veio.</summary>
    public static string FormatarCnpj(string? s)
    {
        var n = Normalizar(s);
        return n.Length == 14 ? $"{n[..2]}.{n[2..5]}.{n[5..8]}/{n[8..12]}-{n[12..]}" : s ?? "";
    }

    /// <summary>000.000.000-00 (CPF, 11 dígitos) ou a máscara do CNPJ (14); senão, o texto como veio.</summary>
    public static string FormatarCpfCnpj(string? s)
    {
        var n = Normalizar(s);
        return n.Length == 11 ? $"{n[..3]}.{n[3..6]}.{n[6..9]}-{n[9..]}" : FormatarCnpj(s);
    }
}
