namespace System.Text.RegularExpressions;

/// <summary>No net48 MatchCollection não é IEnumerable&lt;Match&gt;: o LINQ direto sobre ela
/// (CteErros.FormatarChaves44, NfeChave.DadosDePdf) passa por aqui.</summary>
internal static class MatchCollectionLinq
{
    public static IEnumerable<T> Select<T>(this MatchCollection m, Func<Match, T> f) => m.Cast<Match>().Select(f);
}
