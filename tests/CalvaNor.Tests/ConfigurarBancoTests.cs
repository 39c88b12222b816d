/*
 * Runs the program's non-public Main by reflection with --configurar-banco in its servidor,
 * estacao and sqlite modes. Main runs inside Tela.Rodar so that any message box it opens can be
 * read and closed. Rodar takes Environment.ExitCode after Main and resets it to 0, so one test's
 * exit code doesn't leak into the next. The PostgreSQL tests share the ServidorPostgres fixture.
 * Each test ends by checking which engine BancoConfig.Carregar reports.
 */
using System.Reflection;
using Dapper;
using CalvaNor.App;
using CalvaNor.Core.Data;
using CalvaNor.Core.Dominio;
using CalvaNor.Core.Models;

namespace CalvaNor.Tests;

/// <summary>
/// `CalvaNor.exe --configurar-banco servidor | estacao | sqlite` pelo Main do programa, no processo do teste (numa
/// thread de interface: o aviso de falha é uma MessageBox, que o teste lê e fecha).
/// </summary>
public class ConfigurarBancoTests : IClassFixture<ServidorPostgres>
{
    /// <summary>
    /// Program is looked up by name in the app assembly, and Main and GarantirPostgresLocalNoAr are
    /// called through reflection.
    /// </summary>
    static readonly Type Programa = typeof(MainForm).Assembly.GetType("CalvaNor.App.Program")!;
    readonly ServidorPostgres _pg;

    public ConfigurarBancoTests(ServidorPostgres pg) => _pg = pg;

    /// <summary>Main com esses argumentos; devolve o código de saída e "título: texto" de cada janela que abriu.</summary>
    static (int codigo, List<string> janelas) Rodar(params string[] args)
    {
        var janelas = new List<string>();
        // janelas is reassigned inside the lambda so that the list built by Tela.Respondendo is
        // visible after Tela.Rodar returns.
        Tela.Rodar(() => janelas = Tela.Respondendo(() =>
            Programa.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args })));
        var codigo = Environment.ExitCode;
        // Reset so that a non-zero exit code from this run doesn't remain set for later tests in
        // the same process.
        Environment.ExitCode = 0;
        return (codigo, janelas);
    }

    [PostgresFact]
    public void Servidor_MigraAEmpresaDoSqlite_EAProximaAberturaSobeOServidorEMostraOsCte()
    {
        // Local SQLite data to migrate: two clients and CT-e 101, 102 and 103.
        DadosIsolados.NovoBanco();
        var clientes = new ClienteRepositorio();
        clientes.Inserir(new Cliente { RazaoSocial = "Alfa Transportes" });
        clientes.Inserir(new Cliente { RazaoSocial = "Beta Cargas" });
        foreach (var n in new[] { 101, 102, 103 })
            new CteRepositorio().Inserir(new CteArmazenado { Numero = n, RemetenteNome = "Alfa Transportes", ValorPrestacao = 250.5 });
        var porta = ServidorPostgres.Porta + 1;   // o cluster é o que o programa cria nesta raiz
        try
        {
            // Arguments after the mode are the port for the new cluster and its password.
            var (codigo, janelas) = Rodar("--configurar-banco", "servidor", porta.ToString(), "senha-do-servidor");

            // The captured windows become the failure message, so a failing run shows which dialog
            // Main opened.
            Assert.True(codigo == 0, string.Join("\n", janelas));
            Assert.Equal((MotorBanco.PostgreSql, porta), (BancoConfig.Carregar().Motor, BancoConfig.Carregar().Porta));
            Assert.True(PostgresEmbutido.EstaRodando(porta));
            // The counts after migration must match what was inserted into SQLite before.
            Assert.Equal((2, 3), (clientes.Contar(), new CteRepositorio().Listar().Count));

            // próxima abertura com o servidor parado: o início o sobe antes de abrir o banco
            PostgresEmbutido.Parar();
            // Pooled connections to the stopped server are dropped so that none is reused after
            // the restart.
            Npgsql.NpgsqlConnection.ClearAllPools();
            // Order matters: reload the config, set up the company, start the local server, and
            // only then open the database.
            Db.RecarregarConfig();
            EmpresaContexto.Inicializar();
            Programa.GetMethod("GarantirPostgresLocalNoAr", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            Db.Inicializar();
            Assert.True(Db.EhPostgres);
            // The listing comes back with the highest number first.
            Assert.Equal(new[] { 103, 102, 101 }, new CteRepositorio().Listar().Select(c => c.Numero));
        }
        finally { PostgresEmbutido.Parar(); }
    }

    [PostgresFact]
    public void Estacao_CriaOSchemaDaEmpresaNoServidor()
    {
        _pg.Subir();
        // A fresh root with no database, so the station mode has to create the company schema on
        // the server.
        DadosIsolados.NovaRaiz();

        var (codigo, janelas) = Rodar("--configurar-banco", "estacao", "127.0.0.1", ServidorPostgres.Porta.ToString(), ServidorPostgres.Senha);

        Assert.True(codigo == 0, string.Join("\n", janelas));
        Assert.Equal(MotorBanco.PostgreSql, BancoConfig.Carregar().Motor);
        using var cn = Db.Abrir();
        // Exactly one 'ctes' table must exist in the schema that Db uses for this company.
        Assert.Equal(1, cn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @s AND table_name = 'ctes'", new { s = Db.Schema }));
    }

    [PostgresFact]
    public void Estacao_SenhaErrada_Sai1GravaOLogEAvisa_EOProgramaFicaNoSqlite()
    {
        _pg.Subir();
        var raiz = DadosIsolados.NovaRaiz();

        var (codigo, janelas) = Rodar("--configurar-banco", "estacao", "127.0.0.1", ServidorPostgres.Porta.ToString(), "senha-errada");

        Assert.Equal(1, codigo);
        // 28P01 is PostgreSQL's SQLSTATE for a failed password check; the log is written in the
        // data root.
        Assert.Contains("28P01", File.ReadAllText(Path.Combine(raiz, "configurar-banco-erro.log")));
        Assert.Contains(janelas, j => j.Contains("Não foi possível configurar o banco de dados") && j.Contains("modo local"));
        // After the failure, the saved configuration still names SQLite.
        Assert.Equal(MotorBanco.Sqlite, BancoConfig.Carregar().Motor);
    }

    [Fact]
    public void Sqlite_VoltaAoBancoLocal()
    {
        DadosIsolados.NovaRaiz();
        // Starts from a saved PostgreSQL configuration, which the sqlite mode must switch back to
        // the local engine.
        new BancoConfig { Motor = MotorBanco.PostgreSql, Host = "127.0.0.1", Porta = ServidorPostgres.Porta }.Salvar();

        var (codigo, janelas) = Rodar("--configurar-banco", "sqlite");

        Assert.True(codigo == 0, string.Join("\n", janelas));
        Assert.Equal(MotorBanco.Sqlite, BancoConfig.Carregar().Motor);
    }
}
