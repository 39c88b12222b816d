// Substituto de ZXing.Net.Bindings.SkiaSharp (stubs/): leitor de códigos de barras para SKBitmap que
// entrega os pixels do bitmap, em tons de cinza, ao ZXing.Net.
using SkiaSharp;

namespace ZXing.SkiaSharp;

public class BarcodeReader : BarcodeReader<SKBitmap>
{
    public BarcodeReader() : base(null, Luminancia, null) { }

    private static LuminanceSource Luminancia(SKBitmap bmp)
    {
        var pixels = bmp.Pixels;
        var cinza = new byte[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            // fundo transparente conta como branco
            int l = (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;
            cinza[i] = (byte)((l * c.Alpha + 255 * (255 - c.Alpha)) / 255);
        }
        return new RGBLuminanceSource(cinza, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.Gray8);
    }
}
