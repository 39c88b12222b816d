namespace CalvaNor.Core.Fiscal;

/// <summary>Um contribuinte (infCad) devolvido pela consulta de cadastro da SEFAZ.</summary>
public sealed record CadastroContribuinte(
    string Cnpj, string Cpf, string Ie, string Nome, string Uf, string Situacao, string DataSituacao,
    string RegimeApuracao, string Endereco, string Municipio, string Cep, string CredCte, string CredNfe)
{
    /// <summary>indCredCTe/indCredNFe: 0 não credenciado, 1 credenciado, 2 credenciado com obrigatoriedade
    /// total, 3 com obrigatoriedade parcial, 4 a SEFAZ não fornece a informação; outro valor sai como veio.</summary>
    public static string TextoCred(string indCred) => indCred switch
    {
        "0" => "Não credenciado para emissão",
        "1" => "Credenciado",
        "2" => "Credenciado com obrigatoriedade total",
        "3" => "Credenciado com obrigatoriedade parcial",
        "4" => "Não informado pela SEFAZ",
        "" or null => "Não informado",
        _ => indCred,
    };
}
