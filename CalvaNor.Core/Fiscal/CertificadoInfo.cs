using System.Security.Cryptography.X509Certificates;

namespace CalvaNor.Core.Fiscal;

/// <summary>Leitura da validade do certificado A1 (arquivo) ou A3 (repositório do Windows).</summary>
public static class CertificadoInfo
{
    /// <summary>Retorna o vencimento do certificado da empresa, ou null se não for possível ler.</summary>
    public static DateTime? Validade(ConfiguracaoEmpresa cfg)
    {
        // Any failure, including a wrong A1 password or an absent smartcard, ends in null rather
        // than an exception.
        try
        {
            // An A1 path that does not exist on disk falls through to the store lookup instead of
            // failing.
            if (cfg.UsaCertificadoArquivo && File.Exists(cfg.CertificadoArquivo))
            {
                using var c = new X509Certificate2(cfg.CertificadoArquivo!, cfg.CertificadoSenha ?? "");
                return c.NotAfter;
            }
            // Spaces and separators are stripped so a thumbprint pasted with spaces still matches;
            // it is compared to both Thumbprint and SerialNumber, ignoring case.
            var t = new string((cfg.CertificadoSerialOuThumbprint ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (t.Length == 0) return null;
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // Read-only and OpenExistingOnly keep the lookup from creating or changing the user's
            // certificate store.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            foreach (var c in store.Certificates)
                if (string.Equals(c.Thumbprint, t, StringComparison.OrdinalIgnoreCase) || string.Equals(c.SerialNumber, t, StringComparison.OrdinalIgnoreCase))
                    return c.NotAfter;
        }
        catch
        {
            // certificado indisponível (smartcard fora do leitor, senha errada etc.): sem aviso
        }
        return null;
    }
}
