using System.Globalization;
using CalvaNor.Core.Data;

namespace CalvaNor.App.Ui;

/// <summary>Código IBGE do município pelo nome e UF (tabela de municípios do banco).</summary>
internal static class MunicipioAuto
{
    /// <summary>Ao sair do campo do município, preenche o código IBGE quando o nome é de um município da UF.</summary>
    public static void AutoResolver(TextBox municipio, TextBox codigo, Func<string?> uf)
        => municipio.Leave += (_, _) =>
        {
            var c = Codigo(municipio.Text, uf());
            if (c.Length > 0) codigo.Text = c;
        };

    /// <summary>Código do município com esse nome (sem diferença de acento ou caixa) na UF; "" se não houver.</summary>
    public static string Codigo(string municipio, string? uf)
    {
        if (string.IsNullOrWhiteSpace(municipio)) return "";
        return new ReferenciaRepositorio().Municipios(municipio.Trim(), string.IsNullOrWhiteSpace(uf) ? null : uf, 5)
            .FirstOrDefault(m => string.Compare(m.Nome, municipio.Trim(), CultureInfo.InvariantCulture,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0)?.CodIbge ?? "";
    }
}
