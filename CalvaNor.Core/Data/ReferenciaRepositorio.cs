using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

/// <summary>
/// Leituras das tabelas de referência embutidas no banco
/// (municípios IBGE, CFOPs, países, unidades e NCM).
/// </summary>
public sealed class ReferenciaRepositorio
{
    /// <summary>
    /// Busca municípios por nome. O filtro é normalizado (sem acento), divide em
    /// palavras (tudo obrigatório, ignorando "de/da/do...") e aceita plural:
    /// "OLIVEIRA FORT" acha "OLIVEIRA DOS FORTES". A ordem do resultado é
    /// priorizada: nome exato → começa com o termo → demais, em ordem alfabética.
    /// </summary>
    public IReadOnlyList<Municipio> Municipios(string? filtro = null, string? uf = null, int limite = 500)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT CodIbge, Nome, Uf FROM Municipios"
                  + (string.IsNullOrWhiteSpace(uf) ? "" : " WHERE Uf = @uf")
                  + " ORDER BY Nome COLLATE NOCASE";
        // Every town of the UF (or all towns) is loaded and filtered in memory; the limit is
        // applied only after ranking.
        var todos = conn.Query<Municipio>(sql, new { uf = uf?.Trim() });
        if (string.IsNullOrWhiteSpace(filtro))
            return todos.Take(limite).ToList();

        var alvo = Normalizar(filtro);
        // The whole normalized term still matches on its own; the word split is a second path, so
        // "SAO JOSE" matches both by substring and by word.
        var palavras = alvo.Split(new[] { ' ', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                           .Where(p => p is not ("DE" or "DA" or "DO" or "DOS" or "DAS" or "D" or "E"))
                           .Select(p => p.Length > 3 && p.EndsWith('S') ? p[..^1] : p)  // tolerância a plural
                           .ToArray();

        return todos.Select(m => new { M = m, N = Normalizar(m.Nome) })
            .Where(x => x.N.Contains(alvo)
                        || (palavras.Length > 0 && palavras.All(p => x.N.Contains(p))))
            .OrderBy(x => x.N == alvo ? 0 : (x.N.StartsWith(alvo) ? 1 : 2))
            .ThenBy(x => x.N, StringComparer.Ordinal)
            .Take(limite)
            .Select(x => x.M)
            .ToList();
    }

    /// <summary>Município pelo código IBGE (7 dígitos).</summary>
    public Municipio? MunicipioPorCodigo(string codIbge)
    {
        using var conn = Db.Abrir();
        return conn.QuerySingleOrDefault<Municipio>(
            "SELECT CodIbge, Nome, Uf FROM Municipios WHERE CodIbge=@c", new { c = codIbge });
    }

    public IReadOnlyList<Cfop> Cfops(string? filtro = null)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT Codigo, Descricao FROM Cfops";
        object? p = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            sql += " WHERE Codigo LIKE @f OR Descricao LIKE @f";
            p = new { f = "%" + filtro.Trim() + "%" };
        }
        sql += " ORDER BY Codigo";
        return conn.Query<Cfop>(sql, p).AsList();
    }

    /// <summary>CFOPs aplicáveis a CT-e de prestação de serviço de transporte.</summary>
    public IReadOnlyList<Cfop> CfopsTransporte()
    {
        using var conn = Db.Abrir();
        // Apenas CFOPs de SAÍDA (5/6/7) cuja descrição menciona transporte.
        var lista = conn.Query<Cfop>(
            "SELECT Codigo, Descricao FROM Cfops "
            + "WHERE Descricao LIKE '%transporte%' AND (Codigo LIKE '5%' OR Codigo LIKE '6%' "
            + "OR Codigo LIKE '7%') ORDER BY Codigo").AsList();
        // If the table has no matching rows, 5353 is returned so the form always has at least one
        // option.
        if (lista.Count == 0)
            lista.Add(new Cfop { Codigo = "5353",
                Descricao = "Prestação de serviço de transporte a estabelecimento comercial" });
        return lista;
    }

    public IReadOnlyList<Pais> Paises(string? filtro = null)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT Codigo, Nome FROM Paises";
        object? p = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            sql += " WHERE Nome LIKE @f OR Codigo LIKE @f";
            p = new { f = "%" + filtro.Trim() + "%" };
        }
        sql += " ORDER BY Nome COLLATE NOCASE";
        return conn.Query<Pais>(sql, p).AsList();
    }

    public IReadOnlyList<Unidade> Unidades()
    {
        using var conn = Db.Abrir();
        return conn.Query<Unidade>("SELECT Sigla, Descricao FROM Unidades ORDER BY Sigla").AsList();
    }

    /// <summary>Busca NCM por código (início) ou palavra-chave, sem acento.</summary>
    public IReadOnlyList<Ncm> Ncms(string? filtro = null, int limite = 300)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT Codigo, Descricao FROM Ncms";
        object? p = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var digitos = new string(filtro.Where(char.IsDigit).ToArray());
            // A code search starts only with two or more digits; one digit would match too many
            // codes, so it falls back to the text search.
            sql += digitos.Length >= 2
                ? " WHERE Codigo LIKE @d OR Busca LIKE @f"
                : " WHERE Busca LIKE @f";
            p = new { f = "%" + Normalizar(filtro) + "%", d = digitos + "%" };
        }
        // limite goes into the SQL text directly; as an int it can only add a number.
        sql += $" ORDER BY Codigo LIMIT {limite}";
        return conn.Query<Ncm>(sql, p).AsList();
    }

    static string Normalizar(string s)
    {
        // FormD splits accented letters into base letter plus mark, and dropping the marks turns
        // "São" into "SAO".
        var baseForm = (s ?? "").Trim().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in baseForm)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().ToUpperInvariant();
    }
}
