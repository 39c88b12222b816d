namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Endereço da consulta PÚBLICA de Inscrição Estadual/CNPJ de cada Estado.
///
/// Isso é só um link para a página da própria sefaz — o sistema não consulta, não
/// raspa nem armazena nada. Cada UF tem uma página diferente, por isso guardamos o
/// endereço certo por estado.
/// </summary>
public static class SintegraUrls
{
    /// <summary>Consulta do SVRS. É o destino padrão quando um Estado não está no mapa.</summary>
    public const string Svrs = "https://dfe-portal.svrs.rs.gov.br/Nfe/Ccc?origem=PortalDfe";

    /// <summary>
    /// Lookup ignores case, so "sp" and "SP" both match. ES, MG, PE and PI point to SVRS
    /// explicitly. Blank or unknown states also resolve to SVRS after trimming.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AC"] = "https://sefazonline.ac.gov.br/sefazonline/app.wmsintegralista",
        ["AL"] = "https://sintegra.sefaz.al.gov.br/",
        ["AP"] = "https://www.sefaz.ap.gov.br/sate/seg/SEGf_AcessarFuncao.jsp?cdFuncao=CAD_011",
        ["AM"] = "http://online.sefaz.am.gov.br/sintegra/index.asp",
        ["BA"] = "https://portal.sefaz.ba.gov.br/scripts/cadastro/cadastroBa/consultaBa.asp",
        ["CE"] = "https://consultapublica.sefaz.ce.gov.br/sintegra/preparar-consultar",
        ["DF"] = "https://agnet.fazenda.df.gov.br/area.cfm?id_area=1140",
        ["ES"] = Svrs,
        ["GO"] = "https://appasp.sefaz.go.gov.br/Sintegra/Consulta/default.html",
        ["MA"] = "https://sistemas1.sefaz.ma.gov.br/sintegra/jsp/consultaSintegra/consultaSintegraFiltro.jsf",
        ["MT"] = "https://www.sefaz.mt.gov.br/cadastro/emissaocartao/emissaocartaocontribuinteacessodireto",
        ["MS"] = "https://servicos.efazenda.ms.gov.br/consultapublica",
        ["MG"] = Svrs,
        ["PA"] = "https://app.sefa.pa.gov.br/sintegra/",
        ["PB"] = "https://www4.sefaz.pb.gov.br/sintegra/SINf_ConsultaSintegra.jsp",
        ["PR"] = "http://www.sintegra.fazenda.pr.gov.br/sintegra/",
        ["PE"] = Svrs,
        ["PI"] = Svrs,
        ["RJ"] = "https://sucief-sincad-web.fazenda.rj.gov.br/sincad-web/index.jsf",
        ["RN"] = "https://uvt.sefaz.rn.gov.br/#/services/consultaContribuinte",
        ["RS"] = "https://www.sefaz.rs.gov.br/consultas/contribuinte",
        ["RO"] = "https://portalcontribuinte.sefin.ro.gov.br/Publico/parametropublica.jsp",
        ["RR"] = "https://portalweb.sefaz.rr.gov.br/sintegra/servlet/wp_siate_consultasintegra",
        ["SC"] = "https://sat.sef.sc.gov.br/tax.NET/Sat.Cadastro.Web/ComprovanteIE/Consulta.aspx",
        ["SP"] = "https://www.cadesp.fazenda.sp.gov.br/",
        ["SE"] = "https://security.sefaz.se.gov.br/SIC/sintegra/index.jsp",
        ["TO"] = "https://sintegra.sefaz.to.gov.br/sintegra/servlet/wpsico01",
    };

    /// <summary>O destino da consulta à IE do Estado; cai no SVRS para o que não estiver no mapa.</summary>
    public static string Para(string uf) =>
        !string.IsNullOrWhiteSpace(uf) && Mapa.TryGetValue(uf.Trim(), out var u) ? u : Svrs;
}
