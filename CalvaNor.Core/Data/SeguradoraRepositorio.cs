/*
 * Does list, insert, update and delete on the Seguradoras table through Dapper. Each call gets and
 * disposes its own object from Db.Abrir, and the shared Colunas constant fixes which fields Listar
 * fills.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

public sealed class SeguradoraRepositorio
{
    private const string Colunas = "Id, Nome, Cnpj, Apolice, Descricao";

    public IReadOnlyList<Seguradora> Listar(string? filtro = null)
    {
        using var cn = Db.Abrir();
        string sql = $"SELECT {Colunas} FROM Seguradoras";
        // The parameter object exists only when a filter is given. Without one, the query runs
        // with no parameters at all.
        object? p = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            sql += " WHERE Nome LIKE @f OR Cnpj LIKE @f OR Apolice LIKE @f OR Descricao LIKE @f";
            p = new { f = "%" + filtro.Trim() + "%" };
        }
        sql += " ORDER BY Nome COLLATE NOCASE";
        return cn.Query<Seguradora>(sql, p).AsList();
    }

    public int Inserir(Seguradora s)
    {
        using var cn = Db.Abrir();
        // Id is left out of the insert; last_insert_rowid() hands back the generated Id.
        return cn.ExecuteScalar<int>(@"
INSERT INTO Seguradoras (Nome, Cnpj, Apolice, Descricao) VALUES (@Nome, @Cnpj, @Apolice, @Descricao);
SELECT last_insert_rowid();", s);
    }

    public void Atualizar(Seguradora s)
    {
        using var cn = Db.Abrir();
        // If no row has this Id, nothing changes and no error is raised.
        cn.Execute("UPDATE Seguradoras SET Nome=@Nome, Cnpj=@Cnpj, Apolice=@Apolice, Descricao=@Descricao WHERE Id=@Id;", s);
    }

    public void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Seguradoras WHERE Id = @id", new { id });
    }
}
