namespace CalvaNor.App.Ui;

/// <summary>
/// Catalogo de "tudo o que pode ser corrigido" na CCe, agrupado por secao do CT-e. Cada campo leva o grupo e a
/// tag do leiaute 4.00 que vão no evento (grupoAlterado / campoAlterado); sem tag no leiaute, vão os rótulos.
/// </summary>
internal static class CorrecaoCatalogo
{
    /// <summary>
    /// These are methods, not fields, so each group gets its own new array rather than sharing one
    /// instance.
    /// </summary>
    /// <remarks>Expedidor, recebedor e destinatário não têm xFant; o emitente tem o fone no enderEmit e não tem e-mail.</remarks>
    private static Campo[] DadosParticipante(string grupo) =>
    [
        new("Razão Social / Nome", grupo, "xNome"),
        grupo is "emit" or "rem" or "toma4" ? new("Fantasia / Apelido", grupo, "xFant") : new("Fantasia / Apelido"),
        new("Inscrição Estadual", grupo, "IE"),
        new("Telefone", grupo == "emit" ? "enderEmit" : grupo, "fone"),
        grupo == "emit" ? new("E-mail") : new("E-mail", grupo, "email")
    ];

    private static Campo[] Endereco(string grupo) =>
    [
        new("Logradouro", grupo, "xLgr"),
        new("Número", grupo, "nro"),
        new("Complemento", grupo, "xCpl"),
        new("Bairro", grupo, "xBairro"),
        new("Cód. Município (tabela IBGE)", grupo, "cMun"),
        new("Município", grupo, "xMun"),
        new("CEP", grupo, "CEP"),
        new("UF", grupo, "UF")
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
            new Campo("CFOP", "ide", "CFOP"),
            new Campo("Natureza da Operação", "ide", "natOp"),
            new Campo("Característica adic. do transporte", "compl", "xCaracAd"),
            new Campo("Característica adic. do serviço", "compl", "xCaracSer"),
            new Campo("Município de Início da Prestação", "ide", "xMunIni"),
            new Campo("Município de Término da Prestação", "ide", "xMunFim")
        ]),
        new Grupo("Dados do Emitente", DadosParticipante("emit")),
        new Grupo("Endereço do Emitente", Endereco("enderEmit")),
        new Grupo("Dados do Remetente", DadosParticipante("rem")),
        new Grupo("Endereço do Remetente", Endereco("enderReme")),
        new Grupo("Dados do Expedidor", DadosParticipante("exped")),
        new Grupo("Endereço do Expedidor", Endereco("enderExped")),
        new Grupo("Dados do Recebedor", DadosParticipante("receb")),
        new Grupo("Endereço do Recebedor", Endereco("enderReceb")),
        new Grupo("Dados do Destinatário", DadosParticipante("dest")),
        new Grupo("Endereço do Destinatário", Endereco("enderDest")),
        new Grupo("Dados do Tomador", DadosParticipante("toma4")),
        new Grupo("Endereço do Tomador", Endereco("enderToma")),
        new Grupo("Informações Complementares",
        [
            new Campo("Observações Gerais", "compl", "xObs"),
            new Campo("Nome do Motorista"),
            new Campo("Placa do Veículo")
        ]),
        new Grupo("Modal Rodoviário",
        [
            new Campo("RNTRC", "rodo", "RNTRC")
        ])
    ];

    /// <summary>Um campo: o rótulo da tela e, quando o leiaute o tem, o grupo e a tag dele.</summary>
    public sealed record Campo(string Nome, string GrupoLeiaute = "", string Tag = "")
    {
        public override string ToString() => Nome;
    }

    public sealed record Grupo(string Nome, IReadOnlyList<Campo> Campos)
    {
        /// <summary>
        /// Returns the name so list and combo controls show the group name directly.
        /// </summary>
        public override string ToString() => Nome;
    }
}
