/*
 * Stores Veiculo rows in the Veiculos table through Dapper. Listar and ObterPorId read through the
 * Colunas list, while Inserir and Atualizar write the same fields except Id. Each method gets and
 * disposes its own object from Db.Abrir.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

public sealed class VeiculoRepositorio
{
    /// <summary>
    /// Only the two reads use this list. A new column must be added here and also in both the
    /// INSERT and UPDATE statements, or it will be read but never saved, or saved but never read.
    /// </summary>
    private const string Colunas = "Id, Placa, Renavam, Uf, Tara, CapacidadeKg, CapacidadeM3, TipoRodado, TipoCarroceria, TipoProprietario, Rntrc, Descricao";

    /// <summary>Todos os veículos por placa; o filtro procura na placa, descrição e RENAVAM.</summary>
    public IReadOnlyList<Veiculo> Listar(string? filtro = null)
    {
        using var cn = Db.Abrir();
        string sql = $"SELECT {Colunas} FROM Veiculos";
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " WHERE Placa LIKE @f OR Descricao LIKE @f OR Renavam LIKE @f";
        sql += " ORDER BY Placa COLLATE NOCASE";
        // A filter of "abc" becomes "%abc%" in Placa, Descricao or Renavam. Sorting by Placa with
        // NOCASE ignores ASCII case.
        return cn.Query<Veiculo>(sql, new { f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    public Veiculo? ObterPorId(int id)
    {
        using var cn = Db.Abrir();
        // Returns null when no row has this Id.
        return cn.QuerySingleOrDefault<Veiculo>($"SELECT {Colunas} FROM Veiculos WHERE Id = @id", new { id });
    }

    public int Inserir(Veiculo v)
    {
        using var cn = Db.Abrir();
        // Id comes from the table; the scalar result is the new rowid.
        return cn.ExecuteScalar<int>(@"
INSERT INTO Veiculos (Placa, Renavam, Uf, Tara, CapacidadeKg, CapacidadeM3, TipoRodado, TipoCarroceria, TipoProprietario, Rntrc, Descricao)
VALUES (@Placa, @Renavam, @Uf, @Tara, @CapacidadeKg, @CapacidadeM3, @TipoRodado, @TipoCarroceria, @TipoProprietario, @Rntrc, @Descricao);
SELECT last_insert_rowid();", v);
    }

    public void Atualizar(Veiculo v)
    {
        using var cn = Db.Abrir();
        // Every field is overwritten, so the caller must pass a fully loaded Veiculo, not a
        // partial one.
        cn.Execute(@"
UPDATE Veiculos SET Placa=@Placa, Renavam=@Renavam, Uf=@Uf, Tara=@Tara, CapacidadeKg=@CapacidadeKg,
  CapacidadeM3=@CapacidadeM3, TipoRodado=@TipoRodado, TipoCarroceria=@TipoCarroceria,
  TipoProprietario=@TipoProprietario, Rntrc=@Rntrc, Descricao=@Descricao
WHERE Id=@Id;", v);
    }

    public void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Veiculos WHERE Id = @id", new { id });
    }
}
