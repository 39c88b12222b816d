/*
 * Persists MDF-e manifests in the Mdfes table with Dapper, and each call opens and disposes its
 * own connection from Db.Abrir. Besides listing, full reads, inserts, updates and deletes, it
 * works out the next manifest number for each series and ambiente from the stored maximum. It also
 * collects the CT-e keys already carried by authorized or closed manifests by scanning their
 * stored XML.
 */
using System.Text.RegularExpressions;
using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

/// <summary>Repositório dos manifestos (MDF-e) emitidos.</summary>
public sealed class MdfeRepositorio
{
    private const string ColsLista = "Id, Numero, Serie, Chave, DataEmissao, UfIni, UfFim, Placa, Condutor, QtdCte, QtdNfe, ValorCarga, PesoKg, Situacao, CStat, Motivo, Protocolo, Encerrado, Ambiente";

    /// <summary>Manifestos recentes, com filtro opcional (número, placa, chave ou condutor).</summary>
    public IReadOnlyList<MdfeArmazenado> Listar(string? filtro = null, int? ambiente = null)
    {
        using var conn = Db.Abrir();
        var sql = "SELECT " + ColsLista + " FROM Mdfes";
        var cond = new List<string>();
        if (ambiente is int) cond.Add("Ambiente=@amb");
        // Numero is cast to text so a partial number also matches: a filtro of "12" finds
        // manifests 12, 112 and 1203.
        if (!string.IsNullOrWhiteSpace(filtro)) cond.Add("(CAST(Numero AS TEXT) LIKE @f OR Placa LIKE @f OR Chave LIKE @f OR Condutor LIKE @f)");
        if (cond.Count > 0) sql += " WHERE " + string.Join(" AND ", cond);
        // Highest numbers come first; when two series hold the same number, the higher series is
        // listed first.
        sql += " ORDER BY Numero DESC, Serie DESC";
        return conn.Query<MdfeArmazenado>(sql, new { amb = ambiente.GetValueOrDefault(), f = "%" + filtro?.Trim() + "%" }).AsList();
    }

    public MdfeArmazenado? ObterCompleto(int id)
    {
        using var conn = Db.Abrir();
        return conn.QuerySingleOrDefault<MdfeArmazenado>("SELECT * FROM Mdfes WHERE Id=@id", new { id });
    }

    /// <summary>Maior número emitido na série e ambiente (0 se ainda não há manifesto).</summary>
    public int MaiorNumero(int serie, int ambiente)
    {
        using var conn = Db.Abrir();
        // MAX over no rows gives NULL, which int? reads as null and turns into 0. An empty series
        // therefore yields 0, and ProximoNumero starts at 1.
        return conn.ExecuteScalar<int?>(
            "SELECT MAX(Numero) FROM Mdfes WHERE Serie=@serie AND Ambiente=@ambiente", new { serie, ambiente }) ?? 0;
    }

    /// <summary>Próximo número de manifesto na série, por ambiente.</summary>
    public int ProximoNumero(int serie, int ambiente) => MaiorNumero(serie, ambiente) + 1;

    public int Inserir(MdfeArmazenado m)
    {
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<int>(@"
INSERT INTO Mdfes (Numero, Serie, Chave, DataEmissao, UfIni, UfFim, Placa, Condutor, QtdCte, QtdNfe,
                   ValorCarga, PesoKg, Situacao, CStat, Motivo, Protocolo, Encerrado, XmlAssinado, XmlAutorizado, Ambiente, DadosJson)
VALUES (@Numero, @Serie, @Chave, @DataEmissao, @UfIni, @UfFim, @Placa, @Condutor, @QtdCte, @QtdNfe,
        @ValorCarga, @PesoKg, @Situacao, @CStat, @Motivo, @Protocolo, @Encerrado, @XmlAssinado, @XmlAutorizado, @Ambiente, @DadosJson);
SELECT last_insert_rowid();", m);
    }

    public void Atualizar(MdfeArmazenado m)
    {
        using var conn = Db.Abrir();
        conn.Execute(@"
UPDATE Mdfes SET Numero=@Numero, Serie=@Serie, Chave=@Chave, DataEmissao=@DataEmissao, UfIni=@UfIni, UfFim=@UfFim,
  Placa=@Placa, Condutor=@Condutor, QtdCte=@QtdCte, QtdNfe=@QtdNfe, ValorCarga=@ValorCarga, PesoKg=@PesoKg,
  Situacao=@Situacao, CStat=@CStat, Motivo=@Motivo, Protocolo=@Protocolo, Encerrado=@Encerrado,
  XmlAssinado=@XmlAssinado, XmlAutorizado=@XmlAutorizado, Ambiente=@Ambiente, DadosJson=@DadosJson WHERE Id=@Id;", m);
    }

    public void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Mdfes WHERE Id=@id", new { id });
    }

    /// <summary>Chaves de CT-e (44 dígitos) já incluídas em algum MDF-e autorizado/encerrado do ambiente.</summary>
    public HashSet<string> ChavesCteVinculadas(int ambiente)
    {
        using var conn = Db.Abrir();
        // Only rows whose Situacao is 'Autorizado' or 'Encerrado' and whose XmlAutorizado is not
        // empty are scanned. In SQL, a NULL XmlAutorizado also fails the <> test.
        var xmls = conn.Query<string>(
            "SELECT XmlAutorizado FROM Mdfes WHERE Ambiente=@a AND Situacao IN ('Autorizado','Encerrado') AND XmlAutorizado <> ''", new { a = ambiente });
        var set = new HashSet<string>();
        // The regex takes only chCTe elements holding exactly 44 digits. The HashSet keeps each
        // key once, even if it appears in several manifests, and a null XML is scanned as an empty
        // string.
        foreach (var x in xmls)
            foreach (Match mt in Regex.Matches(x ?? "", "<chCTe>(\\d{44})</chCTe>"))
                set.Add(mt.Groups[1].Value);
        return set;
    }
}
