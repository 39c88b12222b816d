/*
 * Computes the ANTT minimum freight floor as distance × CCD + CC × number of loading/unloading
 * operations, and shows it in the current culture's currency. Choosing an axle count fills CCD and
 * CC from a reference table covering 2–9 axles. The vehicle-only option zeroes and disables CC and
 * the operation count. Every input change recalculates at once. The handlers are attached only
 * after the layout is built, and the constructor ends by filling the coefficients and calculating
 * once.
 */
using System.Diagnostics;

namespace CalvaNor.App
{
    /// <summary>Calculadora do piso mínimo de frete (ANTT).</summary>
    public sealed class FreteForm : JanelaBase
    {
        // Pré-preenchimento: eixos → { CCD (R$/km), CC (R$/carga-descarga) }.
        static readonly Dictionary<int, (decimal Ccd, decimal Cc)> Referencia = new()
        {
            [2] = (3.1074M, 355.63M), [3] = (3.8663M, 405.35M), [4] = (4.4359M, 462.51M),
            [5] = (5.0728M, 517.20M), [6] = (5.7397M, 570.09M), [7] = (6.0273M, 636.16M),
            [8] = (6.3628M, 662.67M), [9] = (6.8261M, 714.24M),
        };

        /// <summary>
        /// Items are boxed ints from 2 to 9, the same keys as Referencia, so PreencherCoef finds a
        /// row for any selection.
        /// </summary>
        readonly ComboBox _eixos = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        /// <summary>
        /// Starts at "0", so the first result shows only the CC part: 517.20 × 1 for the 5-axle
        /// default.
        /// </summary>
        readonly TextBox _distancia = new() { Width = 130, TextAlign = HorizontalAlignment.Right, Text = "0" };
        readonly TextBox _ccd = new() { Width = 130, TextAlign = HorizontalAlignment.Right };
        readonly TextBox _cc = new() { Width = 130, TextAlign = HorizontalAlignment.Right };
        /// <summary>
        /// At least 1 operation, so CC is always counted at least once unless the vehicle-only
        /// option disables it.
        /// </summary>
        readonly NumericUpDown _nOper = new() { Minimum = 1, Maximum = 99, Value = 1, Width = 72 };
        readonly CheckBox _soVeiculo = new() { Text = "Apenas o veículo (sem carga/descarga)", AutoSize = true };
        readonly Label _resultado = new()
        {
            Text = "R$ 0,00", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 16F),
            ForeColor = App.Ui.UiTheme.HeaderAzul,
        };
        readonly Label _detalhe = new()
        {
            AutoSize = true, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8.5F)
        };

        public FreteForm()
        {
            // Rótulo alinhado à linha dos campos.
            void L(string t, int x, int y) => Controls.Add(new Label
            { Text = t, AutoSize = true, Location = new Point(x, y + 7), ForeColor = App.Ui.UiTheme.TextoSec });
            // Campo centralizado verticalmente na linha (host).
            void Cap(Control l, int larg, int x, int y)
                => Controls.Add(new App.Ui.CampoHost(l, larg, 30) { Location = new Point(x, y) });

            Text = "Calcular Frete Mínimo (ANTT)";
            Width = 540; Height = 470;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = App.Ui.UiTheme.FonteBase;
            BackColor = Color.White;

            for (int e = 2; e <= 9; e++) _eixos.Items.Add(e);
            // Set before the handlers are attached, so no event fires here; the explicit calls at
            // the end of the constructor fill the fields instead.
            _eixos.SelectedItem = 5;

            // linhas rotuladas — Y de 40 em 40 px
            const int yEix = 22, yCcd = 62, yCc = 102;
            L("Nº de eixos:", 22, yEix); Cap(_eixos, 90, 190, yEix);
            L("Distância (km):", 300, yEix); Cap(_distancia, 120, 400, yEix);

            L("CCD (R$/km):", 22, yCcd); Cap(_ccd, 130, 190, yCcd);
            L("CC (R$ carga/descarga):", 22, yCc); Cap(_cc, 130, 190, yCc);
            L("Nº carga/descarga:", 330, yCc); Cap(_nOper, 72, 448, yCc);

            _soVeiculo.Location = new Point(24, 148);
            Controls.Add(_soVeiculo);

            Controls.Add(new Panel
            {
                Location = new Point(22, 184), Size = new Size(490, 1),
                BackColor = App.Ui.UiTheme.Borda,
            });
            Controls.Add(new Label
            { Text = "Piso mínimo do frete:", AutoSize = true, Location = new Point(22, 204),
              Font = new Font("Segoe UI", 10F) });
            _resultado.Location = new Point(22, 226);
            Controls.Add(_resultado);
            _detalhe.Location = new Point(24, 266);
            Controls.Add(_detalhe);

            Controls.Add(new Label
            {
                Text = "Informe o CCD e o CC da tabela da Resolução ANTT vigente para o SEU tipo de carga e nº de\neixos. Os valores pré-preenchidos são de REFERÊNCIA (carga geral / lotação) — ajuste sempre\npela resolução atual antes de usar como piso oficial.",
                AutoSize = false, Location = new Point(22, 300), Size = new Size(490, 54),
                ForeColor = Color.DimGray, Font = new Font("Segoe UI", 8F),
            });

            var btnTabela = new Button
            {
                Text = "  Ver tabela da ANTT", Width = 190, Height = 32,
                Location = new Point(22, 366), FlatStyle = FlatStyle.Standard,
                Image = App.Ui.Icones.Obter("consultar-status-sefaz", App.Ui.Glyph.Globo, App.Ui.UiTheme.IcoAzul, 16),
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft,
            };
            // Opens the table lookup through PdfUtil.Abrir. Any exception is swallowed, so a
            // failed open does nothing.
            btnTabela.Click += (_, _) =>
            {
                // Abre a pesquisa da tabela no navegador.
                try { Ui.PdfUtil.Abrir(
                    "https://www.google.com/search?q=tabela+ANTT+piso+m%C3%ADnimo+de+frete+atualizada"); } catch { /* sem navegador: silêncio */ }
            };
            Controls.Add(btnTabela);

            var btnFechar = new Button
            {
                Text = "  Fechar", Width = 120, Height = 32,
                Location = new Point(392, 366), FlatStyle = FlatStyle.Standard,
                DialogResult = DialogResult.Cancel,
                Image = App.Ui.Icones.Obter("act-fechar", App.Ui.Glyph.Cancelar, App.Ui.UiTheme.HeaderAzul, 18),
                TextImageRelation = TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleLeft,
            };
            Controls.Add(btnFechar);
            CancelButton = btnFechar;

            // Changing the axle count refills the coefficients, which overwrites any CCD the user
            // typed. Each text change recalculates immediately.
            _eixos.SelectedIndexChanged += (_, _) => { PreencherCoef(); Calcular(); };
            _distancia.TextChanged += (_, _) => Calcular();
            _ccd.TextChanged += (_, _) => Calcular();
            _cc.TextChanged += (_, _) => Calcular();
            _nOper.ValueChanged += (_, _) => Calcular();
            _soVeiculo.CheckedChanged += (_, _) => { AtualizarSoVeiculo(); Calcular(); };

            // Loads the 5-axle coefficients and shows the first result.
            PreencherCoef();
            Calcular();
        }

        void AtualizarSoVeiculo()
        {
            bool so = _soVeiculo.Checked;
            _cc.Enabled = _nOper.Enabled = !so;
            // Vehicle-only mode leaves CC at "0,00" and returns. Turning it off restores both
            // coefficients from the table, overwriting the CCD as well.
            if (so) { _cc.Text = "0,00"; return; }
            PreencherCoef();
        }

        void PreencherCoef()
        {
            // Returns quietly if nothing is selected. Setting Text raises TextChanged, so Calcular
            // runs once per field filled here.
            if (_eixos.SelectedItem is not int e) return;
            if (!Referencia.TryGetValue(e, out var c)) return;
            _ccd.Text = c.Ccd.ToString("0.0000", System.Globalization.CultureInfo.CurrentCulture);
            // In vehicle-only mode CC is disabled, so its zero is kept when the axle count
            // changes.
            if (_cc.Enabled)
                _cc.Text = c.Cc.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        }

        void Calcular()
        {
            // Text is parsed in the current culture, the same culture PreencherCoef formats with.
            // A disabled CC counts as 0 whatever its text says.
            decimal dist = Parse(_distancia.Text), ccd = Parse(_ccd.Text),
                    cc = _cc.Enabled ? Parse(_cc.Text) : 0M;
            int n = (int)_nOper.Value;
            decimal fretePorKm = dist * ccd;
            decimal adicional = cc * n;                      // carga/descarga
            // Example: 5 axles and 100 km give 100 × 5.0728 = 507.28, plus 517.20 × 1 = 517.20,
            // for a floor of 1,024.48.
            decimal minimo = fretePorKm + adicional;
            _resultado.Text = minimo.ToString("C2", System.Globalization.CultureInfo.CurrentCulture);
            // The distance is shown rounded to whole km (N0), but the unrounded value is used in
            // the calculation.
            _detalhe.Text = $"{dist:N0} km × {ccd:N4} = {fretePorKm:C2}" +
                            (_cc.Enabled ? $"   +   {cc:C2} × {n} = {adicional:C2}" : "   (sem carga/descarga)");
        }

        /// <summary>
        /// NumberStyles.Any accepts currency symbols and group separators. Invalid or empty text
        /// yields 0 instead of an error.
        /// </summary>
        static decimal Parse(string s) =>
            decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var v) ? v : 0M;
    }
}
