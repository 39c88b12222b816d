/*
 * Runs repository and migration tests against a real local PostgreSQL server that the whole test
 * class shares. ServidorPostgres is the class fixture. Every PostgresTests constructor calls
 * Subir, which creates an isolated data root and starts the server and the calvanor database once.
 * Empresa then points Db at one company folder under that root, using the engine it is given.
 * Tests move between companies and engines by calling Empresa in turn, and Dispose stops the
 * server from the root it was started in.
 */
using Dapper;
using CalvaNor.Core.Data;
using CalvaNor.Core.Dominio;
using CalvaNor.Core.Models;

namespace CalvaNor.Tests;

/// <summary>Teste com um servidor PostgreSQL de verdade: initdb/pg_ctl recusam root, e test.sh roda os testes
/// com o usuário comum calvanor quando ele existe (.ci/run o cria).</summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public PostgresFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it; under any
        // other user name the test runs normally.
        if (Environment.UserName == "root") Skip = "initdb/pg_ctl recusam root: crie o usuário calvanor (ver .ci/run)";
    }
}

/// <summary>Servidor local da empresa (PostgresEmbutido, cluster em pasta temporária) em 127.0.0.1 com senha
/// conhecida; parado ao fim dos testes.</summary>
public sealed class ServidorPostgres : IDisposable
{
    /// <summary>
    /// Fixed port, so the stopping test, GarantirServidorLocal and Dispose all address the same
    /// instance that Subir started.
    /// </summary>
    public const int Porta = 55433;
    public const string Senha = "senha-teste";
    public string Raiz { get; private set; } = "";

    public void Subir()
    {
        // xUnit builds one PostgresTests per test and each constructor calls Subir, so a Raiz that
        // is already set means the server is up and the rest is skipped.
        if (Raiz != "") return;
        Raiz = DadosIsolados.NovaRaiz();
        PostgresEmbutido.GarantirServidorLocal(Porta, Senha, liberarRede: false);
        PostgresEmbutido.GarantirBanco("127.0.0.1", Porta, "postgres", Senha, "calvanor");
    }

    /// <summary>Empresa (pasta sob a raiz) aberta no motor dado, com o banco inicializado.</summary>
    public void Empresa(string nome, MotorBanco motor = MotorBanco.PostgreSql)
    {
        // Settings are saved and reloaded before the company is activated, so Db.Inicializar
        // builds that company's database on the engine passed in; this lets a test fill a company
        // on Sqlite and then reopen it on PostgreSQL.
        new BancoConfig { Motor = motor, Host = "127.0.0.1", Porta = Porta, Senha = Senha }.Salvar();
        Db.RecarregarConfig();
        EmpresaContexto.Ativar(Path.Combine(Raiz, nome));
        Db.Inicializar();
    }

    public void Dispose()
    {
        // Subir never ran, so there is no server to stop.
        if (Raiz == "") return;
        DadosIsolados.Usar(Raiz);   // o cluster fica na pasta pg desta raiz; outro teste pode ter trocado a raiz
        PostgresEmbutido.Parar();
        Npgsql.NpgsqlConnection.ClearAllPools();   // o próximo servidor nesta porta não recebe conexões mortas
    }
}

public class PostgresTests : IClassFixture<ServidorPostgres>
{
    readonly ServidorPostgres _pg;

    public PostgresTests(ServidorPostgres pg)
    {
        _pg = pg;
        _pg.Subir();
    }

    [PostgresFact]
    public void EmpresaNova_RecebeAsReferenciasPorCopyUmaVezSo()
    {
        _pg.Empresa("referencias");
        // The counts must match the bundled reference file right after creation and again after a
        // second Inicializar, so the references are loaded once and never appended again.
        Assert.Equal(ReferenciasTests.ContagensDoArquivo(), ReferenciasTests.Contagens());
        Db.Inicializar();
        Assert.Equal(ReferenciasTests.ContagensDoArquivo(), ReferenciasTests.Contagens());
        var belem = Assert.Single(new ReferenciaRepositorio().Municipios("bel", "PA"));
        Assert.Equal("1501402", belem.CodIbge);
        Assert.Contains(new ReferenciaRepositorio().CfopsTransporte(), c => c.Codigo == "6353");
    }

