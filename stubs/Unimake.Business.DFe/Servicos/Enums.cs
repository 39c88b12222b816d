// Substituto de Unimake.Business.DFe (stubs/): os enums que o CalvaNor usa, com os códigos
// dos leiautes públicos (CT-e 4.00, MDF-e 3.00, GNRE 2.00) como texto no XML e como valor (ou a posição
// na lista, onde o CalvaNor converte a posição direto para o enum).
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Servicos;

public enum CRT
{
    [XmlEnum("1")] SimplesNacional = 1,
    [XmlEnum("2")] SimplesNacionalExcessoSublimite = 2,
    [XmlEnum("3")] RegimeNormal = 3,
    [XmlEnum("4")] SimplesNacionalMEI = 4,
}

public enum CategoriaCombinacaoVeicular
{
    [XmlEnum("02")] VeiculoComercial2Eixos = 2,
    [XmlEnum("04")] VeiculoComercial3Eixos = 4,
    [XmlEnum("06")] VeiculoComercial4Eixos = 6,
    [XmlEnum("07")] VeiculoComercial5Eixos = 7,
    [XmlEnum("08")] VeiculoComercial6Eixos = 8,
    [XmlEnum("10")] VeiculoComercial7Eixos = 10,
    [XmlEnum("11")] VeiculoComercial8Eixos = 11,
    [XmlEnum("12")] VeiculoComercial9Eixos = 12,
    [XmlEnum("13")] VeiculoComercial10Eixos = 13,
    [XmlEnum("14")] VeiculoComercialAcima10Eixos = 14,
}

public enum CodigoUnidadeMedidaCTe
{
    [XmlEnum("00")] M3 = 0,
    [XmlEnum("01")] KG = 1,
    [XmlEnum("02")] TON = 2,
    [XmlEnum("03")] Unidade = 3,
    [XmlEnum("04")] Litros = 4,
    [XmlEnum("05")] MMBTU = 5,
}

public enum CodigoUnidadeMedidaMDFe
{
    [XmlEnum("01")] KG = 1,
    [XmlEnum("02")] TON = 2,
}

public enum FormatoImpressaoDACTE
{
    [XmlEnum("1")] NormalRetrato = 1,
    [XmlEnum("2")] NormalPaisagem = 2,
}

public enum IndicadorIEDestinatario
{
    [XmlEnum("1")] ContribuinteICMS = 1,
    [XmlEnum("2")] ContribuinteIsento = 2,
    [XmlEnum("9")] NaoContribuinte = 9,
}

public enum IndicadorPagamento
{
    [XmlEnum("0")] PagamentoVista = 0,
    [XmlEnum("1")] PagamentoPrazo = 1,
}

public enum Meses
{
    [XmlEnum("01")] Janeiro = 1,
    [XmlEnum("02")] Fevereiro = 2,
    [XmlEnum("03")] Marco = 3,
    [XmlEnum("04")] Abril = 4,
    [XmlEnum("05")] Maio = 5,
    [XmlEnum("06")] Junho = 6,
    [XmlEnum("07")] Julho = 7,
    [XmlEnum("08")] Agosto = 8,
    [XmlEnum("09")] Setembro = 9,
    [XmlEnum("10")] Outubro = 10,
    [XmlEnum("11")] Novembro = 11,
    [XmlEnum("12")] Dezembro = 12,
}

/// <summary>
/// This stub has only the road modal. The CT-e layout and the library's enum also have members for
/// the other modal codes (02 to 06), so XmlSerializer can neither write nor read a document with
/// one of them here.
/// </summary>
public enum ModalidadeTransporteCTe
{
    [XmlEnum("01")] Rodoviario = 1,
}

public enum ModalidadeTransporteMDFe
{
    [XmlEnum("1")] Rodoviario = 1,
}

/// <summary>
/// The library's ModeloDFe also has the NF-e (55) and NFC-e (65) models, which this stub lacks.
/// </summary>
public enum ModeloDFe
{
    [XmlEnum("57")] CTe = 57,
    [XmlEnum("58")] MDFe = 58,
    [XmlEnum("67")] CTeOS = 67,
}

public enum ModeloNF
{
    [XmlEnum("01")] ModeloNF1 = 1,
    [XmlEnum("04")] ModeloNF4 = 4,
}

