/*
 * Modal dialog that gathers one or more corrections for a correction letter event, along with the
 * sequence number it was opened with. The constructor builds the group and field pickers, the
 * value box and a grid bound through a BindingSource to the private row list. Adicionar and
 * Remover change that list and then call ResetBindings so the grid reloads it. Confirmar closes
 * with OK only when at least one row exists, and Correcoes exposes the stored Correcao values.
 */
using CalvaNor.App.Ui;
using CalvaNor.Core.Fiscal;

namespace CalvaNor.App;

/// <summary>
/// Nova CCe: uma ou mais correções (grupo e campo do <see cref="CorrecaoCatalogo"/> com o valor
/// correto digitado) e o número de sequência do evento. A grade mostra os rótulos; a correção leva o grupo
/// e a tag do leiaute.
/// </summary>
public sealed class NovaCorrecaoForm : JanelaBase
{
    /// <summary>
    /// Grid row that keeps the display labels apart from the Correcao, which may carry the layout
    /// group and tag instead. The duplicate check and the grid columns both use these labels.
    /// </summary>
    private sealed record Linha(string Grupo, string Campo, Correcao Correcao)
    {
        /// <summary>
        /// Exposed so the third grid column can bind to the correction's value by property name.
        /// </summary>
        public string Valor => Correcao.Valor;
    }

    private readonly List<Linha> _correcoes = new();
    private readonly BindingSource _fonte = new();
    private readonly ComboBox _grupo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ComboBox _campo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly TextBox _valor = new() { Width = 460 };
    private readonly DataGridView _grid;

    /// <summary>
    /// Builds a new list on each read, so later edits in the dialog do not reach a list already
    /// returned.
    /// </summary>
    public IReadOnlyList<Correcao> Correcoes => _correcoes.Select(l => l.Correcao).ToList();
    public int NSequencia { get; }

    public NovaCorrecaoForm(int nSequencia)
    {
        NSequencia = nSequencia;
        Text = $"Nova Carta de Correção — sequência {nSequencia}";
        Width = 640; Height = 540;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        var corpo = new Panel { Dock = DockStyle.Top, Height = 176, Padding = new Padding(18, 10, 18, 0) };
        void Rotulo(string t, int x, int y) => corpo.Controls.Add(new Label
        {
            Text = t, AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = UiTheme.TextoSec
        });
        Rotulo("Grupo", 18, 10);
        Rotulo("Campo", 318, 10);
        corpo.Controls.Add(new CampoHost(_grupo, 290, 30) { Location = new Point(18, 30) });
        corpo.Controls.Add(new CampoHost(_campo, 290, 30) { Location = new Point(318, 30) });
        Rotulo("Valor correto", 18, 70);
        corpo.Controls.Add(new CampoHost(_valor, 472, 30) { Location = new Point(18, 90) });
        var adicionar = UsuariosForm.Btn("Adicionar", Glyph.Novo, (_, _) => Adicionar(), true);
        adicionar.Location = new Point(500, 88);
        var remover = UsuariosForm.Btn("Remover", Glyph.Excluir, (_, _) => Remover());
        remover.Location = new Point(18, 134);
        corpo.Controls.AddRange([adicionar, remover]);

        _grid = ListaUi.Grid();
        ListaUi.Col(_grid, nameof(Linha.Grupo), "Grupo", 190);
        ListaUi.Col(_grid, nameof(Linha.Campo), "Campo", 170);
        ListaUi.ColEstica(_grid, nameof(Linha.Valor), "Valor correto", 160);
        // A plain List raises no change notifications, which is why every change to it is followed
        // by ResetBindings.
        _fonte.DataSource = _correcoes;
        _grid.DataSource = _fonte;
        var lista = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 4, 18, 8) };
        lista.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.GridHeader };
        var transmitir = UsuariosForm.Btn("Gravar e Transmitir", Glyph.Enviar, (_, _) => Confirmar(), true);
        var cancelar = UsuariosForm.Btn("Cancelar", Glyph.Cancelar, (_, _) => { });
        cancelar.DialogResult = DialogResult.Cancel;
        transmitir.Location = new Point(18, 11);
        cancelar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Recomputed on every resize so the cancel button stays 18 pixels from the footer's right
        // edge.
        rodape.Resize += (_, _) => cancelar.Location = new Point(rodape.Width - cancelar.Width - 18, 11);
        rodape.Controls.AddRange([transmitir, cancelar]);
        CancelButton = cancelar;

        // Added first, the Fill panel is docked last and gets only the space left by the header,
        // body and footer docked around it.
        Controls.Add(lista);
        Controls.Add(corpo);
        Controls.Add(rodape);
        Controls.Add(new CabecalhoForm("Nova Carta de Correção",
            "Corrija tudo de uma vez: a última CCe substitui as anteriores") { Padding = new Padding(0) });

        _grupo.Items.AddRange(CorrecaoCatalogo.Grupos.Cast<object>().ToArray());
        _grupo.SelectedIndexChanged += (_, _) =>
        {
            _campo.Items.Clear();
            if (_grupo.SelectedItem is CorrecaoCatalogo.Grupo g) _campo.Items.AddRange(g.Campos.Cast<object>().ToArray());
            if (_campo.Items.Count > 0) _campo.SelectedIndex = 0;
        };
        // Setting index 0 fires the handler above, so the field list is filled when the dialog
        // opens; this requires the catalog to have at least one group.
        _grupo.SelectedIndex = 0;
    }

    private void Adicionar()
    {
        var valor = _valor.Text.Trim();
        if (_grupo.SelectedItem is not CorrecaoCatalogo.Grupo g || _campo.SelectedItem is not CorrecaoCatalogo.Campo campo)
        { ListaUi.Aviso(this, "Escolha o grupo e o campo a corrigir."); return; }
        if (valor.Length == 0) { ListaUi.Aviso(this, "Digite o valor correto."); _valor.Focus(); return; }
        // O mesmo campo duas vezes na mesma carta fica com o último valor digitado.
        _correcoes.RemoveAll(c => c.Grupo == g.Nome && c.Campo == campo.Nome);
        // An empty Tag means the field has no layout tag, so the correction falls back to the
        // group and field display names.
        var correcao = campo.Tag.Length > 0 ? new Correcao(campo.GrupoLeiaute, campo.Tag, valor) : new Correcao(g.Nome, campo.Nome, valor);
        _correcoes.Add(new Linha(g.Nome, campo.Nome, correcao));
        _fonte.ResetBindings(false);
        _valor.Clear();
    }

    private void Remover()
    {
        // Does nothing when no row is current.
        if (_grid.CurrentRow?.DataBoundItem is not Linha c) return;
        _correcoes.Remove(c);
        _fonte.ResetBindings(false);
    }

    private void Confirmar()
    {
        // Only this path sets OK; the cancel button closes with Cancel and skips the check.
        if (_correcoes.Count == 0) { ListaUi.Aviso(this, "Adicione ao menos uma correção."); return; }
        DialogResult = DialogResult.OK;
        Close();
    }
}
