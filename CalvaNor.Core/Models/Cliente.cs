/*
 * Holds one client record with its address, state registration and role flags. Computed properties
 * give a formatted document and a city/state label for lists and prints; the class itself saves
 * nothing.
 */
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Models;

/// <summary>Cliente do cadastro (tabela Clientes): remetente, destinatário, tomador, expedidor ou recebedor.</summary>
public sealed class Cliente
{
    public int Id { get; set; }
    public string TipoPessoa { get; set; } = "J";   // 'J' jurídica, 'F' física
    public string CpfCnpj { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public int IndicadorIE { get; set; } = 1;       // 1 contribuinte, 2 isento, 9 não contribuinte
    public string RazaoSocial { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Uf { get; set; } = "";
    /// <summary>
    /// CodPais and Pais have defaults that go together. Change both if one is changed.
    /// </summary>
    public string CodPais { get; set; } = "1058";
    public string Pais { get; set; } = "BRASIL";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// A new client starts marked as remetente, destinatário and tomador, but not expedidor or
    /// recebedor. The flags are independent, so one client can fill several roles.
    /// </summary>
    public bool EhRemetente { get; set; } = true;
    public bool EhDestinatario { get; set; } = true;
    public bool EhTomador { get; set; } = true;
    public bool EhExpedidor { get; set; }
    public bool EhRecebedor { get; set; }

    /// <summary>
    /// Formatting is handled by Documentos.FormatarCpfCnpj; CpfCnpj itself is stored as typed.
    /// </summary>
    public string DocumentoFormatado => Documentos.FormatarCpfCnpj(CpfCnpj);

    /// <summary>"Município/UF" (só as partes preenchidas).</summary>
    public string CidadeUf => string.IsNullOrWhiteSpace(Uf) ? Municipio : string.IsNullOrWhiteSpace(Municipio) ? Uf : Municipio + "/" + Uf;
}
