/*
 * Tests the user repository against a new isolated database per test: the first-run admin account,
 * the full lifecycle of a created user, and the rejection rules together with how passwords are
 * stored. Each test calls DadosIsolados.NovoBanco and then UsuarioRepositorio.Inicializar before
 * anything else, so no test sees users left by another.
 */
using Dapper;
using CalvaNor.Core.Auth;
using CalvaNor.Core.Data;

namespace CalvaNor.Tests;

public class UsuariosTests
{
    [Fact]
    public void InstalacaoNova_EntraComAdminAdmin()
    {
        DadosIsolados.NovoBanco();
        UsuarioRepositorio.Inicializar();
        // The second call must not add another admin; the Assert.Single below checks that
        // initialising twice still leaves exactly one user.
        UsuarioRepositorio.Inicializar();

        var u = UsuarioRepositorio.Autenticar("admin", "admin");
        Assert.Equal("admin", u!.Login);
        Assert.Single(UsuarioRepositorio.Listar());
        Assert.Null(UsuarioRepositorio.Autenticar("admin", "errada"));
    }

    [Fact]
    public void Usuarios_CriaTrocaSenhaDesativaReativaEExclui()
    {
        DadosIsolados.NovoBanco();
        UsuarioRepositorio.Inicializar();
        // The login is stored trimmed, so " maria " is found below as "maria".
        UsuarioRepositorio.Criar(" maria ", "Maria Silva", "s3nha");
        var maria = UsuarioRepositorio.Listar().Single(u => u.Login == "maria");
        Assert.Equal(("Maria Silva", true), (maria.Nome, maria.Ativo));
        // Login matching ignores case: "MARIA" authenticates as the same Id.
        Assert.Equal(maria.Id, UsuarioRepositorio.Autenticar("MARIA", "s3nha")!.Id);

        UsuarioRepositorio.TrocarSenha(maria.Id, "nova");
        Assert.Null(UsuarioRepositorio.Autenticar("maria", "s3nha"));
        Assert.NotNull(UsuarioRepositorio.Autenticar("maria", "nova"));

        // A deactivated user stays listed but cannot authenticate until reactivated.
        UsuarioRepositorio.DefinirAtivo(maria.Id, false);
        Assert.False(UsuarioRepositorio.Listar().Single(u => u.Id == maria.Id).Ativo);
        Assert.Null(UsuarioRepositorio.Autenticar("maria", "nova"));
        UsuarioRepositorio.DefinirAtivo(maria.Id, true);
        Assert.NotNull(UsuarioRepositorio.Autenticar("maria", "nova"));

        UsuarioRepositorio.Excluir(maria.Id);
        // Only the admin seeded by Inicializar remains.
        Assert.Equal(new[] { "admin" }, UsuarioRepositorio.Listar().Select(u => u.Login));
    }

    [Fact]
    public void Usuarios_RecusamComMensagemEGuardamSoOHash()
    {
        DadosIsolados.NovoBanco();
        UsuarioRepositorio.Inicializar();
        UsuarioRepositorio.Criar("joao", "João", "segredo123");

        // The duplicate check also ignores case, so "JOAO" clashes with "joao".
        Assert.Contains("Já existe", Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.Criar("JOAO", "Outro", "x")).Message);
        Assert.Contains("senha", Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.Criar("ana", "Ana", "")).Message);
        Assert.Contains("login", Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.Criar("  ", "Sem login", "x")).Message);
        var joao = UsuarioRepositorio.Listar().Single(u => u.Login == "joao");
        Assert.Contains("senha", Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.TrocarSenha(joao.Id, "")).Message);
        Assert.NotNull(UsuarioRepositorio.Autenticar("joao", "segredo123"));

        // O último usuário ativo não pode sair: ninguém mais entraria.
        var admin = UsuarioRepositorio.Listar().Single(u => u.Login == "admin");
        UsuarioRepositorio.DefinirAtivo(admin.Id, false);
        // With admin inactive, joao is the only active user, so deactivating or deleting him
        // throws, while deleting the inactive admin is still accepted.
        Assert.Contains("último usuário ativo", Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.DefinirAtivo(joao.Id, false)).Message);
        Assert.Throws<InvalidOperationException>(() => UsuarioRepositorio.Excluir(joao.Id));
        UsuarioRepositorio.Excluir(admin.Id);

        using var cn = Db.Abrir();
        // Reads the raw column with Dapper, bypassing the repository.
        var hashes = cn.Query<string>("SELECT SenhaHash FROM Usuarios").ToList();
        // No stored hash may contain the plain password or be shorter than 40 characters.
        Assert.DoesNotContain(hashes, h => h.Contains("segredo123") || h.Length < 40);
    }
}
