namespace CalvaNor.App.Ui;

/// <summary>Glifos da fonte Segoe MDL2 Assets usados nos botões, abas e menus.</summary>
internal static class Glyph
{
    public const string Ajuda = "\uE897";
    public const string Atualizar = "\uE72C";
    public const string Backup = "\uE753";
    public const string Caixa = "\uE7B8";
    public const string Calculadora = "\uE8EF";
    public const string Cancelar = "\uE711";
    public const string Check = "\uE73E";
    public const string Clientes = "\uE716";
    public const string Comprar = "\uE719";
    public const string Config = "\uE713";
    public const string Copiar = "\uE8C8";
    public const string Dinheiro = "\uE8C7";
    public const string Documento = "\uE8A5";
    public const string Editar = "\uE70F";
    public const string Email = "\uE715";
    public const string Enviar = "\uE724";
    public const string Excel = "\uE80A";
    public const string Excluir = "\uE74D";
    public const string Globo = "\uE774";
    public const string Importar = "\uE8B5";
    public const string Imposto = "\uE825";
    public const string Imprimir = "\uE749";
    public const string Local = "\uE707";
    public const string Manifesto = "\uE7C3";
    public const string Motorista = "\uE77B";
    public const string Novo = "\uE710";
    public const string Nuvem = "\uE753";
    public const string Pesquisar = "\uE721";
    public const string Relatorio = "\uE9F9";
    public const string Restaurar = "\uE777";
    public const string Sair = "\uE7E8";
    public const string Salvar = "\uE74E";
    public const string Veiculo = "\uE804";
    public const string Visualizar = "\uE890";
}
