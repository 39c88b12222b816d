namespace CalvaNor.App.Ui;

internal static class PdfUtil
{
    /// <summary>
    /// Grava <paramref name="nomeBase"/>.pdf na pasta (criada se preciso) e abre no leitor de PDF.
    /// Se o arquivo estiver aberto em outro programa, grava uma cópia numerada: "nome (2).pdf".
    /// </summary>
    public static void GravarEAbrir(string pasta, string nomeBase, byte[] pdf)
    {
        Directory.CreateDirectory(pasta);
        string arquivo = Path.Combine(pasta, nomeBase + ".pdf");
        for (int n = 2; ; n++)
        {
            try { File.WriteAllBytes(arquivo, pdf); break; }
            catch (IOException) when (n < 100) { arquivo = Path.Combine(pasta, $"{nomeBase} ({n}).pdf"); }
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arquivo) { UseShellExecute = true });
    }
}
