/*
 * Exercises the data layer against a new isolated SQLite database in each test. It covers the
 * customer, vehicle, driver and CT-e repositories, the schema migration of an older database file,
 * and XML export. Each test calls DadosIsolados.NovoBanco or NovaRaiz first, so the rows and
 * counts it asserts depend only on what that test inserted. The CT-e tests also show how the
 * environment, the model and the series split the listings and the next number.
 */
using Dapper;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.Tests;

public class DadosTests
{
    [Fact]
    public void Clientes_InsereListaAchaPorDocumentoAtualizaEExclui()
    {
        DadosIsolados.NovoBanco();
        var repo = new ClienteRepositorio();
        // The document is stored with its mask, but later looked up by digits only; the lookup
        // must still find it, and DocumentoFormatado keeps the masked form.
        int id = repo.Inserir(new Cliente { RazaoSocial = "Transportes Silva", CpfCnpj = "12.345.678/0001-90", Municipio = "São Paulo", Uf = "SP" });
        repo.Inserir(new Cliente { RazaoSocial = "Armazém Central", CpfCnpj = "98765432000110" });

        // The listing is alphabetical by company name, so "Armazém Central" comes before
        // "Transportes Silva" whatever the insertion order.
        Assert.Equal(new[] { "Armazém Central", "Transportes Silva" }, repo.Listar().Select(c => c.RazaoSocial));
        var achado = repo.ObterPorDocumento("12345678000190");
        Assert.Equal(id, achado!.Id);
        Assert.Equal("12.345.678/0001-90", achado.DocumentoFormatado);
        Assert.Equal("São Paulo/SP", achado.CidadeUf);

        achado.Telefone = "11 4000-1000";
        achado.EhTomador = false;
        // EhTomador is set to false here so the reload proves that Atualizar persists boolean
        // changes as well as text.
        repo.Atualizar(achado);
        var lido = repo.ObterPorId(id)!;
        Assert.Equal("11 4000-1000", lido.Telefone);
        Assert.False(lido.EhTomador);

        repo.Excluir(id);
        Assert.Null(repo.ObterPorId(id));
        // One customer remains after deleting the first.
        Assert.Equal(1, repo.Contar());
    }

    [Fact]
    public void BuscarClientes_PalavrasSemAcentoPrefixoTomadorEDocumento()
    {
        DadosIsolados.NovoBanco();
        var repo = new ClienteRepositorio();
        // For "silva": Zeta Cargas (trade name starts with the term, taker) ranks first, then
        // Silva Filhos (name starts with it, not a taker), then Transportes Silva (contains it
        // only); "Outra" is never matched.
        repo.Inserir(new Cliente { RazaoSocial = "Transportes Silva", Municipio = "São Paulo", CpfCnpj = "11111111000111", EhTomador = true });
        repo.Inserir(new Cliente { RazaoSocial = "Silva Filhos", Municipio = "Belém", CpfCnpj = "22222222000122", EhTomador = false });
        repo.Inserir(new Cliente { RazaoSocial = "Zeta Cargas", Fantasia = "Silva Log", Municipio = "Belém", CpfCnpj = "33333333000133", EhTomador = true });
        repo.Inserir(new Cliente { RazaoSocial = "Outra", Municipio = "Recife", CpfCnpj = "44444444000144", EhTomador = false });

        // Quem começa pelo termo (nome ou fantasia) vem antes; no empate, o tomador; depois o nome.
        Assert.Equal(new[] { "Zeta Cargas", "Silva Filhos", "Transportes Silva" }, repo.Buscar("silva").Select(c => c.RazaoSocial));
        // Todas as palavras, em qualquer campo e ordem, sem acento nem caixa.
        Assert.Equal(new[] { "Transportes Silva" }, repo.Buscar("sao silva").Select(c => c.RazaoSocial));
        // Por documento, com ou sem máscara; menos de 3 dígitos não busca documento.
        Assert.Equal(new[] { "Silva Filhos" }, repo.Buscar("22.222").Select(c => c.RazaoSocial));
        // Two digits are too few for a document search, and no name contains "22", so nothing is
        // returned.
        Assert.Empty(repo.Buscar("22"));
        // Sem termo: tomadores primeiro, até o limite.
        Assert.Equal(new[] { "Transportes Silva", "Zeta Cargas" }, repo.Buscar("", 2).Select(c => c.RazaoSocial));
        // A partial document of ten digits does not match; the lookup needs the whole document.
        Assert.Null(repo.ObterPorDocumento("2222222200"));
    }

