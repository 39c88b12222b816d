namespace CalvaNor.Core.Models;

/// <summary>Dados do emitente (a empresa ativa), guardados no config.json da empresa.</summary>
public sealed class Empresa
{
    public string RazaoSocial { get; set; } = "";
    public string NomeFantasia { get; set; } = "";
    public string Cnpj { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string Rntrc { get; set; } = "";
    /// <summary>CRT: 1 Simples Nacional | 2 Simples — excesso de sublimite | 3 Regime Normal | 4 Simples — MEI.</summary>
    public int RegimeTributario { get; set; } = 1;
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodigoMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
}
