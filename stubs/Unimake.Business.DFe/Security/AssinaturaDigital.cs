// Substituto de Unimake.Business.DFe (stubs/): o certificado da configuração (arquivo A1 .pfx com senha,
// ou certificado do repositório do usuário achado pelo número de série ou thumbprint) e a assinatura
// XML envelopada (XMLDSig, C14N, RSA-SHA1) do grupo identificado por Id, com a sua verificação.
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unimake.Business.DFe.Servicos;

namespace Unimake.Business.DFe.Security;

public static class CertificadoDigital
{
    public static X509Certificate2 Carregar(Configuracao config)
    {
        if (!string.IsNullOrWhiteSpace(config.CertificadoArquivo))
        {
            if (!File.Exists(config.CertificadoArquivo))
                throw new CertificadoDigitalException("Arquivo do certificado digital não encontrado: " + config.CertificadoArquivo);
            try { return new X509Certificate2(config.CertificadoArquivo, config.CertificadoSenha ?? "", X509KeyStorageFlags.Exportable); }
            catch (System.Security.Cryptography.CryptographicException ex)
            { throw new CertificadoDigitalException("Não foi possível abrir o certificado digital (senha incorreta ou arquivo inválido).", ex); }
        }
        var busca = new string((config.CertificadoSerialNumberOrThumbPrint ?? "").Where(char.IsLetterOrDigit).ToArray());
        if (busca.Length == 0) throw new CertificadoDigitalException("Nenhum certificado digital configurado.");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        foreach (var c in store.Certificates)
            if (string.Equals(c.Thumbprint, busca, StringComparison.OrdinalIgnoreCase) || string.Equals(c.SerialNumber, busca, StringComparison.OrdinalIgnoreCase))
                return c;
        throw new CertificadoDigitalException("Certificado digital não encontrado no repositório (série/thumbprint " + busca + ").");
    }
}

public sealed class CertificadoDigitalException(string mensagem, Exception? interna = null) : Exception(mensagem, interna);

public static class AssinaturaDigital
{
    /// <summary>Assina o elemento <paramref name="tagId"/> (atributo Id) e põe a Signature no fim do elemento raiz.</summary>
    public static XmlDocument Assinar(XmlDocument conteudo, string tagId, X509Certificate2 certificado)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(conteudo.OuterXml);
        var alvo = doc.GetElementsByTagName(tagId).OfType<XmlElement>().FirstOrDefault()
                   ?? throw new InvalidOperationException($"Grupo <{tagId}> não encontrado para assinar.");
        var id = alvo.GetAttribute("Id");

        var signed = new SignedXml(doc) { SigningKey = certificado.GetRSAPrivateKey() };
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        var referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        referencia.AddTransform(new XmlDsigC14NTransform());
        signed.AddReference(referencia);
        var info = new KeyInfo();
        info.AddClause(new KeyInfoX509Data(certificado));
        signed.KeyInfo = info;
        signed.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return doc;
    }

    /// <summary>
    /// Confere a assinatura do documento: ela tem de referir o grupo <paramref name="tagId"/> pelo seu Id
    /// e o valor tem de bater com o certificado que vai junto. Devolve o certificado ou null.
    /// </summary>
    public static X509Certificate2? Verificar(XmlDocument documento, string tagId)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(documento.OuterXml);
        var sig = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
        var alvo = doc.GetElementsByTagName(tagId).OfType<XmlElement>().FirstOrDefault();
        if (sig == null || alvo == null) return null;
        var signed = new SignedXml(doc);
        signed.LoadXml(sig);
        if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]!).Uri != "#" + alvo.GetAttribute("Id")) return null;
        var cert = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(x => x.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
        try { return cert != null && signed.CheckSignature(cert, true) ? cert : null; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