    [PostgresFact]
    public void Repositorios_ComoNoSqlite_UmSchemaPorEmpresa()
    {
        _pg.Empresa("a");
        var clientes = new ClienteRepositorio();
        Assert.Equal(1, clientes.Inserir(new Cliente { RazaoSocial = "beta Cargas", EhTomador = false }));
        Assert.Equal(2, clientes.Inserir(new Cliente { RazaoSocial = "Gama Log" }));
        Assert.Equal(3, clientes.Inserir(new Cliente { RazaoSocial = "Alfa Transportes" }));
        // The order ignores case: lower-case "beta Cargas" sits between "Alfa Transportes" and
        // "Gama Log".
        Assert.Equal(new[] { "Alfa Transportes", "beta Cargas", "Gama Log" }, clientes.Listar().Select(c => c.RazaoSocial));
        Assert.False(clientes.ObterPorId(1)!.EhTomador);
        int cte = new CteRepositorio().Inserir(new CteArmazenado { Numero = 12, Serie = 1, Ambiente = 2, RemetenteNome = "Alfa" });
        Assert.Equal(12, new CteRepositorio().ObterCompleto(cte)!.Numero);
        var schemaA = Db.Schema;

        // The same ClienteRepositorio instance follows whichever company is active. Company b gets
        // its own schema, an empty table and ids that start again at 1.
        _pg.Empresa("b");
        Assert.NotEqual(schemaA, Db.Schema);
        Assert.Empty(clientes.Listar());
        Assert.Equal(1, clientes.Inserir(new Cliente { RazaoSocial = "Delta" }));

        _pg.Empresa("a");
        // Back on company a, its three clients are still there, untouched by b.
        Assert.Equal(3, clientes.Contar());
    }

    [PostgresFact]
    public void MigracaoDoSqlite_MantemAsContagensEOsIds()
    {
        // The company is first opened on Sqlite and filled, and its file path is kept for the
        // migrator.
        _pg.Empresa("migrada", MotorBanco.Sqlite);
        var clientes = new ClienteRepositorio();
        clientes.Inserir(new Cliente { RazaoSocial = "Remetente Um" });
        clientes.Inserir(new Cliente { RazaoSocial = "Destinatário Dois" });
        foreach (var n in new[] { 1, 2, 3 })
            new CteRepositorio().Inserir(new CteArmazenado { Numero = n, ValorPrestacao = 150.75 * n, DataEmissao = "2025-03-0" + n });
        var sqlite = Db.Caminho;

        _pg.Empresa("migrada");
        // Returns the number of copied rows per table, keyed by table name.
        var copiadas = MigradorSqliteParaPg.Migrar(sqlite);

        Assert.Equal((2, 3, 0), (copiadas["Clientes"], copiadas["Ctes"], copiadas["Mdfes"]));
        // The listing runs by descending number, so the first CT-e is number 3 with 150.75 × 3 =
        // 452.25.
        Assert.Equal(new[] { 3, 2, 1 }, new CteRepositorio().Listar().Select(c => c.Numero));
        Assert.Equal(452.25, new CteRepositorio().Listar()[0].ValorPrestacao);
        // Ids 1 and 2 came over from Sqlite, so a new insert getting 3 shows the id sequence
        // continued after the migrated rows.
        Assert.Equal(3, clientes.Inserir(new Cliente { RazaoSocial = "Novo" }));
    }

    [PostgresFact]
    public void ServidorParado_VoltaAoGarantirOServidorLocal()
    {
        // Stops the shared server in the middle of the run; the test ends with it running again,
        // so later tests in the class still find it.
        PostgresEmbutido.Parar();
        Npgsql.NpgsqlConnection.ClearAllPools();   // as conexões guardadas morreram com o servidor
        Assert.False(PostgresEmbutido.EstaRodando(ServidorPostgres.Porta));
        PostgresEmbutido.GarantirServidorLocal(ServidorPostgres.Porta, ServidorPostgres.Senha, liberarRede: false);
        Assert.True(PostgresEmbutido.EstaRodando(ServidorPostgres.Porta));
    }
}
