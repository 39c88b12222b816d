using System.IO.Compression;
using CalvaNor.Core.Data;
using Microsoft.Data.Sqlite;

namespace CalvaNor.Core.Utils;

/// <summary>
/// Backup da empresa ativa: um .zip com o banco (calvanor.db) e a configuração (config.json) da pasta da empresa.
/// O banco é copiado pela API de backup do SQLite, o que vale mesmo com conexões abertas.
/// </summary>
public static class BackupService
{
    private const string EntradaBanco = "calvanor.db", EntradaConfig = "config.json";

    private static string ConfigJson => Path.Combine(EmpresaContexto.PastaAtiva, EntradaConfig);

    public static void CriarBackup(string arquivo)
    {
        if (Db.EhPostgres)
            throw new InvalidOperationException("O backup em .zip é do banco SQLite; com PostgreSQL use as cópias do próprio servidor (pg_dump).");
        string tmp = Path.Combine(Path.GetTempPath(), "calvanor-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var origem = (SqliteConnection)Db.Abrir())
            using (var destino = new SqliteConnection($"Data Source={tmp};Pooling=False"))
            {
                destino.Open();
                origem.BackupDatabase(destino);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arquivo))!);
            File.Delete(arquivo);
            using var zip = ZipFile.Open(arquivo, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(tmp, EntradaBanco);
            if (File.Exists(ConfigJson)) zip.CreateEntryFromFile(ConfigJson, EntradaConfig);
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>Substitui o banco e a configuração da empresa ativa pelos do .zip (o app deve ser reiniciado depois).</summary>
    public static void RestaurarBackup(string arquivo)
    {
        if (Db.EhPostgres)
            throw new InvalidOperationException("A restauração de .zip é do banco SQLite; com PostgreSQL use as cópias do próprio servidor.");
        string tmp = Path.Combine(Path.GetTempPath(), "calvanor-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using var zip = ZipFile.OpenRead(arquivo);
            var banco = zip.GetEntry(EntradaBanco) ?? throw new InvalidDataException("O arquivo não é um backup do CalvaNor (falta o banco calvanor.db).");
            banco.ExtractToFile(tmp);
            using (var origem = new SqliteConnection($"Data Source={tmp};Mode=ReadOnly;Pooling=False"))
            using (var destino = (SqliteConnection)Db.Abrir())
            {
                origem.Open();
                origem.BackupDatabase(destino);
            }
            zip.GetEntry(EntradaConfig)?.ExtractToFile(ConfigJson, overwrite: true);
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>
    /// Backup automático: no máximo um por dia na pasta (CalvaNor-auto-aaaa-mm-dd.zip), mantendo só os
    /// <paramref name="dias"/> mais recentes.
    /// </summary>
    public static void BackupDiarioSePreciso(string pasta, int dias)
    {
        Directory.CreateDirectory(pasta);
        string hoje = Path.Combine(pasta, $"CalvaNor-auto-{DateTime.Today:yyyy-MM-dd}.zip");
        if (File.Exists(hoje)) return;
        CriarBackup(hoje);
        foreach (var antigo in Directory.GetFiles(pasta, "CalvaNor-auto-*.zip").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Math.Max(dias, 1)))
            File.Delete(antigo);
    }

    /// <summary>Pacote para importar na versão Online: o mesmo par banco + configuração do backup.</summary>
    public static void ExportarParaOnline(string arquivo) => CriarBackup(arquivo);
}
