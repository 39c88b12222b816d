namespace CalvaNor.App.Ui;

/// <summary>
/// Formulário em linhas de 40 px com vários campos lado a lado: rótulo e campo emoldurado
/// (<see cref="CampoHost"/>); botões e caixas de marcar entram sem rótulo.
/// </summary>
internal sealed class LinhasCampos(Control painel, int y = 16)
{
    public int Y { get; private set; } = y;

    public void Linha(params (string Rotulo, Control Campo)[] campos)
    {
        int x = 16;
        foreach (var (rotulo, campo) in campos)
        {
            if (campo is ButtonBase)
            {
                campo.Location = new Point(x, Y + (campo is CheckBox ? 6 : 1));
                painel.Controls.Add(campo);
                x += (campo.AutoSize ? campo.PreferredSize.Width : campo.Width) + 12;
                continue;
            }
            int xc = x;
            if (rotulo.Length > 0)
            {
                painel.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(x, Y + 8), ForeColor = UiTheme.TextoSec });
                xc += TextRenderer.MeasureText(rotulo, UiTheme.FonteBase).Width + 6;
            }
            var host = new CampoHost(campo, campo.Width + 16, Math.Max(32, campo.Height + 8)) { Location = new Point(xc, Y) };
            painel.Controls.Add(host);
            x = xc + host.Width + 12;
        }
        Y += campos.Max(c => c.Campo is ButtonBase ? 32 : Math.Max(32, c.Campo.Height + 8)) + 8;
    }

    /// <summary>Título de uma seção, em destaque.</summary>
    public void Titulo(string texto)
    {
        painel.Controls.Add(new Label
        {
            Text = texto, AutoSize = true, Location = new Point(16, Y + 4), Font = new Font("Segoe UI Semibold", 9.5f),
            ForeColor = UiTheme.HeaderAzul
        });
        Y += 28;
    }
}
