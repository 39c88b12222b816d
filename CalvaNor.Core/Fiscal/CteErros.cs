/*
 * Turns CT-e rejection status codes (cStat) and raw SEFAZ or schema-validation messages into plain
 * Portuguese text with an explanation and a fix for the user, and holds the field values of a CT-e
 * OS emission. Para looks the code up in the static _mapa table, and Mensagem builds the full
 * message: it puts the code and the motive first, with 44-digit keys grouped by FormatarChaves44,
 * then adds the mapped help or a generic fallback. TraduzirSchema handles schema errors apart from
 * the codes, by looking for an element name from _campos in the raw text. RecomendaSubstituicao
 * reads the code and the text to decide whether a failed cancellation should point to a
 * substitution CT-e. CteOsEmissao is a separate mutable data holder that comes with its own
 * defaults.
 */
namespace CalvaNor.Core.Fiscal;

// ---------------------------------------------------------------------------
// CteErros — traduz os códigos de rejeição da SEFAZ/SVRS para o usuário
// leigo: o que significou + o que fazer para resolver.
//
// Aqui cada cStat relevante vira uma [Ajuda]: uma frase em português simples
// explicando a causa + as etapas de onde o usuário entra e o que clica para
// consertar.
// ---------------------------------------------------------------------------

using System.Text.RegularExpressions;

/// <summary>
/// Static and stateless apart from the two read-only lookup tables, so its methods can be called in
/// any order and from anywhere without setup.
/// </summary>
public static class CteErros
{
    /// <summary>
    /// An immutable pair of display texts. Explicacao says what the rejection means and Solucao
    /// says what to do, and Mensagem places them under separate headings.
    /// </summary>
    public sealed record Ajuda(string Explicacao, string Solucao);

    /// <summary>
    /// Returns null for any code that is not in _mapa, so callers must supply their own text in
    /// that case, as Mensagem does with its generic "how to fix" paragraph.
    /// </summary>
    public static CteErros.Ajuda? Para(int cStat)
        => _mapa.TryGetValue(cStat, out var a) ? a : null;

    // Cancelamento recusado porque a carga já circulou (219) ou porque passou
    // das 168 h (220): o caminho é o CT-e de SUBSTITUIÇÃO. Sem o código, o
    // motivo textual da SEFAZ também é examinado.
    public static bool RecomendaSubstituicao(int cStat, string? motivo = null)
    {
        // The two cancellation-refusal codes answer true at once, whatever the motive text says.
        if (cStat is 219 or 220) return true;
        // A null motive becomes an empty string, so only the code can decide. Lower-casing makes
        // the substring checks below ignore case, so "Prazo de Cancelamento" still matches.
        var m = (motivo ?? "").ToLowerInvariant();
        // Any text that contains "circula" or "168" counts on its own; "prazo" needs "cancel" as
        // well. For example, "rejeicao: prazo de cancelamento superior" gives true, while "prazo
        // de autorizacao" alone gives false.
        return m.Contains("circula") || m.Contains("168") || (m.Contains("prazo") && m.Contains("cancel"));
    }

