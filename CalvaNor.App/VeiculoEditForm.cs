using System.Globalization;
using CalvaNor.App.Ui;
using CalvaNor.Core.Models;

namespace CalvaNor.App;

/// <summary>Edição de um veículo (placa, UF, RENAVAM, rodado, carroceria, tara e capacidades); quem chama grava.</summary>
public sealed class VeiculoEditForm : JanelaBase
{
    public Veiculo Veiculo { get; }
    private readonly TextBox _placa = new() { Width = 120, CharacterCasing = CharacterCasing.Upper, MaxLength = 8 };
    private readonly ComboBox _uf = new() { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _renavam = new() { Width = 160, MaxLength = 11 };
    private readonly TextBox _descricao = new() { Width = 300 };
    private readonly ComboBox _rodado = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _carroceria = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _tara = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _capKg = new() { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _capM3 = new() { Width = 100, TextAlign = HorizontalAlignment.Right };

    public VeiculoEditForm(Veiculo v)
    {
        Veiculo = v;
        Text = v.Id == 0 ? "Novo Veículo" : "Alterar Veículo";
        Width = 520; Height = 500;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        BackColor = Color.White;

        _uf.Items.AddRange(ListaUi.Ufs);
        _rodado.Items.AddRange(Veiculo.Rodados.Select(r => (object)$"{r.Key} - {r.Value}").ToArray());
        _carroceria.Items.AddRange(Veiculo.Carrocerias.Select(c => (object)$"{c.Key} - {c.Value}").ToArray());

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 16, 16, 8) };
        var grade = new ListaUi.Grade(corpo);
        grade.LinhaLonga("Placa:", _placa);
        grade.LinhaLonga("UF:", _uf);
        grade.LinhaLonga("RENAVAM:", _renavam);
        grade.LinhaLonga("Descrição:", _descricao);
        grade.LinhaLonga("Rodado:", _rodado);
        grade.LinhaLonga("Carroceria:", _carroceria);
        grade.LinhaLonga("Tara (kg):", _tara);
        grade.LinhaLonga("Capacidade (kg):", _capKg);
        grade.LinhaLonga("Capacidade (m³):", _capM3);
        Controls.Add(corpo);
        Controls.Add(ListaUi.RodapeGravar(Gravar));

        _placa.Text = v.Placa;
        _uf.SelectedItem = v.Uf;
        _renavam.Text = v.Renavam;
        _descricao.Text = v.Descricao;
        _rodado.SelectedIndex = Veiculo.Rodados.Keys.ToList().IndexOf(v.TipoRodado);
        _carroceria.SelectedIndex = Veiculo.Carrocerias.Keys.ToList().IndexOf(v.TipoCarroceria);
        _tara.Text = v.Tara.ToString(); _capKg.Text = v.CapacidadeKg.ToString(); _capM3.Text = v.CapacidadeM3.ToString();
    }

    private void Gravar()
    {
        // Placa guardada sem traço nem espaço (ABC1D23); placa e UF vão no MDF-e.
        var placa = new string(_placa.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (placa.Length == 0) { Aviso("Informe a placa.", _placa); return; }
        if (_uf.SelectedItem is not string uf) { Aviso("Informe a UF do veículo.", _uf); return; }
        Veiculo.Placa = placa;
        Veiculo.Uf = uf;
        Veiculo.Renavam = new string(_renavam.Text.Where(char.IsDigit).ToArray());
        Veiculo.Descricao = _descricao.Text.Trim();
        if (_rodado.SelectedIndex >= 0) Veiculo.TipoRodado = Veiculo.Rodados.Keys.ElementAt(_rodado.SelectedIndex);
        if (_carroceria.SelectedIndex >= 0) Veiculo.TipoCarroceria = Veiculo.Carrocerias.Keys.ElementAt(_carroceria.SelectedIndex);
        Veiculo.Tara = Inteiro(_tara.Text);
        Veiculo.CapacidadeKg = Inteiro(_capKg.Text);
        Veiculo.CapacidadeM3 = Inteiro(_capM3.Text);
        DialogResult = DialogResult.OK; Close();
    }

    private void Aviso(string msg, Control foco)
    {
        MessageBox.Show(this, msg, "Veículo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        foco.Focus();
    }

    private static int Inteiro(string s)
        => int.TryParse(s.Replace(".", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
