/*
 * Small dialog whose two buttons open the support addresses through PdfUtil.Abrir, the helper used
 * elsewhere to open a path or address with the system's default program. Each button passes one of
 * the two constants to Abrir; if opening throws, the user gets a warning that includes the address
 * to type by hand.
 */
using System.Diagnostics;
using CalvaNor.App.Ui;

namespace CalvaNor.App;

/// <summary>Suporte (Fale Conosco): abre o WhatsApp e o site do suporte no programa do sistema.</summary>
public sealed class SuporteForm : JanelaBase
{
    // Endereços de exemplo: os do atendimento de verdade entram aqui.
    internal const string WhatsApp = "https://wa.me/5500000000000";
    internal const string SiteSuporte = "https://suporte.calvanor.example/";

    public SuporteForm()
    {
        Text = "Suporte (Fale Conosco)";
        ClientSize = new Size(440, 250);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Controls.Add(new Label { Text = "Fale com o suporte", AutoSize = true, Location = new Point(20, 18), Font = new Font("Segoe UI Semibold", 13f), ForeColor = UiTheme.HeaderAzul });
        Controls.Add(new Label
        {
            Text = "Ao chamar o suporte, tenha em mãos o CNPJ da empresa e, se for um erro, o print da tela ou o XML: agiliza muito o atendimento.",
            Bounds = new Rectangle(20, 54, 400, 60), ForeColor = UiTheme.Texto
        });
        // Built by the shared button helper of UsuariosForm; only this button passes true as the
        // last argument.
        var whats = UsuariosForm.Btn("WhatsApp", Glyph.Enviar, (_, _) => Abrir(WhatsApp), true);
        whats.Location = new Point(20, 130);
        var site = UsuariosForm.Btn("Site do suporte", Glyph.Globo, (_, _) => Abrir(SiteSuporte));
        site.Location = new Point(180, 130);
        var fechar = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(334, 202, 86, 32) };
        Controls.AddRange([whats, site, fechar]);
        // Escape closes the dialog through the Fechar button.
        CancelButton = fechar;
    }

    /// <summary>
    /// Any exception from the opener is caught, so a failure to open shows a warning instead of
    /// escaping the click handler.
    /// </summary>
    private void Abrir(string url)
    {
        try { PdfUtil.Abrir(url); }
        catch { ListaUi.Aviso(this, "Não foi possível abrir o navegador. Acesse: " + url); }
    }
}
