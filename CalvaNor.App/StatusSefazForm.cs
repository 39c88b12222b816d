/*
 * Shows whether the CT-e service of the SEFAZ for one UF is in operation by running a consultation
 * delegate supplied by the caller and rendering its result. The form never builds the request
 * itself: Consultar runs the delegate on the thread pool when the window is first shown and again
 * each time the button is pressed. The status line turns green or red from Online, and the detail
 * label lists cStat and motive plus whichever optional fields came back. A thrown exception is
 * shown in the same two labels rather than in a dialog.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Fiscal;

namespace CalvaNor.App;

/// <summary>Status do serviço do CT-e na SEFAZ da UF: em operação (verde) ou não (vermelho), com cStat, motivo e tempo médio.</summary>
public sealed class StatusSefazForm : JanelaBase
{
    private readonly Func<StatusServicoResultado> _consulta;
    private readonly Label _situacao = new() { AutoSize = true, Location = new Point(20, 78), Font = new Font("Segoe UI Semibold", 13f) };
    private readonly Label _detalhe = new() { Bounds = new Rectangle(22, 112, 440, 110), ForeColor = UiTheme.Texto };
    private readonly Button _consultar = new() { Text = "Consultar novamente", AutoSize = true, Height = 32 };

    /// <summary>
    /// uf and producao only feed the header subtitle; the consulta delegate is what actually
    /// queries.
    /// </summary>
    public StatusSefazForm(string uf, bool producao, Func<StatusServicoResultado> consulta)
    {
        _consulta = consulta;
        Text = "Status da SEFAZ";
        ClientSize = new Size(480, 280);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Controls.Add(new CabecalhoForm("Status do serviço — CT-e", $"UF {uf} · {(producao ? "Produção" : "Homologação")}"));
        Controls.Add(_situacao);
        Controls.Add(_detalhe);
        var fechar = new Button { Text = "Fechar", DialogResult = DialogResult.Cancel, Size = new Size(96, 32), Location = new Point(364, 232) };
        _consultar.Location = new Point(20, 232);
        // The button and the Shown event share one method; the button is disabled during a run, so
        // a second click cannot start an overlapping query.
        _consultar.Click += async (_, _) => await Consultar();
        Controls.AddRange([_consultar, fechar]);
        CancelButton = fechar;
        // Called after every button is in Controls, since it styles only the buttons it finds at
        // that moment.
        Estilo.Modernizar(this);
        // Querying on Shown instead of in the constructor lets the window paint first, so the
        // "Consultando…" state is visible during the wait.
        Shown += async (_, _) => await Consultar();
    }

    /// <summary>A consulta roda fora da tela (a SEFAZ pode demorar); o resultado volta para ela.</summary>
    private async Task Consultar()
    {
        _consultar.Enabled = false; UseWaitCursor = true;
        _situacao.Text = "Consultando…"; _situacao.ForeColor = UiTheme.TextoSec; _detalhe.Text = "";
        try
        {
            // Task.Run keeps the blocking call off the UI thread; the await resumes on the UI
            // thread, so the labels below can be set directly.
            var r = await Task.Run(_consulta);
            _situacao.Text = r.Online ? "●  Serviço em operação" : "●  Serviço indisponível";
            _situacao.ForeColor = r.Online ? UiTheme.Verde : UiTheme.Vermelho;
            // Each optional line is added only when present: an empty TempoMedio or
            // VersaoAplicacao and a null DataHoraRecebimento are left out, so a minimal reply
            // shows just the cStat line.
            _detalhe.Text = $"cStat {r.CStat} — {r.Motivo}\n" +
                            (r.TempoMedio.Length > 0 ? $"Tempo médio de resposta: {r.TempoMedio} s\n" : "") +
                            (r.DataHoraRecebimento is { } dh ? $"Consultado em: {dh:dd/MM/yyyy HH:mm:ss}\n" : "") +
                            (r.VersaoAplicacao.Length > 0 ? $"Aplicação: {r.VersaoAplicacao}" : "");
        }
        catch (Exception ex)
        {
            _situacao.Text = "●  Não foi possível consultar";
            _situacao.ForeColor = UiTheme.Vermelho;
            _detalhe.Text = ex.Message;
        }
        finally { _consultar.Enabled = true; UseWaitCursor = false; }
    }
}
