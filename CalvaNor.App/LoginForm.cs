/*
 * Asks for a user name and password, checks them with UsuarioRepositorio.Autenticar, and keeps the
 * dialog open until a user is found or the user cancels. A successful check stores the user in
 * Usuario and closes with OK. A failure shows its reason in _erro.
 */
using CalvaNor.Core.Auth;

namespace CalvaNor.App;

/// <summary>
/// Entrada no sistema: usuário e senha conferidos no cadastro de usuários. OK devolve o
/// <see cref="Usuario"/>; Cancelar (ou fechar) faz o Program encerrar.
/// </summary>
public sealed class LoginForm : JanelaBase
{
    private readonly TextBox _login = new() { Name = "txtUsuario" };
    private readonly TextBox _senha = new() { Name = "txtSenha", UseSystemPasswordChar = true };
    /// <summary>
    /// Fixed bounds between the password field and the buttons, so a message appears without moving
    /// anything.
    /// </summary>
    private readonly Label _erro = new()
    {
        Name = "lblErro", AutoSize = false, Bounds = new Rectangle(22, 234, 340, 22), ForeColor = Ui.UiTheme.Vermelho
    };

    public Usuario? Usuario { get; private set; }

    public LoginForm()
    {
        Text = "CalvaNor — Entrar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        // Scaling is switched off so the hand-placed pixel positions below stay exactly as written
        // and match the fixed client size.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(384, 318);
        BackColor = Color.White;
        Font = Ui.UiTheme.FonteBase;
        Controls.Add(new Ui.CabecalhoForm("CalvaNor", "Informe seu usuário e senha"));
        void Rot(string t, int y) => Controls.Add(new Label
        {
            Text = t,
            AutoSize = true,
            Location = new Point(22, y),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Ui.UiTheme.TextoSec
        });
        Rot("USUÁRIO", 78); Controls.Add(new Ui.CampoHost(_login, 340, 42) { Location = new Point(22, 100) });
        Rot("SENHA", 156); Controls.Add(new Ui.CampoHost(_senha, 340, 42) { Location = new Point(22, 178) });
        Controls.Add(_erro);
        var entrar = new Button
        {
            Name = "btnEntrar",
            Text = "Entrar",
            Bounds = new Rectangle(200, 266, 82, 34),
            BackColor = Ui.UiTheme.Accent,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        var cancelar = new Button { Name = "btnCancelar", Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(290, 266, 82, 34) };
        // Entrar has no DialogResult of its own: the dialog closes only when the password checks.
        entrar.Click += (_, _) => Entrar();
        Controls.AddRange(new Control[] { entrar, cancelar });
        // Enter runs Entrar even while one of the text boxes has focus.
        AcceptButton = entrar;
        CancelButton = cancelar;
        Shown += (_, _) => _login.Focus();
    }

    private void Entrar()
    {
        // The login is trimmed, but the password is passed exactly as typed. An exception from the
        // check is shown as text and the dialog stays open.
        try { Usuario = UsuarioRepositorio.Autenticar(_login.Text.Trim(), _senha.Text); }
        catch (Exception ex) { _erro.Text = ex.Message; return; }
        if (Usuario is null)
        {
            _erro.Text = "Usuário ou senha inválidos.";
            // Only the password is cleared, so the user name stays for another try.
            _senha.Clear();
            _senha.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
