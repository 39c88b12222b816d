/*
 * Exercises BackupService against a throwaway company folder. The constructor saves settings with
 * a known razão social before each test. Each test calls one backup entry point and checks the
 * records or files it leaves. Dispose then releases pooled SQLite connections and deletes the
 * folder.
 */
using System.IO.Compression;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.Tests;

/// <summary>Backup, restauração, backup diário e exportação para o Online, numa empresa em pasta temporária.</summary>
public class BackupTests : IDisposable
{
    private readonly string _pasta = DadosIsolados.NovoBanco();

    public BackupTests()
    {
        new AppSettings { Empresa = new Empresa { RazaoSocial = "Transportes Backup Ltda" } }.Salvar();
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make the recursive
        // delete below fail; any failure that remains is swallowed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_pasta, true); } catch { }
    }

    [Fact]
    public void RestaurarBackupTrazDeVoltaCteExcluidoEAConfiguracao()
    {
        var repo = new CteRepositorio();
        int id = repo.Inserir(new CteArmazenado { Numero = 15, Serie = 1, RemetenteNome = "Remetente A", Situacao = "Autorizada" });
        string zip = Path.Combine(_pasta, "fora", "backup.zip");

        BackupService.CriarBackup(zip);
        repo.Excluir(id);
        // Deleting the record and overwriting the company name means both the table and the
        // settings file must come back from the zip for the asserts below to pass.
        new AppSettings { Empresa = new Empresa { RazaoSocial = "Outra" } }.Salvar();
        Assert.Empty(repo.Listar());

        BackupService.RestaurarBackup(zip);
        Assert.Equal(15, Assert.Single(repo.Listar()).Numero);
        Assert.Equal("Transportes Backup Ltda", AppSettings.Carregar().Empresa.RazaoSocial);
    }

    [Fact]
    public void BackupDiarioRodaUmaVezPorDiaEMantemOsDiasConfigurados()
    {
        var s = AppSettings.Carregar();
        s.BackupReterDias = 3;
        s.Salvar();
        Directory.CreateDirectory(s.BackupPastaEfetiva);
        foreach (var dia in new[] { "2020-01-01", "2020-01-02", "2020-01-03", "2020-01-04" })
            File.WriteAllText(Path.Combine(s.BackupPastaEfetiva, $"CalvaNor-auto-{dia}.zip"), "");

        s = AppSettings.Carregar();
        BackupService.BackupDiarioSePreciso(s.BackupPastaEfetiva, s.BackupReterDias);
        string hoje = Path.Combine(s.BackupPastaEfetiva, $"CalvaNor-auto-{DateTime.Today:yyyy-MM-dd}.zip");
        var feito = new DateTime(2021, 1, 1);
        // Backdating today's zip makes a rewrite detectable: if the second call wrote the file
        // again, its write time would no longer be 2021-01-01.
        File.SetLastWriteTime(hoje, feito);
        BackupService.BackupDiarioSePreciso(s.BackupPastaEfetiva, s.BackupReterDias);

        Assert.Equal(feito, File.GetLastWriteTime(hoje));
        // With three days kept, the four seeded files plus today's make five, so 2020-01-01 and
        // 2020-01-02 go; ordinal order puts today's name last because its date comes after 2020.
        Assert.Equal(new[] { "CalvaNor-auto-2020-01-03.zip", "CalvaNor-auto-2020-01-04.zip", Path.GetFileName(hoje) },
            Directory.GetFiles(s.BackupPastaEfetiva).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void ExportarParaOnlineGeraZipComBancoEConfiguracao()
    {
        string zip = Path.Combine(_pasta, "online.zip");
        BackupService.ExportarParaOnline(zip);
        using var z = ZipFile.OpenRead(zip);
        Assert.Equal(new[] { "calvanor.db", "config.json" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
    }
}
