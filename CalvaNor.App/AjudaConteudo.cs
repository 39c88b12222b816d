/*
 * Holds the Help Center's whole library as one static array of Artigo values, built once when the
 * class is first used. Each entry gets three strings: a category, a title and a body. Nothing here
 * computes or decides anything; the content is plain data read through AjudaConteudo.Artigos. A
 * category is just a string literal repeated on each entry, so two entries share a category only
 * when their literals match exactly. The same goes for titles that other articles mention by name.
 */
using System.Windows.Forms;

namespace CalvaNor.App;

/// <summary>Conteúdo da Central de Ajuda. Cada artigo tem categoria, título e texto, e uma seção principal "Primeiros passos" com os passos iniciais do negócio.</summary>
internal static class AjudaConteudo
{
    /// <summary>
    /// Entries keep their declaration order, and categories are not contiguous: "Emissão de CT-e",
    /// "Ferramentas", "Empresas e dados" and "MDF-e" each appear again further down the array.
    /// Bodies are verbatim @"" strings, so an embedded quote must be written as "". Line breaks are
    /// kept as typed. Body lines follow one prefix convention: "# " starts a section, "- " a list
    /// item, "! " a note, "&gt; " a sub-item after "- ", and ** wraps emphasis. Some bodies name
    /// other articles by their exact title, such as "Encerramento, cancelamento e condutor".
    /// Renaming a title leaves those mentions pointing at nothing.
    /// </summary>
    public static readonly Artigo[] Artigos = new[]
    {
        // ==================== PRIMEIROS PASSOS (passos iniciais do seu negócio) ====================
        new Artigo("Primeiros passos", "Bem-vindo ao CalvaNor",
@"O CalvaNor é um emissor de **CT-e** (Conhecimento de Transporte Eletrônico, modelo 57) e **MDF-e** (Manifesto Eletrônico de Documentos Fiscais) para transportadoras.

# O que ele faz
- Emite CT-e e MDF-e e transmite direto para a SEFAZ do seu estado.
- Gera o DACTE e o DAMDFE (as representações em PDF) para imprimir ou enviar por e-mail.
- Emite **GNRE** (guia para recolher ICMS a outro estado) — avulsa ou a partir de um CT-e.
- Guarda tudo em banco de dados local, com backup automático.
- Faz os eventos fiscais: cancelamento, carta de correção, encerramento de MDF-e, inclusão de condutor.

# Por onde começar
- 1. Configure a **empresa** e o **certificado digital** (Sistema ▸ Configurações).
- 2. Faça um teste em **Homologação** antes de emitir de verdade.
- 3. Quando estiver tudo certo, mude para **Produção** e emita o primeiro CT-e.

! Dica: use a busca aqui do lado para achar rapidamente qualquer assunto."),

        new Artigo("Primeiros passos", "Configurar sua empresa",
@"Em **Sistema ▸ Configurações ▸ Empresa** você informa os dados do emitente. Eles vão em todo CT-e/MDF-e.

# Preenchimento automático
- Digite o **CNPJ** e clique na lupa: o sistema busca Razão Social, endereço e telefone na Receita automaticamente.
- Confira e ajuste o que precisar (a Inscrição Estadual e o RNTRC precisam estar corretos).

# Campos importantes
- **Inscrição Estadual**: precisa ser válida na UF — IE errada é a rejeição 419 mais comum.
- **RNTRC**: registro na ANTT, obrigatório para transporte rodoviário de carga.
- **Regime Tributário**: define como o ICMS é calculado (veja o artigo sobre ICMS).

! Sem esses dados corretos a SEFAZ rejeita a emissão. Vale conferir com o contador."),

        new Artigo("Primeiros passos", "Certificado digital (A1 e A3)",
@"O certificado digital é o que **assina** os documentos — sem ele a SEFAZ não aceita nada.

# Tipos
- **A1**: um arquivo **.pfx/.p12** com senha, instalado no computador. Mais prático. Configure em Configurações ▸ Ambiente e Certificado ▸ Arquivo.
- **A3**: fica em um **token/cartão** ou instalado no Windows. Selecione-o na lista ""Certificado A3 / A1 instalado no Windows"".

# Validade
- No topo da tela aparece **até quando o certificado é válido**.
- Verde = ok; amarelo = vence em menos de 30 dias; vermelho = vencido.
- ! Certificado vencido = emissão parada. Renove com antecedência."),

        new Artigo("Primeiros passos", "Homologação x Produção",
@"São os dois **ambientes** da SEFAZ.

# Homologação
- Ambiente de **teste**. Nada emitido aqui tem valor fiscal.
- Use para treinar e conferir se está tudo certo, sem risco.

# Produção
- Ambiente **real**. O que você emite aqui vale de verdade.

# Como trocar
- Configurações ▸ Ambiente e Certificado ▸ **Ambiente SEFAZ**.
- A barra inferior sempre mostra em qual ambiente você está.
! Regra de ouro: teste em Homologação, depois vá para Produção."),

        new Artigo("Primeiros passos", "Numeração e série",
@"Todo CT-e tem um **número** e uma **série**. A numeração não pode repetir nem pular sem controle.

# Por que isso importa
- Se você já emitia em outro sistema (ex.: FreeCTe), informe o **último número emitido** em Configurações ▸ Numeração.
- O próximo documento continua a partir daí + 1, **evitando duplicidade** e a rejeição da SEFAZ.

# Depois disso
- O sistema segue a sequência **sozinho**. A cada CT-e autorizado, o ""último número"" é atualizado automaticamente.
- O campo mostra sempre o maior número real (considerando o que já está no banco)."),

        // ==================== EMISSÃO DE CT-E ====================
        new Artigo("Emissão de CT-e", "Emitir um CT-e passo a passo",
@"Clique em **Novo Conhecimento** (ou Ctrl+N).

# Passo a passo
- 1. **Identificação**: confira número, série, natureza da operação e CFOP.
- 2. **Remetente / Destinatário**: quem envia e quem recebe a carga (pode buscar do cadastro de clientes).
- 3. **Tomador**: quem paga o frete (veja o artigo do Tomador).
- 4. **Carga**: produto predominante, valor da mercadoria e peso.
- 5. **Serviço/Valores**: valor do frete e componentes.
- 6. **Documentos**: referencie a(s) NF-e transportada(s).
- 7. **Cobrança**: forma de pagamento e fatura/duplicatas.

# Salvar ou transmitir
- **Gravar (Rascunho)**: guarda para continuar depois (fica ""Em Digitação"").
- **Transmitir à SEFAZ**: valida os obrigatórios e envia.
! Campos com **asterisco vermelho** são obrigatórios. Antes de transmitir, o sistema lista tudo que faltar."),

        new Artigo("Emissão de CT-e", "Campos obrigatórios (asterisco vermelho)",
@"Os campos marcados com **asterisco vermelho (*)** são exigidos pela SEFAZ.

# Como funciona
- Se faltar algum, ao clicar em Transmitir o sistema mostra a **lista do que preencher** — ele não deixa enviar incompleto.
- Isso evita rejeição e retrabalho.

# O que costuma faltar
- CFOP ou Natureza da Operação.
- Tomador do serviço.
- Valor do frete / valor da carga.
- Referência da NF-e.
! O sistema tenta **preencher e calcular sozinho** o máximo possível (percurso, RNTRC, base de ICMS, etc.)."),

        new Artigo("Emissão de CT-e", "Tomador do serviço — quem é",
@"O **tomador** é quem **contrata e paga** o frete. É um campo obrigatório e define a tributação.

# Opções
- **Remetente**: quem enviou a carga paga o frete.
- **Destinatário**: quem recebe paga (frete a pagar / FOB).
- **Expedidor / Recebedor**: casos de redespacho.
- **Outros**: um terceiro que não é nenhum dos anteriores.

! Escolher o tomador errado muda o cálculo do imposto e pode gerar rejeição. Na dúvida, confirme quem está pagando o frete."),

        new Artigo("Emissão de CT-e", "CFOP — como escolher",
@"O **CFOP** classifica a operação de transporte. Os principais:

# Dentro do estado (intraestadual)
- Começam com **5** (ex.: 5353 — prestação a estabelecimento comercial).

# Entre estados (interestadual)
- Começam com **6** (ex.: 6353).
- **6932**: prestação iniciada em UF diferente da do prestador — muito comum quando você coleta em outro estado.

! Se a origem e o destino são de UFs diferentes, o CFOP é 6xxx. Usar 5xxx nesse caso gera a rejeição 519 (CFOP inválido)."),

        new Artigo("Emissão de CT-e", "ICMS: Simples Nacional x Regime Normal",
@"O cálculo do ICMS depende do **regime tributário** da empresa (definido nas Configurações).

# Simples Nacional
- Usa o grupo **ICMSSN** — em geral **não destaca** ICMS no CT-e.
- O sistema adiciona automaticamente a observação obrigatória: ""Documento emitido por ME ou EPP optante pelo Simples Nacional; Não gera direito a crédito fiscal de ICMS.""

# Regime Normal
- Aparece a aba **Tributação**, onde entram base de cálculo, alíquota e valor do ICMS.
- O sistema calcula a base a partir do valor do frete; confira a alíquota do seu estado.

! Não é possível corrigir valores de imposto por Carta de Correção — por isso confira antes de transmitir."),

        new Artigo("Emissão de CT-e", "Referenciar a NF-e",
@"O CT-e transporta mercadorias que já têm **NF-e**. Você precisa referenciar a chave dessas notas.

# Como fazer
- Na aba de documentos, informe a **chave de 44 dígitos** da NF-e.
- Você pode **importar de um XML** da nota, ou **extrair a chave de um PDF** (o sistema lê o código de barras / texto do DANFE).

# Por que é obrigatório
- A SEFAZ e o fisco cruzam o CT-e com as notas transportadas. Sem a referência correta, há rejeição.
! Confira se o valor da carga bate com o total das notas referenciadas."),

        new Artigo("Emissão de CT-e", "Cobrança e forma de pagamento",
@"Na aba **Cobrança** você define como o frete é cobrado.

# Forma de pagamento
- **Pago**: o frete já foi pago. O sistema zera o ""Valor a Receber"" e bloqueia o resto da cobrança (não precisa preencher).
- **A Pagar**: será cobrado depois (fatura/duplicatas).
- **Outros**: demais casos.

# Fatura e duplicatas
- Informe número da fatura, valor e as duplicatas (vencimentos) quando for ""A Pagar"".
! Na lista, um CT-e ""Pago"" aparece com Valor a Receber = 0,00 — isso é o esperado."),

        // ==================== CASOS ESPECIAIS (Complementar, Substituição, CCe, Cancelar) ====================
        new Artigo("CT-e: casos especiais", "Qual documento usar (Complementar, Substituição, CCe ou Cancelar)",
@"Nem todo erro se resolve do mesmo jeito. Este é o mapa rápido para escolher o caminho certo. No app, é só clicar com o botão direito no CT-e ▸ **""Qual documento usar? (ajuda)""**.

# Guia rápido
- Cobrou/tributou **a MENOS** (faltou valor) → **CT-e Complementar** — simples, **não** precisa de Desacordo.
- Cobrou **a MAIS**, ou errou **participante / valor para baixo / dados de imposto** → **CT-e de Substituição** (o tomador registra o ""Desacordo"" antes).
- Só um **texto** (não muda valor, imposto, participante nem data) → **Carta de Correção (CCe)**.
- CT-e ainda **no prazo (168h)** e a carga **não circulou** → **Cancelamento** e refazer.

! Regra de ouro: se o valor final **aumenta** → Complementar. Se precisa **mudar participante, reduzir valor ou corrigir imposto** → Substituição.
! A CCe **nunca** muda valores de imposto nem troca emitente/remetente/destinatário/tomador.
! No CT-e 4.00 o **CT-e de Anulação foi descontinuado** — a ""anulação"" hoje é o evento ""Prestação de Serviço em Desacordo"" (feito pelo tomador) + o **CT-e de Substituição**."),

        new Artigo("CT-e: casos especiais", "CT-e Complementar",
@"O CT-e **Complementar** (tpCTe = 1) serve para **acrescentar valores** a um CT-e já autorizado.

# Quando usar
- Você emitiu o CT-e, mas o **valor do frete ou do ICMS ficou menor** do que deveria.
- O complementar cobra **só a diferença**, sem refazer o transporte.

# Como funciona
- Ele **referencia a chave** do CT-e original e soma-se a ele (não o substitui).
- Carrega apenas os **valores complementares** da prestação/imposto.

# O que ele NÃO é
- Não corrige dados cadastrais (isso é **CCe**).
- Não reduz nem anula valores (isso é **Anulação + Substituição**).
! Só é possível complementar **para mais**. Para reduzir, o caminho é anulação e substituição."),

        new Artigo("CT-e: casos especiais", "Anulação — como fazer no CT-e 4.00",
@"Atenção: o **CT-e de Anulação (tpCTe=2) foi descontinuado no CT-e 4.00**. Não existe mais como documento — se tentar, a SEFAZ rejeita.

# Como anular hoje
- 1. O **tomador** registra o evento ""Prestação de Serviço em Desacordo"" sobre o CT-e original (é uma ação do tomador, no sistema dele).
- 2. O transportador emite o **CT-e de Substituição** com os dados corretos.

# Por que assim
- O evento de desacordo é a forma legal do tomador ""recusar"" a prestação registrada. Sem ele, a SEFAZ não aceita o substituto (cStat 739).

! Se o tomador não for contribuinte, confirme com o contador o procedimento (declaração), mas o CT-e de Anulação em si não é mais emitido."),

        new Artigo("CT-e: casos especiais", "CT-e de Substituição",
@"O CT-e de **Substituição** (tpCTe = 3) é o documento **correto que entra no lugar** de um CT-e que não pode mais ser cancelado.

# Quando usar
- Erro em **valores** (inclusive para baixo) ou em **participantes** — algo que a Carta de Correção não resolve.
- Depois que o **tomador** registrar o evento ""Prestação de Serviço em Desacordo"".

# Como funciona no CalvaNor
- Botão direito no CT-e autorizado ▸ **Emitir CT-e de Substituição**.
- A tela já traz a **chave do CT-e automaticamente** (você não digita nada).
- Atalhos para o Desacordo:
- **Copiar instrução p/ o tomador**: gera uma mensagem pronta (com a chave) para você mandar ao cliente — ele registra o Desacordo no sistema dele.
- **Registrar Desacordo (sou o tomador)**: só quando a **sua** empresa é a tomadora do frete.
- O botão **Continuar** só libera depois de confirmar/registrar o Desacordo — assim você não cai no erro 739.
- Em seguida o formulário abre **já preenchido** — corrija o que estava errado e transmita.

# Pré-requisito (importante)
- O Desacordo é **ato do TOMADOR** (quem contratou o frete), com o certificado dele. Sem o Desacordo, a SEFAZ rejeita com **cStat 739**.

! Se um substituto for rejeitado, ao corrigir e reenviar ele **continua sendo substituto** — não vira CT-e normal. E CT-e **rejeitado não precisa cancelar** (nunca valeu)."),

        new Artigo("CT-e: casos especiais", "Não consigo cancelar (rejeição 219)",
@"O cancelamento de CT-e só é aceito **dentro do prazo e antes de a carga circular**. Passou disso, a SEFAZ recusa com **cStat 219 — ""Circulação do CT-e verificada""**.

# O que significa
- O CT-e passou das **168 horas (7 dias)** da autorização, **ou** a carga já circulou (passou em barreira fiscal — ""Registro de Passagem"").
- Nesses casos **não dá mais para cancelar** — não é erro do sistema, é regra da SEFAZ.

# Como o CalvaNor te ajuda
- **Avisa antes**: se o CT-e já passou do prazo, ao mandar cancelar aparece um aviso com o atalho para emitir a Substituição.
- Dá para ajustar o prazo em **Configurações ▸ Numeração ▸ ""Prazo p/ cancelar (horas)""** (padrão 168h).
- Se a SEFAZ recusar, a mensagem já explica e oferece **Emitir CT-e de Substituição**.

# O que fazer quando não dá para cancelar
- Erro em **valores/participantes** → **CT-e de Substituição** (o tomador registra o ""Desacordo"" antes).
- Só **texto** (não muda valor/imposto/participante/data) → **Carta de Correção**.

! Um CT-e **cancelado** deixa de valer. Já um CT-e **rejeitado** nunca valeu — não precisa cancelar nada."),

        new Artigo("CT-e: casos especiais", "Erros comuns da Substituição (739 e 746)",
@"Os dois motivos mais comuns de rejeição ao emitir um CT-e de Substituição.

# cStat 739 — falta o Desacordo
- O CT-e original ainda **não tem** o evento ""Prestação de Serviço em Desacordo"" registrado pelo **tomador**.
- Solução: peça ao tomador para registrar (botão **Copiar instrução p/ o tomador**). Depois é só **reenviar o mesmo substituto**. Não precisa cancelar nada.

# cStat 746 — Tipo de Serviço inválido para o tomador
- Acontece quando o **tomador é uma transportadora** (contribuinte de ICMS) com CNPJ diferente do remetente/destinatário, num CT-e **Normal**.
- Solução: o tomador normalmente é o **remetente ou o destinatário** — **nunca** a sua própria empresa num CT-e Normal. Se for mesmo frete contratado por outra transportadora, use o Tipo de Serviço **Subcontratação/Redespacho**.

! Erro de evento não gera documento: se algo for rejeitado, corrija e reenvie — não há o que cancelar."),

        new Artigo("CT-e: casos especiais", "CT-e OS (modelo 67)",
@"O **CT-e OS** (Outros Serviços, modelo 67) é um documento **diferente** do CT-e de carga (modelo 57).

# Para que serve
- **Transporte de pessoas** (rodoviário de passageiros).
- **Transporte de valores** (malotes, numerário).
- **Transporte de próprio serviço** e excesso de bagagem.

# Diferenças para o CT-e de carga
- Não tem remetente/destinatário nem referência a NF-e como o modelo 57.
- Tem o **tomador** e os dados da prestação do serviço.
- Usa **modelo 67** (o CT-e de carga é o 57).

# Como emitir no CalvaNor
- Aba Cadastros ▸ **Novo CT-e OS (modelo 67)**: escolha o tipo (Pessoas / Valores / Bagagem), informe o tomador, o serviço, o modal (TAF/placa) e o documento referenciado (bilhete).

# Quando NÃO usar
- Para transporte de **carga de terceiros com NF-e**, o correto é o CT-e normal (modelo 57).
! Requer que o emitente esteja **habilitado para o modelo 67** na SEFAZ (credenciamento de transportadora de passageiros/valores). Sem isso, a SEFAZ retorna cStat 203."),

        // ==================== DEPOIS DE EMITIR ====================
        new Artigo("Depois de emitir", "DACTE — imprimir e enviar",
@"O **DACTE** é a representação em papel/PDF do CT-e (o ""documento"" que acompanha a carga).

# Como gerar
- Selecione o CT-e autorizado e clique em **Emitir DACTE** (ou Ctrl+D).
- Dá para **Salvar/Exportar em PDF** e imprimir.

# O que ele mostra
- Chave de acesso, código de barras, QR Code, dados de origem/destino, participantes, valores, ICMS e o protocolo de autorização.
! O DACTE só tem valor com o CT-e **autorizado**. Um rascunho não gera DACTE válido."),

        new Artigo("Depois de emitir", "Enviar por e-mail (SMTP)",
@"Você pode enviar o **XML + DACTE** direto para o cliente.

# Configurar uma vez
- Configurações ▸ **E-mail**: servidor SMTP, porta, SSL, usuário, senha e o e-mail remetente.
- Clique em **Enviar e-mail de teste** para conferir.
- > Gmail: smtp.gmail.com, porta 587, SSL, e uma ""senha de app"".
- > Outlook: smtp.office365.com, porta 587.

# Enviar
- Selecione o CT-e e clique em **Enviar E-mail**. O XML e o DACTE vão anexados automaticamente; o e-mail do destinatário já vem preenchido quando existe no XML."),

        new Artigo("Depois de emitir", "Cancelamento de CT-e",
@"Cancelar **invalida** um CT-e já autorizado.

# Regras
- Só CT-e **autorizado** pode ser cancelado.
- Há **prazo legal** (em geral 168 horas / 7 dias da autorização, conforme a UF).
- Precisa de uma **justificativa** com no mínimo 15 caracteres.

# Como fazer
- Selecione o CT-e ▸ **Cancelar Conhecimento** ▸ informe a justificativa.
! Depois que a carga já circulou/entregou, o cancelamento pode não ser aceito. Nesse caso, o caminho é anulação/substituição."),

        new Artigo("Depois de emitir", "Carta de Correção (CCe)",
@"A CCe corrige **pequenos erros** de um CT-e autorizado, sem cancelar.

# O que PODE corrigir
- Dados cadastrais que não mudam o imposto nem os participantes: endereço, telefone, e-mail, CFOP (em certos casos), observações, RNTRC, etc.

# O que NÃO pode
- Valores que mudam o imposto (base, alíquota, valor do frete).
- Trocar emitente, remetente, destinatário ou tomador.
- Data de emissão.

# Como fazer
- Selecione o CT-e ▸ **Carta de Correção** ▸ **Novo** ▸ escolha **Grupo** e **Campo** e digite o novo valor ▸ Gravar e Transmitir.
! A última CCe substitui todas as anteriores. Corrija tudo de uma vez."),

        new Artigo("Depois de emitir", "Erros da SEFAZ — como resolver",
@"Quando a SEFAZ não autoriza, ela devolve um **código (cStat)** e um motivo. O sistema já traduz os principais com explicação e solução.

# Erros mais comuns
- **419 — IE do remetente inválida**: confira a Inscrição Estadual do participante.
- **519 — CFOP inválido**: operação interestadual precisa de CFOP 6xxx (veja o artigo de CFOP).
- **204 — Duplicidade**: esse número já foi usado; a numeração seguirá para o próximo.
- **verifique a mensagem**: o sistema mostra o que fazer em cada caso.

! Corrigido o problema, é só transmitir de novo (o CT-e rejeitado pode ser editado)."),

        new Artigo("Depois de emitir", "Editar um rascunho ou rejeitado",
@"Nem todo CT-e é enviado de primeira — e tudo bem.

# Rascunho (Em Digitação)
- Clique no CT-e na lista para **abrir e continuar** preenchendo.

# Rejeitado
- Clique no CT-e rejeitado: o sistema abre com os dados e mostra o **motivo da rejeição**.
- Corrija o que a SEFAZ apontou e transmita novamente.
! Na lista, as cores ajudam: verde = autorizada, vermelho = rejeitada, âmbar = em digitação."),

        // ==================== MDF-e ====================
        new Artigo("MDF-e", "O que é o MDF-e e quando emitir",
@"O **MDF-e** (modelo 58) agrupa vários CT-e/NF-e de uma mesma viagem em um único manifesto.

# Quando é obrigatório
- No transporte **interestadual** de carga.
- No transporte **intraestadual** quando exigido pela UF.
- Sempre que houver mais de um documento fiscal na mesma viagem/veículo.

# Como emitir
- Manifestos MDF-e ▸ **Novo MDF-e** (ou Ctrl+M): informe veículo, condutor, percurso e vincule os CT-e/NF-e."),

        new Artigo("MDF-e", "Emitir um MDF-e passo a passo",
@"O MDF-e agrupa os documentos (CT-e/NF-e) de uma viagem num único manifesto para a fiscalização na estrada.

# Antes de emitir
- Tenha os **CT-e já autorizados** que vão na viagem (o MDF-e vincula CT-e; NF-e só quando não há CT-e).
- Cadastre **Veículo** e **Motorista** (Cadastros ▸ Veículos / Motoristas) — dá pra reusar em toda viagem.

# Passo a passo
- Manifestos MDF-e ▸ **Novo MDF-e** (ou Ctrl+M).
- Escolha o **veículo de tração** e o **condutor**.
- Informe o **percurso** (UF de início e fim) e os **municípios** de carga/descarga (o código IBGE entra sozinho).
- Marque os **CT-e** da viagem na lista.
- Preencha a **carga** (produto predominante, NCM, valor e peso total).
- Confira o **seguro** (obrigatório) e transmita.

# Depois
- ! Ao fim da viagem, **encerre** o MDF-e (obrigatório). Veja ""Encerramento, cancelamento e condutor""."),

        new Artigo("MDF-e", "Seguro da carga e cadastro de Seguradoras",
@"O MDF-e exige informar o **seguro da carga** — grupo obrigatório na maioria das operações.

# O que informar
- **Responsável pelo seguro**: Emitente (a transportadora) ou Contratante do serviço.
- **Seguradora** e **CNPJ** da seguradora.
- **Nº da apólice** (o RCTR-C / RCF-DC anual da empresa).
- **Averbação** — muda a cada viagem (número que registra a carga na seguradora).

# Cadastro de Seguradoras (não redigitar toda vez)
- Cadastros ▸ **Seguradoras**: guarde nome, CNPJ e apólice (a parte fixa).
- No Novo MDF-e, a **lupa ao lado da Apólice** puxa a seguradora cadastrada e preenche tudo.
- A **averbação** você digita na hora, porque muda por viagem.

# Por quê
- Seguradora e apólice são de um **contrato anual** — não mudam a cada MDF-e. Só a averbação é por embarque."),

        new Artigo("MDF-e", "Frete de autônomo (CIOT) e vale-pedágio",
@"Quando a viagem é feita por **transportador autônomo (TAC)** — pessoa física —, a ANTT exige o **CIOT** e o **vale-pedágio**.

# Quando usar
- Só quando o motorista/veículo é **autônomo (TAC)**. Frota própria ou empresa: deixe em branco.

# O que informar (botão ""Autônomo (TAC)"" no Novo MDF-e)
- **Número do CIOT** e o CPF/CNPJ do responsável (vêm da integradora da ANTT — Repom, Pamcard etc.).
- **Vale-pedágio**: CNPJ do fornecedor, nº do comprovante, valor, tipo (TAG é o padrão) e categoria (eixos).
- **Pagamento ao autônomo**: nome e CPF do motorista que recebe.

# Por quê
- O sistema só **informa** o CIOT/vale-pedágio no MDF-e — os números são gerados pela integradora, não pelo CalvaNor."),

        new Artigo("MDF-e", "Reboques, lacres e o DAMDFE",
@"# Reboques e semirreboques
- Se a combinação tem **reboque(s)** (bitrem, rodotrem, carreta), use o botão **Reboque / Lacre** no Novo MDF-e.
- Os reboques vêm do **cadastro de Veículos** (o mesmo seletor do cavalo).

# Lacres
- Informe os **números dos lacres** (separados por vírgula/espaço) no mesmo botão.

# DAMDFE (o PDF do manifesto)
- Depois de autorizado, gere o **DAMDFE** em Manifestos MDF-e — é a folha que vai com o motorista.
- Ele mostra CIOT, vale-pedágio, autônomo, contratante, reboques, lacres, início de viagem e observações.
- ! Se o PDF já estiver aberto e você gerar de novo, o sistema abre uma **cópia numerada** em vez de dar erro."),

        new Artigo("MDF-e", "Encerramento, cancelamento e condutor",
@"Depois de autorizado, o MDF-e tem eventos próprios.

# Encerramento
- **Obrigatório** ao fim da viagem — informa que a carga foi entregue.
- ! MDF-e não encerrado gera pendência e impede novos manifestos para o veículo.

# Cancelamento
- Só antes de iniciar a viagem e dentro do prazo, com justificativa (mín. 15 caracteres).

# Inclusão de condutor
- Troca/adiciona motorista de uma viagem em andamento (nome + CPF).

# Onde
- Tudo em **Manifestos MDF-e**, nos botões Encerrar, Cancelar e Incluir Condutor."),

        // ==================== GNRE ====================
        new Artigo("GNRE", "O que é a GNRE e quando emitir",
@"A **GNRE** (Guia Nacional de Recolhimento de Tributos Estaduais) é a guia usada para **pagar ICMS a outro estado** — muito comum no transporte interestadual.

# Quando você precisa dela
- **ICMS-ST** (substituição tributária) devido à UF de destino.
- **DIFAL** (diferencial de alíquota) em operações para consumidor final de outra UF.
- **FECP** (Fundo de Combate à Pobreza) e outros recolhimentos especiais.

# Onde fica no sistema
- Botão **GNRE** no ribbon, menu **GNRE** ou atalho **Ctrl+G**.
- A lista mostra as guias emitidas, com a situação e o número de controle.
! A GNRE é um recolhimento (pagamento de imposto), não um documento de transporte. Na dúvida sobre qual receita usar, confirme com o contador."),

        new Artigo("GNRE", "Emitir uma GNRE passo a passo",
@"Em **GNRE ▸ Nova GNRE**. O formulário é **inteligente**: ele mostra só os campos que a receita escolhida exige.

# Passo a passo
- 1. **UF favorecida**: o estado que vai receber o imposto. O sistema busca na SEFAZ as receitas daquela UF.
- 2. **Receita (tributo)**: escolha o tipo (ICMS-ST, DIFAL, FECP...). Conforme a receita, aparecem os campos necessários.
- 3. **Documento de origem**: a chave da **NF-e** ou **CT-e** que motivou o recolhimento (quando exigido).
- 4. **Período / vencimento**: mês/ano de referência e a data de vencimento.
- 5. **Valor principal** (e multa/juros, se for pagamento em atraso).
- 6. **Transmitir GNRE**.

# Depois de transmitir
- Autorizada a guia, o sistema **abre o PDF** com **linha digitável e código de barras** para pagamento — é o que o cliente usa para pagar.
- Na lista, use **Abrir guia (PDF)** para reimprimir e **Consultar resultado** se a SEFAZ ainda estava processando.
! O emitente (quem recolhe) já vem preenchido com os dados da sua empresa."),

        new Artigo("GNRE", "GNRE a partir de um CT-e",
@"Se o recolhimento é referente a um **CT-e** que você emitiu, dá para gerar a guia já pré-preenchida.

# Como fazer
- Selecione o CT-e na tela inicial e clique em **GNRE do CT-e**.
- O sistema abre a Nova GNRE já com a **UF de destino** e a **chave do CT-e** como documento de origem.
- Complete a receita e o valor, e transmita.
! Confira a UF favorecida e a receita — o pré-preenchimento é um atalho, mas os valores do imposto são de sua responsabilidade."),

        new Artigo("GNRE", "Habilitação e teste (importante)",
@"Para transmitir GNRE pelo sistema, o **CNPJ precisa estar credenciado para uso do web service** no Portal Nacional do GNRE — inclusive no ambiente de **Homologação**.

# Antes de emitir, teste a conexão
- Em **GNRE ▸ Testar conexão**, escolha uma UF.
- Se **listar as receitas** daquela UF, está tudo certo para aquele CNPJ — pode emitir.
- Se aparecer uma **mensagem da SEFAZ** (ex.: ""102 - CNPJ não habilitado""), é sinal de que falta o credenciamento no portal do GNRE.

# Dicas
- Teste em **Homologação** primeiro (confira o ambiente na barra inferior).
- O credenciamento do web service é feito na SEFAZ / Portal GNRE e pode levar um tempo para valer.
! Empresas que realmente recolhem GNRE normalmente já são credenciadas. Sem o credenciamento, a SEFAZ não aceita a transmissão."),

        // ==================== FERRAMENTAS ====================
        new Artigo("Ferramentas", "Status da SEFAZ e Sintegra",
@"# Status da SEFAZ
- Menu ▸ **Consultar Status da SEFAZ** (Ctrl+U): mostra se o serviço do seu estado está no ar.
- Verde = em operação; vermelho = indisponível (aí pode ser caso de contingência).

# Sintegra
- Geral ▸ **Consultar Sintegra**: abre a consulta pública de contribuintes da sua UF no navegador, para conferir dados/IE de clientes.
! O sistema já abre o site correto conforme a UF da sua empresa."),

        new Artigo("Ferramentas", "Contingência (SVC) — quando usar",
@"Contingência é o ""plano B"" quando a **SEFAZ do seu estado cai**.

# Como funciona
- Menu ▸ **Ativar contingência**: os documentos passam a ser emitidos pela **SEFAZ Virtual de Contingência** (SVC-RS ou SVC-SP).
- A barra inferior fica **vermelha com ""CONTINGÊNCIA""** para você não esquecer.

# Importante
- ! Use **só quando a SEFAZ normal estiver fora**. Assim que normalizar, **desative** a contingência.
- SVC-RS atende a maioria dos estados; SVC-SP alguns. Na dúvida, comece com SVC-RS."),

        // ==================== EMPRESAS E DADOS ====================
        new Artigo("Empresas e dados", "Multi-empresa (para contadores)",
@"Um contador pode gerenciar **vários CNPJs** no mesmo CalvaNor, cada um totalmente isolado.

# Como funciona
- Cada empresa tem **pasta, banco de dados e certificado próprios** — os CT-e de uma nunca se misturam com os de outra.
- Sistema ▸ **Empresas (trocar)** (ou Ctrl+Shift+E): Ativar, Nova empresa, Renomear, Excluir.

# Trocar de empresa
- Ao ativar outra empresa, a tela recarrega com os dados dela. Se for nova, o sistema já abre as Configurações para preencher.

# Excluir com segurança
- O padrão é ""apenas remover da lista"" (mantém os arquivos).
- Para apagar os dados de vez, é preciso **marcar a opção e digitar o nome exato** da empresa — e um **backup automático** é salvo antes. A empresa principal e a ativa não podem ser excluídas.

# Custo por empresa
- O plano cobre um número de empresas; cada empresa **adicional tem um custo** — veja **""Assinatura, empresa extra e renovação""**."),

        new Artigo("Empresas e dados", "Backup e restauração",
@"Seus dados fiscais precisam ser guardados por anos — o backup protege isso.

# Backup automático
- Ligado por padrão: uma vez por dia o sistema salva o banco numa pasta, mantendo os últimos dias (configurável em Configurações ▸ Numeração ▸ Backup automático).

# Backup e restauração manual
- Sistema ▸ **Backup**: gera um .zip com banco + configuração.
- Sistema ▸ **Restaurar Backup**: recupera de um .zip (substitui os dados atuais — reinicie depois).
! Guarde uma cópia dos backups fora do computador (nuvem/pen drive)."),

        new Artigo("Empresas e dados", "Atualização e suporte",
@"# Atualização
- Menu ▸ **Verificar atualização**: checa se há uma versão nova e abre o download.
- O sistema também verifica sozinho ao iniciar.

# Suporte
- Sistema ▸ **Suporte (Fale Conosco)** ou Menu ▸ Suporte: abre o WhatsApp e o site.
- ! Ao chamar o suporte, tenha em mãos o **CNPJ** e, se for erro, o **print/XML** — agiliza muito o atendimento."),

        // ==================== REFERÊNCIA ====================
        new Artigo("Referência", "Atalhos de teclado",
@"# Principais atalhos
- **Ctrl+N** — Novo Conhecimento (CT-e)
- **Ctrl+M** — Manifestos MDF-e
- **Ctrl+G** — GNRE (Guias de Recolhimento)
- **Ctrl+D** — Emitir DACTE do selecionado
- **Ctrl+F** — Focar a busca
- **F5** — Atualizar a lista
- **Ctrl+U** — Consultar Status da SEFAZ
- **Ctrl+Shift+C** — Clientes
- **Ctrl+Shift+V** — Veículos
- **Ctrl+Shift+O** — Motoristas
- **Ctrl+Shift+E** — Trocar empresa
- **Ctrl+Alt+S** — Configurações
- **F1** — Esta Central de Ajuda"),

        new Artigo("Referência", "Glossário fiscal",
@"# Termos que você vai encontrar
- **CT-e** — Conhecimento de Transporte Eletrônico (modelo 57): documenta o serviço de frete.
- **MDF-e** — Manifesto Eletrônico: agrupa os documentos de uma viagem.
- **DACTE / DAMDFE** — as versões em PDF do CT-e / MDF-e.
- **GNRE** — Guia Nacional de Recolhimento de Tributos Estaduais: paga ICMS (ST, DIFAL, FECP) a outro estado.
- **Chave de acesso** — o código de **44 dígitos** que identifica cada documento.
- **Protocolo de autorização** — o número que a SEFAZ devolve quando autoriza.
- **cStat** — código de status da SEFAZ (100 = autorizado; outros indicam rejeição).
- **CFOP** — código que classifica a operação.
- **Tomador** — quem paga o frete.
- **RNTRC** — registro da transportadora na ANTT.
- **SVC** — SEFAZ Virtual de Contingência.
- **CCe** — Carta de Correção Eletrônica."),

        new Artigo("Emissão de CT-e", "Reforma Tributária — IBS/CBS no CT-e",
@"A Reforma Tributária cria o **IBS** (estadual/municipal) e a **CBS** (federal), que na transição convivem com o ICMS.

# Como usar no CalvaNor
- É **opcional** e vem **desligado**. Ligue em Sistema ▸ Configurações ▸ aba **Reforma** (por empresa).
- Defina CST, cClassTrib e as alíquotas — o **contador** informa esses valores.

# Cuidado com o total
- ! Em 2026 (transição), o **valor total do DFe é só o valor da prestação** — o IBS/CBS ainda NÃO soma no total. O sistema já trata isso.

# Por que deixar desligado por padrão
- Enquanto a maioria das transportadoras ainda não recolhe IBS/CBS, ligar sem os dados do contador causaria rejeição. Ligue só quando o contador orientar."),

        new Artigo("Ferramentas", "Importar CT-e e NF-e (XML)",
@"Dá pra aproveitar um XML pronto em vez de digitar tudo.

# Importar NF-e no CT-e
- Na aba **Documentos** do Novo CT-e, use **Importar NF-e (XML/PDF)** — ele lê a chave e os dados da nota que o CT-e vai transportar.

# Importar CT-e (XML)
- No ribbon **Importar CT-e XML**: traz um CT-e já emitido para dentro do sistema (ex.: migrar de outro emissor ou reimportar).

# Por quê
- Menos digitação = menos erro. A chave e os valores vêm direto do documento fiscal."),

        new Artigo("Ferramentas", "Calcular Frete Mínimo (ANTT)",
@"Calcula o **piso mínimo de frete** da tabela da ANTT (Lei 13.703/2018).

# Como usar
- Abra **Calcular Frete Mínimo**.
- Informe o **nº de eixos**, a **distância (km)** e os coeficientes **CCD** (R$/km) e **CC** (carga/descarga).
- Marque **""Apenas o veículo""** quando não há carga/descarga.
- O piso sai na hora: **distância × CCD + CC × nº de operações**.

# Importante
- ! Os coeficientes **mudam a cada resolução da ANTT**. O sistema traz valores de **referência** (carga geral), mas **confira na resolução vigente** antes de usar como piso oficial — o botão ""Ver tabela da ANTT"" abre a busca."),

        new Artigo("Ferramentas", "Distribuição de DF-e (baixar documentos da SEFAZ)",
@"A **Distribuição DFe** busca na SEFAZ os documentos emitidos **contra o seu CNPJ** (CT-e e NF-e que outros emitiram para você).

# Para que serve
- Ficar sabendo dos CT-e/NF-e onde você é destinatário/tomador, sem depender do parceiro te mandar o XML.
- Guardar os XMLs para o contador.

# Como usar
- Abra **Distribuição DFe** e consulte — os documentos vêm por NSU (um contador sequencial da SEFAZ).
- ! Requer **certificado digital** configurado (é ele que autoriza a consulta)."),

        new Artigo("Depois de emitir", "Eventos do CT-e (Desacordo, Comprovante e Insucesso)",
@"Além de cancelamento e CCe, o CT-e tem eventos operacionais.

# Desacordo de serviço
- O **tomador** registra que não concorda com a prestação (valor, serviço não prestado etc.).

# Comprovante de Entrega
- Registra que a carga foi **entregue** (data e responsável) — prova eletrônica da entrega.

# Insucesso de Entrega
- Registra uma **tentativa que não deu certo** (destinatário ausente, recusa etc.).

# Onde
- Botão direito sobre o CT-e ▸ **Eventos (Entrega / Desacordo…)**. Todos exigem o CT-e **autorizado**."),

        // ==================== EMPRESAS E DADOS ====================
        new Artigo("Empresas e dados", "Assinatura, empresa extra e renovação",
@"O CalvaNor tem **7 dias grátis** e depois **assinatura mensal ou anual**.

# Pagamento
- **PIX** (Banco Inter) ou **cartão**, direto no app — a liberação é **automática** assim que o pagamento cai.
- A renovação cai **direto no checkout** (não é uma compra nova): botão **Renovar** na tela de assinatura.

# Empresa extra (cobrança por CNPJ)
- O plano cobre um número de empresas. **Adicionar outra empresa** custa a mais (proporcional aos dias restantes) — o app mostra o valor e gera o PIX.
- ! Se você **apagar** uma empresa, o custo dela **cai na próxima renovação** (você para de pagar pela que não existe mais).

# Trocar de computador
- A licença fica atrelada à máquina. Para mudar de PC, fale com o suporte (transferência)."),

        // ==================== NOVIDADES ====================
        new Artigo("Emissão de CT-e", "Tipo de serviço, natureza da operação e medidas da carga",
@"Na tela **Novo Conhecimento** alguns campos dão mais controle sobre o CT-e.

# Tipo de Serviço
Fica na identificação, logo abaixo do Tomador.
- **Normal** — o caso comum (prestação de transporte direta). É o que está disponível hoje.
! Os tipos **Subcontratação / Redespacho / Redespacho Intermediário / Multimodal** serão liberados em breve (ajuste em andamento na biblioteca fiscal).

# Natureza da Operação
- Por padrão ela é preenchida com a descrição do **CFOP** escolhido.
- Agora o campo é **editável**: se você digitar a sua própria natureza, o sistema para de sobrescrevê-la ao trocar o CFOP.

# Medidas da carga (aba Carga)
- **Tipo de Medida**: escolha PESO BRUTO (padrão), CUBAGEM, QUANTIDADE, VOLUME, etc.
- **2ª medida (opcional)**: informe uma segunda medida (ex.: CUBAGEM em m³ além do peso) preenchendo unidade, tipo e quantidade."),

        new Artigo("MDF-e", "Tipo de carga e pagamento do frete",
@"Na tela **Novo MDF-e** dá para detalhar a carga e o pagamento do frete.

# Tipo de Carga
Na seção **Carga**, escolha: **Carga Geral** (padrão), Granel Sólido, Granel Líquido, Frigorificada, Conteinerizada ou Neogranel.

# Pagamento do frete
Botão **""Pagamento do frete""** no rodapé. Abre uma janela onde você define:
- **Valor do contrato** (sugere o valor da carga).
- **À vista** ou **A prazo**.
- **Chave PIX** — deixe em branco para usar o CNPJ/CPF do recebedor como chave.
- **A prazo**: informe a **quantidade de parcelas** e o **1º vencimento** — o sistema divide em parcelas iguais, mensais.
! Em branco, o sistema usa o padrão: à vista, valor = valor da carga, chave = CNPJ do emitente."),

        new Artigo("GNRE", "Período de apuração, parcela e IE do destinatário",
@"Dependendo da **receita** escolhida, a GNRE pede campos extras — eles aparecem sozinhos no formulário.

# Período de apuração e parcela
- **Período de apuração**: para receitas por apuração (ST/DIFAL/FECP por apuração), escolha o período na lista (mensal, quinzena, decêndio…).
- **Parcela**: nº da parcela, quando for um recolhimento parcelado.

# IE do destinatário
- Campo **IE destinatário**, ao lado do município do destinatário. Preencha quando a UF favorecida exigir a Inscrição Estadual de quem recebe.

! Esses campos só aparecem quando a receita selecionada realmente os exige (a configuração vem da própria SEFAZ).")
    };
}
