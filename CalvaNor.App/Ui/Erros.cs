using CalvaNor.Core.Fiscal;

namespace CalvaNor.App.Ui;

/// <summary>Erros mostrados ao usuário: exceções, rejeições da SEFAZ e eventos recusados, com a ajuda do CteErros.</summary>
internal static class Erros
{
    /// <summary>A mensagem da exceção; um erro de schema ganha a explicação do campo a corrigir.</summary>
    public static void Excecao(IWin32Window dono, string titulo, Exception ex)
    {
        var ajuda = CteErros.TraduzirSchema(ex.Message);
        var detalhe = ajuda is not null ? ajuda.Explicacao + "\n\n" + ajuda.Solucao : ex.InnerException?.Message ?? "";
        Dialogo.Mostrar(dono, TipoDialogo.Erro, titulo, ex.Message, detalhe);
    }

    /// <summary>Documento não autorizado: cStat, motivo, o que significa e como resolver.</summary>
    public static void Rejeicao(IWin32Window dono, string titulo, int cStat, string motivo)
        => Dialogo.Mostrar(dono, TipoDialogo.Erro, titulo, CteErros.Mensagem(cStat, motivo), "");

    /// <summary>
    /// Evento recusado. Quando a recusa aponta para o CT-e de Substituição (prazo ou carga que já
    /// circulou), oferece esse caminho: devolve true se o usuário escolher emiti-lo.
    /// </summary>
    public static bool EventoRejeitado(IWin32Window dono, string titulo, int cStat, string motivo)
    {
        var ajuda = CteErros.Para(cStat);
        var mensagem = $"cStat {cStat} — {CteErros.FormatarChaves44(motivo)}";
        var detalhe = ajuda is null ? "" : ajuda.Explicacao + "\n\n" + ajuda.Solucao;
        if (!CteErros.RecomendaSubstituicao(cStat, motivo))
        {
            Dialogo.Mostrar(dono, TipoDialogo.Erro, titulo, mensagem, detalhe);
            return false;
        }
        return Dialogo.Mostrar(dono, TipoDialogo.Erro, titulo, mensagem, detalhe,
            "O caminho nesse caso é o CT-e de Substituição.",
            ("Fechar", DialogResult.Cancel), ("Emitir CT-e de Substituição", DialogResult.Yes)) == DialogResult.Yes;
    }
}
