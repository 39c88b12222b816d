/*
 * A licence dialog built around a LicencaManager. The constructor lays out controls at fixed pixel
 * positions and picks one of two layouts: an activation layout with a serial field when bloqueado
 * is true, or a shorter renewal layout. It then calls MostrarEstado to fill the status line and
 * the close button's text. AtivarOnline checks the e-mail, runs AtivacaoOnline.AtivarAsync off the
 * UI thread and hands the answer back to Responder; AtivarSerial calls LicencaManager.Ativar
 * directly. Each outcome is reported through Informar, Recusado or Concluir, and the status is
 * then refreshed. Concluir sets DialogResult to OK.
 */
using CalvaNor.App.Licenca;

namespace CalvaNor.App;

/// <summary>
/// Licença desta instalação: estado, dias restantes, código de instalação (copiável) e ativação
/// online pelo e-mail da assinatura ou com o serial recebido do fornecedor.
/// <paramref name="bloqueado"/> (padrão) = instalação ainda sem licença ativada (avaliação ou uso
/// bloqueado): a tela abre para ativar, com o campo do serial. Com uma assinatura ativa a tela só
/// mostra a situação e renova online.
/// </summary>
public sealed class AtivacaoForm : JanelaBase
{
    /// <summary>
    /// The caller owns this manager. The form reads status, code and e-mail from it, and changes it
    /// only through Ativar.
    /// </summary>
    private readonly LicencaManager _lic;
    /// <summary>
    /// Fixed at construction. It selects the layout, the header subtitle and the close button's
    /// wording.
    /// </summary>
    private readonly bool _bloqueado;
    private readonly Label _estado = new() { Name = "lblEstado", AutoSize = false, Bounds = new Rectangle(22, 68, 500, 40), Font = new Font("Segoe UI Semibold", 10f) };
    private readonly TextBox _email = new() { Name = "txtEmail" };
    private readonly TextBox _serial = new() { Name = "txtSerial", Multiline = true, Height = 76, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// The one feedback line for copy and activation messages. Its colour is set by Informar.
    /// </summary>
    private readonly Label _resultado = new() { Name = "lblResultado", AutoSize = false, Bounds = new Rectangle(22, 372, 500, 54) };
    private readonly Button _online = new() { Name = "btnAtivarOnline", Text = "Ativar online", Bounds = new Rectangle(392, 204, 130, 34) };
    private readonly Button _ativarSerial = new() { Name = "btnAtivarSerial", Text = "Ativar serial", Bounds = new Rectangle(392, 276, 130, 34) };
    /// <summary>
    /// Clicking this button ends the dialog with Cancel. Its text is set by MostrarEstado, not
    /// here.
    /// </summary>
    private readonly Button _fechar = new() { Name = "btnFechar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(352, 436, 170, 34) };

    public AtivacaoForm(LicencaManager lic, bool bloqueado = true)
    {
        _lic = lic;
        _bloqueado = bloqueado;
        Text = "Licença do CalvaNor";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        // Scaling is off, so every hard-coded Bounds and Location below is used as raw pixels.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(544, 486);
        BackColor = Color.White;
        Font = Ui.UiTheme.FonteBase;
        Controls.Add(new Ui.CabecalhoForm("Licença do CalvaNor",
            bloqueado ? "Ative a assinatura desta instalação" : "Situação e renovação da assinatura"));
        // Adds a bold caption in the secondary text colour at x = 22 and the given y.
        void Rot(string t, int y) => Controls.Add(new Label
        {
            Text = t,
            AutoSize = true,
            Location = new Point(22, y),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Ui.UiTheme.TextoSec
        });

        Rot("CÓDIGO DE INSTALAÇÃO (informe ao fornecedor)", 112);
        // Read-only but selectable, so the user can still copy by hand when Copiar fails, as its
        // error message suggests.
        var codigo = new TextBox { Name = "txtCodigo", Text = lic.CodigoInstalacao, ReadOnly = true, BackColor = Color.White };
        Controls.Add(new Ui.CampoHost(codigo, 360, 34) { Location = new Point(22, 132) });
        var copiar = new Button { Name = "btnCopiar", Text = "Copiar", Bounds = new Rectangle(392, 132, 130, 34) };
        copiar.Click += (_, _) => Copiar();

        Rot("E-MAIL DA ASSINATURA", 184);
        // A null stored e-mail shows as an empty box.
        _email.Text = lic.Email ?? "";
        Controls.Add(new Ui.CampoHost(_email, 360, 34) { Location = new Point(22, 204) });
        // The button and its handler are the same in both layouts; only the label changes.
        if (!bloqueado) _online.Text = "Renovar online";
        _online.Click += (_, _) => AtivarOnline();

        // A pasted serial only matters while the installation has no activated licence.
        if (bloqueado)
        {
            Rot("OU COLE O SERIAL RECEBIDO", 256);
            Controls.Add(new Ui.CampoHost(_serial, 360, 90) { Location = new Point(22, 276) });
            _ativarSerial.Click += (_, _) => AtivarSerial();
            Controls.Add(_ativarSerial);
        }
        else
        {
            // Without the serial field the result and the close button move up into its place.
            ClientSize = new Size(544, 378);
            // 108 is the height difference 486 − 378. The result label moves from 372 to 264 and
            // the close button from 436 to 328, so the button's bottom (362) still fits.
            _resultado.Top -= 108;
            _fechar.Top -= 108;
        }
        // _ativarSerial is not in this list; it is added only in the blocked branch.
        Controls.AddRange(new Control[] { _estado, copiar, _online, _resultado, _fechar });
        CancelButton = _fechar;
        // Focus is set on Shown because a control cannot take focus before the window is visible.
        Shown += (_, _) => _email.Focus();
        MostrarEstado();
    }

    /// <summary>Situação atual da licença; o botão de saída diz o que fechar a tela significa.</summary>
    private void MostrarEstado()
    {
        // The ValidoAte arm is listed before the plain Ativado arm so that a known end date is
        // shown. The remaining days are clamped to 0 with Math.Max so a negative count never
        // appears. The default arm covers every other state.
        _estado.Text = _lic.Estado switch
        {
            EstadoLicenca.Trial => $"Avaliação gratuita: {_lic.DiasRestantes} dia(s) restantes.",
            EstadoLicenca.Expirado => "A avaliação gratuita terminou. Ative a assinatura para continuar usando.",
            EstadoLicenca.Ativado when _lic.ValidoAte.HasValue =>
                $"Assinatura ativa até {_lic.ValidoAte.Value:dd/MM/yyyy} ({Math.Max(0, _lic.DiasAteVencer)} dia(s)).",
            EstadoLicenca.Ativado => "Licença ativada.",
            EstadoLicenca.Vencido => $"A assinatura venceu em {_lic.ValidoAte:dd/MM/yyyy}. Renove para continuar usando.",
            _ => "A licença salva não confere (arquivo alterado ou relógio do computador atrasado). Ative novamente."
        };
        _estado.ForeColor = _lic.PodeUsar ? Ui.UiTheme.HeaderAzul : Ui.UiTheme.Vermelho;
        // Not blocked gives "Fechar". Blocked and still usable, as in a trial, gives "Continuar
        // avaliação". Blocked and unusable gives "Sair".
        _fechar.Text = !_bloqueado ? "Fechar" : _lic.PodeUsar ? "Continuar avaliação" : "Sair";
    }

    /// <summary>
    /// ok = true shows green and false shows red. AtivarOnline also uses green for its in-progress
    /// message.
    /// </summary>
    private void Informar(string texto, bool ok)
    {
        _resultado.Text = texto;
        _resultado.ForeColor = ok ? Ui.UiTheme.Verde : Ui.UiTheme.Vermelho;
    }

    /// <summary>
    /// Clipboard.SetText can throw when the clipboard is unavailable, so the failure is shown
    /// instead of propagating.
    /// </summary>
    private void Copiar()
    {
        try
        {
            Clipboard.SetText(_lic.CodigoInstalacao);
            Informar("Código de instalação copiado.", true);
        }
        catch (Exception ex) { Informar("Não foi possível copiar: " + ex.Message + " Selecione o código e copie com Ctrl+C.", false); }
    }

    private void AtivarOnline()
    {
        string email = _email.Text.Trim();
        // IndexOf ≤ 0 rejects a missing '@' (−1) and a leading '@' (0). For example "a@b" passes;
        // nothing more is checked.
        if (email.IndexOf('@') <= 0) { Informar("Informe o e-mail usado na assinatura.", false); return; }
        // The button is disabled so requests cannot overlap. Responder turns it back on.
        _online.Enabled = false;
        UseWaitCursor = true;
        Informar("Consultando o servidor de licenças…", true);
        // The code and company count are read on the UI thread before Task.Run, so the background
        // code touches no controls.
        string codigo = _lic.CodigoInstalacao;
        int qtd = Program.QtdEmpresas();
        // As in MainForm's background checks, the answer comes back to the screen through BeginInvoke;
        // the form may close while the request is still running.
        _ = Task.Run(async () =>
        {
            var r = await AtivacaoOnline.AtivarAsync(codigo, email, qtd);
            // If the form is disposed between the IsDisposed check and BeginInvoke, the call
            // throws. The empty catch drops that answer silently.
            try { if (!IsDisposed) BeginInvoke(new Action(() => Responder(r, email))); }
            catch { }
        });
    }

    /// <summary>
    /// Runs on the UI thread. The checks go in this order: no connection, then a refusal or missing
    /// serial, then local activation with the server's serial, date, e-mail and company count.
    /// </summary>
    private void Responder(ResultadoAtivacao r, string email)
    {
        _online.Enabled = true;
        UseWaitCursor = false;
        // TrimEnd('.') stops the server message's own period doubling with the ". Verifique" that
        // follows.
        if (!r.Conectou)
            Informar("Não foi possível falar com o servidor de licenças: " + r.Mensagem.TrimEnd('.') +
                     ". Verifique a conexão ou ative com o serial." + Continua(), false);
        else if (!r.Ok || string.IsNullOrEmpty(r.Serial))
            Informar("Ativação recusada pelo servidor: " + r.Mensagem + Continua(), false);
        else if (_lic.Ativar(r.Serial!, r.ValidoAte, email, r.EmpresasPermitidas))
            Concluir();
        else
            Recusado();
        // Refreshes the status after every outcome, including the refusal paths that left the
        // state unchanged.
        MostrarEstado();
    }

    private void AtivarSerial()
    {
        string serial = _serial.Text.Trim();
        if (serial.Length == 0) { Informar("Cole o serial recebido do fornecedor.", false); return; }
        // Passes no validity date, unlike the online path. The e-mail is passed untrimmed.
        if (_lic.Ativar(serial, null, _email.Text)) Concluir();
        else Recusado();
        MostrarEstado();
    }

    /// <summary>
    /// TemSerialValido separates an expired but valid serial from an invalid one. Because + binds
    /// tighter than ?:, only the invalid message gets the trial reminder from Continua.
    /// </summary>
    private void Recusado() => Informar(_lic.TemSerialValido
        ? "Serial aceito, mas a assinatura está vencida. Renove para continuar usando."
        : "Serial inválido para o código desta instalação." + Continua(), false);

    /// <summary>Lembra que a avaliação segue valendo depois de uma ativação que não deu certo.</summary>
    private string Continua() => _lic.Estado == EstadoLicenca.Trial
        ? $" A avaliação continua: {_lic.DiasRestantes} dia(s) restantes." : "";

    private void Concluir()
    {
        // The status is refreshed first so the message box quotes the new _estado text.
        MostrarEstado();
        MessageBox.Show(this, "Licença ativada. " + _estado.Text, "Licença do CalvaNor",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
    }
}
