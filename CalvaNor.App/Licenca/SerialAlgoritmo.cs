using System.Security.Cryptography;
using System.Text;

namespace CalvaNor.App.Licenca;

/// <summary>
/// Verifica o serial de ativação (assinatura RSA).
///
/// O gerador (chave privada) fica fora do app — o app só tem a chave PÚBLICA
/// embutida, que serve exclusivamente para CONFERIR assinaturas e nunca para
/// criar uma (operação exige a chave privada).
///
/// A assinatura cobre o CÓDIGO DE INSTALAÇÃO da máquina — um serial vale
/// apenas para a instalação que o exibiu.
///
/// Formato do serial:
///   serial = Base64( Pkcs1_SHA256( "SERIAL|" + CodigoInstalacao normalizado ) )   (RSA-2048)
/// </summary>
public static class SerialAlgoritmo
{
    // Chave PÚBLICA do par de assinatura (RSA-2048).
    private const string ChavePublica = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA48NPlMsz5zJ8JW1ZAE1u
4g+w3i3X91nxEWq1Z7RU6AocxdSGIS9JondPpeVtia27mF6inctkAqci2wYdq3eG
hCFo279FYi8QLbmQ/BgyyacCfQbIs43XdMv9yEpyIIigy0KahwGmPxCk+NjJ/GQK
BVzBKEYgrfXbwnMKxvzM1lAbRBD6gKwPKSsE4EFhRs5Fhb6yHMTE4DjgWI2gAhmM
ISjG1rzsECWEeqBVZEtSnhgtVcRh6MHSi2xbuSbcuSt0TURlCHKrNWw5h2vrP1rs
nEyIQkw1hXY4OcrQZTXhL5I/EdTnPv75aoem8U/m182qdAD+BD67lpI7U4qrY2UT
cQIDAQAB
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// 32 symbols, one per 5-bit value; I, O, 0 and 1 are left out.
    /// </summary>
    private const string Base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Mantém apenas letras e dígitos em maiúsculas (mesma regra do gerador).</summary>
    public static string NormalizarCodigo(string? s)
    {
        // Example: "abcd-efgh-jklm" becomes "ABCDEFGHJKLM", so hyphens and case never affect the
        // signed message.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        string upper = s.ToUpperInvariant();
        foreach (char ch in upper)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    private static string Base32(byte[] data, int qtdChars)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte before in data)
        {
            // Only the low bits are used after masking. For 12 characters (60 bits), 8 bytes are
            // read and the rest of the hash is ignored. Input that runs short is padded with 'A'.
            buffer = (buffer << 8) | before;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Base32Chars[(buffer >> bits) & 31]);
                if (sb.Length >= qtdChars) return sb.ToString();
            }
        }
        while (sb.Length < qtdChars) sb.Append(Base32Chars[0]);
        return sb.ToString();
    }

    private static string Agrupar(string s, int tam)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // Example with size 4: "ABCDEFGHJKLM" becomes "ABCD-EFGH-JKLM".
            if (i > 0 && i % tam == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    // ======================================================
    // API PÚBLICA
    // ======================================================

    /// <summary>Gera o código de instalação (fingerprint do hardware) — 12 chars em grupos de 4.</summary>
    public static string GerarCodigoInstalacao(string idMaquina)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("INST|" + idMaquina));
        return Agrupar(Base32(hash, 12), 4);
    }

    /// <summary>
    /// Verifica se o serial foi emitido (assinado) para este código de instalação.
    /// O serial é a assinatura RSA do código normalizado, em Base64.
    /// </summary>
    public static bool ValidarSerial(string codigoInstalacao, string serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        try
        {
            // Must match the generator byte for byte: "SERIAL|" plus the normalized code.
            byte[] msg = Encoding.UTF8.GetBytes("SERIAL|" + NormalizarCodigo(codigoInstalacao));
            byte[] assinatura = Convert.FromBase64String(serial.Trim());
            using var rsa = RSA.Create();
            rsa.ImportFromPem(ChavePublica);
            // Malformed Base64 or a key import failure lands in the catch and returns false.
            return rsa.VerifyData(msg, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
