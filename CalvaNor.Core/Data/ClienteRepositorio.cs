/*
 * Reads and writes client records in the Clientes table through Dapper, opening a new connection
 * from Db.Abrir for each call and closing it when the call returns. Listar is the base read: it
 * can filter with LIKE in SQL. Buscar and ObterPorDocumento instead load every row through Listar
 * and match in memory, comparing uppercase accent-free text and documents passed through
 * Documentos.Normalizar. Inserir returns the Id that the database assigns.
 */
using Dapper;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Data;

public sealed class ClienteRepositorio
{
    /// <summary>Listagem agressiva: várias palavras, sem acento/caixa, + doc + fantasia + município.</summary>
    public IReadOnlyList<Cliente> Buscar(string termo, int limite = 30)
    {
        // Every call loads the whole table, and the limit is applied only after filtering and
        // sorting in memory.
        var todos = Listar();
        // With a blank term there is no matching: tomadores come first, then razão social in
        // current-culture, case-insensitive order.
        if (string.IsNullOrWhiteSpace(termo))
            return todos.OrderByDescending(c => c.EhTomador)
                        .ThenBy(c => c.RazaoSocial, StringComparer.CurrentCultureIgnoreCase).Take(limite).ToList();

        string alvo = Norm(termo), doc = Documentos.Normalizar(termo);
        // A client matches if every word appears in razão social, fantasia or município, even in
        // different fields, or if the normalized term has at least 3 characters and appears inside
        // the client's normalized document.
        var palavras = alvo.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each client's fields are normalized once here. Clients whose razão social, fantasia or
        // document starts with the whole term sort ahead of other matches, then tomadores, then
        // normalized razão social.
        return todos.Select(c => (c, n: Norm(c.RazaoSocial), f: Norm(c.Fantasia), m: Norm(c.Municipio),
                                  d: Documentos.Normalizar(c.CpfCnpj)))
            .Where(x => (doc.Length >= 3 && x.d.Contains(doc))
                        || palavras.All(p => x.n.Contains(p) || x.f.Contains(p) || x.m.Contains(p)))
            .OrderBy(x => (x.n.StartsWith(alvo) || x.f.StartsWith(alvo) || (doc.Length >= 3 && x.d.StartsWith(doc))) ? 0 : 1)
            .ThenByDescending(x => x.c.EhTomador)
            .ThenBy(x => x.n, StringComparer.Ordinal)
            .Take(limite).Select(x => x.c).ToList();
    }

    public Cliente? ObterPorDocumento(string documento)
    {
        string d = Documentos.Normalizar(documento);
        // A normalized document shorter than 11 characters returns null without querying.
        // Otherwise the first client with an equal normalized document is returned.
        if (d.Length < 11) return null;
        return Listar().FirstOrDefault(c => Documentos.Normalizar(c.CpfCnpj) == d);
    }

    /// <summary>
    /// Null becomes empty. FormD splits accented letters into a base letter plus combining marks,
    /// and the loop drops those marks, so "São" becomes "SAO".
    /// </summary>
    private static string Norm(string s)
    {
        string t = (s ?? "").Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (char ch in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString();
    }
    /// <summary>
    /// Shared by Listar and ObterPorId so both fill the same Cliente properties.
    /// </summary>
    private const string Colunas = "Id, TipoPessoa, CpfCnpj, InscricaoEstadual, IndicadorIE, RazaoSocial, Fantasia, Logradouro, Numero, Complemento, Bairro, CodMunicipio, Municipio, Cep, Uf, CodPais, Pais, Telefone, Email, EhRemetente, EhDestinatario, EhTomador, EhExpedidor, EhRecebedor";

    public IReadOnlyList<Cliente> Listar(string? filtro = null)
    {
        using var cn = Db.Abrir();
        string sql = $"SELECT {Colunas} FROM Clientes";
        object? p = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // Unlike Buscar, this filter does not fold accents, and it matches the trimmed text
            // anywhere inside any of the four columns.
            sql += " WHERE RazaoSocial LIKE @f OR Fantasia LIKE @f OR CpfCnpj LIKE @f OR Municipio LIKE @f";
            p = new { f = "%" + filtro.Trim() + "%" };
        }
        sql += " ORDER BY RazaoSocial COLLATE NOCASE";
        return cn.Query<Cliente>(sql, p).AsList();
    }

    public Cliente? ObterPorId(int id)
    {
        using var cn = Db.Abrir();
        // Returns null when no row has this Id.
        return cn.QuerySingleOrDefault<Cliente>($"SELECT {Colunas} FROM Clientes WHERE Id = @id", new { id });
    }

    public int Inserir(Cliente c)
    {
        using var cn = Db.Abrir();
        // The insert and last_insert_rowid run as one command on the same connection, so the Id
        // returned belongs to this row. Id is not in the column list, so the database assigns it.
        return cn.ExecuteScalar<int>(@"
INSERT INTO Clientes
 (TipoPessoa, CpfCnpj, InscricaoEstadual, IndicadorIE, RazaoSocial, Fantasia,
  Logradouro, Numero, Complemento, Bairro, CodMunicipio, Municipio, Cep, Uf, CodPais, Pais,
  Telefone, Email, EhRemetente, EhDestinatario, EhTomador, EhExpedidor, EhRecebedor)
VALUES
 (@TipoPessoa, @CpfCnpj, @InscricaoEstadual, @IndicadorIE, @RazaoSocial, @Fantasia,
  @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio, @Municipio, @Cep, @Uf, @CodPais, @Pais,
  @Telefone, @Email, @EhRemetente, @EhDestinatario, @EhTomador, @EhExpedidor, @EhRecebedor);
SELECT last_insert_rowid();", c);
    }

    public void Atualizar(Cliente c)
    {
        using var cn = Db.Abrir();
        // Every column is overwritten from c, matched by Id. An Id with no row updates nothing and
        // raises no error.
        cn.Execute(@"
UPDATE Clientes SET
  TipoPessoa=@TipoPessoa, CpfCnpj=@CpfCnpj, InscricaoEstadual=@InscricaoEstadual, IndicadorIE=@IndicadorIE,
  RazaoSocial=@RazaoSocial, Fantasia=@Fantasia, Logradouro=@Logradouro, Numero=@Numero,
  Complemento=@Complemento, Bairro=@Bairro, CodMunicipio=@CodMunicipio, Municipio=@Municipio,
  Cep=@Cep, Uf=@Uf, CodPais=@CodPais, Pais=@Pais, Telefone=@Telefone, Email=@Email,
  EhRemetente=@EhRemetente, EhDestinatario=@EhDestinatario, EhTomador=@EhTomador,
  EhExpedidor=@EhExpedidor, EhRecebedor=@EhRecebedor
WHERE Id=@Id;", c);
    }

    public void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Clientes WHERE Id = @id", new { id });
    }

    public int Contar()
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Clientes");
    }
}
