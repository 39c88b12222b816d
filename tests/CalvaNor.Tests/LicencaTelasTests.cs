/*
 * Checks the license activation screen on a trial installation: an online activation refused by a
 * local license server, one aimed at a port with nothing listening, and an invalid serial.
 * AtivarOnline points AtivacaoOnline at the given server through an environment variable and
 * drives the form. It then repeats the verification on a blocked UI thread, restoring the variable
 * and the synchronization context afterwards.
 */
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using CalvaNor.App;
using CalvaNor.App.Licenca;

namespace CalvaNor.Tests;

/// <summary>Tela de licença de uma instalação nova (em avaliação): ativações que não dão certo não mexem na avaliação.</summary>
public class LicencaTelasTests
{
    private static T Achar<T>(Control raiz, string nome) where T : Control => (T)raiz.Controls.Find(nome, true).Single();

    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is read and then released. The tests
    /// use it either to start the license server or as an address where nothing listens.
    /// </summary>
    private static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>
    /// Clica em "Ativar online" e processa mensagens até o resultado aparecer (ou 20 s); depois verifica a
    /// assinatura como o Program faz: bloqueando a thread da tela com Wait (6 s).
    /// </summary>
    private static (string Mensagem, ResultadoAtivacao Verificacao) AtivarOnline(string servidor)
    {
        var antes = Environment.GetEnvironmentVariable(AtivacaoOnline.VariavelServidor);
        var contexto = SynchronizationContext.Current;
        Environment.SetEnvironmentVariable(AtivacaoOnline.VariavelServidor, servidor);
        try
        {
            var lic = new LicencaManager();
            Assert.Equal(EstadoLicenca.Trial, lic.Estado);
            int dias = lic.DiasRestantes;
            using var f = new AtivacaoForm(lic, bloqueado: true);
            f.Show();
            Achar<TextBox>(f, "txtEmail").Text = "cliente@transportadora.com.br";
            var resultado = Achar<Label>(f, "lblResultado");
            var botao = Achar<Button>(f, "btnAtivarOnline");
            botao.PerformClick();
            var limite = DateTime.Now.AddSeconds(20);
            // The button is expected to stay disabled while the request runs, so messages are
            // pumped until it is enabled again or 20 seconds pass.
            do { Application.DoEvents(); Thread.Sleep(20); } while (!botao.Enabled && DateTime.Now < limite);

            // Whatever the outcome, the license must stay in trial with the same days and no
            // serial.
            Assert.Equal(EstadoLicenca.Trial, lic.Estado);
            Assert.Equal(dias, lic.DiasRestantes);
            Assert.Null(lic.Serial);
            Assert.Equal("Continuar avaliação", Achar<Button>(f, "btnFechar").Text);

            // With a WindowsFormsSynchronizationContext installed, Wait blocks the very thread
            // that context would resume on. The assertion shows VerificarAsync finishes within 6
            // seconds anyway.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var tarefa = AtivacaoOnline.VerificarAsync(lic.CodigoInstalacao, "cliente@transportadora.com.br", 1);
            Assert.True(tarefa.Wait(TimeSpan.FromSeconds(6)));
            return (resultado.Text, tarefa.Result);
        }
        finally
        {
            // Restoring both values keeps the server address and the context from leaking into
            // other tests in this process.
            Environment.SetEnvironmentVariable(AtivacaoOnline.VariavelServidor, antes);
            SynchronizationContext.SetSynchronizationContext(contexto);
        }
    }

    [Fact]
    public void AtivacaoOnlineRecusadaPeloServidorAvisaEAvaliacaoContinua()
    {
        int porta = PortaLivre();
        var servidor = LicencaServidor.ServidorLicencas.Iniciar(porta);
        try
        {
            var (msg, verificacao) = AtivarOnline($"http://127.0.0.1:{porta}");
            Assert.StartsWith("Ativação recusada pelo servidor: Nenhuma assinatura ativa para cliente@transportadora.com.br", msg);
            Assert.Contains("A avaliação continua", msg);
            // Conectou true with Ok false is what separates a server refusal from a connection
            // failure.
            Assert.True(verificacao.Conectou);
            Assert.False(verificacao.Ok);
        }
        finally { servidor.Stop(); }
    }

    [Fact]
    public void ServidorForaDoArNaoContaComoRecusa()
    {
        var (msg, verificacao) = AtivarOnline($"http://127.0.0.1:{PortaLivre()}");
        Assert.StartsWith("Não foi possível falar com o servidor de licenças", msg);
        Assert.False(verificacao.Conectou);
    }

    [Fact]
    public void SerialInvalidoRecusado()
    {
        var lic = new LicencaManager();
        using var f = new AtivacaoForm(lic);
        f.Show();
        // This is a well-formed Base64 string of 256 bytes, and the form must still refuse it and
        // leave the trial untouched.
        Achar<TextBox>(f, "txtSerial").Text = Convert.ToBase64String(new byte[256]);
        Achar<Button>(f, "btnAtivarSerial").PerformClick();

        Assert.StartsWith("Serial inválido para o código desta instalação.", Achar<Label>(f, "lblResultado").Text);
        Assert.Equal(EstadoLicenca.Trial, lic.Estado);
        Assert.Null(lic.Serial);
    }
}
