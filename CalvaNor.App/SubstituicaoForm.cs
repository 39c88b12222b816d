/*
 * Guards the issue of a substitution CT-e: the dialog returns OK only after the tomador's
 * disagreement event has been handled in one of two ways. It deserializes the original's stored
 * JSON to find which party is the tomador and compares that party's document with the company
 * CNPJ; only on a match is the register button enabled. Copying the instruction to the clipboard
 * and a successful PrestacaoDesacordo both go through Liberar, the only place that enables
 * Continuar. The caller reads ChaveAnulacao and AlteraTomador after the dialog closes.
 */
using System.Text.Json;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;

/// <summary>Antes do CT-e de Substituição: traz a chave do original e cuida do Desacordo do tomador —
/// instrução copiada para ele mandar, ou o evento registrado aqui quando a nossa empresa é a tomadora.
/// Continuar só libera depois de um dos dois (evita a rejeição 739).</summary>
public sealed class SubstituicaoForm : JanelaBase
{
    /// <summary>
    /// Keeps only the digits typed, so a key pasted with spaces or dots comes back as bare digits;
    /// an empty box gives an empty string.
    /// </summary>
    public string ChaveAnulacao => new(_anulacao.Text.Where(char.IsDigit).ToArray());
    public bool AlteraTomador => _alteraToma.Checked;

    private readonly AppSettings _settings;
    private readonly CteArmazenado _original;
    private readonly TextBox _motivo = new() { Width = 520, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _alteraToma = new() { Text = "O substituto altera o tomador do serviço", AutoSize = true };
    private readonly TextBox _anulacao = new() { Width = 400 };
    /// <summary>
    /// Starts disabled; only Liberar turns it on.
    /// </summary>
    private readonly Button _continuar = new() { Text = "  Continuar", Width = 150, Height = 34, Top = 10, Enabled = false, FlatStyle = FlatStyle.Standard };
    private readonly Label _estado = new() { AutoSize = false, Size = new Size(520, 34), ForeColor = UiTheme.TextoSec };

    public SubstituicaoForm(AppSettings settings, CteArmazenado original)
    {
        _settings = settings;
        _original = original;
        Text = "CT-e de Substituição";
        Width = 600; Height = 520; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card };
        // Local helper that places a label at x 22 in the body panel; without a font or colour it
        // uses the small semibold secondary style.
        Label L(string t, int y, Font? f = null, Color? cor = null)
        {
            var l = new Label { Text = t, AutoSize = true, Location = new Point(22, y), Font = f ?? new Font("Segoe UI Semibold", 8.5f), ForeColor = cor ?? UiTheme.TextoSec };
            corpo.Controls.Add(l);
            return l;
        }
        L($"CT-e substituído:  nº {original.Numero}/{original.Serie}", 8, new Font("Segoe UI Semibold", 10f), UiTheme.Texto);
        L(ChaveFormatada, 32, new Font("Consolas", 9f));
        L("A SEFAZ só aceita o substituto depois que o TOMADOR registra o evento \"Prestação de Serviço em Desacordo\".", 60, new Font("Segoe UI", 8.5f), UiTheme.Ambar);
        L("Motivo do desacordo / da substituição:", 88);
        _motivo.Location = new Point(22, 108);

        // Computed once when the dialog opens; it decides both whether the register button is
        // enabled and which hint appears below it.
        bool somosTomador = SomosTomador();
        var copiar = new Button { Text = "Copiar instrução p/ o tomador", Location = new Point(22, 178), Width = 250, Height = 32, FlatStyle = FlatStyle.Standard };
        var registrar = new Button { Text = "Registrar Desacordo (sou o tomador)", Location = new Point(290, 178), Width = 252, Height = 32, FlatStyle = FlatStyle.Standard, Enabled = somosTomador };
        copiar.Click += (_, _) => CopiarInstrucao();
        registrar.Click += (_, _) => RegistrarDesacordo();
        _estado.Location = new Point(22, 216);
        _estado.Text = somosTomador ? "Sua empresa é a tomadora deste CT-e: registre o Desacordo aqui."
                                    : "Copie a instrução e mande ao tomador; ele registra o Desacordo no sistema dele.";
        _alteraToma.Location = new Point(22, 258);
        L("Chave do CT-e de anulação (se houver):", 290);
        _anulacao.Location = new Point(22, 310);
        corpo.Controls.AddRange([_motivo, copiar, registrar, _estado, _alteraToma, _anulacao]);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var cancel = new Button { Text = "  Cancelar", Width = 120, Height = 34, Top = 10, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Standard };
        // Continuar sets OK explicitly; Cancelar relies on its own DialogResult property instead.
        _continuar.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        // Keeps both footer buttons right-aligned: with a footer 580 px wide, Cancelar spans 446
        // to 566, leaving 14 px to the edge, and Continuar spans 286 to 436, 10 px to its left.
        rodape.Resize += (_, _) => { cancel.Left = rodape.Width - 134; _continuar.Left = rodape.Width - 294; };
        rodape.Controls.AddRange([_continuar, cancel]);
        CancelButton = cancel;

        // Order matters for docking: the header added last takes the top edge first, then the
        // footer takes the bottom, and the body fills what is left.
        Controls.Add(corpo);
        Controls.Add(rodape);
        Controls.Add(new CabecalhoForm("CT-e de Substituição", "Desacordo do tomador antes do substituto") { Padding = Padding.Empty });
    }

