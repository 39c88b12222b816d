/*
 * Stores CT-e records in the Ctes table through Dapper, with one connection per call. Listar reads
 * a lighter column set for listings, while ObterCompleto reads every column. The model, 67 or 57,
 * is not stored; it is derived from whether RemetenteNome starts with "CT-e OS", both in the
 * listing columns and in the model filter. MaiorNumero and ProximoNumero derive the next number
 * per series and environment from the stored rows.
 */
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

public sealed class CteRepositorio
{
    /// <summary>
    /// TemDadosJson is 1 only when DadosJson is neither null nor empty, so listings can show that
    /// flag without reading the JSON.
    /// </summary>
    private const string ColsLista = "Id, Numero, Serie, Chave, DataEmissao, TomadorNome, RemetenteNome, DestinatarioNome, DestinatarioDoc, MunicipioFim, UfFim, ValorPrestacao, ValorReceber, Situacao, CStat, Motivo, Protocolo, (CASE WHEN DadosJson IS NULL OR DadosJson='' THEN 0 ELSE 1 END) AS TemDadosJson, (CASE WHEN RemetenteNome LIKE 'CT-e OS%' THEN 67 ELSE 57 END) AS Modelo";

    public IReadOnlyList<CteArmazenado> Listar(string? filtro = null, int? ambiente = null)
        => Listar(filtro, ambiente, null);

    /// <summary>
    /// The conditions are joined with AND. A modelo other than 57 or 67, including null, adds no
    /// model condition.
    /// </summary>
    public IReadOnlyList<CteArmazenado> Listar(string? filtro, int? ambiente, int? modelo)
    {
        using var cn = Db.Abrir();
        string sql = $"SELECT {ColsLista}, Ambiente FROM Ctes";
        var cond = new System.Collections.Generic.List<string>();
        if (ambiente.HasValue) cond.Add("Ambiente=@amb");
        // These patterns must stay in step with the CASE in ColsLista, so a filtered row reports
        // the model it was filtered by.
        if (modelo == 67) cond.Add("RemetenteNome LIKE 'CT-e OS%'");
        else if (modelo == 57) cond.Add("RemetenteNome NOT LIKE 'CT-e OS%'");
        if (!string.IsNullOrWhiteSpace(filtro))
            cond.Add("(CAST(Numero AS TEXT) LIKE @f OR RemetenteNome LIKE @f OR DestinatarioNome LIKE @f OR TomadorNome LIKE @f OR Chave LIKE @f)");
        if (cond.Count > 0) sql += " WHERE " + string.Join(" AND ", cond);
        sql += " ORDER BY Numero DESC, Serie DESC";
        // Both parameters are always sent. When there is no filter, f becomes "%%" and amb becomes
        // 0, but neither is used because their conditions were not added.
        return cn.Query<CteArmazenado>(sql, new { amb = ambiente ?? 0, f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    public CteArmazenado? ObterCompleto(int id)
    {
        using var cn = Db.Abrir();
        return cn.QuerySingleOrDefault<CteArmazenado>("SELECT * FROM Ctes WHERE Id=@id", new { id });
    }

    public int MaiorNumero(int serie, int ambiente)
    {
        using var cn = Db.Abrir();
        // MAX yields NULL when the series has no rows in that environment, which becomes 0. So the
        // first number is 1, and a maximum of 41 gives ProximoNumero 42.
        return cn.ExecuteScalar<int?>("SELECT MAX(Numero) FROM Ctes WHERE Serie=@serie AND Ambiente=@ambiente",
                                      new { serie, ambiente }) ?? 0;
    }

    public int ProximoNumero(int serie, int ambiente) => MaiorNumero(serie, ambiente) + 1;

    public int Inserir(CteArmazenado c)
    {
        using var cn = Db.Abrir();
        // The Id comes from last_insert_rowid on the same connection as the insert.
        return cn.ExecuteScalar<int>(@"
INSERT INTO Ctes (Numero, Serie, Chave, DataEmissao, TomadorNome, RemetenteNome, DestinatarioNome, DestinatarioDoc,
                  MunicipioFim, UfFim, ValorPrestacao, ValorReceber, Situacao, CStat, Motivo, Protocolo,
                  XmlAssinado, XmlAutorizado, DadosJson, Ambiente)
VALUES (@Numero, @Serie, @Chave, @DataEmissao, @TomadorNome, @RemetenteNome, @DestinatarioNome, @DestinatarioDoc,
        @MunicipioFim, @UfFim, @ValorPrestacao, @ValorReceber, @Situacao, @CStat, @Motivo, @Protocolo,
        @XmlAssinado, @XmlAutorizado, @DadosJson, @Ambiente);
SELECT last_insert_rowid();", c);
    }

    public void Atualizar(CteArmazenado c)
    {
        using var cn = Db.Abrir();
        cn.Execute(@"
UPDATE Ctes SET Numero=@Numero, Serie=@Serie, Chave=@Chave, DataEmissao=@DataEmissao, TomadorNome=@TomadorNome,
  RemetenteNome=@RemetenteNome, DestinatarioNome=@DestinatarioNome, DestinatarioDoc=@DestinatarioDoc,
  MunicipioFim=@MunicipioFim, UfFim=@UfFim, ValorPrestacao=@ValorPrestacao, ValorReceber=@ValorReceber,
  Situacao=@Situacao, CStat=@CStat, Motivo=@Motivo, Protocolo=@Protocolo,
  XmlAssinado=@XmlAssinado, XmlAutorizado=@XmlAutorizado, DadosJson=@DadosJson, Ambiente=@Ambiente
WHERE Id=@Id;", c);
    }

    public int ReclassificarAmbienteAcimaDe(int acimaDe, int ambiente)
    {
        using var cn = Db.Abrir();
        // Only Numero is compared, across every series and any current environment. With acimaDe
        // 100, rows numbered 101 and up are changed. The count of changed rows is returned.
        return cn.Execute("UPDATE Ctes SET Ambiente=@ambiente WHERE Numero > @acimaDe", new { ambiente, acimaDe });
    }

    public void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Ctes WHERE Id=@id", new { id });
    }
}