    // ---- Mensagem de validação do Schema XSD --------------------------------
    // Quando o motivo é uma falha de schema, procura o elemento citado no texto
    // ('ns:xLgr', 'xLgr' ou ":xLgr ") e aponta o campo do cadastro a completar.
    public static CteErros.Ajuda? TraduzirSchema(string? bruto)
    {
        // Empty or blank input returns null instead of a generic message, so the caller can tell
        // "no schema text" from "schema error with no known field".
        if (string.IsNullOrWhiteSpace(bruto)) return null;
        // These three markers are matched case-sensitively. Text that carries none of them is not
        // treated as a schema failure, and the method returns null.
        if (!(bruto.Contains("schema") || bruto.Contains("element is invalid") || bruto.Contains("Pattern constraint")))
            return null;

        // The table is scanned in declaration order and the first tag found wins. A message that
        // names both 'xLgr' and 'CNPJ' is reported as the street field, because the address
        // entries come first.
        foreach (var (tag, descricao, endereco) in _campos)
        {
            // Each pattern needs a delimiter after the tag, a quote or a space, and a quote or
            // colon before it. This keeps short tags like "UF" or "IE" from matching inside longer
            // names. For example, "The element 'xBairro' is invalid" matches through "'xBairro'",
            // while a bare "UFIni" matches no pattern.
            if (bruto.Contains(":" + tag + "'") || bruto.Contains("'" + tag + "'") || bruto.Contains(":" + tag + " "))
            {
                // The third tuple value picks between the "address is incomplete" wording and the
                // "record is incomplete" wording. The field description is quoted inside the text.
                var explicacao = endereco
                    ? $"Um endereço está incompleto: falta (ou está inválido) o campo \"{descricao}\"."
                    : $"Um cadastro está incompleto: falta (ou está inválido) o campo \"{descricao}\".";
                // The fix text is the same for every recognised field. It sends the user to either
                // the company's own address or the participant's client record, because the schema
                // message does not say which participant owns the element.
                var solucao = "Complete esse campo no cadastro correto:\n" +
                    "•  Se for da SUA empresa → Configurações ▸ Endereço.\n" +
                    "•  Se for de um cliente (remetente, destinatário ou tomador) → Cadastros ▸ Clientes ▸ selecione o participante.\n\n" +
                    "Dica: nesses cadastros, o botão \"Buscar CNPJ\" preenche o endereço automaticamente.";
                // Returns at the first match, so each call yields at most one field, even when the
                // raw text lists several invalid elements.
                return new CteErros.Ajuda(explicacao, solucao);
            }
        }

        // Reached when the text looks like a schema failure but names none of the known tags. The
        // caller still gets a non-null, generic Ajuda that points at the technical details.
        return new CteErros.Ajuda("Um campo obrigatório do documento está vazio ou fora do formato exigido pela SEFAZ.",
            "Revise os cadastros envolvidos (sua empresa, remetente, destinatário e tomador) e confirme se todos " +
            "os dados estão preenchidos e corretos. Veja os detalhes técnicos abaixo para identificar o campo.");
    }

    // A SEFAZ devolve a chave de acesso com o layout INTEIRO (UF AAMM CNPJ mod
    // série nCT tpEmis cNF DV). Em texto corrido a régua é indecifrável — o campo
    // vira um bloco único onde ninguém conta posições. Aqui cada número de 44
    // dígitos vira grupos de 4, no mesmo agrupamento da caixa da chave no PDF.
    public static string FormatarChaves44(string? texto)
        => Regex.Replace(texto ?? "", @"\d{44}",
            m => string.Join(" ", Regex.Matches(m.Value, @"\d{4}").Select(x => x.Value)));

    // Atalho de uso geral — rejeição de SEFAZ: cStat + motivo bruto + explicação
    // + como resolver (ou o fallback "mande o código").
    public static string Mensagem(int cStat, string motivoSefaz)
    {
        // The raw motive goes through FormatarChaves44 first, so any 44-digit access key in it is
        // shown as 11 groups of four digits separated by spaces, which makes positions readable.
        var motivoFormatado = FormatarChaves44(motivoSefaz);
        // The header and the code line come first and are shared by both branches below, so the
        // code and the SEFAZ text always appear, even when no help is mapped.
        var bruto = $"CT-e NÃO autorizado.\n\ncStat {cStat} — {motivoFormatado}";
        // One lookup per call. A code that is missing from _mapa, such as one that has never been
        // catalogued, gives null here.
        var ajuda = Para(cStat);
        // With no mapping, a generic paragraph tells the user to fix the field named in the motive
        // and to send the code. With a mapping, the explanation and the solution are added under
        // their own emoji headings, separated by blank lines.
        return ajuda is null
            ? bruto + "\n\n✅ Como resolver:\nCorrija o campo indicado na mensagem acima e transmita novamente. " +
              "Se a mensagem não estiver clara, me mande o código que eu explico."
            : bruto + $"\n\n📋 O que significa:\n{ajuda.Explicacao}\n\n✅ Como resolver:\n{ajuda.Solucao}";
    }

