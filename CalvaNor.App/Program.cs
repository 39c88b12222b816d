using CalvaNor.App.Licenca;
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Auth;
using CalvaNor.Core.Dominio;

namespace CalvaNor.App;

static class Program
{
    private const string SenhaPostgresPadrao = "<SENHA_POSTGRES>";

    /// <summary>Licenciamento da instalação (carregado na abertura do sistema).</summary>
    public static LicencaManager Licenca { get; private set; } = null!;

    /// <summary>Usuário autenticado na sessão atual (após o login).</summary>
    public static Usuario? UsuarioLogado { get; private set; }

    [STAThread]
    static void Main(string[] args)
    {
        // --configurar-banco: só configura o banco e encerra.
        ApplicationConfiguration.Initialize();
        // This mode must be checked before the splash and licence steps, because it only writes
        // configuration and exits without showing the main UI.
        if (args.Length > 0 && args[0].Equals("--configurar-banco", StringComparison.OrdinalIgnoreCase))
        {
            ConfigurarBanco(args);
            return;
        }

        var splash = SplashForm.Exibir();

        try
        {
            // Resolve a pasta de dados da empresa ativa antes de qualquer acesso ao banco.
            EmpresaContexto.Inicializar();

            // Must run before Db.Inicializar, which would fail to connect if the local server were
            // still down.
            GarantirPostgresLocalNoAr();

            Db.Inicializar();
            UsuarioRepositorio.Inicializar();
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageBox.Show(
                "Falha ao inicializar o banco de dados:\n\n" + ex.Message,
                "CalvaNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Carrega o licenciamento antes do login (não depende do MainForm).
        Licenca = new LicencaManager();

        // The order matters: revalidation may change the state first, then silent reactivation
        // runs only if use is still blocked, then the machine binding runs only for an activated
        // licence.
        RevalidarAntesDeAbrir();

        ReativarSilenciosoSePreciso();
        GarantirVinculoMaquina();

        // Fim do boot — fecha o splash antes da tela de ativação/login.
        splash.Close();

        // Returning here ends the process with no login window when activation was cancelled or
        // failed.
        if (!GarantirLicenca()) return;

        // Must follow the licence checks, since it reads the allowed company count that they may
        // just have updated.
        GarantirEmpresaDentroDoPlano();

        using (var login = new LoginForm())
        {
            if (login.ShowDialog() != DialogResult.OK) return;
            UsuarioLogado = login.Usuario;
        }

        if (args.Length > 0)
        {
            // An unknown first argument falls through to the main window instead of failing.
            Form? form = args[0].ToLowerInvariant() switch
            {
                "clientes" => new ClientesForm(selecionarParaLancamento: false),
                "veiculos" => new VeiculosForm(modoSeletor: false),
                "motoristas" => new MotoristasForm(modoSeletor: false),
                "novo" => new NovoConhecimentoForm(AppSettings.Carregar()),
                "cteos" => new NovoCteOsForm(AppSettings.Carregar()),
                "listacteos" => new CteOsForm(AppSettings.Carregar()),
                "cce" => new NovaCorrecaoForm(nSequencia: 1),
                "mdfe" => new MdfesForm(AppSettings.Carregar()),
                "novomdfe" => new NovoMdfeForm(AppSettings.Carregar()),
                "gnre" => new GnresForm(AppSettings.Carregar()),
                "novagnre" => new NovaGnreForm(AppSettings.Carregar()),
                "cadastro" => new ConsultaCadastroForm(AppSettings.Carregar()),
                "distribuicao" => new DistribuicaoForm(AppSettings.Carregar()),
                "cidades" => new MunicipioPickerForm(seletor: false),
                "cfop" => new ReferenciasForm(ReferenciasForm.Tipo.Cfop),
                "frete" => new FreteForm(),
                "usuarios" => new UsuariosForm(),
                _ => null
            };
            if (form is not null) { Application.Run(form); return; }
        }

        Application.Run(new MainForm());
    }

    /// <summary>
    /// Licença não vigente ⇒ tela de ativação. Devolve true para seguir ao login.
    /// </summary>
    private static bool GarantirLicenca()
    {
        if (Licenca.PodeUsar) return true;

        using var dlg = new AtivacaoForm(Licenca);
        dlg.ShowDialog();
        return Licenca.PodeUsar;
    }

    /// <summary>
    /// Ativação online silenciosa: se a licença não permite uso mas há um e-mail registrado,
    /// tenta reativar sozinho. Timeout curto: offline/erro não trava a abertura.
    /// </summary>
    private static void ReativarSilenciosoSePreciso()
    {
        if (Licenca.PodeUsar) return;

        if (string.IsNullOrWhiteSpace(Licenca.Email)) return;

        try
        {
            var tarefa = AtivacaoOnline.AtivarAsync(
                Licenca.CodigoInstalacao, Licenca.Email, QtdEmpresas());
            // Wait blocks the UI thread for at most 6 seconds; on timeout the task is left running
            // and its result is ignored.
            if (!tarefa.Wait(TimeSpan.FromSeconds(6))) return;   // lento = segue offline
            var r = tarefa.Result;
            if (r.Ok && !string.IsNullOrEmpty(r.Serial))
                Licenca.Ativar(r.Serial!, r.ValidoAte, Licenca.Email!, r.EmpresasPermitidas);
        }
        catch { /* estado local segue valendo */ }
    }

    /// <summary>
    /// Verificação por abertura: com a licença ativada ou em trial e e-mail registrado, confere no
    /// servidor se a assinatura continua ativa. Offline/timeout curto = segue usando o que já tem.
    /// </summary>
    private static void RevalidarAntesDeAbrir()
    {
        // Only activated or trial licences are checked; other states are left for the activation
        // screen.
        if (Licenca.Estado is not (EstadoLicenca.Ativado or EstadoLicenca.Trial)) return;
        if (string.IsNullOrWhiteSpace(Licenca.Email)) return;

        try
        {
            var tarefa = AtivacaoOnline.VerificarAsync(
                Licenca.CodigoInstalacao, Licenca.Email, QtdEmpresas());
            if (!tarefa.Wait(TimeSpan.FromSeconds(6))) return;   // lento = segue offline
            var r = tarefa.Result;
            // Receives whether a connection was made as well as the verdict, so it can tell an
            // unreachable server apart from a refusal.
            Licenca.AplicarRevalidacao(
                r.Conectou, r.Ok, r.ValidoAte, r.EmpresasPermitidas);
        }
        catch { /* estado local segue valendo */ }
    }

    /// <summary>
    /// Com a licença ativada, reconfirma a máquina no servidor e grava o serial devolvido.
    /// </summary>
    private static void GarantirVinculoMaquina()
    {
        if (Licenca.Estado != EstadoLicenca.Ativado) return;
        if (string.IsNullOrWhiteSpace(Licenca.Email)) return;

        try
        {
            var tarefa = AtivacaoOnline.AtivarAsync(
                Licenca.CodigoInstalacao, Licenca.Email, QtdEmpresas());
            if (!tarefa.Wait(TimeSpan.FromSeconds(6))) return;   // sem confirmação = mantém o estado atual
            var r = tarefa.Result;
            if (r.Conectou && r.Ok && !string.IsNullOrEmpty(r.Serial))
                Licenca.Ativar(r.Serial!, r.ValidoAte, Licenca.Email!, r.EmpresasPermitidas);
        }
        catch { /* sem confirmação do servidor = mantém o estado atual */ }
    }

    /// <summary>
    /// Se o plano cobre menos empresas do que a estação tem e a empresa ativa está fora dele,
    /// troca a empresa ativa para uma coberta pelo plano e avisa.
    /// </summary>
    private static void GarantirEmpresaDentroDoPlano()
    {
        int limite = Licenca.EmpresasPermitidas;
        // Zero or less means there is no company limit.
        if (limite <= 0) return;                                  // plano ilimitado
        var registro = RegistroEmpresas.Carregar();
        if (registro.Empresas.Count <= limite) return;            // todas as empresas cabem

        var permitidas = registro.IdsDentroDoPlano(limite);
        var ativa = registro.Empresas.FirstOrDefault(e => e.Id == registro.AtivaId)
                    ?? registro.Empresas.FirstOrDefault();
        // When the stored active id matches no company, the first company is treated as active.
        if (ativa is null || permitidas.Contains(ativa.Id)) return;

        var alvo = registro.Empresas.FirstOrDefault(e => permitidas.Contains(e.Id));
        if (alvo is null) return;

        // The database is re-initialized after switching the folder, because it was first opened
        // for the company that is now outside the plan.
        EmpresaContexto.Ativar(alvo.Pasta);
        Db.Inicializar();
        registro.AtivaId = alvo.Id;
        registro.Salvar();

        MessageBox.Show(
            $"Seu plano cobre {limite} empresa(s). A empresa que estava ativa está além desse limite, então " +
            $"abri \"{alvo.Nome}\".\n\nPara voltar a usar as demais, renove ou adicione empresa ao plano.",
            "Limite de empresas do plano", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Conta de empresas registradas nesta estação (para a ativação por assinatura).</summary>
    internal static int QtdEmpresas()
    {
        // Any failure reading the registry counts as zero companies, so the licence calls still go
        // ahead.
        try { return RegistroEmpresas.Carregar().Empresas.Count; }
        catch { return 0; }
    }

    /// <summary>
    /// Com Postgres local já inicializado, garante que o servidor local esteja no ar antes
    /// de o banco ser aberto.
    /// </summary>
    private static void GarantirPostgresLocalNoAr()
    {
        try
        {
            var cfg = Db.Config;
            if (cfg.Motor != MotorBanco.PostgreSql) return;
            var host = (cfg.Host ?? "").Trim().ToLowerInvariant();
            // Only an empty host or a loopback name counts as local; any other host is a remote
            // server that this machine must not start.
            if (host is not ("" or "localhost" or "127.0.0.1" or "::1")) return;
            if (!PostgresEmbutido.DataInicializado) return;
            PostgresEmbutido.GarantirServidorLocal(cfg.Porta, cfg.Senha, liberarRede: true);
        }
        catch
        {
            /* nunca trava a abertura — Db.Inicializar() logo depois reporta o erro real */
        }
    }

    private static void ConfigurarBanco(string[] args)
    {
        // With no mode the default is SQLite, and an unknown mode also falls to SQLite.
        var modo = args.Length > 1 ? args[1].ToLowerInvariant() : "sqlite";
        try
        {
            switch (modo)
            {
                case "servidor":      // Postgres local + LAN
                {
                    // A missing or non-numeric port becomes 5433.
                    int porta = args.Length > 2 && int.TryParse(args[2], out var p) ? p : 5433;
                    string senha = args.Length > 3 ? args[3] : SenhaPostgresPadrao;
                    PostgresEmbutido.GarantirServidorLocal(porta, senha, liberarRede: true);
                    PostgresEmbutido.GarantirBanco("localhost", porta, "postgres", senha, "calvanor");
                    new BancoConfig { Motor = MotorBanco.PostgreSql, Host = "localhost",
                                      Porta = porta, Database = "calvanor", Usuario = "postgres",
                                      Senha = senha }.Salvar();
                    CalvaNor.Core.Data.Db.RecarregarConfig();
                    EmpresaContexto.Inicializar();
                    // Runs after the config reload and the company context, so the schema is built
                    // on the new Postgres database in this same run.
                    CalvaNor.Core.Data.Db.Inicializar();   // cria colunas/tabelas nesse mesmo boot
                    var sqliteAntigo = Path.Combine(EmpresaContexto.PastaAtiva, "calvanor.db");
                    // Migrates only when a SQLite file exists in the active company folder.
                    if (File.Exists(sqliteAntigo))
                        MigradorSqliteParaPg.Migrar(sqliteAntigo, null);
                    break;
                }
                case "estacao":
                {
                    string host = args.Length > 2 ? args[2] : "localhost";
                    int porta = args.Length > 3 && int.TryParse(args[3], out var p2) ? p2 : 5433;
                    string senha = args.Length > 4 ? args[4] : SenhaPostgresPadrao;
                    new BancoConfig { Motor = MotorBanco.PostgreSql, Host = host, Porta = porta,
                                      Database = "calvanor", Usuario = "postgres", Senha = senha }.Salvar();
                    CalvaNor.Core.Data.Db.RecarregarConfig();
                    EmpresaContexto.Inicializar();
                    CalvaNor.Core.Data.Db.Inicializar();   // cura a base remota (colunas novas)
                    break;
                }
                default:
                    new BancoConfig { Motor = MotorBanco.Sqlite }.Salvar();
                    break;
            }
            // The exit code reports success or failure to whatever launched the configuration
            // step.
            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            try
            {
                // The log is best effort; an error while writing it is swallowed so the warning
                // dialog still appears.
                File.WriteAllText(
                    Path.Combine(EmpresaContexto.RaizDados, "configurar-banco-erro.log"),
                    ex.ToString());
            }
            catch { }
            // o aviso promete abrir no modo local: a configuração que falhou não fica valendo
            try { new BancoConfig { Motor = MotorBanco.Sqlite }.Salvar(); } catch { }
            MessageBox.Show(
                "Não foi possível configurar o banco de dados:\n\n" + ex.Message +
                "\n\nO sistema vai abrir no modo local (1 computador). Você pode reconfigurar depois.",
                "CalvaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.ExitCode = 1;
        }
    }
}
