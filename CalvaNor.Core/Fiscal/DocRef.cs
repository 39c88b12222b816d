namespace CalvaNor.Core.Fiscal;

/// <summary>
/// Tipo do documento de referência do CT-e: NF-e, NF, Outros Documentos,
/// Transporte Anterior (eletrônico e papel) e CT-e complementado ou de substituição.
/// </summary>
public enum TipoDocRef
{
    NFe,
    NF,
    Outros,
    TransporteEletronico,
    TransportePapel,
    CteComplementado,
    CteSubstituicao
}

public sealed class DocRef
{
    public TipoDocRef Tipo { get; set; }

    // ---- NF-e ----
    public string Chave { get; set; } = "";
    public string PinSuframa { get; set; } = "";   // opcional

    // ---- NF ----
    public string ModeloNF { get; set; } = "01";   // 01 ou 04
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Subserie { get; set; } = "";
    public DateTime Emissao { get; set; } = DateTime.Today;
    public decimal PesoKg { get; set; }

    // ---- Outros documentos ----
    public int TpDocOutros { get; set; } = 4;
    public int TpDocPapel { get; set; }
    public string Descricao { get; set; } = "";
    public DateTime Entrega { get; set; } = DateTime.Today;
    public bool AlteraTomador { get; set; }
    public string Cfop { get; set; } = "";

    // ---- Transporte Anterior de Papel ----
    public string EmiDoc { get; set; } = "";
    public string EmiIe { get; set; } = "";
    public string EmiUf { get; set; } = "";
    public string EmiNome { get; set; } = "";
    public DateTime EmissaoDeclaracao { get; set; } = DateTime.Today;

    // ---- Dados de Produto ----
    public string Ncm { get; set; } = "";

    // ---- Valores ----
    public decimal Valor { get; set; }
    public decimal BcIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BcIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal ValorProdutos { get; set; }

    // ---- Dados complementares ----
    public string ProdutoDescricao { get; set; } = "";
    public string NumeroRomaneio { get; set; } = "";
    public string NumeroPedido { get; set; } = "";

    public string ChaveAnulacao { get; set; } = "";

    /// <summary>Tipo de documento em português, para a grade da tela.</summary>
    public string TipoDescricao => Tipo switch
    {
        TipoDocRef.NFe => "Nota Fiscal Eletrônica",
        TipoDocRef.NF => "Nota Fiscal",
        TipoDocRef.Outros => "Outros Tipos de Documentos",
        TipoDocRef.TransporteEletronico => "Transporte Anterior/Eletrônico",
        TipoDocRef.TransportePapel => "Transporte Anterior/Papel",
        TipoDocRef.CteComplementado => "CT-e a ser complementado",
        TipoDocRef.CteSubstituicao => "CT-e de substituição",
        _ => Tipo.ToString()
    };

    /// <summary>Número e série do documento lidos da chave.</summary>
    public string NumeroDaChave => ExtrairDaChave(Chave, 25, 9);
    public string SerieDaChave => ExtrairDaChave(Chave, 22, 3);

    /// <summary>Número do documento a partir de uma chave de 44 dígitos.</summary>
    public static string NumeroDe(string chave) => ExtrairDaChave(chave ?? "", 25, 9);

    /// <summary>Série do documento a partir de uma chave de 44 dígitos.</summary>
    public static string SerieDe(string chave) => ExtrairDaChave(chave ?? "", 22, 3);

    /// <summary>Uma linha para a grade: a chave formatada, com o nº do documento.</summary>
    public string Resumo => Tipo switch
    {
        TipoDocRef.NFe or TipoDocRef.TransporteEletronico or TipoDocRef.CteComplementado or TipoDocRef.CteSubstituicao
            => ResumoChave(Chave),
        TipoDocRef.NF => $"Nº {Numero} Série {Serie}  ·  R$ {Valor:N2}",
        TipoDocRef.Outros => $"Nº {Numero}  ·  R$ {Valor:N2}",
        TipoDocRef.TransportePapel => $"Série {Serie} Nº {Numero}  ·  {EmiNome}",
        _ => ""
    };

    /// <summary>Chave formatada em blocos de 4 + o número do documento dentro dela.</summary>
    private static string ResumoChave(string ch)
    {
        var d = new string((ch ?? "").Where(char.IsDigit).ToArray());
        if (d.Length != 44) return FormatarChave(ch);               // chave inválida: mostra o que tem
        return $"Nº {ExtrairDaChave(d, 25, 9)}  ·  Série {ExtrairDaChave(d, 22, 3)}  ·  {FormatarChave(d)}";
    }

    /// <summary>Trecho de uma chave de 44 dígitos, sem zeros à esquerda (vazio se inválida).</summary>
    private static string ExtrairDaChave(string ch, int inicio, int tamanho)
    {
        var d = new string((ch ?? "").Where(char.IsDigit).ToArray());
        if (d.Length != 44) return "";
        var t = d.Substring(inicio, tamanho).TrimStart('0');
        return t == "" ? "0" : t;
    }

    private static string FormatarChave(string? ch)
    {
        var d = new string((ch ?? "").Where(char.IsDigit).ToArray());
        if (d.Length == 0) return "(sem chave)";
        return string.Join(" ", Enumerable.Range(0, (d.Length + 3) / 4).Select(i => d.Substring(i * 4, Math.Min(4, d.Length - i * 4))));
    }

    public DocRef Clone() => (DocRef)MemberwiseClone();
}
