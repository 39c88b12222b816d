using CalvaNor.Core.Data;

namespace CalvaNor.App.Ui;

/// <summary>Código IBGE do município a partir do nome digitado e da UF (tabela de referência).</summary>
internal static class MunicipioAuto
{
    /// <summary>Ao sair do campo do município, preenche o código IBGE quando o nome é reconhecido na UF.</summary>
    public static void AutoResolver(TextBox municipio, TextBox codigo, Func<string?> uf)
    {
        municipio.Leave += (_, _) =>
        {
            var cod = Codigo(municipio.Text, uf());
            if (cod.Length > 0) codigo.Text = cod;
        };
    }

    /// <summary>
    /// O código do município de mesmo nome (sem diferença de acento ou caixa) na UF, ou o do único
    /// que o nome encontra; vazio quando não há um só candidato.
    /// </summary>
    public static string Codigo(string municipio, string? uf)
    {
        if (string.IsNullOrWhiteSpace(municipio)) return "";
        var achados = new ReferenciaRepositorio().Municipios(municipio, string.IsNullOrWhiteSpace(uf) ? null : uf, 50);
        var exato = achados.FirstOrDefault(m => Icones.Slug(m.Nome) == Icones.Slug(municipio));
        return (exato ?? (achados.Count == 1 ? achados[0] : null))?.CodIbge ?? "";
    }
}