/// <summary>
/// This stub has only code 0. The library's enum also has members for codes 1 to 3, the other
/// emission processes.
/// </summary>
public enum ProcessoEmissao
{
    [XmlEnum("0")] AplicativoContribuinte = 0,
}

public enum ResponsavelSeguroMDFe
{
    [XmlEnum("1")] EmitenteMDFe = 1,
    [XmlEnum("2")] ContratanteServicoTransporte = 2,
}

public enum SimNao
{
    [XmlEnum("0")] Nao = 0,
    [XmlEnum("1")] Sim = 1,
}

public enum SimNaoLetra
{
    [XmlEnum("N")] Nao = 0,
    [XmlEnum("S")] Sim = 1,
}

public enum SituacaoGuiaGNRE
{
    [XmlEnum("0")] Autorizada = 0,
    [XmlEnum("1")] InvalidadaPortal = 1,
    [XmlEnum("2")] InvalidadaUF = 2,
}

public enum TipoAmbiente
{
    [XmlEnum("1")] Producao = 1,
    [XmlEnum("2")] Homologacao = 2,
}

public enum TipoCTe
{
    [XmlEnum("0")] Normal = 0,
    [XmlEnum("1")] Complementar = 1,
    [XmlEnum("3")] Substituto = 3,
}

public enum TipoCargaMDFe
{
    [XmlEnum("01")] GranelSolido = 1,
    [XmlEnum("02")] GranelLiquido = 2,
    [XmlEnum("03")] Frigorificada = 3,
    [XmlEnum("04")] Conteinerizada = 4,
    [XmlEnum("05")] CargaGeral = 5,
    [XmlEnum("06")] Neogranel = 6,
}

public enum TipoCarroceriaMDFe
{
    [XmlEnum("00")] NaoAplicavel = 0,
    [XmlEnum("01")] Aberta = 1,
    [XmlEnum("02")] FechadaBau = 2,
    [XmlEnum("03")] Granelera = 3,
    [XmlEnum("04")] PortaContainer = 4,
    [XmlEnum("05")] Sider = 5,
}

public enum TipoComponenteMDFe
{
    [XmlEnum("01")] ValePedagio = 1,
    [XmlEnum("02")] ImpostosTaxasContribuicoes = 2,
    [XmlEnum("03")] DespesasBancarias = 3,
    [XmlEnum("04")] ValorFrete = 4,
    [XmlEnum("99")] Outros = 99,
}

public enum TipoDFe
{
    [XmlEnum("0")] CTe = 0,
    [XmlEnum("1")] CTeOS = 1,
    [XmlEnum("2")] MDFe = 2,
    [XmlEnum("3")] GNRE = 3,
}

// O CalvaNor guarda a posição na lista (0-4) e converte direto para este enum (CteEmissaoService).
public enum TipoDocumentoOriginarioCTe
{
    [XmlEnum("00")] Declaracao = 0,
    [XmlEnum("10")] Dutoviario = 1,
    [XmlEnum("59")] CFeSAT = 2,
    [XmlEnum("65")] NFCe = 3,
    [XmlEnum("99")] Outros = 4,
}

// O CalvaNor guarda a posição na lista de DocumentoReferenciadoForm (0-6) e converte direto para este enum.
public enum TipoDocumentoTransporteAnteriorCTe
{
    [XmlEnum("07")] ATRE = 0,
    [XmlEnum("08")] DTA = 1,
    [XmlEnum("09")] ConhecimentoAereoInternacional = 2,
    [XmlEnum("10")] ConhecimentoCartaPorteInternacional = 3,
    [XmlEnum("11")] ConhecimentoAvulso = 4,
    [XmlEnum("12")] TIF = 5,
    [XmlEnum("13")] BL = 6,
}

public enum TipoEmissao
{
    [XmlEnum("1")] Normal = 1,
    [XmlEnum("2")] ContingenciaFSIA = 2,
    [XmlEnum("4")] ContingenciaEPEC = 4,
    [XmlEnum("5")] ContingenciaFSDA = 5,
    [XmlEnum("7")] ContingenciaSVCRS = 7,
    [XmlEnum("8")] ContingenciaSVCSP = 8,
}

