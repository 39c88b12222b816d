namespace CalvaNor.Core.Auth;

/// <summary>Usuário que entra no sistema (tabela Usuarios do banco da empresa); a senha fica só como hash.</summary>
public sealed class Usuario
{
    public int Id { get; set; }
    public string Login { get; set; } = "";
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
}
