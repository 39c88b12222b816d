/*
 * Drives the CT-e event service against the simulated SEFAZ. A helper emits and authorizes one
 * CT-e. The first test then registers correction letters, a service disagreement, a delivery proof
 * and a failed delivery, cancels the CT-e, checks what the SEFAZ answers afterwards and renders
 * the cancellation receipt PDF. The second test checks that inputs refused locally raise
 * InvalidOperationException instead of returning a result.
 */
using CalvaNor.Core.Fiscal;
using CalvaNor.Core.Models;
using UglyToad.PdfPig;

namespace CalvaNor.Tests;

public class EventosCteTests
{
    /// <summary>
    /// Configurar points the simulated SEFAZ at a fresh folder, so both services must share this
    /// cfg; the events then reach the same SEFAZ that authorized CT-e number 300.
    /// </summary>
    private static (EventoService Svc, CteEmissaoResultado Cte) CteAutorizado()
    {
        var cfg = FiscalTeste.Configurar();
        var cte = new CteEmissaoService(FiscalTeste.Emitente(), cfg).Emitir(FiscalTeste.Cte(300));
        Assert.True(cte.Autorizado);
        return (new EventoService(FiscalTeste.Emitente(), cfg), cte);
    }

    [Fact]
    public void EventosDoCteAutorizado_RegistradosECancelamentoEncerra()
    {
        var (svc, cte) = CteAutorizado();
        var nfe = "35240122333444000172550010000012341000012345";

        var cce = svc.CartaCorrecao(cte.Chave, new[] { new Correcao { Grupo = "infCarga", Campo = "proPred", Valor = "Pecas automotivas" } });
        Assert.True(cce.Sucesso, cce.CStat + " " + cce.Motivo);
        Assert.Equal(15, cce.Protocolo.Length);
        Assert.Contains("<evCCeCTe>", cce.XmlProc);
        var cce2 = svc.CartaCorrecao(cte.Chave, new[] { new Correcao { Grupo = "compl", Campo = "xObs", Valor = "Entrega agendada", Item = "" } }, 2);
        Assert.True(cce2.Sucesso);
        Assert.DoesNotContain("nroItemAlterado", cce2.XmlProc);   // campo que não se repete: sem o número do item
        // Sending another letter that reuses sequence number 2 is expected to come back with
        // status 573, not an exception.
        Assert.Equal(573, svc.CartaCorrecao(cte.Chave, new[] { new Correcao { Grupo = "compl", Campo = "xObs", Valor = "x" } }, 2).CStat);

        Assert.True(svc.PrestacaoDesacordo(cte.Chave, "Valor do frete diverge do contratado").Sucesso);
        Assert.True(svc.ComprovanteEntrega(cte.Chave, new ComprovanteEntregaDados
        {
            ProtocoloCte = cte.Protocolo, DocRecebedor = "12345678909", NomeRecebedor = "Joao Recebedor",
            HashEntrega = EventoService.HashSha1Base64(new byte[] { 1, 2, 3 }), ChavesNfe = { nfe },
        }).Sucesso);
        Assert.True(svc.InsucessoEntrega(cte.Chave, new InsucessoEntregaDados
        {
            ProtocoloCte = cte.Protocolo, Justificativa = "Destinatario ausente", HashTentativa = EventoService.HashSha1Base64(new byte[] { 4 }),
        }).Sucesso);

        // Cancelling a second time with the same data must return 218, and a correction letter
        // sent after the cancellation must fail.
        var canc = svc.Cancelar(cte.Chave, cte.Protocolo, "Erro no valor da prestacao do servico");
        Assert.True(canc.Sucesso, canc.CStat + " " + canc.Motivo);
        Assert.Equal(218, svc.Cancelar(cte.Chave, cte.Protocolo, "Erro no valor da prestacao do servico").CStat);
        Assert.False(svc.CartaCorrecao(cte.Chave, new[] { new Correcao { Grupo = "compl", Campo = "xObs", Valor = "y" } }, 3).Sucesso);
        // A key that was never emitted returns 217 with Sucesso false. SEFAZ refusals therefore
        // arrive as results, while the local checks in the next test throw.
        var desconhecida = svc.Cancelar("35261211222333000181570010000099991000000010", "135260000000001", "Chave que a SEFAZ nunca viu");
        Assert.Equal(217, desconhecida.CStat);
        Assert.False(desconhecida.Sucesso);

        var evt = new EventoArmazenado
        {
            ChaveCte = cte.Chave, TipoEvento = "Cancelamento", NSeq = 1, Protocolo = canc.Protocolo, DataHora = canc.DataHora,
            CStat = canc.CStat, Motivo = canc.Motivo, Descricao = "Erro no valor da prestacao do servico", XmlProc = canc.XmlProc,
        };
        // The receipt is generated from an EventoArmazenado filled from the cancellation result.
        // Its extracted text must show the title, the protocol and the issuer name passed in.
        using var pdf = PdfDocument.Open(EventoComprovantePdf.Gerar(evt, "Transportes Teste Ltda"));
        var texto = string.Concat(pdf.GetPages().Select(p => p.Text));
        Assert.Contains("COMPROVANTE DE CANCELAMENTO", texto);
        Assert.Contains(canc.Protocolo, texto);
        Assert.Contains("Transportes Teste Ltda", texto);
    }

    [Fact]
    public void JustificativasCurtasECartaSemCorrecao_NaoSaem()
    {
        var (svc, cte) = CteAutorizado();
        // A five-character justification, for both cancellation and disagreement, and an empty
        // correction list must each be refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => svc.Cancelar(cte.Chave, cte.Protocolo, "curta"));
        Assert.Throws<InvalidOperationException>(() => svc.PrestacaoDesacordo(cte.Chave, "curta"));
        Assert.Throws<InvalidOperationException>(() => svc.CartaCorrecao(cte.Chave, Array.Empty<Correcao>()));
    }
}