public enum TipoEmitenteMDFe
{
    [XmlEnum("1")] PrestadorServicoTransporte = 1,
    [XmlEnum("2")] TransportadorCargaPropria = 2,
}

public enum TipoFretamentoCTeOS
{
    [XmlEnum("1")] Eventual = 1,
    [XmlEnum("2")] Continuo = 2,
}

public enum TipoGuiaGNRE
{
    [XmlEnum("0")] Simples = 0,
    [XmlEnum("1")] MultiplosDocumentosOrigem = 1,
    [XmlEnum("2")] MultiplasReceitas = 2,
}

/// <summary>
/// This stub has only "no set time" (0). The CT-e layout and the library also have codes 1 to 4 for
/// the other delivery-time kinds.
/// </summary>
public enum TipoHoraEntregaCTe
{
    [XmlEnum("0")] Sem = 0,
}

/// <summary>
/// This stub has only "on the date" (1). The CT-e layout and the library also have code 0 and codes
/// 2 to 4 for the other delivery-period kinds.
/// </summary>
public enum TipoPeriodoEntregaCTe
{
    [XmlEnum("1")] NaData = 1,
}

public enum TipoRodado
{
    [XmlEnum("01")] Truck = 1,
    [XmlEnum("02")] Toco = 2,
    [XmlEnum("03")] CavaloMecanico = 3,
    [XmlEnum("04")] VAN = 4,
    [XmlEnum("05")] Utilitario = 5,
    [XmlEnum("06")] Outros = 6,
}

public enum TipoServicoCTe
{
    [XmlEnum("0")] Normal = 0,
    [XmlEnum("1")] Subcontratacao = 1,
    [XmlEnum("2")] Redespacho = 2,
    [XmlEnum("3")] RedespachoIntermediario = 3,
    [XmlEnum("4")] ServicoVinculadoMultimodal = 4,
}

public enum TipoServicoCTeOS
{
    [XmlEnum("6")] TransportePessoas = 6,
    [XmlEnum("7")] TransporteValores = 7,
    [XmlEnum("8")] ExcessoBagagem = 8,
}

public enum TipoTransportadorMDFe
{
    [XmlEnum("1")] ETC = 1,
    [XmlEnum("2")] TAC = 2,
    [XmlEnum("3")] CTC = 3,
}

public enum TipoValePedagio
{
    [XmlEnum("01")] Tag = 1,
    [XmlEnum("02")] Cupom = 2,
    [XmlEnum("03")] Cartao = 3,
    [XmlEnum("04")] LeituraPlaca = 4,
}

public enum TomadorServicoCTe
{
    [XmlEnum("0")] Remetente = 0,
    [XmlEnum("1")] Expedidor = 1,
    [XmlEnum("2")] Recebedor = 2,
    [XmlEnum("3")] Destinatario = 3,
    [XmlEnum("4")] Outros = 4,
}

public enum UFBrasil
{
    [XmlEnum("11")] RO = 11,
    [XmlEnum("12")] AC = 12,
    [XmlEnum("13")] AM = 13,
    [XmlEnum("14")] RR = 14,
    [XmlEnum("15")] PA = 15,
    [XmlEnum("16")] AP = 16,
    [XmlEnum("17")] TO = 17,
    [XmlEnum("21")] MA = 21,
    [XmlEnum("22")] PI = 22,
    [XmlEnum("23")] CE = 23,
    [XmlEnum("24")] RN = 24,
    [XmlEnum("25")] PB = 25,
    [XmlEnum("26")] PE = 26,
    [XmlEnum("27")] AL = 27,
    [XmlEnum("28")] SE = 28,
    [XmlEnum("29")] BA = 29,
    [XmlEnum("31")] MG = 31,
    [XmlEnum("32")] ES = 32,
    [XmlEnum("33")] RJ = 33,
    [XmlEnum("35")] SP = 35,
    [XmlEnum("41")] PR = 41,
    [XmlEnum("42")] SC = 42,
    [XmlEnum("43")] RS = 43,
    [XmlEnum("50")] MS = 50,
    [XmlEnum("51")] MT = 51,
    [XmlEnum("52")] GO = 52,
    [XmlEnum("53")] DF = 53,
    [XmlEnum("91")] AN = 91,
    [XmlEnum("99")] EX = 99,
}
