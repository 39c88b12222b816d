namespace CalvaNor.App;

/// <summary>Base das janelas do CalvaNor: abre com a fonte e o fundo do tema, que cada tela pode trocar.</summary>
public class JanelaBase : Form
{
    public JanelaBase()
    {
        Font = Ui.UiTheme.FonteBase;
        BackColor = Ui.UiTheme.Card;
    }
}
