/*
 * Builds an ImageList from the given icons and assigns it to the TabControl, so tab i shows icon
 * i. Both methods work the same way and differ only in how each image is made and in its size: 16
 * px glyphs or 18 px icons looked up by slug. Each call replaces the control's ImageList with a
 * new one.
 */
namespace CalvaNor.App.Ui;

/// <summary>
/// Adiciona ícones antes do texto de cada aba do TabControl.
/// </summary>
internal static class Abas
{
    public static void AplicarIcones(TabControl tabs, params (string glifo, Color cor)[] icones)
    {
        var imageList = new ImageList
        {
            ImageSize = new Size(16, 16),
            ColorDepth = ColorDepth.Depth32Bit
        };
        foreach (var (glifo, cor) in icones)
        {
            imageList.Images.Add(RibbonFactory.GlifoParaImagem(glifo, 16, cor));
        }

        tabs.ImageList = imageList;
        // Icons map to tabs by position, and the loop stops at whichever list is shorter. Extra
        // tabs get no icon, and extra icons are added to the list but never used.
        for (int i = 0; i < tabs.TabPages.Count && i < icones.Length; i++)
        {
            tabs.TabPages[i].ImageIndex = i;
        }
    }

    public static void AplicarIconesArquivo(TabControl tabs, params (string slug, string glifo, Color cor)[] icones)
    {
        var imageList = new ImageList
        {
            ImageSize = new Size(18, 18),
            ColorDepth = ColorDepth.Depth32Bit
        };
        foreach (var (slug, glifo, cor) in icones)
        {
            imageList.Images.Add(Icones.Obter(slug, glifo, cor, 18));
        }

        tabs.ImageList = imageList;
        for (int i = 0; i < tabs.TabPages.Count && i < icones.Length; i++)
        {
            tabs.TabPages[i].ImageIndex = i;
        }
    }
}
