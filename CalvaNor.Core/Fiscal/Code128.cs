namespace CalvaNor.Core.Fiscal;

/// <summary>Código de barras CODE-128 (conjunto C) da chave de acesso, para desenhar no DACTE/DAMDFE.</summary>
public static class Code128
{
    // larguras (barra, espaço, barra, espaço, barra, espaço) dos valores 0..105 e o Stop (106)
    private static readonly string[] Padroes =
    {
        "212222","222122","222221","121223","121322","131222","122213","122312","132212","221213",
        "221312","231212","112232","122132","122231","113222","123122","123221","223211","221132",
        "221231","213212","223112","312131","311222","321122","321221","312212","322112","322211",
        "212123","212321","232121","111323","131123","131321","112313","132113","132311","211313",
        "231113","231311","112133","112331","132131","113123","113321","133121","313121","211331",
        "231131","213113","213311","213131","311123","311321","331121","312113","312311","332111",
        "314111","221411","431111","111224","111422","121124","121421","141122","141221","112214",
        "112412","122114","122411","142112","142211","241211","221114","413111","241112","134111",
        "111242","121142","121241","114212","124112","124211","411212","421112","421211","212141",
        "214121","412121","111143","111341","131141","114113","114311","411113","411311","113141",
        "114131","311141","411131","211412","211214","211232","2331112",
    };

    /// <summary>
    /// Codifica uma sequência de dígitos (pares no conjunto C; um dígito final sobrando vai pelo
    /// conjunto B) e devolve os módulos: (é barra?, largura), começando por barra.
    /// </summary>
    public static List<(bool Barra, int Modulos)> CodificarNumerico(string chave)
    {
        var dig = new string((chave ?? "").Where(char.IsDigit).ToArray());
        var valores = new List<int> { 105 };
        int i = 0;
        for (; i + 1 < dig.Length; i += 2) valores.Add((dig[i] - '0') * 10 + (dig[i + 1] - '0'));
        if (i < dig.Length) { valores.Add(100); valores.Add(dig[i] - '0' + 16); }   // Code B, dígito
        int soma = valores[0];
        for (int k = 1; k < valores.Count; k++) soma += valores[k] * k;
        valores.Add(soma % 103);
        valores.Add(106);

        var mods = new List<(bool, int)>();
        foreach (var v in valores)
            for (int k = 0; k < Padroes[v].Length; k++) mods.Add((k % 2 == 0, Padroes[v][k] - '0'));
        return mods;
    }
}
