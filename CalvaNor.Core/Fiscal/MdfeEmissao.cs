using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;

namespace CalvaNor.Core.Fiscal
{
/// <summary>
/// Parâmetros de uma emissão de MDF-e: veículo/condutor/descarregamentos opcionais,
/// contratante, CT-es vinculados e destino do veículo vazio. Não emite nada sozinho.
/// </summary>
public sealed class MdfeEmissao
{
    public int Serie { get; set; } = 1;
    public int Numero { get; set; }
    /// <summary>
    /// Both dates default to when the object is created, not when the manifest is sent.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public DateTime DataInicioViagem { get; set; } = DateTime.Now;
    public int TipoEmitente { get; set; } = 1;
    public int? TipoTransportador { get; set; }
    public string UfIni { get; set; } = "";
    public string UfFim { get; set; } = "";
    public List<string> Percurso { get; set; } = new();
    public Veiculo? Veiculo { get; set; }
    public List<Veiculo> Reboques { get; set; } = new();
    public Motorista? Condutor { get; set; }
    public List<string> Lacres { get; set; } = new();
    public decimal ValorCarga { get; set; }
    public string Rntrc { get; set; } = "";
    public string Ciot { get; set; } = "";
    public string DocRespCiot { get; set; } = "";    // CPF/CNPJ do responsável pelo CIOT
    public string ValePedForn { get; set; } = "";    // CNPJ da empresa fornecedora do vale-pedágio
    public string ValePedComprovante { get; set; } = ""; // comprovante de compra do vale-pedágio
    public int ValePedTipo { get; set; } = 1;
    public string NomeContratante { get; set; } = "";
    public string DocContratante { get; set; } = "";
    public List<string> ChavesCte { get; set; } = new();
    public List<string> ChavesNfe { get; set; } = new();
    public string CodMunCarrega { get; set; } = "";
    public string MunCarrega { get; set; } = "";
    public string CodMunDescarga { get; set; } = "";
    public string MunDescarga { get; set; } = "";
    public string CepCarrega { get; set; } = "";
    public string CepDescarga { get; set; } = "";
    public int RespSeguro { get; set; } = 1;
    public string NomeSeguradora { get; set; } = "";
    public string CnpjSeguradora { get; set; } = "";
    public string NumeroApolice { get; set; } = "";
    public string NumeroAverbacao { get; set; } = "";
    public string ProdutoPredominante { get; set; } = "";
    /// <summary>NCM do produto predominante.</summary>
    public string NcmProduto { get; set; } = "";
    /// <summary>
    /// Only the default value 5 is set here; the meaning of the code is not defined in this file.
    /// </summary>
    public int TipoCarga { get; set; } = 5;
    /// <summary>Unidade de medida do peso bruto (KG ou TON).</summary>
    public string Unidade { get; set; } = "KG";
    /// <summary>
    /// Holds the gross weight in the unit given by Unidade, despite the Kg in its name.
    /// </summary>
    public decimal PesoKg { get; set; }
    public decimal ValorContrato { get; set; }
    /// <summary>Forma de pagamento do contrato (IndPag): 0=Pagamento à vista; 1=Pagamento à prazo.</summary>
    public int IndPagamento { get; set; }
    public string ChavePix { get; set; } = "";
    /// <summary>
    /// Instalments are listed separately from ValorContrato, and nothing in this class checks that
    /// they add up to it.
    /// </summary>
    public List<ParcelaFrete> Parcelas { get; set; } = new();
    public decimal ValePedValor { get; set; }
    public int CategCombVeic { get; set; }
    public string PrestadorNome { get; set; } = "";
    public string PrestadorCpf { get; set; } = "";
}
}
