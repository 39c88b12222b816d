/*
 * Checks how company profiles are registered and isolated on disk. On first start the principal
 * company is created in the data root, named from the saved config. Extra companies get their own
 * folders, databases and settings, and the active company recorded in the registry is reopened on
 * the next initialization. Other tests cover the plan limit on company Ids and how settings map to
 * the fiscal library configuration: UF, environment, contingency mode and certificate.
 */
using CalvaNor.Core;
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Tests;

public class EmpresasTests
{
    [Fact]
    public void PrimeiraAbertura_CriaAEmpresaPrincipalNaRaizComONomeDoConfig()
    {
        var raiz = DadosIsolados.NovaRaiz();
        // The config is saved in the root before any registry exists, so the principal company
        // takes its name and CNPJ from it.
        new AppSettings { Empresa = new Empresa { RazaoSocial = "Transportadora Norte Ltda", Cnpj = "12345678000190" } }.Salvar();

        EmpresaContexto.Inicializar();

        var reg = RegistroEmpresas.Carregar();
        var p = Assert.Single(reg.Empresas);
        Assert.Equal(("principal", "Transportadora Norte Ltda", "12345678000190", raiz), (p.Id, p.Nome, p.Cnpj, p.Pasta));
        Assert.Equal("principal", reg.Ativa!.Id);
        Assert.True(File.Exists(Path.Combine(raiz, "empresas.json")));
        Assert.Equal(Path.Combine(raiz, "calvanor.db"), Db.Caminho);

        // A second initialization reuses the existing registry and does not add another principal.
        EmpresaContexto.Inicializar();
        Assert.Single(RegistroEmpresas.Carregar().Empresas);
    }

    [Fact]
    public void SegundaEmpresa_TemPastaEBancoProprios()
    {
        var raiz = DadosIsolados.NovaRaiz();
        EmpresaContexto.Inicializar();
        Db.Inicializar();
        new ClienteRepositorio().Inserir(new Cliente { RazaoSocial = "Cliente da principal" });

        var reg = RegistroEmpresas.Carregar();
        var filial = reg.Adicionar("Filial Sul");
        // Adicionar creates a separate folder for the new company, distinct from the root.
        Assert.NotEqual(raiz, filial.Pasta);
        Assert.True(Directory.Exists(filial.Pasta));

        EmpresaContexto.Ativar(filial.Pasta);
        Db.Inicializar();
        // After activating the branch and initializing, the database is the branch's own and
        // starts with no customers.
        Assert.Empty(new ClienteRepositorio().Listar());
        new ClienteRepositorio().Inserir(new Cliente { RazaoSocial = "Cliente da filial" });
        Assert.True(File.Exists(Path.Combine(filial.Pasta, "calvanor.db")));

        // The first registry entry is the principal, whose database still holds only its own
        // customer.
        EmpresaContexto.Ativar(reg.Empresas[0].Pasta);
        Db.Inicializar();
        Assert.Equal(new[] { "Cliente da principal" }, new ClienteRepositorio().Listar().Select(c => c.RazaoSocial));

        // A empresa ativa gravada no registro é a aberta na próxima inicialização.
        reg.AtivaId = filial.Id;
        reg.Salvar();
        EmpresaContexto.Inicializar();
        // Initialization reopened the branch's folder because the registry marks it active.
        Assert.Equal(filial.Pasta, EmpresaContexto.PastaAtiva);
        Assert.Equal(2, RegistroEmpresas.Carregar().Empresas.Count);
    }

    [Fact]
    public void IdsDentroDoPlano_SaoAsPrimeirasEmpresasAteOLimite()
    {
        DadosIsolados.NovaRaiz();
        EmpresaContexto.Inicializar();
        var reg = RegistroEmpresas.Carregar();
        var e2 = reg.Adicionar("Segunda");
        var e3 = reg.Adicionar("Terceira");
        Assert.NotEqual(e2.Id, e3.Id);

        // The registry is reloaded to show that Adicionar persisted the new companies. The limit
        // keeps the first Ids in order, and 0 returns all three.
        Assert.Equal(new[] { "principal", e2.Id }, RegistroEmpresas.Carregar().IdsDentroDoPlano(2));
        Assert.Equal(new[] { "principal" }, reg.IdsDentroDoPlano(1));
        Assert.Equal(3, reg.IdsDentroDoPlano(0).Count);
    }

