using Microsoft.Data.Sqlite;
using Npgsql;

namespace CalvaNor.Core.Data;

/// <summary>
/// Migra os dados do SQLite legado (horizonte_cte.db) para o PostgreSQL do
/// perfil. Usado pelo assistente de migração. Importante: ao rodar COM o
/// apontador de banco apontando para o Postgres, o Db.Abrir() não enxerga o
/// legado — por isso aqui a leitura do SQLite é feita por conexão explícita
/// (modo somente-leitura).
/// </summary>
public static class MigradorSqliteParaPg
{
    // Ordem importa por causa de FKs (Evento → Cte/Mdfe). Tabelas que
    // pertencem a outro módulo (Hub/Sync) não entram aqui.
    static readonly string[] TabelasDados =
    {
        "Clientes", "Veiculos", "Motoristas", "Seguradoras",
        "Ctes", "Mdfes", "Eventos", "Gnres", "DistribuicaoDocs",
    };

    /// <param name="caminhoSqlite">Arquivo .db legado.</param>
    /// <param name="progresso">mensagem por tabela (para a UI).</param>
    /// <returns>tabela → contagem copiada.</returns>
    public static Dictionary<string, int> Migrar(string caminhoSqlite,
        Action<string>? progresso = null)
    {
        // The destination is always whatever Db.Abrir() opens, so it must already point at
        // PostgreSQL before any SQLite data is read.
        if (!Db.EhPostgres)
            throw new InvalidOperationException(
                "A migração exige o Db em modo PostgreSQL (destino).");
        if (!File.Exists(caminhoSqlite))
            throw new FileNotFoundException("Banco SQLite de origem não encontrado.",
                caminhoSqlite);

        var resultado = new Dictionary<string, int>();
        // ReadOnly mode means the legacy file is never altered, and a missing file is not created;
        // the File.Exists check above reports that case instead.
        var csLite = new SqliteConnectionStringBuilder
        {
            DataSource = caminhoSqlite,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString();

        using var lite = new SqliteConnection(csLite);
        lite.Open();
        using var pg = (NpgsqlConnection)Db.Abrir();

        foreach (var tabela in TabelasDados)
        {
            // Tables absent from the legacy file are skipped and get no entry in the result, so
            // callers see only tables that were actually copied.
            if (!TabelaSqliteExiste(lite, tabela)) continue;
            progresso?.Invoke($"Migrando {tabela}…");
            resultado[tabela] = MigrarTabela(lite, pg, tabela);
        }
        return resultado;
    }

    static int MigrarTabela(SqliteConnection lite, NpgsqlConnection pg,
        string tabela)
    {
        // Interseção de colunas: PG (fonte da verdade do schema) × SQLite.
        var colsPg = ColunasPg(pg, tabela);
        var colsLite = ColunasSqlite(lite, tabela);
        // Columns are taken in PostgreSQL ordinal order, and the SQLite lookup ignores case, so a
        // column named "id" in one and "Id" in the other still matches.
        var comuns = colsPg.Where(c => colsLite.Contains(c.nome)).ToList();
        // With no shared columns the destination is left untouched, not even truncated.
        if (comuns.Count == 0) return 0;

        // Limpa o destino (base vazia esperada; truncar é seguro nesse caso).
        using (var trunc = pg.CreateCommand())
        {
            // The truncate runs outside the insert transaction below, so if an insert fails the
            // table stays empty instead of returning to its old rows.
            trunc.CommandText = $"TRUNCATE TABLE {tabela} RESTART IDENTITY";
            trunc.ExecuteNonQuery();
        }

        var listaCols = string.Join(",", comuns.Select(c => c.nome));
        var parametros = string.Join(",", comuns.Select((_, i) => "@p" + i));
        var insertSql = $"INSERT INTO {tabela} ({listaCols}) VALUES ({parametros})";

        int qtd = 0;
        // One transaction per table: a failed row rolls back every insert of that table, while
        // tables already committed keep their data.
        using var tr = pg.BeginTransaction();
        using (var sel = lite.CreateCommand())
        {
            sel.CommandText = $"SELECT {listaCols} FROM {tabela}";
            using var rd = sel.ExecuteReader();
            while (rd.Read())
            {
                // A new command per row; the parameter names @p0..@pN match the positions in
                // listaCols, so the SELECT and INSERT column orders must stay identical.
                using var ins = pg.CreateCommand();
                ins.Transaction = tr;
                ins.CommandText = insertSql;
                for (int i = 0; i < comuns.Count; i++)
                {
                    var v = rd.IsDBNull(i) ? null : Coagir(rd.GetValue(i), comuns[i].tipo);
                    var p = ins.CreateParameter();
                    p.ParameterName = "@p" + i;
                    p.Value = v ?? DBNull.Value;
                    ins.Parameters.Add(p);
                }
                ins.ExecuteNonQuery();
                qtd++;
            }
        }
        tr.Commit();

        // This runs after the commit so the sequence sees the copied Ids; otherwise the next
        // insert would reuse Id 1 and collide.
        AjustarIdentidade(pg, tabela);
        return qtd;
    }

    /// <summary>SQLite é frouxo; o PG é estrito. Coage pelo tipo da coluna.</summary>
    static object? Coagir(object? v, string tipoPg)
    {
        if (v is null || v is DBNull) return null;
        // Types are matched on the lower-cased information_schema data_type; any type not listed
        // (text, timestamps, dates) goes through as a string or raw bytes and is left for
        // PostgreSQL to cast.
        return tipoPg switch
        {
            "integer" or "smallint" => Convert.ToInt32(v),
            "bigint" => Convert.ToInt64(v),
            "numeric" or "double precision" or "real" => Convert.ToDouble(v),
            "boolean" => Convert.ToBoolean(v),
            _ => v is byte[] ? v : v.ToString() ?? "",  // texto (inclui timestamps ISO)
        };
    }

    static List<(string nome, string tipo)> ColunasPg(NpgsqlConnection pg, string tabela)
    {
        var lista = new List<(string, string)>();
        using var cmd = pg.CreateCommand();
        cmd.CommandText = "SELECT column_name, data_type FROM information_schema.columns "
            + "WHERE table_schema=@s AND lower(table_name)=lower(@t) ORDER BY ordinal_position";
        AddP(cmd, "@s", Db.Schema);
        AddP(cmd, "@t", tabela);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add((rd.GetString(0), rd.GetString(1).ToLowerInvariant()));
        return lista;
    }

    static HashSet<string> ColunasSqlite(SqliteConnection lite, string tabela)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = lite.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info('" + tabela + "')";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) set.Add(rd.GetString(0));
        return set;
    }

    static bool TabelaSqliteExiste(SqliteConnection lite, string tabela)
    {
        using var cmd = lite.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n";
        AddP(cmd, "@n", tabela);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    static void AjustarIdentidade(NpgsqlConnection pg, string tabela)
    {
        using var cmd = pg.CreateCommand();
        // With rows, setval(seq, MAX(Id), true) makes the next value MAX+1, e.g. Ids up to 40 give
        // 41 next; with no rows, setval(seq, 1, false) makes the next value 1.
        cmd.CommandText = $"SELECT setval(pg_get_serial_sequence('{Db.Schema}.{tabela}','id'), "
            + $"COALESCE((SELECT MAX(Id) FROM {tabela}),1), (SELECT COUNT(*) FROM {tabela})>0)";
        // Any error is swallowed, including ones not caused by a missing serial Id.
        try { cmd.ExecuteScalar(); } catch { /* tabela sem Id serial — ignora */ }
    }

    static void AddP(System.Data.Common.DbCommand cmd, string nome, object valor)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = nome; p.Value = valor; cmd.Parameters.Add(p);
    }
}
