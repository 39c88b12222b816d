/*
 * Reads and writes rows of the DistribuicaoDocs table through Dapper, and each call opens its own
 * connection from Db.Abrir and disposes it on return. Listar builds its SQL from optional
 * conditions and returns only summary columns, while ObterCompleto fetches every column of one
 * row. ExisteNsu lets a caller check whether an Nsu is already stored for an ambiente before
 * calling Inserir.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

/// <summary>Repositório da Consulta Destinadas (DistribuicaoDocs).</summary>
public sealed class DistribuicaoRepositorio
{
    /// <summary>
    /// Leaves out Xml so list queries stay light; ObterCompleto reads every column, including Xml.
    /// </summary>
    private const string ColsLista = "Id, Nsu, Tipo, Chave, Emitente, Valor, DataDoc, Resumo, Ambiente";

    /// <summary>Documentos recebidos, recentes primeiro, com filtro opcional.</summary>
    public IReadOnlyList<DistribuicaoDoc> Listar(string? filtro = null, int? ambiente = null)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT " + ColsLista + " FROM DistribuicaoDocs";
        var cond = new List<string>();
        if (ambiente is int) cond.Add("Ambiente=@amb");
        if (!string.IsNullOrWhiteSpace(filtro)) cond.Add("(Chave LIKE @f OR Emitente LIKE @f OR Tipo LIKE @f OR Resumo LIKE @f)");
        if (cond.Count > 0) sql += " WHERE " + string.Join(" AND ", cond);
        // Nsu is cast to a number for sorting, so "100" comes before "99" here, where text order
        // would put "99" first.
        sql += " ORDER BY CAST(Nsu AS INTEGER) DESC";
        return conn.Query<DistribuicaoDoc>(sql, new { amb = ambiente.GetValueOrDefault(), f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    public DistribuicaoDoc? ObterCompleto(int id)
    {
        using var conn = Db.Abrir();
        return conn.QuerySingleOrDefault<DistribuicaoDoc>("SELECT * FROM DistribuicaoDocs WHERE Id=@id", new { id });
    }

    public bool ExisteNsu(string nsu, int ambiente)
    {
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM DistribuicaoDocs WHERE Nsu=@nsu AND Ambiente=@amb", new { nsu, amb = ambiente }) > 0;
    }

    public void Inserir(DistribuicaoDoc d)
    {
        using var conn = Db.Abrir();
        conn.Execute(@"
INSERT INTO DistribuicaoDocs (Nsu, Tipo, Chave, Emitente, Valor, DataDoc, Resumo, Xml, Ambiente)
VALUES (@Nsu, @Tipo, @Chave, @Emitente, @Valor, @DataDoc, @Resumo, @Xml, @Ambiente);", d);
    }
}
