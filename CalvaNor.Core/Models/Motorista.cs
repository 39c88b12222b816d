using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Models;

/// <summary>Motorista do cadastro (tabela Motoristas): condutor do MDF-e.</summary>
public sealed class Motorista
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Telefone { get; set; } = "";

    public string CpfFormatado => Documentos.FormatarCpfCnpj(Cpf);
}
