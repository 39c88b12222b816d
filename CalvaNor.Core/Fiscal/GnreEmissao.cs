using System;
using System.Collections.Generic;

namespace CalvaNor.Core.Fiscal
{
    /// <summary>Resultado do envio/consulta de uma GNRE.</summary>
    public sealed record GnreResultado(
        bool Autorizada,
        bool LoteRecebido,
        bool EmProcessamento,
        string Situacao,
        string Motivo,
        string Recibo,
        string NumeroControle,
        string LinhaDigitavel,
        string CodigoBarras,
        string QrCode,
        string PdfBase64,
        string XmlEnviado,
        string XmlRetorno);

    /// <summary>Dados necessários para emitir UMA guia GNRE, vindos do CT‑e autorizado.</summary>
    public sealed class GnreEmissao
    {
        /// <summary>
        /// Holds no default, so it stays 0 unless the caller sets it.
        /// </summary>
        public int TipoGuia { get; set; }

        /// <summary>UF favorecida da guia (para onde o imposto vai), ex.: "SP", "SC".</summary>
        public string UfFavorecida { get; set; } = "";

        // ---- emitente do CT‑e = contribuinte emitente da GNRE
        public string EmitCnpj { get; set; } = "";
        /// <summary>
        /// Emitter CNPJ and CPF are separate fields; both default to empty and nothing here
        /// enforces that only one is filled.
        /// </summary>
        public string EmitCpf { get; set; } = "";
        public string EmitIe { get; set; } = "";
        public string EmitRazao { get; set; } = "";
        public string EmitEndereco { get; set; } = "";
        public string EmitMunicipio { get; set; } = "";
        public string EmitUf { get; set; } = "";
        public string EmitCep { get; set; } = "";
        public string EmitTelefone { get; set; } = "";

        /// <summary>
        /// Evaluated at construction, so a long-lived instance keeps the date it was created.
        /// </summary>
        public DateTime DataPagamento { get; set; } = DateTime.Today;

        public List<GnreItemEmissao> Itens { get; set; } = new();

        // ---- referências de volta ao CT‑e
        public string CteChave { get; set; } = "";
    }

    /// <summary>Um item (linha) da guia: uma receita + valores + campos dinâmicos exigidos pela UF.</summary>
    public sealed class GnreItemEmissao
    {
        public int? Periodo { get; set; }
        public int? Mes { get; set; }

        // ---- valores
        public decimal ValorPrincipal { get; set; }
        public decimal ValorMulta { get; set; }
        public decimal ValorJuros { get; set; }
        public decimal ValorAtualizacao { get; set; }
        public decimal ValorFecp { get; set; }
        /// <summary>
        /// Computed on every read and never stored; e.g. 100 principal + 2 fine + 1 interest + 0
        /// update + 2 FECP = 105.
        /// </summary>
        public decimal Total => ValorPrincipal + ValorMulta + ValorJuros + ValorAtualizacao + ValorFecp;

        // ---- receita e campos dinâmicos (conforme GnreConfigUf da UF favorecida)
        public string Receita { get; set; } = "";
        /// <summary>
        /// Filled only when the matching Exige* flag in GnreReceitaConfig for the favored UF asks
        /// for it; otherwise left empty.
        /// </summary>
        public string DetalhamentoReceita { get; set; } = "";
        public string Produto { get; set; } = "";
        public string DocOrigemTipo { get; set; } = "";
        public string DocOrigemValor { get; set; } = "";
        public string Ano { get; set; } = "";
        public string Parcela { get; set; } = "";
        /// <summary>
        /// Like DataPagamento, defaults to the creation date, not the due date.
        /// </summary>
        public DateTime DataVencimento { get; set; } = DateTime.Today;

        // ---- contribuinte destinatário
        public string DestCnpj { get; set; } = "";
        public string DestCpf { get; set; } = "";
        public string DestIe { get; set; } = "";
        public string DestRazao { get; set; } = "";
        public string DestMunicipio { get; set; } = "";

        public string Convenio { get; set; } = "";

        /// <summary>Campos adicionais do webservice, identificados pelo código oficial devolvido no ConfigUF.</summary>
        public List<GnreCampoExtra> CamposExtras { get; set; } = new();
    }

    /// <summary>Campo adicional exigido por UF — preenchido dinamicamente mapeando pelo código.</summary>
    public sealed class GnreCampoExtra
    {
        /// <summary>
        /// Must match GnreCampoAdicional.Codigo from the UF config. A code that failed to parse
        /// there is 0.
        /// </summary>
        public int Codigo { get; set; }
        /// <summary>Valor do campo em formato texto.</summary>
        public string Valor { get; set; } = "";
    }
}
