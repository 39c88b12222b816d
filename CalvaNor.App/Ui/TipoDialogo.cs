/*
 * Enumerates four dialog kinds, with implicit values 0 to 3 in declared order.
 */
namespace CalvaNor.App.Ui;

public enum TipoDialogo
{
    Erro,
    Aviso,
    Sucesso,
    Info
}
