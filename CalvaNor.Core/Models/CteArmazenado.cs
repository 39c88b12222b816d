namespace CalvaNor.Core.Models;

/// <summary>CT-e ou CT-e OS gravado (tabela Ctes).</summary>
public sealed class CteArmazenado
{
    private bool _temDadosJson;

    public int Id { get; set; }
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    public string Chave { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public string TomadorNome { get; set; } = "";
    public string RemetenteNome { get; set; } = "";
    public string DestinatarioNome { get; set; } = "";
    public string DestinatarioDoc { get; set; } = "";
    public string MunicipioFim { get; set; } = "";
    public string UfFim { get; set; } = "";
    public double ValorPrestacao { get; set; }
    public double ValorReceber { get; set; }
    public string Situacao { get; set; } = "Em Digitação";
    public int CStat { get; set; }
    public string Motivo { get; set; } = "";
    public string Protocolo { get; set; } = "";
    public string XmlAssinado { get; set; } = "";
    public string XmlAutorizado { get; set; } = "";
    public string DadosJson { get; set; } = "";
    public int Ambiente { get; set; } = 1;

    /// <summary>Vem calculado na listagem (sem carregar o JSON); no registro completo, do próprio DadosJson.</summary>
    public bool TemDadosJson { get => _temDadosJson || !string.IsNullOrEmpty(DadosJson); set => _temDadosJson = value; }

    /// <summary>CT-e OS (modelo 67): gravado com o remetente "CT-e OS — &lt;serviço&gt;" (a mesma regra do CteRepositorio).</summary>
    public bool EhOs => (RemetenteNome ?? "").StartsWith("CT-e OS", StringComparison.Ordinal);

    /// <summary>O tipo de serviço do CT-e OS, tirado do remetente gravado.</summary>
    public string ServicoOs => EhOs ? RemetenteNome.Substring("CT-e OS".Length).TrimStart(' ', '—', '-') : "";
}
