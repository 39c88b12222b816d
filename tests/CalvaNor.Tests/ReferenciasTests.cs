/*
 * Checks the reference tables that every new company database receives from the bundled
 * Data/referencias.db, and the searches that ReferenciaRepositorio runs on them. Contagens and
 * ContagensDoArquivo count the same fixed tables, one in the active company and one in the file,
 * and PostgresTests reuses both.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using CalvaNor.Core.Data;

namespace CalvaNor.Tests;

public class ReferenciasTests
{
    /// <summary>
    /// Both counting methods interpolate these names into SQL, so only these literals ever reach
    /// the query text.
    /// </summary>
    static readonly string[] Tabelas = { "Municipios", "Cfops", "Paises", "Unidades", "Ncms" };

    /// <summary>Linhas de cada tabela de referência no banco da empresa ativa.</summary>
    internal static long[] Contagens()
    {
        using var cn = Db.Abrir();
        return Tabelas.Select(t => cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {t}")).ToArray();
    }

    /// <summary>Linhas de cada tabela no Data/referencias.db que o build pôs ao lado dos testes.</summary>
    internal static long[] ContagensDoArquivo()
    {
        // Opened read-only from the build output folder; Dapper opens the closed connection itself
        // for the query.
        using var cn = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "Data", "referencias.db") + ";Mode=ReadOnly");
        return Tabelas.Select(t => cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {t}")).ToArray();
    }

    [Fact]
    public void EmpresaNova_RecebeAsReferenciasUmaVezSo()
    {
        DadosIsolados.NovoBanco();
        var esperado = ContagensDoArquivo();
        // Guards against an empty file, where equal counts of zero would prove nothing.
        Assert.All(esperado, n => Assert.True(n > 0));
        Assert.Equal(esperado, Contagens());
        // A second Inicializar on the same company must leave every count unchanged.
        Db.Inicializar();
        Assert.Equal(esperado, Contagens());
    }

    [Fact]
    public void SeletorDeMunicipio_AchaBelemDigitandoBelNoPara()
    {
        DadosIsolados.NovoBanco();
        var repo = new ReferenciaRepositorio();
        var belem = Assert.Single(repo.Municipios("bel", "PA"));
        Assert.Equal(("1501402", "Belém", "PA"), (belem.CodIbge, belem.Nome, belem.Uf));
        // Without a UF filter, both Belém and Belo Horizonte match "bel".
        Assert.Equal(new[] { "Belém", "Belo Horizonte" }, repo.Municipios("bel").Select(m => m.Nome));
        // Accents are ignored and the words need not be adjacent: "sao jose campo" finds São José
        // dos Campos.
        Assert.Equal("São José dos Campos", Assert.Single(repo.Municipios("sao jose campo")).Nome);
    }

    [Fact]
    public void ComboDeCfop_ListaOsCfopsDeTransporteDeSaida()
    {
        DadosIsolados.NovoBanco();
        var codigos = new ReferenciaRepositorio().CfopsTransporte().Select(c => c.Codigo).ToList();
        Assert.Contains("5353", codigos);
        Assert.Contains("6932", codigos);
        Assert.Contains("7358", codigos);
        Assert.DoesNotContain("1353", codigos);   // entrada
        Assert.DoesNotContain("5102", codigos);   // venda, não transporte
    }

    [Fact]
    public void ListaDePaises_TemBrasil1058()
    {
        DadosIsolados.NovoBanco();
        var brasil = Assert.Single(new ReferenciaRepositorio().Paises("bras"));
        Assert.Equal(("1058", "BRASIL"), (brasil.Codigo, brasil.Nome));
    }

    [Fact]
    public void BuscaDeNcm_PorPalavraSemAcentoOuPeloInicioDoCodigo()
    {
        DadosIsolados.NovoBanco();
        var repo = new ReferenciaRepositorio();
        Assert.Equal("2601.11.00", Assert.Single(repo.Ncms("minério")).CodigoFormatado);
        // A numeric query matches the start of the code, and Codigo comes back without the dots.
        Assert.Equal("12019000", Assert.Single(repo.Ncms("1201")).Codigo);
    }
}
