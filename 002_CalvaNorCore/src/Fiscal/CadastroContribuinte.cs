namespace CalvaNor.Core.Fiscal;

/// <summary>Um contribuinte (infCad) devolvido pela consulta de cadastro da SEFAZ.</summary>
public sealed record CadastroContribuinte(
    string Cnpj, string Cpf, string Ie, string Nome, string Uf, string Situacao, string DataSituacao,
    string RegimeApuracao, string Endereco, string Municipio, string Cep, string CredCte, string CredNfe)
{
    /// <summary>indCredCTe/indCredNFe: 1 não credenciado, 2 credenciado, 3 credenciado com obrigatoriedade
    /// total, 4 com obrigatoriedade parcial; outro valor sai como veio.</summary>
    public static string TextoCred(string indCred) => indCred switch
    {
        "1" => "Não credenciado para emissão",
        "2" => "Credenciado",
        "3" => "Credenciado com obrigatoriedade total",
        "4" => "Credenciado com obrigatoriedade parcial",
        "" or null => "Não informado",
        _ => indCred,
    };
}
