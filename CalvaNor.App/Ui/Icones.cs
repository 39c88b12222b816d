namespace CalvaNor.App.Ui;

/// <summary>
/// Ícones por slug: arquivos PNG opcionais na pasta Icones ao lado do executável
/// (ex.: Icones/act-fechar.png). Sem o arquivo, <see cref="Obter"/> desenha o glifo.
/// </summary>
internal static class Icones
{
    private static readonly Dictionary<string, Image?> Cache = new();

    /// <summary>O ícone do arquivo no tamanho pedido, ou null quando não há arquivo.</summary>
    public static Image? Imagem(string slug, int tamanho)
    {
        var chave = slug + "@" + tamanho;
        if (Cache.TryGetValue(chave, out var img)) return img;
        var arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icones", slug + ".png");
        try { if (File.Exists(arquivo)) using (var orig = Image.FromFile(arquivo)) img = new Bitmap(orig, tamanho, tamanho); }
        catch { img = null; }
        return Cache[chave] = img;
    }

    /// <summary>Nome de arquivo de um texto: "Novo\nConhecimento" vira "novo-conhecimento".</summary>
    public static string Slug(string texto)
    {
        var semAcento = new string(texto.Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        return System.Text.RegularExpressions.Regex.Replace(semAcento.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    }

    public static Image Obter(string slug, string glifo, Color cor, int tamanho)
        => Imagem(slug, tamanho) ?? RibbonFactory.GlifoParaImagem(glifo, tamanho, cor);
}
