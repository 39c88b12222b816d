namespace CalvaNor.App;

/// <summary>
/// Imagens da marca, opcionais: Marca/logo.png e Marca/central.png ao lado do executável.
/// Sem os arquivos, as telas desenham o marcador no lugar.
/// </summary>
public static class Marca
{
    private static readonly Lazy<Image?> _logo = new(() => Carregar("logo.png"));
    private static readonly Lazy<Image?> _central = new(() => Carregar("central.png"));

    public static Image? Logo => _logo.Value;
    public static Image? Central => _central.Value;

    private static Image? Carregar(string nome)
    {
        var arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Marca", nome);
        try { return File.Exists(arquivo) ? Image.FromFile(arquivo) : null; }
        catch { return null; }
    }
}
