/*
 * Reads and writes the Motoristas table with Dapper. Every method takes its own object from
 * Db.Abrir, runs one SQL statement and disposes that object on return, so no state is kept between
 * calls.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

public sealed class MotoristaRepositorio
{
    /// <summary>Todos os motoristas por nome; o filtro procura no nome e no CPF.</summary>
    public IReadOnlyList<Motorista> Listar(string? filtro = null)
    {
        using var cn = Db.Abrir();
        string sql = "SELECT Id, Nome, Cpf, Telefone FROM Motoristas";
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " WHERE Nome LIKE @f OR Cpf LIKE @f";
        sql += " ORDER BY Nome COLLATE NOCASE";
        // With the filter " 123 ", the parameter becomes "%123%" and matches anywhere in Nome or
        // Cpf. Any % or _ typed by the user also acts as a wildcard. With no filter, the parameter
        // is still sent, but the SQL never uses @f.
        return cn.Query<Motorista>(sql, new { f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    public Motorista? ObterPorId(int id)
    {
        using var cn = Db.Abrir();
        return cn.QuerySingleOrDefault<Motorista>("SELECT Id, Nome, Cpf, Telefone FROM Motoristas WHERE Id = @id", new { id });
    }

    public int Inserir(Motorista m)
    {
        using var cn = Db.Abrir();
        // Id is not inserted. last_insert_rowid() runs in the same batch and returns the new row's
        // Id as the result.
        return cn.ExecuteScalar<int>(@"
INSERT INTO Motoristas (Nome, Cpf, Telefone) VALUES (@Nome, @Cpf, @Telefone);
SELECT last_insert_rowid();", m);
    }

    public void Atualizar(Motorista m)
    {
        using var cn = Db.Abrir();
        cn.Execute("UPDATE Motoristas SET Nome=@Nome, Cpf=@Cpf, Telefone=@Telefone WHERE Id=@Id;", m);
    }

    public void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Motoristas WHERE Id = @id", new { id });
    }
}
