using System.Net;
using System.Net.Mail;

namespace CalvaNor.Core.Servicos;

/// <summary>Envia e-mail com anexos (XML, DACTE) pela conta SMTP da empresa.</summary>
public sealed class EmailService
{
    /// <summary>Um arquivo anexado: nome com extensão e conteúdo.</summary>
    public sealed class Anexo(string nome, byte[] conteudo)
    {
        public string Nome { get; } = nome;
        public byte[] Conteudo { get; } = conteudo;
    }

    private readonly ConfiguracaoEmail _cfg;

    public EmailService(ConfiguracaoEmail cfg) => _cfg = cfg;

    /// <summary>
    /// <paramref name="para"/> aceita vários endereços separados por ";" ou ",". Um erro do servidor
    /// (endereço recusado, autenticação, conexão) sobe como exceção.
    /// </summary>
    public void Enviar(string para, string assunto, string corpo, IReadOnlyList<Anexo> anexos)
    {
        if (!_cfg.Configurado)
            throw new InvalidOperationException("O envio de e-mail não está configurado. Informe o servidor SMTP e o remetente em Configurações ▸ E-mail.");
        using var msg = new MailMessage
        {
            From = new MailAddress(string.IsNullOrWhiteSpace(_cfg.Remetente) ? _cfg.Usuario : _cfg.Remetente),
            Subject = assunto, Body = corpo
        };
        foreach (var d in para.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            if (d.Trim().Length > 0) msg.To.Add(d.Trim());
        foreach (var a in anexos)
            msg.Attachments.Add(new Attachment(new MemoryStream(a.Conteudo), a.Nome));
        using var smtp = new SmtpClient(_cfg.Servidor, _cfg.Porta) { EnableSsl = _cfg.Ssl, Timeout = 60_000 };
        if (!string.IsNullOrWhiteSpace(_cfg.Usuario))
            smtp.Credentials = new NetworkCredential(_cfg.Usuario, _cfg.Senha);
        try { smtp.Send(msg); }
        catch (SmtpFailedRecipientException ex)
        {
            // Diz ao usuário qual endereço o servidor recusou (o Mono não traz o texto do servidor).
            var recusados = ex is SmtpFailedRecipientsException v ? v.InnerExceptions.Select(i => i.FailedRecipient) : [ex.FailedRecipient];
            throw new SmtpException($"O servidor de e-mail recusou o destinatário {string.Join(", ", recusados)} ({ex.StatusCode}).", ex);
        }
    }
}
