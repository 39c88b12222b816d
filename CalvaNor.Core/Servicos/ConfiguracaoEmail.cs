namespace CalvaNor.Core.Servicos;

/// <summary>Conta SMTP da empresa para enviar DACTE/XML por e-mail.</summary>
public sealed class ConfiguracaoEmail
{
    public string Servidor { get; set; } = "";
    public int Porta { get; set; } = 587;
    public bool Ssl { get; set; } = true;
    public string Usuario { get; set; } = "";
    public string Senha { get; set; } = "";
    /// <summary>E-mail remetente; vazio = o próprio usuário.</summary>
    public string Remetente { get; set; } = "";
    public string CorpoPadrao { get; set; } = "Segue em anexo o XML e o DACTE do conhecimento de transporte.";
    public bool EnviarAutomaticoAoTomador { get; set; }

    public bool Configurado => !string.IsNullOrWhiteSpace(Servidor) && !string.IsNullOrWhiteSpace(string.IsNullOrWhiteSpace(Remetente) ? Usuario : Remetente);
}
