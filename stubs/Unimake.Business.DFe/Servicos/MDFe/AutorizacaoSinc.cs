// Substituto de Unimake.Business.DFe (stubs/): autorização síncrona do MDF-e. Completa a chave de acesso
// (cMDF, cDV, Id) e o QR Code (infMDFeSupl), assina infMDFe e entrega à SEFAZ simulada; o autorizado
// volta como mdfeProc em MDFeProcResults.
using System.Xml;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.MDFe;
using MdfeXml = Unimake.Business.DFe.Xml.MDFe.MDFe;

namespace Unimake.Business.DFe.Servicos.MDFe;

public class AutorizacaoSinc : ServicoBase
{
    private readonly string _chave;

    public AutorizacaoSinc(MdfeXml mdfe, Configuracao configuracao) : base(configuracao)
    {
        var inf = mdfe.InfMDFe;
        var ide = inf.Ide;
        if (string.IsNullOrEmpty(ide.CMDF)) ide.CMDF = XMLUtility.GerarCodigoNumerico(ide.NMDF).ToString("00000000");
        _chave = XMLUtility.MontarChaveDFe((int)ide.CUF, ide.DhEmi, inf.Emit.CNPJ, (int)ide.Mod, ide.Serie, ide.NMDF,
            (int)ide.TpEmis, int.Parse(ide.CMDF));
        ide.CDV = _chave[43] - '0';
        inf.Id = "MDFe" + _chave;
        mdfe.InfMDFeSupl = new InfMDFeSupl
        {
            QrCodMDFe = $"https://dfe-portal.svrs.rs.gov.br/mdfe/qrCode?chMDFe={_chave}&tpAmb={(int)ide.TpAmb}"
        };
        ConteudoXML = XMLUtility.Serializar(mdfe);
    }

    protected override string? TagAssinatura => "infMDFe";

    public RetMDFe Result { get; private set; } = new();

    public Dictionary<string, MdfeProc> MDFeProcResults { get; } = new();

    public override void Executar()
    {
        base.Executar();
        Result = Ler<RetMDFe>();
        var prot = RetornoWSXML?.GetElementsByTagName("protMDFe").Item(0);
        if (Result.ProtMDFe?.InfProt?.CStat == 100 && prot != null)
            MDFeProcResults[_chave] = new MdfeProc(ConteudoXMLAssinado!, prot);
    }
}
