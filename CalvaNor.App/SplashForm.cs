namespace CalvaNor.App;

/// <summary>
/// Tela de abertura, visível enquanto o banco de dados abre. Não roda laço de mensagens:
/// Exibir() a mostra e pinta na hora, e Program a fecha ao fim do boot.
/// </summary>
public sealed class SplashForm : Form
{
    private SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        ClientSize = new Size(440, 200);
        BackColor = Ui.UiTheme.HeaderAzul;
        ForeColor = Color.White;
        // Docked controls added later take the edge first: the status line sits at the bottom,
        // the subtitle and the name fill the band above it.
        Controls.Add(new Label { Text = "Emissor de CT-e, CT-e OS e MDF-e", Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopCenter, Font = new Font("Segoe UI", 10f) });
        Controls.Add(new Label { Text = "CalvaNor", Dock = DockStyle.Top, Height = 100,
            TextAlign = ContentAlignment.BottomCenter, Font = new Font("Segoe UI Semibold", 26f) });
        Controls.Add(new Label { Text = "Abrindo o banco de dados…", Dock = DockStyle.Bottom, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic) });
    }

    /// <summary>Mostra o splash já pintado: sem Application.Run, as mensagens de exibição e pintura
    /// pendentes são tratadas aqui uma vez.</summary>
    public static SplashForm Exibir()
    {
        var splash = new SplashForm();
        splash.Show();
        Application.DoEvents();
        return splash;
    }
}
