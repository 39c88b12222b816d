namespace CalvaNor.App.Ui;

/// <summary>
/// Catalogo de "tudo o que pode ser corrigido" na CCe, agrupado por secao do CT-e.
/// </summary>
internal static class CorrecaoCatalogo
{
    /// <summary>
    /// These are methods, not fields, so each group gets its own new array rather than sharing one
    /// instance.
    /// </summary>
    private static Campo[] DadosParticipante() =>
    [
        new("Razão Social / Nome"),
        new("Fantasia / Apelido"),
        new("Inscrição Estadual"),
        new("Telefone"),
        new("E-mail")
    ];

    private static Campo[] Endereco() =>
    [
        new("Logradouro"),
        new("Número"),
        new("Complemento"),
        new("Bairro"),
        new("Cód. Município (tabela IBGE)"),
        new("Município"),
        new("CEP"),
        new("UF")
    ];

    /// <summary>
    /// Display order here is the order shown to the user. Every participant (emitter, sender,
    /// shipper, receiver, recipient, payer) repeats the same data and address fields, so the field
    /// names are not unique across the list. Only the group name tells them apart.
    /// </summary>
    public static readonly IReadOnlyList<Grupo> Grupos =
    [
        new Grupo("Identificação do CT-e",
        [
            new Campo("CFOP"),
            new Campo("Natureza da Operação"),
            new Campo("Característica adic. do transporte"),
            new Campo("Característica adic. do serviço"),
            new Campo("Município de Início da Prestação"),
            new Campo("Município de Término da Prestação")
        ]),
        new Grupo("Dados do Emitente", DadosParticipante()),
        new Grupo("Endereço do Emitente", Endereco()),
        new Grupo("Dados do Remetente", DadosParticipante()),
        new Grupo("Endereço do Remetente", Endereco()),
        new Grupo("Dados do Expedidor", DadosParticipante()),
        new Grupo("Endereço do Expedidor", Endereco()),
        new Grupo("Dados do Recebedor", DadosParticipante()),
        new Grupo("Endereço do Recebedor", Endereco()),
        new Grupo("Dados do Destinatário", DadosParticipante()),
        new Grupo("Endereço do Destinatário", Endereco()),
        new Grupo("Dados do Tomador", DadosParticipante()),
        new Grupo("Endereço do Tomador", Endereco()),
        new Grupo("Informações Complementares",
        [
            new Campo("Observações Gerais"),
            new Campo("Nome do Motorista"),
            new Campo("Placa do Veículo")
        ]),
        new Grupo("Modal Rodoviário",
        [
            new Campo("RNTRC")
        ])
    ];

    public sealed record Campo(string Nome);

    public sealed record Grupo(string Nome, IReadOnlyList<Campo> Campos)
    {
        /// <summary>
        /// Returns the name so list and combo controls show the group name directly.
        /// </summary>
        public override string ToString() => Nome;
    }
}
