using System.Windows.Forms;
using CalvaNor.Core;
using Unimake.Business.DFe.Servicos;

namespace CalvaNor.Tests;

/// <summary>Apoio dos testes das telas de emissão (CT-e e CT-e OS), além de <see cref="Tela"/>.</summary>
internal static class EmissaoTelaTeste
{
    /// <summary>Banco novo, SEFAZ simulada nova e as configurações da empresa com o A1 de teste.</summary>
    public static AppSettings Empresa()
    {
        DadosIsolados.NovoBanco();
        FiscalTeste.Configurar();
        var s = new AppSettings
        {
            Empresa = FiscalTeste.Emitente(), Ambiente = TipoAmbiente.Producao,
            CertificadoArquivo = FiscalTeste.Certificado(), CertificadoSenha = "1234",
        };
        s.Salvar();
        return s;
    }

    /// <summary>Um xdg-open de mentira no PATH: anota o arquivo que o programa mandou abrir.</summary>
    public static string LeitorDePdf()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvanor-testes", "leitor-" + Guid.NewGuid().ToString("N"))).FullName;
        var log = Path.Combine(dir, "abertos.txt");
        File.WriteAllText(Path.Combine(dir, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        using (var p = System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(dir, "xdg-open")}\"")) p!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    /// <summary>Escolhe o arquivo num diálogo de arquivo do Mono: digita o caminho e confirma.</summary>
    public static void EscolherArquivo(Form dialogo, string caminho)
    {
        Tela.Todos(dialogo).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = caminho;
        Tela.Todos(dialogo).OfType<Button>().First(b => b.Text is "Open" or "Save" or "&Open" or "&Save").PerformClick();
    }
}
