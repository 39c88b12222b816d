/*
 * Stores GNRE guide records in the Gnres table with Dapper, and each method opens and disposes its
 * own connection from Db.Abrir. Listar returns a lighter column set, filtered and newest first,
 * and ObterCompleto loads one full row with its stored XMLs, PDF and JSON. Inserir returns the new
 * Id, and Atualizar and Excluir later use that Id to address the row.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

/// <summary>Repositório das guias GNRE emitidas.</summary>
public sealed class GnreRepositorio
{
    /// <summary>
    /// Omits Motivo, LinhaDigitavel, CodigoBarras, the XML columns, PdfBase64 and DadosJson, so
    /// list rows come back without those heavy fields.
    /// </summary>
    private const string ColsLista = "Id, UfFavorecida, Receita, ReceitaDescricao, Valor, DataEmissao, DataVencimento, Situacao, Recibo, NumeroControle, DocOrigem, CteChave, Ambiente";

    /// <summary>Guias recentes, com filtro opcional por UF da guia, código de receita, descrição, documento de origem ou número de controle.</summary>
    public IReadOnlyList<GnreArmazenado> Listar(string? filtro = null, int? ambiente = null)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT " + ColsLista + " FROM Gnres";
        var cond = new List<string>();
        // Conditions are joined with AND, so ambiente and filtro narrow the result together; with
        // neither, every guide is returned.
        if (ambiente is int) cond.Add("Ambiente=@amb");
        if (!string.IsNullOrWhiteSpace(filtro)) cond.Add("(UfFavorecida LIKE @f OR Receita LIKE @f OR ReceitaDescricao LIKE @f OR DocOrigem LIKE @f OR NumeroControle LIKE @f)");
        if (cond.Count > 0) sql += " WHERE " + string.Join(" AND ", cond);
        sql += " ORDER BY Id DESC";
        // Both parameters are always sent: with no ambiente, amb is 0, and with no filtro, f is
        // "%%". Neither reaches the SQL unless its condition was added. A filtro of " MG "
        // searches "%MG%".
        return conn.Query<GnreArmazenado>(sql, new { amb = ambiente.GetValueOrDefault(), f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    /// <summary>Registro completo (com XMLs), para republicar.</summary>
    public GnreArmazenado? ObterCompleto(int id)
    {
        using var conn = Db.Abrir();
        return conn.QuerySingleOrDefault<GnreArmazenado>("SELECT * FROM Gnres WHERE Id=@id", new { id });
    }

    public int Inserir(GnreArmazenado g)
    {
        using var conn = Db.Abrir();
        // last_insert_rowid() runs on the same connection right after the INSERT, so it gives the
        // Id that ExecuteScalar returns.
        return conn.ExecuteScalar<int>(@"
INSERT INTO Gnres (UfFavorecida, Receita, ReceitaDescricao, Valor, DataEmissao, DataVencimento,
                   Situacao, Motivo, Recibo, NumeroControle, LinhaDigitavel, CodigoBarras,
                   DocOrigem, CteChave, Ambiente, XmlEnviado, XmlRetorno, PdfBase64, DadosJson)
VALUES (@UfFavorecida, @Receita, @ReceitaDescricao, @Valor, @DataEmissao, @DataVencimento,
        @Situacao, @Motivo, @Recibo, @NumeroControle, @LinhaDigitavel, @CodigoBarras,
        @DocOrigem, @CteChave, @Ambiente, @XmlEnviado, @XmlRetorno, @PdfBase64, @DadosJson);
SELECT last_insert_rowid();", g);
    }

    public void Atualizar(GnreArmazenado g)
    {
        using var conn = Db.Abrir();
        conn.Execute(@"
UPDATE Gnres SET UfFavorecida=@UfFavorecida, Receita=@Receita, ReceitaDescricao=@ReceitaDescricao,
  Valor=@Valor, DataEmissao=@DataEmissao, DataVencimento=@DataVencimento, Situacao=@Situacao, Motivo=@Motivo,
  Recibo=@Recibo, NumeroControle=@NumeroControle, LinhaDigitavel=@LinhaDigitavel, CodigoBarras=@CodigoBarras,
  DocOrigem=@DocOrigem, CteChave=@CteChave, Ambiente=@Ambiente, XmlEnviado=@XmlEnviado, XmlRetorno=@XmlRetorno,
  PdfBase64=@PdfBase64, DadosJson=@DadosJson WHERE Id=@Id;", g);
    }

    public void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Gnres WHERE Id=@id", new { id });
    }
}
