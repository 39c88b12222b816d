/*
 * Holds GNRE settings per state as plain data classes: each GnreConfigUf holds a list of
 * GnreReceitaConfig. Each receita sets flags for the fields it requires and lists the GnreOpcao
 * choices and GnreCampoAdicional entries for those fields. GnreReceitasComuns supplies a built-in
 * set of receitas with their flags already set. Rotulo and the GnreOpcao ToString override produce
 * "code — description" display text.
 */
namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Configuração de GNRE por UF.
/// </summary>
public sealed class GnreConfigUf
{
    /// <summary>Sigla da UF (ex.: "PA").</summary>
    public string Uf { get; set; } = "";

    public bool Online { get; set; }

    public bool EmCache { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is not null unless a caller assigns null.
    /// </summary>
    public List<GnreReceitaConfig> Receitas { get; set; } = new();
}

/// <summary>
/// Configuração de uma receita da GNRE e dos campos que ela exige.
/// </summary>
public sealed class GnreReceitaConfig
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";

    /// <summary>
    /// All flags default to false, so a receita created without an initializer requires none of
    /// these fields.
    /// </summary>
    public bool ExigeDetalhamento { get; set; }
    public bool ExigeProduto { get; set; }
    public bool ExigePeriodoReferencia { get; set; }
    public bool ExigePeriodoApuracao { get; set; }
    public bool ExigeParcela { get; set; }
    public bool ExigeDocumentoOrigem { get; set; }
    public bool ExigeContribuinteDestinatario { get; set; }
    public bool ExigeDataVencimento { get; set; }
    public bool ExigeDataPagamento { get; set; }
    public bool ExigeValorFecp { get; set; }
    public bool ExigeConvenio { get; set; }
    public bool ExigeCamposAdicionais { get; set; }

    /// <summary>
    /// These option lists start empty, and each instance gets its own.
    /// </summary>
    public List<GnreOpcao> Detalhamentos { get; set; } = new();
    public List<GnreOpcao> Produtos { get; set; } = new();
    public List<GnreOpcao> PeriodosApuracao { get; set; } = new();
    /// <summary>NFe 10, CT-e 22, NF 11.</summary>
    public List<GnreOpcao> TiposDocOrigem { get; set; } = new();
    public List<GnreCampoAdicional> CamposAdicionais { get; set; } = new();

    /// <summary>
    /// Always includes the separator, even when Descricao is empty, so code 100110 with no
    /// description gives "100110 — ".
    /// </summary>
    public string Rotulo => $"{Codigo} — {Descricao}";
}

public sealed class GnreCampoAdicional
{
    public int Codigo { get; set; }
    public string Titulo { get; set; } = "";
    public bool Obrigatorio { get; set; }
    public int Tipo { get; set; }
    public int? Tamanho { get; set; }
    public int? CasasDecimais { get; set; }
}

public sealed class GnreOpcao
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";

    public GnreOpcao() { }
    public GnreOpcao(string codigo, string descricao) { Codigo = codigo; Descricao = descricao; }

    /// <summary>
    /// Falls back to the bare code when the description is null or empty, so GnreOpcao("10", "")
    /// prints "10" and GnreOpcao("10", "NF-e") prints "10 — NF-e".
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Descricao) ? Codigo : $"{Codigo} — {Descricao}";
}

/// <summary>
/// Receitas de uso corrente no ambiente nacional, com as exigências de cada uma.
/// </summary>
public static class GnreReceitasComuns
{
    /// <summary>
    /// Returns a new list on each call, so callers can change it without affecting later calls. Of
    /// the seven entries, those that set ExigeDocumentoOrigem also receive TiposDocOrigem, and the
    /// rest set ExigePeriodoReferencia instead. All seven set ExigeDataVencimento, and every other
    /// flag stays false.
    /// </summary>
    public static List<GnreReceitaConfig> Lista() => new()
    {
        new GnreReceitaConfig
        {
            Codigo = "100099", Descricao = "ICMS - Recolhimentos Especiais",
            ExigeDocumentoOrigem = true, ExigeDataVencimento = true,
            TiposDocOrigem = TiposDoc()
        },
        new GnreReceitaConfig
        {
            Codigo = "100102", Descricao = "ICMS Substituição Tributária por Operação",
            ExigeDocumentoOrigem = true, ExigeDataVencimento = true,
            TiposDocOrigem = TiposDoc()
        },
        new GnreReceitaConfig
        {
            Codigo = "100110", Descricao = "ICMS Substituição Tributária por Apuração",
            ExigePeriodoReferencia = true, ExigeDataVencimento = true
        },
        new GnreReceitaConfig
        {
            Codigo = "100056", Descricao = "ICMS Consumidor Final não contribuinte outra UF por Operação (DIFAL)",
            ExigeDocumentoOrigem = true, ExigeDataVencimento = true, TiposDocOrigem = TiposDoc()
        },
        new GnreReceitaConfig
        {
            Codigo = "100064", Descricao = "ICMS Consumidor Final não contribuinte outra UF por Apuração (DIFAL)",
            ExigePeriodoReferencia = true, ExigeDataVencimento = true
        },
        new GnreReceitaConfig
        {
            Codigo = "100072", Descricao = "ICMS Fundo Combate à Pobreza por Operação (FECP)",
            ExigeDocumentoOrigem = true, ExigeDataVencimento = true, TiposDocOrigem = TiposDoc()
        },
        new GnreReceitaConfig
        {
            Codigo = "100080", Descricao = "ICMS Fundo Combate à Pobreza por Apuração (FECP)",
            ExigePeriodoReferencia = true, ExigeDataVencimento = true
        },
    };

    /// <summary>
    /// Called once per receita, so each receita gets its own list and option objects, and editing
    /// one receita's TiposDocOrigem does not change another's. The options come in the order 10,
    /// 22, 11.
    /// </summary>
    private static List<GnreOpcao> TiposDoc() => new()
    {
        new GnreOpcao("10", "Nota Fiscal Eletrônica (NF-e)"),
        new GnreOpcao("22", "Conhecimento de Transporte Eletrônico (CT-e)"),
        new GnreOpcao("11", "Nota Fiscal"),
    };
}