    // Um mapa por código. Só entram os códigos alcançáveis hoje ou já
    // encontrados em campo.
    private static readonly Dictionary<int, CteErros.Ajuda> _mapa = new()
    {
        [203] = new("A SEFAZ diz que o EMITENTE não está habilitado para este documento. Ela confere o CNPJ + a INSCRIÇÃO ESTADUAL que vão no XML contra o credenciamento dela — e o CT-e OS (modelo 67) tem credenciamento PRÓPRIO, separado do CT-e (modelo 57). Homologação costuma aceitar mesmo sem credenciamento; produção não.",
            "1) Menu ☰ ▸ Consultar Cadastro (SEFAZ): consulte o CNPJ da sua empresa e veja \"Credenciamento CT-e\" e se a IE configurada na empresa é a mesma da SEFAZ.\n" +
            "2) Confira em Configurações ▸ Empresa se CNPJ, IE e UF são exatamente os do estabelecimento habilitado (filial tem IE diferente).\n" +
            "3) Se acabou de habilitar, pode levar até 24–48h para a SEFAZ autorizadora enxergar.\n" +
            "4) Confirme com o contador/SEFAZ que a habilitação é para CT-e OS (modelo 67) e em PRODUÇÃO — não só CT-e modelo 57.\n" +
            "5) Se a contingência (SVC) estiver ligada, desligue e tente pela SEFAZ normal."),
        [204] = new("Já existe um CT-e AUTORIZADO com esse mesmo número e série (duplicidade). Costuma ocorrer com números já usados em testes de homologação.",
            "O sistema avança para o próximo número automaticamente — em geral basta transmitir de novo. A numeração de HOMOLOGAÇÃO e de PRODUÇÃO é separada, então isso NÃO afeta a numeração real da sua empresa. (Só ajuste em Configurações ▸ Numeração se estiver migrando de outro sistema.)"),
        [539] = new("Já existe um CT-e autorizado com esse número/série, porém com chave diferente (duplicidade com diferença na chave).",
            "O sistema avança para o próximo número automaticamente — basta transmitir de novo. A numeração de homologação e de produção é separada; isso não afeta a numeração real."),
        [226] = new("O CFOP informado não é válido para prestação de serviço de transporte.",
            "Escolha um CFOP de transporte: 5352–5360 (dentro do mesmo estado) ou 6352–6360 / 6932 (interestadual)."),
        [236] = new("A chave de acesso de um documento referenciado tem dígito verificador inválido (44 dígitos incorretos).",
            "Confira a chave da NF-e na aba Documentos. Reimporte o XML/PDF da nota para pegar a chave certa."),
        [301] = new("Uso denegado: a SEFAZ apontou irregularidade fiscal da SUA empresa (emitente).",
            "Sua empresa está com situação irregular no cadastro da SEFAZ. Procure a SEFAZ/seu contador para regularizar."),
        [302] = new("Uso denegado: irregularidade fiscal do TOMADOR/destinatário.",
            "O tomador/destinatário está com situação irregular na SEFAZ. Confirme os dados dele ou peça a regularização."),
        [404] = new("A Inscrição Estadual da SUA empresa (emitente) é inválida.",
            "Vá em Sistema ▸ Configurações ▸ Empresa e corrija a Inscrição Estadual."),
        [419] = new("A Inscrição Estadual do REMETENTE não passou na validação da SEFAZ (dígito/formato errado, ou não confere com o CNPJ dele).",
            "Abra Cadastros ▸ Clientes ▸ (remetente), confira a Inscrição Estadual e copie exatamente a que está na NF-e. " +
            "Se o remetente for ISENTO de IE, deixe o campo em branco e marque o Indicador IE como 'Isento' ou 'Não contribuinte'."),
        [420] = new("A Inscrição Estadual do DESTINATÁRIO é inválida.",
            "Abra Cadastros ▸ Clientes ▸ (destinatário) e corrija a Inscrição Estadual (ou deixe em branco se for isento/não contribuinte)."),
        [502] = new("A chave de acesso montada não confere com os dados do CT-e (número, série, CNPJ, data).",
            "Geralmente some ao corrigir o campo divergente. Se persistir, grave o rascunho de novo e retransmita."),
        [519] = new("O CFOP não combina com a operação (dentro do estado × interestadual).",
            "Se a carga sai de um estado e vai para OUTRO, o CFOP deve começar com 6 (ex.: 6353 ou 6932 se a coleta é em outra UF). Se for dentro do MESMO estado, começa com 5 (ex.: 5353). Confira também o Percurso (origem/destino)."),
        [524] = new("A prestação começou numa UF diferente da UF da sua empresa (emitente) — nesse caso o CFOP tem de ser 5932 (mesma UF de destino) ou 6932 (interestadual).",
            "Troque o CFOP para 6932 (se a carga vai para outro estado) ou 5932 (se início e fim são na mesma UF, diferente da sua). Isso vale quando você coleta a carga em um estado onde sua empresa não é inscrita."),
        [538] = new("A UF de início ou de fim da prestação está incorreta para a operação.",
            "Confira o Percurso na aba Serviços: município e UF de origem e de destino."),
        [610] = new("O Valor Total da Prestação não bate com a soma dos componentes do frete.",
            "Confira os Componentes do valor (aba Serviços) — a soma deve ser igual ao Valor Total da Prestação."),
        [108] = new("O serviço da SEFAZ está temporariamente PARALISADO (momentâneo).",
            "Aguarde alguns minutos e transmita de novo. Se for urgente e persistir, ative a Contingência em Configurações ▸ Ambiente."),
        [109] = new("O serviço da SEFAZ está paralisado SEM previsão de retorno.",
            "Ative a Contingência (Configurações ▸ Ambiente) para continuar emitindo, e transmita normalmente quando a SEFAZ voltar."),
        [656] = new("Consumo indevido: muitas tentativas em pouco tempo (a SEFAZ bloqueou temporariamente).",
            "Espere cerca de 1 minuto antes de tentar de novo e evite reenviar em sequência."),
        [215] = new("A estrutura do arquivo (XML) do CT-e está inválida — algum campo obrigatório ficou vazio ou fora do formato.",
            "Revise os cadastros usados (sua empresa, remetente, destinatário, tomador). Endereços e documentos precisam estar completos. Veja os detalhes técnicos para achar o campo."),
        [225] = new("Falha no schema do XML (campo obrigatório vazio ou com caractere inválido).",
            "Confira principalmente os endereços (logradouro, bairro, município) e nomes. Complete o cadastro do participante indicado nos detalhes."),
        [228] = new("A data de emissão está muito atrasada em relação à data atual.",
            "Gere o CT-e novamente (ele usa a data/hora atuais). Confira também o relógio do computador."),
        [252] = new("O ambiente informado (Homologação × Produção) não confere com o que a SEFAZ espera.",
            "Verifique em Configurações ▸ Ambiente se está no ambiente certo (Produção para valer, Homologação para teste)."),
        [402] = new("A Inscrição Estadual do emitente não está vinculada ao CNPJ na SEFAZ.",
            "Confirme a IE da sua empresa em Configurações ▸ Empresa; se estiver certa, procure a SEFAZ/contador para vincular IE ao CNPJ."),
        [453] = new("Modelo ou série do documento inválido para a operação.",
            "Confira a Série em Configurações ▸ Numeração (CT-e usa modelo 57; CT-e OS, 67)."),
        [306] = new("O destinatário/tomador não está habilitado para receber este documento na SEFAZ.",
            "Confirme o CNPJ/IE do destinatário no cadastro. Se estiver correto, a regularização é com a SEFAZ dele."),
        [422] = new("A Inscrição Estadual de um participante (remetente, destinatário, expedidor, recebedor ou tomador) NÃO pertence ao CNPJ dele na SEFAZ.",
            "Abra Cadastros ▸ Clientes, selecione o participante citado e confira a IE × CNPJ. Se o participante é isento ou de fora do estado, deixe a IE em branco (ou \"ISENTO\"). O botão \"Buscar CNPJ\" ajuda a confirmar os dados."),
        [646] = new("Em HOMOLOGAÇÃO, a razão social dos participantes precisa ser exatamente \"CTE EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL\".",
            "O sistema já preenche esse texto automaticamente em homologação. Se aparecer 646, confirme que está no ambiente de Homologação (Configurações ▸ Ambiente) e transmita de novo."),
        [219] = new("A SEFAZ NÃO permite mais cancelar este CT-e: a carga já circulou (houve Registro de Passagem numa barreira fiscal) ou já passaram das 168 horas (7 dias) da autorização.",
            "Não dá mais para cancelar. Para corrigir, emita um CT-e de SUBSTITUIÇÃO (menu do CT-e ▸ \"Emitir CT-e de Substituição\") — antes, o TOMADOR precisa registrar o evento \"Prestação de Serviço em Desacordo\". Se for só ajuste de texto (que NÃO muda valor, tomador, remetente/destinatário nem datas), use a Carta de Correção."),
        [220] = new("O cancelamento foi solicitado FORA do prazo permitido (a SEFAZ aceita cancelar em até 168 horas / 7 dias da autorização).",
            "Passou do prazo de cancelamento. Emita um CT-e de SUBSTITUIÇÃO (menu do CT-e ▸ \"Emitir CT-e de Substituição\") — o tomador precisa antes registrar \"Prestação de Serviço em Desacordo\". Para ajuste só de texto, use a Carta de Correção."),
        [573] = new("Duplicidade de evento: este mesmo evento já foi registrado para este CT-e.",
            "O evento provavelmente já consta. Use \"Consultar Situação do Conhecimento\" para confirmar — não é preciso reenviar."),
        [574] = new("O autor do evento (sua empresa/certificado) não é quem a SEFAZ reconhece como autorizado a registrar este evento para a UF.",
            "Confirme se o certificado/CNPJ emitente é o mesmo do CT-e e se a UF/ambiente estão corretos em Configurações ▸ Empresa/Ambiente."),
        [746] = new("Tipo de Serviço inválido para o tomador informado. Ocorre quando o TOMADOR é uma transportadora (também emitente de CT-e), contribuinte de ICMS, com CNPJ (base) diferente do remetente e do destinatário — nesse caso o serviço NÃO pode ser \"Normal\".",
            "Se o cenário é esse mesmo (frete contratado por outra transportadora), troque o Tipo de Serviço para Subcontratação, Redespacho ou Redespacho Intermediário. Se o tomador NÃO deveria ser uma transportadora, corrija quem é o tomador (normalmente o remetente ou o destinatário). Dica: nunca coloque a SUA própria empresa como tomador de um CT-e Normal."),
        [755] = new("A \"Prestação de Serviço em Desacordo\" só pode ser registrada pelo TOMADOR do serviço — a SEFAZ recusou porque quem enviou o evento não é o tomador deste CT-e.",
            "Quem registra o Desacordo é o tomador do frete (com o certificado dele). Se a sua empresa é o tomador, confirme isso no CT-e; senão, peça ao tomador para registrar."),
        [872] = new("O Comprovante de Entrega foi enviado antes de o CT-e estar AUTORIZADO (ou para um CT-e que não está autorizado).",
            "Aguarde a autorização do CT-e (situação \"Autorizada\") e só então registre o Comprovante de Entrega."),
        [920] = new("Regra de Insucesso de Entrega: só é permitido UM insucesso, e nenhum insucesso depois que o Comprovante de Entrega já foi registrado.",
            "Se já houve um insucesso, não registre outro. Se a entrega foi concluída, registre o Comprovante de Entrega (não um novo insucesso)."),
        [739] = new("A SEFAZ recusou o CT-e de SUBSTITUIÇÃO porque o CT-e original ainda NÃO tem o evento \"Prestação de Serviço em Desacordo\" registrado pelo tomador.",
            "Peça ao TOMADOR (quem contratou o frete) para registrar o \"Desacordo\" no emissor dele — ou, se a sua empresa é o tomador, registre pelo próprio botão na tela de Substituição. Depois que o Desacordo constar, é só corrigir e reenviar ESTE MESMO substituto (ele continua sendo substituto). Não precisa cancelar nada: um CT-e rejeitado não vale, então não há o que cancelar."),
        [999] = new("A SEFAZ retornou um erro não catalogado (mensagem técnica).",
            "Leia a mensagem da SEFAZ acima — costuma indicar o campo. Se não estiver claro, veja os detalhes técnicos e envie ao suporte."),
    };

