/*
 * Drives the login form against a freshly reset user store. Each test fills the user and password
 * boxes by control name and clicks the enter button, then checks the form's DialogResult and
 * Usuario. On a rejected attempt it also checks the error label and that the password box was
 * emptied.
 */
using System.Windows.Forms;
using CalvaNor.App;
using CalvaNor.Core.Auth;

namespace CalvaNor.Tests;

/// <summary>Login contra o cadastro de usuários do banco da empresa (pasta temporária).</summary>
public class LoginTests
{
    /// <summary>
    /// Find searches child controls recursively, and Single fails the test if the name is missing
    /// or used twice.
    /// </summary>
    private static T Achar<T>(Control raiz, string nome) where T : Control => (T)raiz.Controls.Find(nome, true).Single();

    private static void BancoNovo()
    {
        DadosIsolados.NovoBanco();
        UsuarioRepositorio.Inicializar();
    }

    private static LoginForm Entrar(LoginForm f, string login, string senha)
    {
        Achar<TextBox>(f, "txtUsuario").Text = login;
        Achar<TextBox>(f, "txtSenha").Text = senha;
        Achar<Button>(f, "btnEntrar").PerformClick();
        return f;
    }

    [Fact]
    public void PrimeiroAcessoDeInstalacaoNovaEntraComAdmin()
    {
        BancoNovo();
        using var f = new LoginForm();
        f.Show();
        Entrar(f, "admin", "admin");
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal("admin", f.Usuario!.Login);
    }

    [Fact]
    public void SenhaErradaRecusadaECertaAceita()
    {
        BancoNovo();
        // The first attempt below uses a different password from the one stored here, so only the
        // second attempt may be accepted.
        UsuarioRepositorio.Criar("maria", "Maria Souza", "frete2024");
        using var f = new LoginForm();
        f.Show();

        Entrar(f, "maria", "frete2023");
        Assert.Null(f.Usuario);
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        Assert.Equal("Usuário ou senha inválidos.", Achar<Label>(f, "lblErro").Text);
        Assert.Equal("", Achar<TextBox>(f, "txtSenha").Text);

        Entrar(f, "maria", "frete2024");
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal("Maria Souza", f.Usuario!.Nome);
    }
}
