using CalvaNor.Core.Utils;
using CTeXml = Unimake.Business.DFe.Xml.CTe;

namespace CalvaNor.Core.Fiscal
{
/// <summary>
/// Monta os grupos IBSCBS do CT-e a partir da configuração da emissão.
/// </summary>
public static class IbsCbsBuilder
{
    /// <summary>null quando a preferência estiver desligada (não emite o grupo).</summary>
    public static CTeXml.IBSCBS? Montar(IbsCbsOpcoes ibs, decimal valorPrestacao)
    {
        // Rates are percentages: base 1000.00 at 0.1 gives 1.00. Each value is rounded to two
        // places separately.
        if (ibs == null || !ibs.Usar) return null;
        double vBC = (double)valorPrestacao;
        double vIbsUf = Math.Round(vBC * (double)ibs.AliqIbsUf / 100d, 2);
        double vIbsMun = Math.Round(vBC * (double)ibs.AliqIbsMun / 100d, 2);
        double vCbs = Math.Round(vBC * (double)ibs.AliqCbs / 100d, 2);
        return new CTeXml.IBSCBS
        {
            CST = ibs.Cst,
            CClassTrib = ibs.CClassTrib,
            GIBSCBS = new CTeXml.GIBSCBS
            {
                VBC = vBC,
                GIBSUF = new CTeXml.GIBSUF { PIBSUF = (double)ibs.AliqIbsUf, VIBSUF = vIbsUf },
                GIBSMun = new CTeXml.GIBSMun { PIBSMun = (double)ibs.AliqIbsMun, VIBSMun = vIbsMun },
                VIBS = Math.Round(vIbsUf + vIbsMun, 2),
                GCBS = new CTeXml.GCBS { PCBS = (double)ibs.AliqCbs, VCBS = vCbs }
            }
        };
    }

    /// <summary>Valor total do documento para o grupo IBS/CBS. 0 quando desligado.</summary>
    public static double TotalDFe(IbsCbsOpcoes ibs, decimal valorPrestacao)
        => ibs is { Usar: true } ? (double)valorPrestacao : 0d;
}
}
