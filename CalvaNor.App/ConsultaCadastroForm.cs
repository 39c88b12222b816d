/*
 * Queries a taxpayer's registration at the SEFAZ through CadastroService and checks whether the
 * company's configured IE is among the returned records. The constructor pre-fills UF and CNPJ
 * from the settings and builds the layout. The button click, or Enter, runs Consultar. Consultar
 * validates the input, calls the service synchronously on the UI thread and writes a plain-text
 * report into the single result label. The settings, the two input fields and that label are the
 * state shared across these steps.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CalvaNor.App.Ui;
using CalvaNor.Core;
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Utils;

namespace CalvaNor.App;

/// <summary>
/// Consultar cadastro do contribuinte na SEFAZ (Cons_Cad_NFe) — usa o certificado
/// configurado. Mostra situação, IE, endereço e permite conferir se a IE configurada
/// na empresa é a que o fisco reconhece pra aquele CNPJ (causa do 203).
/// </summary>
public sealed class ConsultaCadastroForm : JanelaBase
{
    /// <summary>
    /// Settings drive the pre-fill, the certificate check, the service configuration and the IE
    /// comparison.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Built by the static Uf() during field initialization, so the combo already holds its items
    /// when the constructor sets SelectedItem.
    /// </summary>
    private readonly ComboBox _uf = Uf();
    private readonly CampoCnpj _cnpj = new() { Width = 200 };
    private readonly Label _resultado = new()
    {
        AutoSize = false, Dock = DockStyle.Fill, ForeColor = UiTheme.Texto,
        TextAlign = ContentAlignment.TopLeft, Padding = new Padding(2, 6, 2, 2),
    };

    public ConsultaCadastroForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Consultar Cadastro na SEFAZ";
        Width = 620;
        Height = 420;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.FonteBase;
        BackColor = Color.White;
        MinimumSize = new Size(520, 360);

        // Já pré-preenche com a empresa configurada.
        _uf.SelectedItem = _settings.Empresa.Uf;
        // Pre-fills with the company CNPJ, so the default query is the company itself and the IE
        // comparison applies.
        _cnpj.Text = _settings.Empresa.Cnpj;

        Controls.Add(ConstruirCorpo());
        Controls.Add(new CabecalhoForm("Consultar Cadastro", "Situação cadastral e IE do contribuinte direto na SEFAZ") { Padding = new Padding(0) });
    }

    /// <summary>
    /// Builds the query row (UF, CNPJ, button) above a rounded card that holds the result label.
    /// </summary>
    private Control ConstruirCorpo()
    {
        var painel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(18, 12, 18, 12) };

        // --- Linha de consulta ---
        var linha = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Card };
        linha.Controls.Add(new Label { Text = "UF", AutoSize = true, Location = new Point(0, 15), ForeColor = UiTheme.TextoSec });
        linha.Controls.Add(new CampoHost(_uf, 90, 30) { Location = new Point(30, 8) });
        linha.Controls.Add(new Label { Text = "CNPJ", AutoSize = true, Location = new Point(140, 15), ForeColor = UiTheme.TextoSec });
        linha.Controls.Add(new CampoHost(_cnpj, 200, 30) { Location = new Point(190, 8) });
        var btnOk = new Button
        {
            Text = "  Consultar",
            Image = Icones.Obter("consultar-status-sefaz", Glyph.Pesquisar, UiTheme.HeaderAzul, 18),
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Flat,
            Width = 130,
            Height = 32,
            Location = new Point(410, 7)
        };
        // The query runs directly in the click handler, so the form stays unresponsive until the
        // service returns.
        btnOk.Click += (_, _) => Consultar();
        linha.Controls.Add(btnOk);

        // --- Card de resultado ---
        var card = new PainelRedondo { Dock = DockStyle.Fill, Padding = new Padding(12) };
        card.Controls.Add(_resultado);
        // Hint shown in secondary color until the first query replaces text and color.
        _resultado.Text = "Informe a UF e o CNPJ e clique em Consultar.";
        _resultado.ForeColor = UiTheme.TextoSec;

        // Envolve o card com um respiro no topo.
        var pad = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Card, Padding = new Padding(0, 6, 0, 0) };
        pad.Controls.Add(card);

        // O Fill entra primeiro; a linha (Top) é adicionada por último e fica no topo.
        painel.Controls.Add(pad);
        painel.Controls.Add(linha);

        AcceptButton = btnOk; // Enter = consultar (mesmo que clicar no botão)
        return painel;
    }

    /// <summary>
    /// Validates, queries, then renders every returned contributor followed by a summary and the
    /// SEFAZ status line.
    /// </summary>
    private void Consultar()
    {
        // Either a certificate file or a serial/thumbprint is enough; only when both are blank is
        // the query blocked.
        if (string.IsNullOrWhiteSpace(_settings.CertificadoArquivo) &&
            string.IsNullOrWhiteSpace(_settings.CertificadoSerialOuThumbprint))
        {
            ListaUi.Aviso(this, "Configure o certificado digital antes de consultar.");
            return;
        }
        // Any CNPJ whose digit count is not exactly 14 is rejected before any network call.
        if (_cnpj.Documento.Length != 14)
        {
            ListaUi.Aviso(this, "Informe um CNPJ com 14 dígitos.");
            return;
        }

        try
        {
            // The wait cursor is set before the blocking call and reset on every exit path,
            // including the finally block.
            UseWaitCursor = true;
            var svc = new CadastroService(_settings.ParaConfiguracaoEmpresa());
            var r = svc.ConsultarCnpj(_uf.Text, _cnpj.Documento);
            UseWaitCursor = false;

            // An empty list is shown in red with the SEFAZ status code and reason, so the user
            // still sees why nothing came back.
            if (r.Contribuintes.Count == 0)
            {
                _resultado.ForeColor = UiTheme.Vermelho;
                _resultado.Text = $"Nada encontrado.\n\nSEFAZ {r.CStat}: {r.Motivo}";
                return;
            }

            // The IE is normalized to digits with leading zeros stripped, so "00.123.456-7"
            // becomes "1234567" and matches a returned "1234567".
            var ieEmp = Documentos.SoDigitos(_settings.Empresa.InscricaoEstadual).TrimStart('0');
            var cnpjEmp = Documentos.SoDigitos(_settings.Empresa.Cnpj);
            var sb = new StringBuilder();
            // Local helper that appends a line ending in CRLF; called with no argument it writes a
            // blank line.
            void wr(string t = "") => sb.Append(t).Append("\r\n");

            foreach (var c in r.Contribuintes)
            {
                var ieNorm = Documentos.SoDigitos(c.Ie).TrimStart('0');
                // The marker applies only when the queried CNPJ is the company's. An IE that
                // normalizes to empty, such as "000", never matches.
                var mesmaIe = cnpjEmp == _cnpj.Documento && ieNorm.Length > 0 && ieNorm == ieEmp;

                wr("Situação cadastral:  " + c.Situacao);
                wr("Credenciamento CT-e:  " + CadastroContribuinte.TextoCred(c.CredCte));
                // CT-e accreditation is always printed; NF-e accreditation appears only when the
                // SEFAZ returned it.
                if (!string.IsNullOrWhiteSpace(c.CredNfe))
                    wr("Credenciamento NF-e:  " + CadastroContribuinte.TextoCred(c.CredNfe));
                wr();
                wr("Nome / Razão social:  " + c.Nome);
                wr("CNPJ:  " + Documentos.FormatarCnpj(c.Cnpj));
                wr("Inscrição Estadual:  " + c.Ie + (mesmaIe ? "   ← É A IE CONFIGURADA NA EMPRESA" : ""));
                wr("UF:  " + c.Uf);
                if (!string.IsNullOrWhiteSpace(c.RegimeApuracao)) wr("Regime de apuração:  " + c.RegimeApuracao);
                if (!string.IsNullOrWhiteSpace(c.Endereco)) wr("Endereço:  " + c.Endereco);
                if (!string.IsNullOrWhiteSpace(c.Municipio)) wr("Município:  " + c.Municipio);
                if (!string.IsNullOrWhiteSpace(c.DataSituacao)) wr("Última atualização:  " + c.DataSituacao);
                wr();
                wr("────────────────────────────────────");
                wr();
            }

            // Resumo do que importa: a IE usada nos CT-es é compatível com a da empresa?
            if (cnpjEmp == _cnpj.Documento)
            {
                // The match succeeds if any returned contributor has the same normalized IE. A
                // blank company IE always falls to the 203 warning.
                bool bate = ieEmp.Length > 0 && r.Contribuintes.Any(c => Documentos.SoDigitos(c.Ie).TrimStart('0') == ieEmp);
                wr(bate
                    ? "✔ A IE configurada na empresa existe no cadastro da SEFAZ."
                    : $"⚠ A IE configurada na empresa ({_settings.Empresa.InscricaoEstadual}) NÃO aparece no cadastro da SEFAZ para este CNPJ — isso causa a rejeição 203. Corrija em Configurações → Empresa.");
            }

            wr();
            // The status line goes last, without a trailing line break.
            sb.Append($"SEFAZ {r.CStat}: {r.Motivo}");

            _resultado.ForeColor = UiTheme.Texto;
            _resultado.Text = sb.ToString();
        }
        catch (Exception ex)
        {
            // Errors from the service or from rendering replace the result text with the exception
            // message in red.
            UseWaitCursor = false;
            _resultado.ForeColor = UiTheme.Vermelho;
            _resultado.Text = "Não foi possível consultar:\r\n\r\n" + ex.Message;
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Drop-down list style restricts the choice to the UFs from ListaUi.Ufs; free text cannot be
    /// typed.
    /// </summary>
    private static ComboBox Uf()
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        foreach (var u in ListaUi.Ufs) c.Items.Add(u);
        return c;
    }
}
