/*
 * Asks SEFAZ for the emitter CNPJ's MDF-es that are still not closed. The request is sent through
 * ConsNaoEnc with a configuration built for the MDF-e type, and the result carries the status
 * code, the reason and the access keys. The keys are read with a regex from the raw response XML
 * rather than from the typed result.
 */
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.MDFe;
using MdfeXml = Unimake.Business.DFe.Xml.MDFe;

namespace CalvaNor.Core.Fiscal
{
public sealed class MdfeConsultaService
{
    private readonly CalvaNor.Core.Models.Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;
    public MdfeConsultaService(CalvaNor.Core.Models.Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// <summary>Lista os MDF-es do CNPJ autorizados e ainda não encerrados (consNaoEnc).</summary>
    public NaoEncerradosResultado NaoEncerrados()
    {
        var xml = new MdfeXml.ConsMDFeNaoEnc
        {
            Versao = "3.00",
            TpAmb = _cfg.Ambiente,
            XServ = "CONSULTAR NÃO ENCERRADOS",
            CNPJ = Documentos.SoDigitos(_emit.Cnpj)
        };
        var cfg = UnimakeConfig.Montar(_cfg, TipoDFe.MDFe);
        var srv = new ConsNaoEnc(xml, cfg);
        srv.Executar();
        var r = srv.Result;
        // A missing result gives status 0 and an empty reason.
        int cStat = r?.CStat ?? 0;
        string motivo = r?.XMotivo ?? "";
        var chaves = new System.Collections.Generic.List<string>();
        // Only chMDFe elements holding exactly 44 digits match. The keys are kept in document
        // order, including any duplicates.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     srv.RetornoWSXML?.OuterXml ?? "", @"<chMDFe>(\d{44})</chMDFe>"))
            chaves.Add(m.Groups[1].Value);
        return new NaoEncerradosResultado(cStat, motivo, chaves);
    }
}
public sealed record NaoEncerradosResultado(int CStat, string Motivo, System.Collections.Generic.IReadOnlyList<string> Chaves);
}