    // Elemento do XML → descrição do campo para o usuário; o terceiro valor
    // indica se o campo faz parte de um endereço.
    private static readonly (string Tag, string Descricao, bool Endereco)[] _campos =
    [
        ("xLgr", "logradouro (rua/avenida)", true),
        ("nro", "número do endereço", true),
        ("xBairro", "bairro", true),
        ("xMun", "nome do município", true),
        ("cMun", "código do município (IBGE)", true),
        ("CEP", "CEP", true),
        ("UF", "UF (estado)", true),
        ("xNome", "nome / razão social", false),
        ("IE", "Inscrição Estadual", false),
        ("CNPJ", "CNPJ", false),
        ("CPF", "CPF", false),
        ("fone", "telefone", false),
        ("email", "e-mail", false),
    ];
}

/// <summary>
/// A plain mutable bag of values for one CT-e OS with no logic of its own. Every string starts as
/// an empty string rather than null, and several numeric and text fields start with preset
/// defaults. Consumers read its values directly, so blanks are not checked here.
/// </summary>
public sealed class CteOsEmissao
{
    /// <summary>
    /// Stays 0 until assigned, because no default numbering is applied in this class.
    /// </summary>
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    public string Cfop { get; set; } = "5357";
    public string NaturezaOperacao { get; set; } = "Prestacao de servico de transporte";
    /// <summary>
    /// DateTime.Now is evaluated when the object is constructed, in local time. An instance created
    /// early and sent later still carries its construction time unless the value is overwritten.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts at 8 and stays so until changed. The class itself does not check it against the
    /// tomador.
    /// </summary>
    public int TipoServico { get; set; } = 8;

