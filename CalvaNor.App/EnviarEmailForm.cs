/*
 * Shows a fixed-size dialog where the user edits the recipients, subject and body of an e-mail and
 * sends it with a prepared list of attachments. The constructor fills the fields from its
 * arguments and from the e-mail configuration. It builds a fill panel for the inputs and a bottom
 * footer for the send and close buttons, and wires the send button to Enviar. Enviar validates the
 * recipient, hands everything to EmailService, and closes the dialog with OK only when that call
 * returns without throwing.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Models;
using CalvaNor.Core.Servicos;

namespace CalvaNor.App;

public sealed class EnviarEmailForm : JanelaBase
{
    private readonly TextBox _para = new() { Width = 470 };
    private readonly TextBox _assunto = new() { Width = 470 };
    private readonly TextBox _corpo = new() { Width = 470, Height = 110, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button _enviar;
    private readonly ConfiguracaoEmail _cfg;
    /// <summary>
    /// Attachments are fixed at construction; the user sees their names but cannot change the list.
    /// </summary>
    private readonly IReadOnlyList<EmailService.Anexo> _anexos;

    public EnviarEmailForm(ConfiguracaoEmail cfg, string destinatario, string assunto,
        IReadOnlyList<EmailService.Anexo> anexos)
    {
        _cfg = cfg;
        _anexos = anexos;
        Text = "Enviar por E-mail";
        Width = 560; Height = 520; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = UiTheme.FonteBase; BackColor = UiTheme.Card;

        // The body starts from the configured default text, while recipient and subject come from
        // the caller.
        _para.Text = destinatario; _assunto.Text = assunto; _corpo.Text = cfg.CorpoPadrao;

        // --- corpo ---
        var corpoPainel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(22, 12, 22, 8) };
        // Each caption label is added straight to corpoPainel at x=22, 20 px above the input it
        // names (caption at y=8, field at y=28).
        Label Rot(string t, int y)
        {
            var l = new Label { Text = t, AutoSize = true, Location = new Point(22, y),
                                Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = UiTheme.TextoSec };
            corpoPainel.Controls.Add(l);
            return l;
        }

        Rot("Para (separe vários por ; )", 8);
        _para.Location = new Point(22, 28);
        Rot("Assunto", 62);
        _assunto.Location = new Point(22, 82);
        Rot("Mensagem", 116);
        _corpo.Location = new Point(22, 136);
        // Lists the attachment names joined by a middle-dot separator; the left padding keeps the
        // text clear of the icon drawn at the top-left.
        var lblAnexos = new Label
        {
            AutoSize = false, Location = new Point(22, 256), Size = new Size(490, 44),
            ForeColor = UiTheme.TextoSec, Font = new Font("Segoe UI", 8.5f),
            Image = Icones.Imagem("importar-ct-e-xml", 16), ImageAlign = ContentAlignment.TopLeft,
            TextAlign = ContentAlignment.TopLeft, Padding = new Padding(22, 0, 0, 0),
            Text = "Anexos: " + string.Join("   ·   ", anexos.Select(a => a.Nome)),
        };
        corpoPainel.Controls.AddRange([_para, _assunto, _corpo, lblAnexos]);

        // --- rodapé fixo ---
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTheme.GridHeader };
        _enviar = new Button
        {
            Text = "  Enviar", Width = 150, Height = 34, Top = 11,
            FlatStyle = FlatStyle.Standard, Font = new Font("Segoe UI Semibold", 9.5f),
            Image = Icones.Obter("enviar-e-mail", Glyph.Email, UiTheme.IcoVerde, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
        };
        var cancel = new Button
        {
            Text = "  Fechar", Width = 120, Height = 34, Top = 11,
            FlatStyle = FlatStyle.Standard, DialogResult = DialogResult.Cancel,
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft,
        };
        _enviar.Anchor = cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Right-aligns both buttons from the footer width: with a 544 px footer, Fechar goes to
        // 544−120−12 = 412 and Enviar to 544−120−150−22 = 252, ending at 402 and leaving a 10 px
        // gap.
        void Reposicionar()
        {
            cancel.Left = rodape.Width - cancel.Width - 12;
            _enviar.Left = rodape.Width - cancel.Width - _enviar.Width - 22;
        }
        // Rerun on every footer resize and once now, so the buttons follow the footer's actual
        // width.
        rodape.Resize += (_, _) => Reposicionar();
        Reposicionar();
        _enviar.Click += (_, _) => Enviar();
        rodape.Controls.AddRange([_enviar, cancel]);
        AcceptButton = _enviar;
        CancelButton = cancel;

        // The Fill panel is added first so that the footer, added later, claims the bottom edge
        // before the body fills the remaining space.
        Controls.Add(corpoPainel);
        Controls.Add(rodape);
        Controls.Add(new CabecalhoForm("Enviar por E-mail", "O XML e o DACTE vão anexados automaticamente") { Padding = new Padding(0) });
    }

    private void Enviar()
    {
        // A blank recipient field is rejected before anything is disabled, and focus moves back to
        // it.
        if (string.IsNullOrWhiteSpace(_para.Text)) { Aviso("Informe ao menos um e-mail de destino."); _para.Focus(); return; }
        // Disabling the button and showing the wait cursor block a second click while the send
        // runs synchronously inside the click handler.
        _enviar.Enabled = false; UseWaitCursor = true;
        try
        {
            // Recipient and subject are trimmed; the body is sent as typed, and the recipient
            // string is passed whole, separators included.
            new EmailService(_cfg).Enviar(_para.Text.Trim(), _assunto.Text.Trim(), _corpo.Text, _anexos);
            UseWaitCursor = false;
            MessageBox.Show(this, "E-mail enviado com sucesso!", "Enviar E-mail", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            // On any exception the button is re-enabled so the user can correct the data and try
            // again; the dialog stays open.
            UseWaitCursor = false; _enviar.Enabled = true;
            Erros.Excecao(this, "Enviar E-mail", ex);
        }
    }

    private void Aviso(string m) => MessageBox.Show(this, m, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