    /// <summary>
    /// Groups the key in blocks of four, rounding the count up so a final short block is kept: a
    /// 44-digit key gives 11 blocks, a 6-character one gives "1234 56".
    /// </summary>
    private string ChaveFormatada =>
        string.Join(" ", Enumerable.Range(0, (_original.Chave.Length + 3) / 4)
            .Select(i => _original.Chave.Substring(i * 4, Math.Min(4, _original.Chave.Length - i * 4))));

    /// <summary>A nossa empresa é o tomador do CT-e original (pelos dados de origem)?</summary>
    private bool SomosTomador()
    {
        try
        {
            // Reads the issue data stored with the original; any deserialization failure or
            // missing field lands in the catch and yields false.
            var e = JsonSerializer.Deserialize<CteEmissao>(_original.DadosJson);
            // Tomador codes 0 to 3 pick one of the four parties; any other code, or a null e,
            // falls to TomadorOutros.
            var toma = e?.Tomador switch { 0 => e.Remetente, 1 => e.Expedidor, 2 => e.Recebedor, 3 => e.Destinatario, _ => e?.TomadorOutros };
            string nosso = Documentos.Normalizar(_settings.Empresa.Cnpj);
            // Both documents are normalized before comparing; an empty company CNPJ never matches,
            // so a blank configuration cannot make an empty tomador document count as ours.
            return toma != null && nosso.Length > 0 && Documentos.Normalizar(toma.CpfCnpj) == nosso;
        }
        catch { return false; }
    }

    private void CopiarInstrucao()
    {
        // The motive is appended only when it is non-blank after trimming.
        var texto = $"Prezado cliente, precisamos substituir o CT-e nº {_original.Numero}/{_original.Serie} emitido por "
                  + $"{_settings.Empresa.RazaoSocial}. Por favor, registre no seu sistema o evento \"Prestação de Serviço em Desacordo\" "
                  + $"sobre a chave {_original.Chave}."
                  + (_motivo.Text.Trim().Length > 0 ? " Motivo: " + _motivo.Text.Trim() : "");
        Clipboard.SetText(texto);
        // Copying alone releases Continuar; the message tells the user to transmit the substitute
        // only after the tomador registers the event.
        Liberar("Instrução copiada — cole no e-mail/mensagem ao tomador. Depois que ele registrar o Desacordo, transmita o substituto.");
    }

    private void RegistrarDesacordo()
    {
        // At least 15 characters after trimming are required before the service is called;
        // otherwise it warns and puts focus back on the text box.
        if (_motivo.Text.Trim().Length < 15) { ListaUi.Aviso(this, "Descreva o desacordo (mín. 15 caracteres)."); _motivo.Focus(); return; }
        try
        {
            UseWaitCursor = true;
            // The call is synchronous, so the window waits on it; the wait cursor is cleared on
            // both the normal and the exception path.
            var res = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa())
                .PrestacaoDesacordo(_original.Chave, _motivo.Text, 1);
            UseWaitCursor = false;
            // Only success releases Continuar; a rejection shows cStat and motive and leaves it
            // disabled.
            if (res.Sucesso) Liberar($"Desacordo REGISTRADO — protocolo {res.Protocolo}.");
            else Erros.EventoRejeitado(this, "Prestação de Serviço em Desacordo", res.CStat, res.Motivo);
        }
        catch (Exception ex) { UseWaitCursor = false; Erros.Excecao(this, "Erro no desacordo", ex); }
    }

    /// <summary>
    /// Single point that unlocks the dialog: green status text, Continuar enabled and made the
    /// AcceptButton so that Enter confirms.
    /// </summary>
    private void Liberar(string msg)
    {
        _estado.Text = msg;
        _estado.ForeColor = Color.FromArgb(19, 122, 58);
        _continuar.Enabled = true;
        AcceptButton = _continuar;
    }
}
