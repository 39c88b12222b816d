/*
 * Registers one of three events for a stored CT-e through EventoService: service disagreement,
 * delivery proof, or failed delivery. The constructor builds a top-down flow of labelled rows, a
 * header and a footer. It then selects the first event type, so AplicarTipo shows only the rows
 * that type needs. Picking a proof file stores its hash and the time it was computed in _hash and
 * _dataHash, which Registrar later reads. Registrar checks that a certificate is configured,
 * validates the fields of the chosen type, calls the matching service method and reports the
 * returned cStat, closing with OK only on success.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>
/// Registro de eventos do CT-e: Prestação em Desacordo, Comprovante
/// de Entrega (com hash do comprovante) e Insucesso na Entrega.
/// </summary>
public sealed class EventoCteForm : JanelaBase
{
    private readonly AppSettings _settings;
    private readonly CteArmazenado _cte;
    private readonly ComboBox _tipo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly TextBox _obs = new() { Multiline = true, Height = 70, Width = 560, ScrollBars = ScrollBars.Vertical };
    private readonly DateTimePicker _data = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Width = 160 };
    private readonly CampoCpfCnpj _doc = new() { Width = 200 };
    private readonly TextBox _nome = new() { Width = 320 };
    private readonly TextBox _lat = new() { Width = 150 };
    private readonly TextBox _lon = new() { Width = 150 };
    /// <summary>
    /// Stored as a TextBox because CampoDigitos derives from it; Registrar parses it and falls back
    /// to 1 when it does not hold a number.
    /// </summary>
    private readonly TextBox _nTent = new CampoDigitos { Width = 60, MaxLength = 3, Text = "1" };
    private readonly ComboBox _motivo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly TextBox _just = new() { Width = 560 };
    private readonly Label _lblArq = new() { AutoSize = true, ForeColor = UiTheme.TextoSec, Text = "(nenhum arquivo)" };
    /// <summary>
    /// Created in ConstruirCorpo; Linha and LinhaArquivo add rows to it, so it must exist before
    /// any row is built.
    /// </summary>
    private FlowLayoutPanel _flow = null!;
    /// <summary>
    /// Row panels kept so AplicarTipo can show or hide each one; they stay null until
    /// ConstruirCorpo runs.
    /// </summary>
    private Panel _lnObs = null!, _lnData = null!, _lnDoc = null!, _lnNome = null!,
        _lnTent = null!, _lnMotivo = null!, _lnJust = null!, _lnGps = null!, _lnArq = null!;
    /// <summary>
    /// Stays empty until a file is hashed; the delivery and failed-delivery events refuse to
    /// register while it is blank. Changing the event type does not clear it.
    /// </summary>
    private string _hash = "";
    /// <summary>
    /// Time the hash was computed; it is reset whenever a new file is read and is sent together
    /// with the hash.
    /// </summary>
    private DateTime _dataHash = DateTime.Now;

    public EventoCteForm(AppSettings settings, CteArmazenado cte)
    {
        _settings = settings; _cte = cte;
        Text = "Eventos do CT-e";
        Width = 700; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase;
        BackColor = Color.White;
        MinimumSize = new Size(640, 500);

        _tipo.Items.AddRange(["Prestação de Serviço em Desacordo", "Comprovante de Entrega",
            "Insucesso na Entrega"]);
        _motivo.Items.AddRange([
            "1 - Recusa do recebimento", "2 - Endereço não localizado",
            "3 - Estabelecimento fechado", "4 - Outros (justificar)"]);
        // Selecting the first reason up front means the code computed in Registrar starts at 1
        // rather than 0.
        _motivo.SelectedIndex = 0;

        // The body (Fill) is added before the header and footer, so those docked controls take
        // their edges first and the body fills the rest.
        Controls.Add(ConstruirCorpo());
        Controls.Add(new CabecalhoForm("Eventos do CT-e", $"CT-e {cte.Numero}/{cte.Serie}  ·  chave {cte.Chave}")
        {
            Padding = new Padding(0),
        });
        Controls.Add(ConstruirRodape());

        // The handler is attached before SelectedIndex is set, so setting it to 0 fires
        // AplicarTipo and hides the rows the first type does not use; the row panels must already
        // exist at that point.
        _tipo.SelectedIndexChanged += (_, _) => AplicarTipo();
        _tipo.SelectedIndex = 0;
        _data.Value = DateTime.Now;
    }

    private Control ConstruirCorpo()
    {
        _flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Card,
            Padding = new Padding(18, 10, 18, 8),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
        };

        // a ordem de construção = a ordem no painel
        Linha("Evento", _tipo);
        // The multi-line description row is 78 px tall to fit its 70 px text box; the other rows
        // use the 44 px default.
        _lnObs = Linha("Descrição do desacordo", _obs, alt: 78);
        _lnData = Linha("Data/hora", _data);
        _lnDoc = Linha("CPF/CNPJ recebedor", _doc);
        _lnNome = Linha("Nome do recebedor", _nome);
        _lnTent = Linha("Nº tentativa", _nTent);
        _lnMotivo = Linha("Motivo", _motivo);
        _lnJust = Linha("Justificativa", _just);
        _lnGps = Linha("GPS (lat / long) — opcional", _lat, _lon, 320);
        _lnArq = LinhaArquivo();
        return _flow;
    }

    /// <summary>
    /// Linha de rótulo fixo à esquerda + campos lado a lado.
    /// </summary>
    private Panel Linha(string rotulo, Control campo, Control? segundo = null,
        int segundoX = 0, int alt = 44)
    {
        var p = new Panel { Width = 630, Height = alt, BackColor = UiTheme.Card, Margin = new Padding(0) };
        p.Controls.Add(new Label
        {
            Text = rotulo, AutoSize = true, Location = new Point(0, 14),
            ForeColor = UiTheme.TextoSec,
        });
        // Host width is the control's own width for combos, digit fields and text boxes; date
        // pickers get 160, CPF/CNPJ fields 200, and anything else 200.
        int w = campo switch
        {
            ComboBox cb => cb.Width,
            DateTimePicker => 160,
            CampoCpfCnpj => 200,
            CampoDigitos cd => cd.Width,
            TextBox tb => tb.Multiline ? tb.Width : tb.Width,
            _ => 200,
        };
        // Only a multi-line TextBox keeps its own height inside the host; every other field is
        // hosted at 30 px.
        int h = campo is TextBox t && t.Multiline ? campo.Height : 30;
        // Fields start at x=180, leaving the left 180 px for the caption; the optional second
        // field is hosted at 150×30 px at segundoX.
        p.Controls.Add(new CampoHost(campo, w, h) { Location = new Point(180, 7) });
        if (segundo != null)
            p.Controls.Add(new CampoHost(segundo, 150, 30) { Location = new Point(segundoX, 7) });
        _flow.Controls.Add(p);
        return p;
    }

    private Panel LinhaArquivo()
    {
        var p = new Panel { Width = 630, Height = 44, BackColor = UiTheme.Card, Margin = new Padding(0) };
        p.Controls.Add(new Label { Text = "Comprovante (p/ hash)", AutoSize = true,
            Location = new Point(0, 14), ForeColor = UiTheme.TextoSec });
        var btn = new Button { Text = "Selecionar arquivo…", Width = 170, Height = 30,
            Location = new Point(180, 7), FlatStyle = FlatStyle.Standard };
        btn.Click += (_, _) => SelecionarArquivo();
        // The file-name label sits to the right of the 170 px button (180 + 170 = 350, plus 10
        // px).
        _lblArq.Location = new Point(360, 14);
        p.Controls.Add(btn);
        p.Controls.Add(_lblArq);
        _flow.Controls.Add(p);
        return p;
    }

    private void SelecionarArquivo()
    {
        using var d = new OpenFileDialog
        {
            Title = "Comprovante de entrega",
            Filter = "Imagem/PDF (*.jpg;*.jpeg;*.png;*.pdf)|*.jpg;*.jpeg;*.png;*.pdf|Todos|*.*",
        };
        // Cancelling the dialog leaves any previous hash and label untouched.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // If reading fails, only a warning is shown and the earlier hash, if any, is kept.
        try
        {
            // The whole file is read into memory and its bytes are handed to
            // EventoService.HashSha1Base64; the returned string becomes the hash sent with the
            // event.
            var bytes = File.ReadAllBytes(d.FileName);
            _hash = EventoService.HashSha1Base64(bytes);
            _dataHash = DateTime.Now;
            _lblArq.Text = Path.GetFileName(d.FileName) + "  ✓ hash gerado";
            _lblArq.ForeColor = UiTheme.Verde;
        }
        catch (Exception ex) { ListaUi.Aviso(this, "Não foi possível ler o arquivo: " + ex.Message); }
    }

    private void AplicarTipo()
    {
        int i = _tipo.SelectedIndex; // 0 desacordo, 1 entrega, 2 insucesso
        // Disagreement shows only the description. Delivery shows date, receiver document and
        // name, GPS and file. Failed delivery shows date, attempt number, reason, justification,
        // GPS and file.
        bool entrega = i == 1, insucesso = i == 2, desacordo = i == 0;
        _lnObs.Visible = desacordo;
        _lnData.Visible = entrega || insucesso;
        _lnDoc.Visible = entrega;
        _lnNome.Visible = entrega;
        _lnTent.Visible = insucesso;
        _lnMotivo.Visible = insucesso;
        _lnJust.Visible = insucesso;
        _lnGps.Visible = entrega || insucesso;
        _lnArq.Visible = entrega || insucesso;
    }

    private Panel ConstruirRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(240, 243, 247) };
        var btnEnv = new Button
        {
            Text = "  Registrar evento",
            Image = Icones.Obter("act-transmitir", Glyph.Enviar, Color.SeaGreen, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Standard,
            Width = 200, Height = 32, Top = 10, Left = 12,
        };
        btnEnv.Click += (_, _) => Registrar();
        var fechar = new Button
        {
            Text = "  Fechar",
            Image = Icones.Obter("act-fechar", Glyph.Cancelar, Color.Firebrick, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText, ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Standard,
            Width = 120, Height = 32, Top = 10,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        fechar.Click += (_, _) => Close();
        p.Controls.Add(btnEnv);
        p.Controls.Add(fechar);
        // Keeps Fechar 12 px from the right edge: a 684 px footer puts it at 684−120−12 = 552. The
        // next line applies the same formula once for the initial width.
        p.Resize += (_, _) => fechar.Left = p.Width - fechar.Width - 12;
        fechar.Left = p.Width - fechar.Width - 12;
        return p;
    }

    private void Registrar()
    {
        // Either a certificate file or a serial/thumbprint is enough; with neither, nothing is
        // sent.
        if (string.IsNullOrWhiteSpace(_settings.CertificadoArquivo)
            && string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint))
        {
            ListaUi.Aviso(this, "Configure o certificado digital antes de registrar o evento.");
            return;
        }
        // Exceptions from the service are shown through Erros.Excecao, and the finally block
        // resets the wait cursor on every path, early returns included.
        try
        {
            var svc = new EventoService(_settings.Empresa, _settings.ParaConfiguracaoEmpresa());
            UseWaitCursor = true;
            EventoResultado res;
            // Each validation failure below clears the wait cursor, warns and returns before any
            // service call is made.
            switch (_tipo.SelectedIndex)
            {
                case 0: // Desacordo
                    // The description is measured after trimming, so padding spaces do not count
                    // toward the 15 characters.
                    if (_obs.Text.Trim().Length < 15)
                    {
                        UseWaitCursor = false;
                        ListaUi.Aviso(this, "Descreva o desacordo (mín. 15 caracteres).");
                        return;
                    }
                    res = svc.PrestacaoDesacordo(_cte.Chave, _obs.Text, 1);
                    break;
                case 1: // Entrega
                    // Only 11 or 14 characters pass, the lengths of a CPF and a CNPJ; the receiver
                    // name is not checked.
                    if (_doc.Documento.Length is not (11 or 14))
                    {
                        UseWaitCursor = false;
                        ListaUi.Aviso(this, "Informe o CPF/CNPJ de quem recebeu.");
                        return;
                    }
                    // The proof hash is mandatory, so a file must have been selected through
                    // SelecionarArquivo first.
                    if (string.IsNullOrWhiteSpace(_hash))
                    {
                        UseWaitCursor = false;
                        ListaUi.Aviso(this, "Selecione o arquivo do comprovante (para gerar o hash).");
                        return;
                    }
                    // The protocol comes from the stored CT-e; latitude and longitude are passed
                    // as trimmed text and may be empty, since the GPS row is optional.
                    res = svc.ComprovanteEntrega(_cte.Chave, new ComprovanteEntregaDados
                    {
                        ProtocoloCte = _cte.Protocolo,
                        DataEntrega = _data.Value,
                        DocRecebedor = _doc.Documento,
                        NomeRecebedor = _nome.Text.Trim(),
                        Latitude = _lat.Text.Trim(),
                        Longitude = _lon.Text.Trim(),
                        HashEntrega = _hash,
                        DataHash = _dataHash,
                    }, 1);
                    break;
                default: // Insucesso
                    if (string.IsNullOrWhiteSpace(_hash))
                    {
                        UseWaitCursor = false;
                        ListaUi.Aviso(this, "Selecione o arquivo do comprovante (para gerar o hash).");
                        return;
                    }
                    // Reason index 0–3 maps to code 1–4; code 4, "Outros", needs at least 5
                    // trimmed characters of justification, so "ok" (2) is refused.
                    int motivo = _motivo.SelectedIndex + 1;
                    if (motivo == 4 && _just.Text.Trim().Length < 5)
                    {
                        UseWaitCursor = false;
                        ListaUi.Aviso(this, "Para o motivo 'Outros', informe a justificativa.");
                        return;
                    }
                    // An empty or non-numeric attempt field is sent as attempt 1.
                    res = svc.InsucessoEntrega(_cte.Chave, new InsucessoEntregaDados
                    {
                        ProtocoloCte = _cte.Protocolo,
                        DataTentativa = _data.Value,
                        NumeroTentativa = int.TryParse(_nTent.Text, out var nt) ? nt : 1,
                        TipoMotivo = motivo,
                        Justificativa = _just.Text.Trim(),
                        Latitude = _lat.Text.Trim(),
                        Longitude = _lon.Text.Trim(),
                        HashTentativa = _hash,
                        DataHash = _dataHash,
                    }, 1);
                    break;
            }
            UseWaitCursor = false;
            // The message always carries cStat and the reason text; the protocol line is added
            // only on success.
            MessageBox.Show(this,
                $"{(res.Sucesso ? "Evento REGISTRADO." : "Evento não registrado.")}" +
                $"\n\ncStat {res.CStat}: {res.Motivo}" +
                (res.Sucesso ? "\nProtocolo: " + res.Protocolo : ""),
                "Eventos do CT-e", MessageBoxButtons.OK,
                res.Sucesso ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Only a successful result closes the dialog with OK; a rejection leaves it open with
            // the inputs intact for another attempt.
            if (res.Sucesso) { DialogResult = DialogResult.OK; Close(); }
        }
        catch (Exception ex) { Erros.Excecao(this, "Erro no evento", ex); }
        finally { UseWaitCursor = false; }
    }
}
