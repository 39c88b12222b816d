using System.Globalization;
using CalvaNor.Core.Utils;

namespace CalvaNor.App.Ui;

/// <summary>
/// Moldura dos campos: caixa branca de cantos arredondados com o controle centralizado dentro
/// (a borda fica azul enquanto o campo tem o foco).
/// </summary>
internal sealed class CampoHost : Panel
{
    private readonly Control _campo;

    public CampoHost(Control campo, int w, int h = 30)
    {
        _campo = campo;
        Size = new Size(w, h);
        DoubleBuffered = true;
        BackColor = UiTheme.Card;
        if (campo is TextBoxBase { Multiline: false } t) t.BorderStyle = BorderStyle.None;
        if (campo is UpDownBase u) u.BorderStyle = BorderStyle.None;
        campo.Dock = DockStyle.None;
        campo.GotFocus += (_, _) => Invalidate();
        campo.LostFocus += (_, _) => Invalidate();
        Controls.Add(campo);
        Posicionar();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Posicionar();
    }

    private void Posicionar()
    {
        int margem = _campo is TextBoxBase or UpDownBase ? 8 : 2;
        _campo.SetBounds(margem, Math.Max(0, (Height - _campo.Height) / 2), Math.Max(10, Width - 2 * margem), _campo.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using (var fundo = new SolidBrush(Parent?.BackColor ?? UiTheme.Card)) e.Graphics.FillRectangle(fundo, ClientRectangle);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = UiTheme.Arredondado(new Rectangle(0, 0, Width - 1, Height - 1), 6);
        using var branco = new SolidBrush(_campo.Enabled ? UiTheme.Card : UiTheme.GridHeader);
        using var borda = new Pen(_campo.Focused ? UiTheme.Accent : UiTheme.Borda);
        e.Graphics.FillPath(branco, path);
        e.Graphics.DrawPath(borda, path);
    }
}

/// <summary>Valor em reais (pt-BR, duas casas), alinhado à direita; formata ao sair do campo.</summary>
internal sealed class CampoMoeda : TextBox
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public CampoMoeda()
    {
        TextAlign = HorizontalAlignment.Right;
        KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar is not (',' or '.');
        Leave += (_, _) => { if (Text.Trim().Length > 0) Valor = Valor; };
    }

    /// <summary>"1.234,56" é 1234,56; texto vazio ou inválido é zero.</summary>
    public decimal Valor
    {
        get => decimal.TryParse(Text, NumberStyles.Number, PtBr, out var v) ? v : 0m;
        set => Text = value.ToString("N2", PtBr);
    }
}

/// <summary>Só dígitos (e uma vírgula, com <see cref="PermitirDecimal"/>).</summary>
internal sealed class CampoDigitos : TextBox
{
    public bool PermitirDecimal { get; init; }

    public CampoDigitos()
    {
        KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)
            && !(PermitirDecimal && e.KeyChar == ',' && !Text.Contains(','));
    }
}

/// <summary>CPF ou CNPJ (inclusive o alfanumérico); mostra a máscara ao sair do campo.</summary>
internal sealed class CampoCpfCnpj : TextBox
{
    public CampoCpfCnpj()
    {
        CharacterCasing = CharacterCasing.Upper;
        Leave += (_, _) => Text = Documentos.FormatarCpfCnpj(Text);
    }

    /// <summary>O documento sem máscara, como <see cref="Documentos.Normalizar"/>.</summary>
    public string Documento => Documentos.Normalizar(Text);
}

/// <summary>CNPJ com máscara ao sair do campo.</summary>
internal sealed class CampoCnpj : TextBox
{
    public CampoCnpj() => Leave += (_, _) => Text = Documentos.FormatarCnpj(Text);

    /// <summary>Só os dígitos, como <see cref="Documentos.SoDigitos"/>.</summary>
    public string Documento => Documentos.SoDigitos(Text);
}

/// <summary>Atalhos dos campos de cadastro.</summary>
internal static class Campo
{
    /// <summary>Abre no navegador a consulta pública do RNTRC/CIOT da ANTT.</summary>
    public static void AbrirConsultaAntt()
    {
        try
        {
            PdfUtil.Abrir("https://consultapublica.antt.gov.br/Site/ConsultaRNTRC.aspx");
        }
        catch { /* sem navegador: nada a abrir */ }
    }
}