    [Fact]
    public void VeiculosEMotoristas_InsereListaFiltraAtualizaEExclui()
    {
        DadosIsolados.NovoBanco();
        var veiculos = new VeiculoRepositorio();
        // The type codes are stored and turned into descriptions on read, which the assertion
        // below checks.
        int v1 = veiculos.Inserir(new Veiculo { Placa = "ABC1D23", Uf = "PA", Tara = 8000, CapacidadeKg = 14000, TipoRodado = "03", TipoCarroceria = "02", Descricao = "Cavalo Scania" });
        veiculos.Inserir(new Veiculo { Placa = "XYZ9K88", Descricao = "Carreta baú" });
        Assert.Equal(new[] { "ABC1D23", "XYZ9K88" }, veiculos.Listar().Select(v => v.Placa));
        // The filter matches "scania" in the description regardless of case.
        var v = Assert.Single(veiculos.Listar("scania"));
        Assert.Equal(("Cavalo Mecânico", "Fechada/Baú", 14000), (v.TipoRodadoDescricao, v.TipoCarroceriaDescricao, v.CapacidadeKg));
        v.Placa = "ABC1D24";
        veiculos.Atualizar(v);
        Assert.Equal("ABC1D24", veiculos.ObterPorId(v1)!.Placa);
        veiculos.Excluir(v1);
        Assert.Null(veiculos.ObterPorId(v1));

        var motoristas = new MotoristaRepositorio();
        int m1 = motoristas.Inserir(new Motorista { Nome = "João Souza", Cpf = "12345678909" });
        motoristas.Inserir(new Motorista { Nome = "Ana Lima", Cpf = "98765432100" });
        Assert.Equal(new[] { "Ana Lima", "João Souza" }, motoristas.Listar().Select(m => m.Nome));
        // The filter matches the start of the CPF, and CpfFormatado adds the dots and dash.
        var m = Assert.Single(motoristas.Listar("123456"));
        Assert.Equal("123.456.789-09", m.CpfFormatado);
        m.Telefone = "91 98888-7777";
        motoristas.Atualizar(m);
        Assert.Equal("91 98888-7777", motoristas.ObterPorId(m1)!.Telefone);
        motoristas.Excluir(m1);
        // One driver remains after deleting the first.
        Assert.Single(motoristas.Listar());
    }