    /// <summary>
    /// The start of the route is stored three ways: municipality code, municipality name and state.
    /// All three start empty, so any of them left unset goes out as an empty string.
    /// </summary>
    public string CodMunIni { get; set; } = ""; public string MunIni { get; set; } = ""; public string UfIni { get; set; } = "";
    /// <summary>
    /// The end of the route, stored the same way as the start. The start and end states together
    /// are what the CFOP direction in code 519 depends on.
    /// </summary>
    public string CodMunFim { get; set; } = ""; public string MunFim { get; set; } = ""; public string UfFim { get; set; } = "";

    /// <summary>
    /// The tomador's document and state registration, both empty by default. The document field is
    /// a single string that is not split into CNPJ or CPF.
    /// </summary>
    public string TomadorDoc { get; set; } = ""; public string TomadorIe { get; set; } = "";
    public string TomadorNome { get; set; } = ""; public string TomadorFone { get; set; } = "";
    public string TomadorEmail { get; set; } = "";
    /// <summary>
    /// The tomador's address parts start empty. Blank values here are the kind that TraduzirSchema
    /// reports later by their element names.
    /// </summary>
    public string TomLogradouro { get; set; } = ""; public string TomNumero { get; set; } = ""; public string TomBairro { get; set; } = "";
    public string TomCodMun { get; set; } = ""; public string TomMun { get; set; } = ""; public string TomCep { get; set; } = ""; public string TomUf { get; set; } = "";
    /// <summary>
    /// The registration-indicator code starts at 0 and is stored as a raw integer with no range
    /// check.
    /// </summary>
    public int TomadorIndIE { get; set; } = 0;

