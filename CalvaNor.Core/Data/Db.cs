/*
 * Opens, creates and upgrades the database of the active company, using SQLite or PostgreSQL as
 * chosen by the loaded BancoConfig. Inicializar runs one SQLite-dialect DDL string, which for
 * PostgreSQL is first rewritten by plain text replacement. It then runs Migrar, which adds columns
 * and patches data, and last it seeds the reference tables from a referencias.db file placed next
 * to the application. Each connection comes from Abrir, which the caller must dispose. On
 * PostgreSQL, Abrir points search_path at a schema derived from the company folder, so unqualified
 * table names in every query land in that company's schema. The config and the SQLite path are
 * cached in static fields.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;
using CalvaNor.Core.Dominio;

namespace CalvaNor.Core.Data;

/// <summary>Camada de banco único — suporta SQLite (uma pasta por empresa) ou PostgreSql (schema por
/// empresa). O motor é definido pela configuração de banco carregada em runtime.</summary>
public static class Db
{
    /// <summary>
    /// Cached on the first read of Caminho and never recomputed, even if the active company changes
    /// later; only the setter replaces it. Schema is derived from it, so setting it also changes
    /// the PostgreSQL schema.
    /// </summary>
    private static string? _caminho;

    /// <summary>Configuração de banco efetiva. Cacheada na sessão; chame
    /// <see cref="RecarregarConfig"/> após salvar uma nova.</summary>
    private static BancoConfig? _cfg;
    /// <summary>
    /// The first read loads the config, and later reads return that same instance until
    /// RecarregarConfig sets the field back to null.
    /// </summary>
    public static BancoConfig Config => _cfg ??= BancoConfig.Carregar();
    /// <summary>
    /// Only the config cache is cleared; _caminho stays as it is, so the schema name does not
    /// change. New connections pick up the reloaded host, credentials and engine.
    /// </summary>
    public static void RecarregarConfig() => _cfg = null;

    /// <summary>Motor de banco em uso (SQLite ou PostgreSql).</summary>
    public static MotorBanco Motor => Config.Motor;
    /// <summary>
    /// Every SQLite/PostgreSQL branch below tests this property, and it reads Config each time, so
    /// a reload followed by Inicializar switches engines.
    /// </summary>
    public static bool EhPostgres => Motor == MotorBanco.PostgreSql;

    /// <summary>
    /// SQLite dialect. Every statement uses IF NOT EXISTS, so running it again on an existing
    /// database changes nothing. TraduzirSchemaParaPostgres matches the exact texts "INTEGER
    /// PRIMARY KEY AUTOINCREMENT", "(datetime('now','localtime'))" and "REAL " with its trailing
    /// space, so new columns must be written with that same spelling or they will not translate.
    /// The reference tables at the end have no key, and seeding relies on their column order.
    /// </summary>
    private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS Clientes (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoPessoa        TEXT    NOT NULL DEFAULT 'J',   -- 'J' jurídica, 'F' física
    CpfCnpj           TEXT    NOT NULL DEFAULT '',
    InscricaoEstadual TEXT    NOT NULL DEFAULT '',
    IndicadorIE       INTEGER NOT NULL DEFAULT 1,     -- 1 contribuinte, 2 isento, 9 não contribuinte
    RazaoSocial       TEXT    NOT NULL DEFAULT '',
    Fantasia          TEXT    NOT NULL DEFAULT '',
    Logradouro        TEXT    NOT NULL DEFAULT '',
    Numero            TEXT    NOT NULL DEFAULT '',
    Complemento       TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    CodMunicipio      TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    CodPais           TEXT    NOT NULL DEFAULT '1058',
    Pais              TEXT    NOT NULL DEFAULT 'BRASIL',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Email             TEXT    NOT NULL DEFAULT '',
    EhRemetente       INTEGER NOT NULL DEFAULT 1,
    EhDestinatario    INTEGER NOT NULL DEFAULT 1,
    EhTomador         INTEGER NOT NULL DEFAULT 1,
    EhExpedidor       INTEGER NOT NULL DEFAULT 0,
    EhRecebedor       INTEGER NOT NULL DEFAULT 0,
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Clientes_Razao ON Clientes(RazaoSocial);
CREATE INDEX IF NOT EXISTS IX_Clientes_Doc   ON Clientes(CpfCnpj);

CREATE TABLE IF NOT EXISTS Veiculos (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    Placa            TEXT    NOT NULL DEFAULT '',
    Renavam          TEXT    NOT NULL DEFAULT '',
    Uf               TEXT    NOT NULL DEFAULT '',
    Tara             INTEGER NOT NULL DEFAULT 0,   -- kg
    CapacidadeKg     INTEGER NOT NULL DEFAULT 0,   -- kg
    CapacidadeM3     INTEGER NOT NULL DEFAULT 0,   -- m3
    TipoRodado       TEXT    NOT NULL DEFAULT '01', -- 01 Truck..06 Outros
    TipoCarroceria   TEXT    NOT NULL DEFAULT '00', -- 00 n/a..05 Sider
    TipoProprietario INTEGER NOT NULL DEFAULT -1,   -- -1 próprio; 0 TAC agregado; 1 TAC independente; 2 outros
    Rntrc            TEXT    NOT NULL DEFAULT '',
    Descricao        TEXT    NOT NULL DEFAULT '',
    CriadoEm         TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Veiculos_Placa ON Veiculos(Placa);

CREATE TABLE IF NOT EXISTS Motoristas (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome     TEXT NOT NULL DEFAULT '',
    Cpf      TEXT NOT NULL DEFAULT '',
    Telefone TEXT NOT NULL DEFAULT '',
    CriadoEm TEXT NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Motoristas_Nome ON Motoristas(Nome);

CREATE TABLE IF NOT EXISTS Seguradoras (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome      TEXT NOT NULL DEFAULT '',   -- xSeg (máx. 30 no schema do MDF-e)
    Cnpj      TEXT NOT NULL DEFAULT '',
    Apolice   TEXT NOT NULL DEFAULT '',
    Descricao TEXT NOT NULL DEFAULT '',   -- apelido opcional p/ achar rápido
    CriadoEm  TEXT NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Seguradoras_Nome ON Seguradoras(Nome);

CREATE TABLE IF NOT EXISTS Ctes (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    Numero           INTEGER NOT NULL DEFAULT 0,
    Serie            INTEGER NOT NULL DEFAULT 1,
    Chave            TEXT    NOT NULL DEFAULT '',
    DataEmissao      TEXT    NOT NULL DEFAULT '',
    TomadorNome      TEXT    NOT NULL DEFAULT '',
    RemetenteNome    TEXT    NOT NULL DEFAULT '',
    DestinatarioNome TEXT    NOT NULL DEFAULT '',
    DestinatarioDoc  TEXT    NOT NULL DEFAULT '',
    MunicipioFim     TEXT    NOT NULL DEFAULT '',
    UfFim            TEXT    NOT NULL DEFAULT '',
    ValorPrestacao   REAL    NOT NULL DEFAULT 0,
    ValorReceber     REAL    NOT NULL DEFAULT 0,
    Situacao         TEXT    NOT NULL DEFAULT 'Em Digitação',
    CStat            INTEGER NOT NULL DEFAULT 0,
    Motivo           TEXT    NOT NULL DEFAULT '',
    Protocolo        TEXT    NOT NULL DEFAULT '',
    XmlAssinado      TEXT    NOT NULL DEFAULT '',
    XmlAutorizado    TEXT    NOT NULL DEFAULT '',
    DadosJson        TEXT    NOT NULL DEFAULT '',
    Ambiente         INTEGER NOT NULL DEFAULT 1,
    CriadoEm         TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Ctes_Numero ON Ctes(Numero);
CREATE INDEX IF NOT EXISTS IX_Ctes_Chave  ON Ctes(Chave);

CREATE TABLE IF NOT EXISTS Eventos (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    ChaveCte    TEXT    NOT NULL DEFAULT '',
    TipoEvento  TEXT    NOT NULL DEFAULT '',
    NSeq        INTEGER NOT NULL DEFAULT 1,
    Protocolo   TEXT    NOT NULL DEFAULT '',
    DataHora    TEXT    NOT NULL DEFAULT '',
    CStat       INTEGER NOT NULL DEFAULT 0,
    Motivo      TEXT    NOT NULL DEFAULT '',
    Descricao   TEXT    NOT NULL DEFAULT '',
    XmlProc     TEXT    NOT NULL DEFAULT '',
    CriadoEm    TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Eventos_Chave ON Eventos(ChaveCte);

CREATE TABLE IF NOT EXISTS Mdfes (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Numero         INTEGER NOT NULL DEFAULT 0,
    Serie          INTEGER NOT NULL DEFAULT 1,
    Chave          TEXT    NOT NULL DEFAULT '',
    DataEmissao    TEXT    NOT NULL DEFAULT '',
    UfIni          TEXT    NOT NULL DEFAULT '',
    UfFim          TEXT    NOT NULL DEFAULT '',
    Placa          TEXT    NOT NULL DEFAULT '',
    Condutor       TEXT    NOT NULL DEFAULT '',
    QtdCte         INTEGER NOT NULL DEFAULT 0,
    QtdNfe         INTEGER NOT NULL DEFAULT 0,
    ValorCarga     REAL    NOT NULL DEFAULT 0,
    PesoKg         REAL    NOT NULL DEFAULT 0,
    Situacao       TEXT    NOT NULL DEFAULT 'Em Digitação',
    CStat          INTEGER NOT NULL DEFAULT 0,
    Motivo         TEXT    NOT NULL DEFAULT '',
    Protocolo      TEXT    NOT NULL DEFAULT '',
    Encerrado      INTEGER NOT NULL DEFAULT 0,
    XmlAssinado    TEXT    NOT NULL DEFAULT '',
    XmlAutorizado  TEXT    NOT NULL DEFAULT '',
    Ambiente       INTEGER NOT NULL DEFAULT 1,
    DadosJson      TEXT    NOT NULL DEFAULT '',
    CriadoEm       TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Mdfes_Numero ON Mdfes(Numero);

CREATE TABLE IF NOT EXISTS Gnres (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    UfFavorecida    TEXT    NOT NULL DEFAULT '',
    Receita         TEXT    NOT NULL DEFAULT '',
    ReceitaDescricao TEXT   NOT NULL DEFAULT '',
    Valor           REAL    NOT NULL DEFAULT 0,
    DataEmissao     TEXT    NOT NULL DEFAULT '',
    DataVencimento  TEXT    NOT NULL DEFAULT '',
    Situacao        TEXT    NOT NULL DEFAULT 'Rascunho',
    Motivo          TEXT    NOT NULL DEFAULT '',
    Recibo          TEXT    NOT NULL DEFAULT '',
    NumeroControle  TEXT    NOT NULL DEFAULT '',
    LinhaDigitavel  TEXT    NOT NULL DEFAULT '',
    CodigoBarras    TEXT    NOT NULL DEFAULT '',
    DocOrigem       TEXT    NOT NULL DEFAULT '',
    CteChave        TEXT    NOT NULL DEFAULT '',
    Ambiente        INTEGER NOT NULL DEFAULT 1,
    XmlEnviado      TEXT    NOT NULL DEFAULT '',
    XmlRetorno      TEXT    NOT NULL DEFAULT '',
    PdfBase64       TEXT    NOT NULL DEFAULT '',
    DadosJson       TEXT    NOT NULL DEFAULT '',
    CriadoEm        TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Gnres_Uf ON Gnres(UfFavorecida);

CREATE TABLE IF NOT EXISTS DistribuicaoDocs (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Nsu       TEXT    NOT NULL DEFAULT '',
    Tipo      TEXT    NOT NULL DEFAULT '',
    Chave     TEXT    NOT NULL DEFAULT '',
    Emitente  TEXT    NOT NULL DEFAULT '',
    Valor     REAL    NOT NULL DEFAULT 0,
    DataDoc   TEXT    NOT NULL DEFAULT '',
    Resumo    TEXT    NOT NULL DEFAULT '',
    Xml       TEXT    NOT NULL DEFAULT '',
    Ambiente  INTEGER NOT NULL DEFAULT 1,
    CriadoEm  TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_DistDocs_Nsu ON DistribuicaoDocs(Nsu);

CREATE TABLE IF NOT EXISTS Municipios (CodIbge TEXT, Nome TEXT, Uf TEXT);
CREATE INDEX IF NOT EXISTS IX_Mun_Nome ON Municipios(Nome);
CREATE INDEX IF NOT EXISTS IX_Mun_Uf   ON Municipios(Uf);
CREATE TABLE IF NOT EXISTS Cfops (Codigo TEXT, Descricao TEXT);
CREATE TABLE IF NOT EXISTS Paises (Codigo TEXT, Nome TEXT);
CREATE TABLE IF NOT EXISTS Unidades (Sigla TEXT, Descricao TEXT);
CREATE TABLE IF NOT EXISTS Ncms (Codigo TEXT, Descricao TEXT, Busca TEXT);
CREATE INDEX IF NOT EXISTS IX_Ncm_Cod ON Ncms(Codigo);
";

    /// <summary>
    /// Runs once, before any member of Db is first used, so the bool handler is in place before any
    /// Dapper query.
    /// </summary>
    static Db()
    {
        // Dapper mapeia System.Boolean como Int32, mas este projeto usa o idiom
        // "EhRemetente INTEGER" (0/1) — converte → bool tanto no SQLite quanto no Postgres.
        Dapper.SqlMapper.RemoveTypeMap(typeof(bool));
        // Both the plain and the nullable mapping are removed, so neither falls back to Dapper's
        // built-in Boolean handling.
        Dapper.SqlMapper.RemoveTypeMap(typeof(bool?));
        Dapper.SqlMapper.AddTypeHandler(new BoolParaIntHandler());
    }

    /// <summary>Caminho do arquivo do banco SQLite — resolvido a partir da empresa ativa
    /// (<see cref="EmpresaContexto"/>), em sua pasta dentro da "Pasta do sistema". Configurável na tela de Configurações.</summary>
    public static string Caminho
    {
        // The path is the active company folder plus "calvanor.db", and it is resolved only once
        // (see _caminho).
        get => _caminho ??= Path.Combine(EmpresaContexto.PastaAtiva, "calvanor.db");
        set => _caminho = value;
    }

    /// <summary>
    /// Rebuilt on each read from Caminho, so a new path set through the setter takes effect on the
    /// next connection.
    /// </summary>
    public static string ConnectionString
    {
        get
        {
            // ReadWriteCreate creates the file if it is missing, but not its folder, which
            // Inicializar creates. Shared cache lets connections in this process share one page
            // cache.
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = Caminho,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            return cs.ToString();
        }
    }

    /// <summary>
    /// Read fresh from Config each time, so after RecarregarConfig new PostgreSQL connections use
    /// the new host and credentials.
    /// </summary>
    private static string PgConnString
    {
        get
        {
            var cs = new Npgsql.NpgsqlConnectionStringBuilder
            {
                Host = Config.Host,
                Port = Config.Porta,
                Database = Config.Database,
                Username = Config.Usuario,
                Password = Config.Senha
            };
            return cs.ToString();
        }
    }

    /// <summary>Schema Postgres dedicado a esta empresa: derivado do caminho da pasta da empresa
    /// (que é única por empresa). Funções são qualificadas com ele para não dependerem
    /// do search_path da conexão.</summary>
    public static string Schema
    {
        get
        {
            // The folder of the database file identifies the company; "principal" is used only
            // when Caminho has no directory part. The path is lowercased first, so paths that
            // differ only in case give the same schema.
            string raiz = (Path.GetDirectoryName(Caminho) ?? "principal").ToLowerInvariant();
            // Convert.ToHexString gives uppercase hex, which the next line lowercases.
            string h = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(raiz)));
            // The result is always "emp_" followed by 12 lowercase hex digits. It is concatenated
            // into SQL without quotes, and PostgreSQL folds unquoted names to lowercase. Keeping
            // the name lowercase here lets the information_schema lookups compare table_schema to
            // it directly.
            return ("emp_" + h[..12]).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Returns an already opened connection, which the caller owns and must dispose. The
    /// per-connection setup below has to be repeated on every open, because neither setting is
    /// stored in the database.
    /// </summary>
    public static DbConnection Abrir()
    {
        // Runs before PostgreSQL is involved: without this search_path, unqualified names such as
        // Ctes would resolve against public instead of the company schema.
        if (EhPostgres)
        {
            var pg = new Npgsql.NpgsqlConnection(PgConnString);
            pg.Open();
            // resolve funções qualificadas pelo schema da empresa; mantém public como fallback
            using var comm = pg.CreateCommand();
            // The schema name contains only letters, digits and an underscore, so it goes in
            // unquoted. Public stays second, so objects found only there still resolve.
            comm.CommandText = "SET search_path TO " + Schema + ", public;";
            comm.ExecuteNonQuery();
            return pg;
        }
        var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // SQLite turns foreign key enforcement on per connection, not per file, so it is set on
        // every open.
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        return cn;
    }

    /// <summary>Cria as tabelas do CT-e se ainda não existirem (idempotente).</summary>
    public static void Inicializar()
    {
        // Order matters: the tables must exist before Migrar alters or updates them.
        // RecriarNcmSeAntigo (inside Migrar) must run before seeding, so that a rebuilt, empty
        // Ncms is refilled from the reference file.
        if (EhPostgres) { InicializarPostgres(); return; }
        // The SQLite driver creates the file but not its folder, so the company folder is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(Caminho)!);
        using (var cn = Abrir())
        using (var cmd = cn.CreateCommand())
        {
            // One command runs the whole multi-statement DDL string.
            cmd.CommandText = SchemaSql;
            cmd.ExecuteNonQuery();
        }
        Migrar();
        SemearReferencias();
    }

    /// <summary>
    /// The schema is created on a plain connection that does not go through Abrir. If the schema
    /// did not exist yet, search_path would skip it and the tables would be created in public.
    /// </summary>
    private static void InicializarPostgres()
    {
        using (var pg = new Npgsql.NpgsqlConnection(PgConnString))
        {
            pg.Open();
            using var cmd = pg.CreateCommand();
            cmd.CommandText = $"CREATE SCHEMA IF NOT EXISTS {Schema};";
            cmd.ExecuteNonQuery();
        }

        // dentro do schema dedicado a esta empresa (Db.Abrir resolve via search_path)
        using (var cn = Abrir())
        using (var cmd = cn.CreateCommand())
        {
            // With search_path set by Abrir, the translated tables are created in the company
            // schema.
            cmd.CommandText = TraduzirSchemaParaPostgres(SchemaSql);
            cmd.ExecuteNonQuery();
            // Emulates SQLite's last_insert_rowid(): lastval() returns the latest sequence value
            // taken in the current session, and identity columns draw from sequences, so right
            // after an INSERT on the same connection it yields the new Id.
            cmd.CommandText = $"CREATE OR REPLACE FUNCTION {Schema}.last_insert_rowid() RETURNS bigint LANGUAGE sql AS 'SELECT lastval()';";
            cmd.ExecuteNonQuery();
            // Provides a "nocase" collation under SQLite's name. The ICU level-2 strength compares
            // case-insensitively while still telling accents apart. It is created unqualified, so
            // it lands in the first schema on search_path.
            cmd.CommandText = "CREATE COLLATION IF NOT EXISTS nocase (provider = icu, locale = 'und-u-ks-level2', deterministic = false);";
            cmd.ExecuteNonQuery();
        }
        // Migrar and seeding run through Abrir, so they work inside the company schema as well.
        Migrar();
        SemearReferenciasPostgres();
    }

    /// <summary>
    /// A plain text replacement, not an SQL parser. For example, "Valor REAL    NOT NULL DEFAULT 0"
    /// becomes "Valor double precision    NOT NULL DEFAULT 0". The localtime default becomes
    /// to_char(now()), which keeps the same "YYYY-MM-DD HH:MM:SS" text shape.
    /// </summary>
    private static string TraduzirSchemaParaPostgres(string sql) =>
        sql.Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY")
           .Replace("(datetime('now','localtime'))", "(to_char(now(),'YYYY-MM-DD HH24:MI:SS'))")
           .Replace("REAL ", "double precision ");

    /// <summary>Adiciona colunas em tabelas existentes (para upgrades sem perder dados).</summary>
    private static void Migrar()
    {
        // Each step checks the current state before it changes anything, so Migrar runs on every
        // initialization. Each AdicionarColuna call opens its own connection.
        AdicionarColuna("Ctes", "DadosJson", "TEXT NOT NULL DEFAULT ''");
        AdicionarColuna("Ctes", "Ambiente", "INTEGER NOT NULL DEFAULT 1");
        AdicionarColuna("Mdfes", "Ambiente", "INTEGER NOT NULL DEFAULT 1");
        AdicionarColuna("Mdfes", "DadosJson", "TEXT NOT NULL DEFAULT ''");
        // Only Mdfes rows are corrected here.
        CorrigirAmbientePorXml("Mdfes");
        // Runs before seeding, so an Ncms table that gets dropped is refilled in the same
        // initialization.
        RecriarNcmSeAntigo();
    }

    /// <summary>A tabela Ncms tem de ter a coluna Busca — se for de uma versão anterior
    /// (só Codigo/Descricao), é recriada para forçar a reimportação da tabela com a coluna nova.</summary>
    private static void RecriarNcmSeAntigo()
    {
        // On a fresh database Ncms was just created with Busca, so this method ends at one of the
        // two checks below.
        using var cn = Abrir();
        if (!TabelaExiste(cn, "Ncms")) return;
        if (ColunaExiste(cn, "Ncms", "Busca")) return;
        using var cmd = cn.CreateCommand();
        // The drop discards every NCM row. Seeding then finds the new table empty and copies the
        // reference rows, Busca included.
        cmd.CommandText = "DROP TABLE IF EXISTS Ncms; CREATE TABLE Ncms (Codigo TEXT, Descricao TEXT, Busca TEXT); CREATE INDEX IF NOT EXISTS IX_Ncm_Cod ON Ncms(Codigo);";
        cmd.ExecuteNonQuery();
    }

    private static void CorrigirAmbientePorXml(string tabela)
    {
        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // Only rows still at the default Ambiente 1 whose stored XML carries tpAmb 2 are moved to
        // 2, so a repeated run finds nothing new. Rows without that text in either XML column stay
        // as they are. The table name is interpolated, and the callers pass only constants.
        cmd.CommandText = $@"UPDATE {tabela} SET Ambiente=2
            WHERE Ambiente=1 AND (XmlAutorizado LIKE '%<tpAmb>2</tpAmb>%' OR XmlAssinado LIKE '%<tpAmb>2</tpAmb>%')";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every definition passed in carries NOT NULL with a DEFAULT. SQLite requires a non-null
    /// default to add a NOT NULL column, and existing rows take that default.
    /// </summary>
    private static void AdicionarColuna(string tabela, string coluna, string definicao)
    {
        using var cn = Abrir();
        if (ColunaExiste(cn, tabela, coluna)) return;
        using var cmd = cn.CreateCommand();
        // Table, column and definition are interpolated, because DDL cannot take parameters.
        cmd.CommandText = $"ALTER TABLE {tabela} ADD COLUMN {coluna} {definicao}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Works on the caller's connection, so RecriarNcmSeAntigo can run its checks and its DDL on a
    /// single connection.
    /// </summary>
    private static bool ColunaExiste(DbConnection cn, string tabela, string coluna)
    {
        using var cmd = cn.CreateCommand();
        if (EhPostgres)
        {
            // Names are compared case-insensitively because PostgreSQL stores unquoted names in
            // lowercase while the code uses mixed case such as "DadosJson". Filtering by the
            // company schema keeps same-named tables in other schemas from matching.
            cmd.CommandText = "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=@s AND lower(table_name)=lower(@t) AND lower(column_name)=lower(@c)";
            AddP(cmd, "@s", Schema);
            AddP(cmd, "@t", tabela);
        }
        else
        {
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + tabela + "') WHERE name=@c";
        }
        // Added after the branch because both dialects use @c.
        AddP(cmd, "@c", coluna);
        // COUNT(*) returns a 64-bit integer on both engines, and Convert.ToInt64 takes either
        // provider's boxed type.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// The same per-dialect split as ColunaExiste.
    /// </summary>
    private static bool TabelaExiste(DbConnection cn, string tabela)
    {
        using var cmd = cn.CreateCommand();
        if (EhPostgres)
        {
            // Scoped to the company schema, so a table in public does not count.
            cmd.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@s AND lower(table_name)=lower(@t)";
            AddP(cmd, "@s", Schema);
        }
        else
        {
            // The name must match exactly, since sqlite_master is compared as written.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t";
        }
        AddP(cmd, "@t", tabela);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Builds parameters through the generic DbCommand API, so the same helper serves SqliteCommand
    /// and NpgsqlCommand.
    /// </summary>
    private static void AddP(DbCommand cmd, string nome, object? valor)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = nome; p.Value = valor;
        cmd.Parameters.Add(p);
    }

    /// <summary>Equivalente Postgres do ATTACH do SQLite: abre o referencias.db somente leitura
    /// e copia cada tabela de referência vazia via COPY BINARY.</summary>
    private static void SemearReferenciasPostgres()
    {
        // Without a reference file nothing is seeded, and the tables stay empty.
        string? origem = LocalizarReferencias();
        if (origem is null) return;

        // Same list and order as the SQLite seeding.
        string[] tabelas = { "Municipios", "Cfops", "Paises", "Unidades", "Ncms" };

        // On this path Abrir returns an NpgsqlConnection already in the company schema, and the
        // cast is needed for BeginBinaryImport.
        using var pg = (Npgsql.NpgsqlConnection)Abrir();
        var csSqlite = new SqliteConnectionStringBuilder
        {
            DataSource = origem,
            Mode = SqliteOpenMode.ReadOnly
        };
        // The reference file is opened read-only, so seeding cannot change it.
        using var lite = new SqliteConnection(csSqlite.ToString());
        lite.Open();

        // A table is copied only when its PostgreSQL copy is empty and the reference file has it,
        // so data entered earlier is never duplicated or overwritten.
        foreach (string tab in tabelas)
        {
            using (var chk = pg.CreateCommand())
            {
                // Unqualified, so search_path resolves it to the company schema.
                chk.CommandText = $"SELECT COUNT(*) FROM {tab}";
                if (Convert.ToInt64(chk.ExecuteScalar()) > 0) continue;
            }

            using (var check = lite.CreateCommand())
            {
                // A reference file may lack some tables; those are skipped, not treated as errors.
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n";
                AddP(check, "@n", tab);
                if (Convert.ToInt64(check.ExecuteScalar()) == 0) continue;
            }
            // Copies the whole table in one binary COPY stream.
            CopiarTabelaParaPg(lite, pg, tab);
        }
        // Runs even when Municipios was just copied; then every code already exists and nothing is
        // inserted. Like the loop, it skips a reference file without Municipios.
        using var temMunicipios = lite.CreateCommand();
        temMunicipios.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n";
        AddP(temMunicipios, "@n", "Municipios");
        if (Convert.ToInt64(temMunicipios.ExecuteScalar()) > 0) CompletarMunicipiosPg(lite, pg);
    }

    // Municipios pode já estar preenchida por uma versão anterior — insere os municípios
    // da base de referência cujo código IBGE ainda não existe.
    private static void CompletarMunicipiosPg(SqliteConnection lite, DbConnection pg)
    {
        // Loads every existing code into memory once, so the reference scan below checks each row
        // without a query.
        var comCodigo = new HashSet<string>();
        using (var chk = pg.CreateCommand())
        {
            // Rows with a null CodIbge are left out of the set.
            chk.CommandText = "SELECT CodIbge FROM Municipios";
            using var r = chk.ExecuteReader();
            while (r.Read()) { if (!r.IsDBNull(0)) comCodigo.Add(r.GetString(0)); }
        }
        using var cmd = lite.CreateCommand();
        cmd.CommandText = "SELECT CodIbge, Nome, Uf FROM Municipios";
        using var reader = cmd.ExecuteReader();
        // Example: the set holds codes A and B, and the reference file has A, B and C; only C is
        // inserted. This walks the SQLite reader while inserting into PostgreSQL, which works
        // because they are separate connections.
        while (reader.Read())
        {
            string cod = reader.GetString(0);
            // Codes already present keep their Nome and Uf; nothing is updated.
            if (comCodigo.Contains(cod)) continue;
            using var ins = pg.CreateCommand();
            // One parameterized INSERT per missing city.
            ins.CommandText = "INSERT INTO Municipios (CodIbge, Nome, Uf) VALUES (@c, @n, @u)";
            AddP(ins, "@c", cod);
            AddP(ins, "@n", reader.GetString(1));
            AddP(ins, "@u", reader.GetString(2));
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The column names come from the SQLite source table, so the PostgreSQL table must have
    /// columns with the same names. Values are written in that column order.
    /// </summary>
    private static void CopiarTabelaParaPg(SqliteConnection origem, Npgsql.NpgsqlConnection destino, string tabela)
    {
        var cols = new List<string>();
        using (var cmd = origem.CreateCommand())
        {
            cmd.CommandText = $"SELECT name FROM pragma_table_info('{tabela}')";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(0));
        }
        // No columns means the table does not exist in the source, so there is nothing to copy.
        if (cols.Count == 0) return;
        // The same list drives both the SELECT and the COPY, which keeps each value aligned with
        // its target column.
        string colList = string.Join(",", cols);

        using var sel = origem.CreateCommand();
        sel.CommandText = $"SELECT {colList} FROM {tabela}";
        using var reader = sel.ExecuteReader();

        // The binary COPY needs each value sent in the destination's type, which is why every
        // value below is written as text.
        using var importer = destino.BeginBinaryImport($"COPY {tabela} ({colList}) FROM STDIN (FORMAT BINARY)");
        while (reader.Read())
        {
            importer.StartRow();
            for (int i = 0; i < cols.Count; i++)
            {
                // Nulls stay null, not empty strings.
                if (reader.IsDBNull(i))
                {
                    importer.WriteNull();
                }
                else
                {
                    // o valor cru vem do SQLite como string/long/etc —
                    // grava sempre como text (as colunas de referência são TEXT)
                    importer.Write(reader.GetValue(i)?.ToString() ?? "", NpgsqlTypes.NpgsqlDbType.Text);
                }
            }
        }
        // Complete commits the rows. An importer disposed without it cancels the COPY, and nothing
        // is kept.
        importer.Complete();
    }

    /// <summary>
    /// The Data subfolder under the application folder is tried first, then the application folder
    /// itself.
    /// </summary>
    private static string? LocalizarReferencias()
    {
        string[] cand =
        {
            Path.Combine(AppContext.BaseDirectory, "Data", "referencias.db"),
            Path.Combine(AppContext.BaseDirectory, "referencias.db"),
        };
        // Returns null when neither file exists; both seeding methods then do nothing.
        return cand.FirstOrDefault(File.Exists);
    }

    /// <summary>Copia os cadastros de referência (municípios, CFOP, países, unidades, NCM) de
    /// referencias.db para as tabelas ainda vazias, via ATTACH do SQLite.</summary>
    private static void SemearReferencias()
    {
        // Runs only on SQLite, where one connection can read both files at once.
        string? origem = LocalizarReferencias();
        if (origem is null) return;

        using var cn = Abrir();
        using var cmd = cn.CreateCommand();
        // The path sits inside an SQL string literal, so each single quote is doubled.
        cmd.CommandText = $"ATTACH DATABASE '{origem.Replace("'", "''")}' AS ref;";
        cmd.ExecuteNonQuery();
        // The finally block detaches on this same connection even when a copy fails.
        try
        {
            foreach (string tab in new[] { "Municipios", "Cfops", "Paises", "Unidades", "Ncms" })
            {
                // Unqualified names resolve to the main database, not to ref.
                cmd.CommandText = $"SELECT COUNT(*) FROM {tab}";
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
                // The table name is a constant from the list above, so it is written inline.
                cmd.CommandText = $"SELECT COUNT(*) FROM ref.sqlite_master WHERE type='table' AND name='{tab}'";
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) continue;
                // SELECT * relies on the reference table having the same columns, in the same
                // order, as the local one.
                cmd.CommandText = $"INSERT INTO {tab} SELECT * FROM ref.{tab};";
                cmd.ExecuteNonQuery();
            }
            // Municipios pode já estar preenchida por uma versão anterior — completa com os
            // municípios da base de referência cujo código IBGE ainda não existe (se ela os tiver).
            cmd.CommandText = "SELECT COUNT(*) FROM ref.sqlite_master WHERE type='table' AND name=@n";
            // The parameter stays on cmd afterwards, but every later command text is fixed and
            // does not use it.
            AddP(cmd, "@n", "Municipios");
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
            {
                // Inserts only the reference cities whose code is missing locally. Right after
                // Municipios was copied above, every code already exists and nothing is inserted.
                cmd.CommandText = "INSERT INTO Municipios (CodIbge, Nome, Uf) SELECT r.CodIbge, r.Nome, r.Uf FROM ref.Municipios r WHERE NOT EXISTS (SELECT 1 FROM Municipios m WHERE m.CodIbge = r.CodIbge);";
                cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            // ATTACH lasts only as long as the connection; detaching is still done explicitly
            // here.
            cmd.CommandText = "DETACH DATABASE ref;";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>DDL do schema (dialeto SQLite).</summary>
    public static string SchemaDdl => SchemaSql;

    /// <summary>SQLite grava <c>bool</c> como INTEGER (0/1), e este projeto usa o idiom
    /// "EhRemetente INTEGER NOT NULL DEFAULT 1" — em C# o campo vira <c>bool</c>. O handler grava
    /// bool como inteiro 0/1 e lê bool, nulo ou qualquer inteiro.</summary>
    private sealed class BoolParaIntHandler : Dapper.SqlMapper.TypeHandler<bool>
    {
        /// <summary>
        /// Every bool goes to the database as Int32 1 or 0 on both engines.
        /// </summary>
        public override void SetValue(System.Data.IDbDataParameter parameter, bool value)
        {
            parameter.DbType = System.Data.DbType.Int32;
            parameter.Value = value ? 1 : 0;
        }

        /// <summary>
        /// Reads columns stored as INTEGER 0/1 back into bool.
        /// </summary>
        public override bool Parse(object value)
        {
            // A null or DBNull reads as false.
            if (value is null || value is DBNull) return false;
            if (value is bool b) return b;
            // Any nonzero value counts as true. For example, 2 reads as true and 0 as false.
            return Convert.ToInt64(value) != 0;
        }
    }
}
