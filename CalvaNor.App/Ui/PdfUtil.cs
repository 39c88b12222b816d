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
        Abrir(arquivo);
    }

    /// <summary>Abre o arquivo no programa padrão do sistema (o leitor de PDF, o de XML...), ou o endereço no navegador.</summary>
    public static void Abrir(string arquivo)
    {
        // Sob o Mono, UseShellExecute num arquivo ou endereço não o abre (só tenta executá-lo e falha): lá quem abre é o xdg-open.
        System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + arquivo + "\"") { UseShellExecute = false }
            : new System.Diagnostics.ProcessStartInfo(arquivo) { UseShellExecute = true });
    }
}