    [Fact]
    public void Configuracoes_CadaEmpresaSalvaERecarregaAsSuas()
    {
        DadosIsolados.NovaRaiz();
        EmpresaContexto.Inicializar();
        var s = AppSettings.Carregar();
        // A new company starts with configuration not concluded.
        Assert.False(s.ConfiguracaoConcluida);
        s.Empresa.RazaoSocial = "Principal SA";
        s.Empresa.Cnpj = "11222333000181";
        s.Ambiente = TipoAmbiente.Producao;
        s.UltimoNumeroCte = 120;
        s.Email.Servidor = "smtp.exemplo.test";
        s.Email.Usuario = "cte@exemplo.test";
        s.IbsCbs.Usar = true;
        s.Salvar();

        var filial = RegistroEmpresas.Carregar().Adicionar("Filial");
        EmpresaContexto.Ativar(filial.Pasta);
        var nova = AppSettings.Carregar();
        // The new company reads its own settings, which start with the defaults: empty name,
        // homologation, number 0 and not concluded.
        Assert.Equal(("", TipoAmbiente.Homologacao, 0, false), (nova.Empresa.RazaoSocial, nova.Ambiente, nova.UltimoNumeroCte, nova.ConfiguracaoConcluida));
        nova.SerieCte = 2;
        nova.Salvar();

        EmpresaContexto.Ativar(RegistroEmpresas.Carregar().Empresas[0].Pasta);
        var lida = AppSettings.Carregar();
        // With a server and a user set, Email.Configurado is true. The branch's SerieCte 2 did not
        // leak in, so the principal still has series 1.
        Assert.True(lida.ConfiguracaoConcluida && lida.Email.Configurado && lida.IbsCbs.Usar);
        Assert.Equal(("Principal SA", TipoAmbiente.Producao, 120, 1), (lida.Empresa.RazaoSocial, lida.Ambiente, lida.UltimoNumeroCte, lida.SerieCte));
        // With no backup folder set, the effective backup folder is Backup inside the active data
        // folder.
        Assert.Equal(Path.Combine(AppSettings.PastaDados, "Backup"), lida.BackupPastaEfetiva);

        // O nome da empresa no registro vem do config.json salvo.
        var p = new PerfilEmpresa();
        EmpresaContexto.PreencherPeloConfig(p, Path.Combine(AppSettings.PastaDados, "config.json"));
        Assert.Equal(("Principal SA", "11222333000181"), (p.Nome, p.Cnpj));
    }

    [Fact]
    public void ParaConfiguracaoEmpresa_MapeiaUfAmbienteContingenciaECertificado()
    {
        var s = new AppSettings { Ambiente = TipoAmbiente.Producao, CertificadoArquivo = "/c/a1.pfx", CertificadoSenha = "1234" };
        // The UF is given in lowercase and still maps to SP.
        s.Empresa.Uf = "sp";
        var cfg = s.ParaConfiguracaoEmpresa();
        Assert.Equal((UFBrasil.SP, TipoAmbiente.Producao, TipoEmissao.Normal, "/c/a1.pfx", "1234"),
            (cfg.Uf, cfg.Ambiente, cfg.TipoEmissao, cfg.CertificadoArquivo, cfg.CertificadoSenha));

        s.ContingenciaAtiva = true;
        // Contingency turned on with ContingenciaSvc as constructed gives SVCRS; setting "SVCSP"
        // switches to SVCSP, and turning contingency off returns to Normal.
        Assert.Equal(TipoEmissao.ContingenciaSVCRS, s.ParaConfiguracaoEmpresa().TipoEmissao);
        s.ContingenciaSvc = "SVCSP";
        Assert.Equal(TipoEmissao.ContingenciaSVCSP, s.ParaConfiguracaoEmpresa().TipoEmissao);
        s.ContingenciaAtiva = false;
        Assert.Equal(TipoEmissao.Normal, s.ParaConfiguracaoEmpresa().TipoEmissao);

        // UF desconhecida: fica o padrão da ConfiguracaoEmpresa.
        s.Empresa.Uf = "ZZ";
        Assert.Equal(new CalvaNor.Core.Fiscal.ConfiguracaoEmpresa().Uf, s.ParaConfiguracaoEmpresa().Uf);
    }
}