    [Fact]
    public void Inicializar_EhIdempotenteEMigraBancoAntigo()
    {
        // Only the folder is created, without Db.Inicializar, so the old-schema file below exists
        // before any initialization runs.
        var raiz = DadosIsolados.NovaRaiz();
        // Banco de uma versão anterior: Ctes/Mdfes sem Ambiente nem DadosJson, Ncms sem Busca.
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(raiz, "calvanor.db")))
        {
            cn.Open();
            cn.Execute(@"CREATE TABLE Ctes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Numero INTEGER NOT NULL DEFAULT 0, Chave TEXT NOT NULL DEFAULT '');
                CREATE TABLE Mdfes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Numero INTEGER NOT NULL DEFAULT 0,
                    XmlAssinado TEXT NOT NULL DEFAULT '', XmlAutorizado TEXT NOT NULL DEFAULT '');
                CREATE TABLE Ncms (Codigo TEXT, Descricao TEXT);
                INSERT INTO Ctes (Numero) VALUES (7);
                INSERT INTO Mdfes (Numero, XmlAutorizado) VALUES (1, '<mdfeProc><tpAmb>2</tpAmb></mdfeProc>');
                INSERT INTO Mdfes (Numero, XmlAutorizado) VALUES (2, '<mdfeProc><tpAmb>1</tpAmb></mdfeProc>');");
        }

        // Initialization is run twice; the second run must not fail on columns and tables the
        // first one already added.
        Db.Inicializar();
        Db.Inicializar();

        using var c = Db.Abrir();
        Assert.Equal(7, c.ExecuteScalar<int>("SELECT Numero FROM Ctes"));
        // Rows that already existed get Ambiente 1 and an empty DadosJson, and their original
        // values, like Numero 7, are preserved.
        Assert.Equal(1, c.ExecuteScalar<int>("SELECT Ambiente FROM Ctes"));
        Assert.Equal("", c.ExecuteScalar<string>("SELECT DadosJson FROM Ctes"));
        // For Mdfes the environment is read from tpAmb in the stored XML: number 1 has tpAmb 2 and
        // number 2 has tpAmb 1, giving 2 then 1.
        Assert.Equal(new[] { 2, 1 }, c.Query<int>("SELECT Ambiente FROM Mdfes ORDER BY Numero"));
        Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM pragma_table_info('Ncms') WHERE name='Busca'"));
        // Tables that were absent, such as Clientes, are created.
        Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE name='Clientes'"));
    }

    [Fact]
    public void Ctes_ListaPorAmbienteEModeloEProximoNumeroPorSerie()
    {
        DadosIsolados.NovoBanco();
        var repo = new CteRepositorio();
        repo.Inserir(new CteArmazenado { Numero = 5, Serie = 1, Ambiente = 1, RemetenteNome = "Remetente A" });
        repo.Inserir(new CteArmazenado { Numero = 7, Serie = 1, Ambiente = 1, RemetenteNome = "CT-e OS — Transporte de pessoas", DadosJson = "{}" });
        repo.Inserir(new CteArmazenado { Numero = 40, Serie = 1, Ambiente = 2, RemetenteNome = "Remetente B" });
        repo.Inserir(new CteArmazenado { Numero = 3, Serie = 2, Ambiente = 1, RemetenteNome = "Remetente C" });

        // Model 57 in environment 1 returns the ordinary CT-es of both series and leaves out the
        // CT-e OS row and the environment 2 row.
        Assert.Equal(new[] { 5, 3 }, repo.Listar(null, 1, 57).Select(c => c.Numero));
        // The row with DadosJson and the "CT-e OS — " name is the one listed under model 67;
        // ServicoOs is the text after the dash.
        var os = Assert.Single(repo.Listar(null, 1, 67));
        Assert.True(os.EhOs && os.TemDadosJson);
        Assert.Equal("Transporte de pessoas", os.ServicoOs);
        Assert.Equal(new[] { 40 }, repo.Listar(null, 2).Select(c => c.Numero));
        Assert.Equal(4, repo.Listar().Count);
        Assert.Equal(new[] { 7 }, repo.Listar("pessoas", 1).Select(c => c.Numero));

        // Next number is the series' highest plus one within the environment. Series 1 in
        // environment 1 has 5 and 7, giving 8, with the CT-e OS row counted. Series 2 gives 3+1=4,
        // environment 2 gives 40+1=41, and an empty series 3 starts at 1.
        Assert.Equal(8, repo.ProximoNumero(1, 1));
        Assert.Equal(4, repo.ProximoNumero(2, 1));
        Assert.Equal(41, repo.ProximoNumero(1, 2));
        Assert.Equal(1, repo.ProximoNumero(3, 1));
    }

    [Fact]
    public void ExportarXml_GravaOsXmlsGuardadosDeCteEMdfe()
    {
        var raiz = DadosIsolados.NovoBanco();
        var ctes = new CteRepositorio();
        ctes.Inserir(new CteArmazenado { Numero = 1, Chave = new string('1', 44), XmlAssinado = "<assinado/>", XmlAutorizado = "<cteProc/>" });
        ctes.Inserir(new CteArmazenado { Numero = 2, Serie = 3, XmlAssinado = "<CTe/>" });
        ctes.Inserir(new CteArmazenado { Numero = 3 });
        new MdfeRepositorio().Inserir(new MdfeArmazenado { Numero = 9, Chave = new string('9', 44), XmlAutorizado = "<mdfeProc/>" });

        var pasta = Path.Combine(raiz, "exportados");
        // Three files: the authorized XML is preferred over the signed one for CT-e 1, CT-e 2 only
        // has a signed XML, and the MDF-e is exported; CT-e 3 has no XML and is skipped.
        Assert.Equal(3, XmlExportService.ExportarTodos(pasta));
        Assert.Equal("<cteProc/>", File.ReadAllText(Path.Combine(pasta, "CTe", new string('1', 44) + "-cte.xml")));
        // Without a key, the file is named from the number and series, here 2 and 3.
        Assert.Equal("<CTe/>", File.ReadAllText(Path.Combine(pasta, "CTe", "CTe-2-3-cte.xml")));
        Assert.Equal("<mdfeProc/>", File.ReadAllText(Path.Combine(pasta, "MDFe", new string('9', 44) + "-mdfe.xml")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(pasta, "CTe")).Length);
    }
}