    public string DescricaoServico { get; set; } = "";
    /// <summary>
    /// ValorTotal and ValorReceber both start at decimal zero and are set independently, so nothing
    /// here keeps them equal.
    /// </summary>
    public decimal ValorTotal { get; set; }
    public decimal ValorReceber { get; set; }
    /// <summary>
    /// Defaults to one, so one service unit is assumed unless it is set.
    /// </summary>
    public decimal Quantidade { get; set; } = 1;

    public string Taf { get; set; } = ""; public string Placa { get; set; } = ""; public string PlacaUf { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the other dates, so a missing trip date and a set one can be told apart.
    /// </summary>
    public DateTime? DhViagem { get; set; }
    public int TipoFretamento { get; set; } = 1;
    public string NroRegEstadual { get; set; } = "";

    public string DocNumero { get; set; } = ""; public string DocSerie { get; set; } = "";
    /// <summary>
    /// DateTime.Today keeps only the date with time at midnight, unlike DataEmissao, which keeps
    /// the current time.
    /// </summary>
    public DateTime DocData { get; set; } = DateTime.Today;
    public string DocChaveBPe { get; set; } = "";
    /// <summary>
    /// The referenced document's value starts at zero.
    /// </summary>
    public decimal DocValor { get; set; } = 0m;

    /// <summary>
    /// Starts as true, with the ICMS CST preset to "90" and the INSS value at zero. All three are
    /// plain settable values.
    /// </summary>
    public bool SimplesNacional { get; set; } = true;
    public string IcmsCst { get; set; } = "90";
    public decimal ValorInss { get; set; } = 0m;

    /// <summary>
    /// Free text that starts empty and is not limited in length by this class.
    /// </summary>
    public string Observacoes { get; set; } = "";
}
