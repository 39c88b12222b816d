/*
 * About window showing the product name, installed version, license status and installation code.
 * It reads the license already held by `Program.Licenca` and uses `SituacaoLicenca` to turn its
 * state into text. The status colour follows `PodeUsar`.
 */
using CalvaNor.App.Licenca;
using CalvaNor.App.Ui;
using CalvaNor.Core.Servicos;

namespace CalvaNor.App;

/// <summary>Sobre o CalvaNor: versão instalada, situação da licença e o código desta instalação.</summary>
public sealed class SobreForm : JanelaBase
{
    public SobreForm()
    {
        Text = "Sobre o CalvaNor";
        ClientSize = new Size(460, 300);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        // Falls back to a drawn glyph when the brand has no logo.
        if (Marca.Logo is { } logo)
            Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 20, 64, 64) });
        else
            Controls.Add(new PictureBox { Image = RibbonFactory.GlifoParaImagem(Glyph.Caixa, 56, UiTheme.Accent), Bounds = new Rectangle(20, 20, 64, 64) });
        Controls.Add(new Label { Text = "CalvaNor", AutoSize = true, Location = new Point(100, 22), Font = new Font("Segoe UI Semibold", 16f), ForeColor = UiTheme.HeaderAzul });
        // `ToString(3)` keeps the first three version components.
        Controls.Add(new Label { Name = "versao", Text = "Versão " + AtualizacaoService.VersaoAtual.ToString(3), AutoSize = true, Location = new Point(102, 58), ForeColor = UiTheme.TextoSec });
        Controls.Add(new Label
        {
            Text = "Emissor de CT-e, CT-e OS, MDF-e e GNRE para transportadoras.",
            Bounds = new Rectangle(102, 84, 340, 40), ForeColor = UiTheme.Texto
        });

        // A licença carregada na abertura do sistema.
        var lic = Program.Licenca;
        // Green when the license allows use, red otherwise, whatever the state text says.
        Controls.Add(new Label { Name = "licenca", Text = SituacaoLicenca(lic), Bounds = new Rectangle(20, 140, 420, 48), Font = new Font("Segoe UI Semibold", 10f), ForeColor = lic.PodeUsar ? UiTheme.Verde : UiTheme.Vermelho });
        Controls.Add(new Label { Text = "Código da instalação: " + lic.CodigoInstalacao, AutoSize = true, Location = new Point(20, 196), ForeColor = UiTheme.TextoSec });

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(354, 252, 86, 32) };
        Controls.Add(ok);
        // Using the same button for accept and cancel lets both Enter and Esc close the window.
        AcceptButton = ok; CancelButton = ok;
        Estilo.Modernizar(this);
    }

    /// <summary>
    /// Trial shows the remaining days. An activated license adds its expiry date when known, and
    /// the e-mail on a second line when one is set. An expired subscription shows the date it
    /// lapsed when known. Any other state falls to the revalidate message.
    /// </summary>
    private static string SituacaoLicenca(LicencaManager lic) => lic.Estado switch
    {
        EstadoLicenca.Trial => $"Avaliação: {lic.DiasRestantes} dia(s) restantes",
        EstadoLicenca.Expirado => "Avaliação encerrada — assine para continuar usando",
        EstadoLicenca.Ativado => "Licença ativada" + (lic.ValidoAte is { } v ? $" — assinatura válida até {v:dd/MM/yyyy}" : "")
                                 + (string.IsNullOrWhiteSpace(lic.Email) ? "" : "\n" + lic.Email),
        EstadoLicenca.Vencido => "Assinatura vencida" + (lic.ValidoAte is { } v ? $" em {v:dd/MM/yyyy}" : "") + " — renove para continuar",
        _ => "Licença a revalidar — fale com o suporte"
    };
}
