/*
 * Gives any string a .CpfCnpj() extension that calls Documentos.FormatarCpfCnpj.
 */
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Models;

/// <summary>Formatação para impressão (DACTE/DAMDFE).</summary>
public static class Formatadores
{
    public static string CpfCnpj(this string s) => Documentos.FormatarCpfCnpj(s);
}
