using System.Diagnostics;
using Npgsql;

namespace CalvaNor.Core.Data;

/// <summary>
/// Gestão do PostgreSQL EMBUTIDO.
///
/// Os binários portáteis ficam em app\pgsql\bin (pg_ctl.exe, initdb.exe,
/// pg_isready.exe). Os dados vivem por EMPRESA na pasta "pg" da raiz de dados
/// da empresa corrente. O PostgreSQL NÃO fica registrado como serviço do
/// Windows: é subido/parado pelo app via pg_ctl.
/// </summary>
public static class PostgresEmbutido
{
    /// <summary>Diretório dos binários do PostgreSQL informado explicitamente.</summary>
    public static string? BinDirOverride { get; set; }

    public static string BinDir
    {
        get => ResolverBin();
    }

    /// <summary>Dados (cluster) da empresa corrente.</summary>
    public static string DataDir => Path.Combine(EmpresaContexto.RaizDados, "pg");

    /// <summary>Já existe cluster inicializado nesta empresa?</summary>
    public static bool DataInicializado => File.Exists(Path.Combine(DataDir, "PG_VERSION"));

    /// <summary>
    /// Lookup order: explicit override, then the app folder, then system installs (Windows or
    /// Debian layout) tried as versions 16, 17, 15, 14; the first folder holding pg_ctl wins.
    /// </summary>
    static string ResolverBin()
    {
        // 1) bin explícito (testes / instalação custom)
        if (!string.IsNullOrWhiteSpace(BinDirOverride)
            && File.Exists(Path.Combine(BinDirOverride, "pg_ctl" + Sufixo)))
            return BinDirOverride;

        // 2) junto do app (instalação portátil)
        var local = Path.Combine(AppContext.BaseDirectory, "pgsql", "bin");
        if (File.Exists(Path.Combine(local, "pg_ctl" + Sufixo))) return local;

        // 3) instalação padrão do Windows (ou do pacote postgresql do Debian)
        foreach (var v in new[] { "16", "17", "15", "14" })
        foreach (var pf in new[] { $@"C:\Program Files\PostgreSQL\{v}\bin", $"/usr/lib/postgresql/{v}/bin" })
        {
            if (File.Exists(Path.Combine(pf, "pg_ctl" + Sufixo))) return pf;
        }
        throw new InvalidOperationException(
            "Binários do PostgreSQL embutido não encontrados (esperado em <app>\\pgsql\\bin).");
    }

    static readonly bool EhWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    static string Sufixo => EhWindows ? ".exe" : "";
    static string Exe(string nome) => Path.Combine(BinDir, nome + Sufixo);

    static (int codigo, string saida) Rodar(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // stdout is read to the end before stderr, so a process that fills the stderr pipe first
        // can block until it exits.
        var saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, saida.Trim());
    }

    /// <summary>initdb: cria o cluster da empresa (autenticação scram-sha-256).</summary>
    public static void Inicializar(string senhaPostgres)
    {
        Directory.CreateDirectory(DataDir);
        // initdb reads the password from a file; the file is deleted in the finally block even
        // when initdb fails.
        var pwfile = Path.Combine(Path.GetTempPath(), "hzt_pw_" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        File.WriteAllText(pwfile, senhaPostgres);
        try
        {
            var (codigo, saida) = Rodar(Exe("initdb"),
                new[] { "-D", DataDir, "-U", "postgres", "-A", "scram-sha-256",
                        "--pwfile=" + pwfile, "-E", "UTF8" }
                    // fora do Windows: um locale que sempre existe (o do ambiente pode não estar gerado)
                    .Concat(EhWindows ? [] : new[] { "--locale=C.UTF-8" }).ToArray());
            if (codigo != 0)
                throw new InvalidOperationException("Falha no initdb do PostgreSQL embutido:\n" + saida);
        }
        finally
        {
            try { File.Delete(pwfile); } catch { }
        }
    }

    /// <summary>Ajusta porta e (se em rede) listen_addresses + pg_hba para a LAN.</summary>
    public static void ConfigurarPortaERede(int porta, bool liberarRede)
    {
        var conf = Path.Combine(DataDir, "postgresql.conf");
        var txt = File.ReadAllText(conf);
        txt = DefinirConf(txt, "port", porta.ToString());
        // The value keeps its single quotes because postgresql.conf needs quoted strings for
        // listen_addresses.
        txt = DefinirConf(txt, "listen_addresses", liberarRede ? "'*'" : "'localhost'");
        // fora do Windows o socket padrão (/var/run/postgresql) não é gravável pelo usuário comum
        if (!EhWindows) txt = DefinirConf(txt, "unix_socket_directories", $"'{DataDir}'");
        File.WriteAllText(conf, txt);

        if (liberarRede)
        {
            var hba = Path.Combine(DataDir, "pg_hba.conf");
            var linha = "host    all    all    samenet    scram-sha-256";
            var atual = File.ReadAllText(hba);
            // The marker comment keeps the LAN rule from being appended again on later calls;
            // turning network access off never removes it.
            if (!atual.Contains("CalvaNor-LAN"))
                File.AppendAllText(hba,
                    "\n# CalvaNor-LAN (terminais da rede local)\n" + linha + "\n");
        }
    }

    static string DefinirConf(string txt, string chave, string valor)
    {
        var linha = $"{chave} = {valor}";
        var rx = new System.Text.RegularExpressions.Regex(
            @"(?m)^\s*#?\s*" + System.Text.RegularExpressions.Regex.Escape(chave) + @"\s*=.*$");
        // Only the first matching line is replaced, commented or not, so "#port = 5432" becomes
        // "port = 5433"; if the key is absent the line is appended at the end.
        return rx.IsMatch(txt) ? rx.Replace(txt, linha, 1) : txt.TrimEnd() + "\n" + linha + "\n";
    }

    public static bool EstaRodando(int porta)
    {
        try
        {
            var (codigo, _) = Rodar(Exe("pg_isready"), new[] { "-h", "localhost", "-p", porta.ToString() });
            // Any failure, including missing binaries, counts as not running.
            return codigo == 0;   // 0 ok · 1 rejeitando · 2 sem resposta · 3 erro
        }
        catch { return false; }
    }

    /// <summary>Sobe o postgres via pg_ctl (sem registrar serviço do Windows).</summary>
    public static void Iniciar()
    {
        var log = Path.Combine(DataDir, "servidor.log");
        var psi = new ProcessStartInfo(Exe("pg_ctl"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "start", "-D", DataDir, "-w", "-l", log }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is not redirected here, so pg_ctl cannot block on a full pipe; after 90 s it is
        // killed, and the port check below decides whether startup worked.
        if (!p.WaitForExit(90_000))
        {
            try { p.Kill(false); } catch { }
        }
        // Confirma pela conf (pg_ctl -w já espera até aceitar conexão).
        if (!EstaRodandoPelaConf())
            throw new InvalidOperationException("Falha ao iniciar o PostgreSQL embutido (pg_ctl). Log: " + log);
    }

    /// <summary>Para o servidor desta empresa (ao trocar de empresa / fechar). Best-effort.</summary>
    public static void Parar()
    {
        if (!DataInicializado) return;
        try { Rodar(Exe("pg_ctl"), new[] { "stop", "-D", DataDir, "-m", "fast", "-w" }); }
        catch { /* não bloqueia o fechamento do app */ }
    }

    static bool EstaRodandoPelaConf()
    {
        // pg_ctl -w ja' retorna conectavel; usamos pg_isready contra a porta da conf.
        try
        {
            var conf = File.ReadAllText(Path.Combine(DataDir, "postgresql.conf"));
            var m = System.Text.RegularExpressions.Regex.Match(conf, @"(?m)^\s*port\s*=\s*(\d+)");
            // Falls back to 5432 when no uncommented port line exists, matching the PostgreSQL
            // default.
            return EstaRodando(m.Success ? int.Parse(m.Groups[1].Value) : 5432);
        }
        catch { return false; }
    }

    /// <summary>
    /// Garante o servidor da empresa corrente: inicializa o cluster na 1ª vez,
    /// ajusta porta/rede e sobe. Idempotente.
    /// </summary>
    public static void GarantirServidorLocal(int porta, string senhaPostgres, bool liberarRede)
    {
        // Order matters: the cluster must exist before its conf is edited, and the port is written
        // before starting so the server listens on it. A server already running keeps its old
        // settings until it restarts.
        if (!DataInicializado) Inicializar(senhaPostgres);
        ConfigurarPortaERede(porta, liberarRede);
        if (!EstaRodando(porta)) Iniciar();
        if (liberarRede && EhWindows) AbrirFirewall(porta);
    }

    static void AbrirFirewall(int porta)
    {
        var nome = $"CalvaNor-PG-{porta}";
        try
        {
            // Deleting first keeps repeated calls from piling up duplicate rules with the same
            // name.
            RodarSistema("netsh", new[] { "advfirewall", "firewall", "delete", "rule", "name=" + nome });
            RodarSistema("netsh", new[] { "advfirewall", "firewall", "add", "rule", "name=" + nome,
                "dir=in", "action=allow", "protocol=TCP", $"localport={porta}" });
        }
        catch { /* exige admin; a falha é ignorada */ }
    }

    static (int codigo, string saida) RodarSistema(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, saida.Trim());
    }

    /// <summary>
    /// Garante que o banco Postgres existe (connect no `postgres` com a senha
    /// do perfil e CREATE DATABASE se faltar).
    /// </summary>
    public static void GarantirBanco(string host, int porta, string usuario, string senha, string database)
    {
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = porta, Username = usuario, Password = senha,
            Database = "postgres",
        };
        using var adm = new NpgsqlConnection(csb.ToString());
        adm.Open();

        using (var q = adm.CreateCommand())
        {
            q.CommandText = "SELECT 1 FROM pg_database WHERE datname=@d";
            var p = q.CreateParameter(); p.ParameterName = "@d"; p.Value = database;
            q.Parameters.Add(p);
            // The database name is bound as a parameter here, but CREATE DATABASE cannot take
            // parameters, so below it is quoted as an identifier with doubled quotes instead.
            if (q.ExecuteScalar() is not null) return;
        }

        using var cmd = adm.CreateCommand();
        cmd.CommandText = "CREATE DATABASE \"" + (database ?? "").Replace("\"", "\"\"") + "\"";
        cmd.ExecuteNonQuery();
    }
}
