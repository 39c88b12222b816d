/*
 * Holds every input needed to issue one CT-e: identification, route municipalities, value
 * components, cargo measures, invoice and installments, transported document keys, ICMS data and
 * participants. Defaults give series 1, CFOP 5353, ICMS CST 90, Simples Nacional on and gross
 * weight in KG. MedidaCarga, ComponenteValor and Duplicata are the item types of its lists. Values
 * are only stored, and nothing here checks them against each other.
 */
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Fiscal;

public sealed class CteEmissao
{
    public int Numero { get; set; }
    public int TipoServico { get; set; }
    public int Serie { get; set; } = 1;
    public string NaturezaOperacao { get; set; } = "Prestacao de servico de transporte";
    /// <summary>
    /// This is read when the object is created, in local time, not when the CT-e is sent.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public string Cfop { get; set; } = "5353";

    /// <summary>
    /// Kept as a plain int, and nothing here limits its range.
    /// </summary>
    public int Tomador { get; set; } = 3;

    // Origem / destino
    public string CodMunEnv { get; set; } = "";
    public string MunEnv { get; set; } = "";
    public string UfEnv { get; set; } = "";
    public string CodMunIni { get; set; } = "";
    public string MunIni { get; set; } = "";
    public string UfIni { get; set; } = "";
    public string CodMunFim { get; set; } = "";
    public string MunFim { get; set; } = "";
    public string UfFim { get; set; } = "";

    // Valores
    public decimal ValorTotalPrestacao { get; set; }
    /// <summary>
    /// The lists start empty so items can be added at once, but a setter can still replace them
    /// with null.
    /// </summary>
    public List<ComponenteValor> Componentes { get; set; } = new();
    public decimal ValorReceber { get; set; }

    // Carga
    public decimal ValorCarga { get; set; }
    public string ProdutoPredominante { get; set; } = "";
    public string OutrasCaracteristicasCarga { get; set; } = "";
    public string UnidadeMedida { get; set; } = "KG";
    public string TipoMedida { get; set; } = "PESO BRUTO";
    public decimal PesoKg { get; set; }
    public List<MedidaCarga> MedidasExtras { get; set; } = new();

    // Pagamento / fatura
    public string FormaPagamento { get; set; } = "A Pagar";
    public string FaturaNumero { get; set; } = "";
    public decimal FaturaValorOriginal { get; set; }
    public decimal FaturaDesconto { get; set; }
    /// <summary>
    /// Not derived: 100 original minus 10 discount gives 90 only if the caller stores 90 here.
    /// </summary>
    public decimal FaturaLiquido { get; set; }
    public List<Duplicata> Duplicatas { get; set; } = new();

    // Documentos transportados
    public List<string> ChavesNFe { get; set; } = new();
    public List<DocRef> Documentos { get; set; } = new();

    // Tipo do CT-e e operações especiais
    public int TipoCte { get; set; } = 0;
    /// <summary>
    /// Not nullable, so it stays DateTime.MinValue when unset, unlike the nullable PrevisaoEntrega.
    /// </summary>
    public DateTime DataReferenciada { get; set; }
    public bool AlteraTomador { get; set; }

    // ICMS
    public string IcmsCst { get; set; } = "90";
    public decimal IcmsBaseCalculo { get; set; }
    public decimal IcmsAliquota { get; set; }
    public decimal IcmsValor { get; set; }
    public decimal IcmsReducaoBase { get; set; }
    /// <summary>
    /// Independent of IcmsCst, so both defaults apply unless the caller changes them.
    /// </summary>
    public bool SimplesNacional { get; set; } = true;

    public string Rntrc { get; set; } = "";
    public bool Globalizado { get; set; }

    /// <summary>
    /// Participants stay null until assigned.
    /// </summary>
    public CalvaNor.Core.Models.Cliente? Remetente { get; set; }
    public CalvaNor.Core.Models.Cliente? Destinatario { get; set; }

    // Outros participantes
    public CalvaNor.Core.Models.Cliente? TomadorOutros { get; set; }
    public CalvaNor.Core.Models.Cliente? Expedidor { get; set; }
    public CalvaNor.Core.Models.Cliente? Recebedor { get; set; }

    // Entrega
    public DateTime? PrevisaoEntrega { get; set; }

    public string Observacoes { get; set; } = "";

    /// <summary>
    /// These keys default to an empty string, not null.
    /// </summary>
    public string ChaveReferenciada { get; set; } = "";
    public string ChaveAnulacao { get; set; } = "";
}

public sealed class MedidaCarga
{
    public decimal Quantidade { get; set; }
    public string Unidade { get; set; } = "KG";
    public string TipoMedida { get; set; } = "PESO BRUTO";

    /// <summary>
    /// Keeps the KG and PESO BRUTO defaults, while the other constructor replaces all three values.
    /// </summary>
    public MedidaCarga() { }

    public MedidaCarga(string unidade, string tipoMedida, decimal quantidade)
    {
        Unidade = unidade;
        TipoMedida = tipoMedida;
        Quantidade = quantidade;
    }
}

public sealed class ComponenteValor
{
    public decimal Valor { get; set; }
    public string Nome { get; set; } = "";

    public ComponenteValor() { }

    public ComponenteValor(string nome, decimal valor)
    {
        Nome = nome;
        Valor = valor;
    }
}

public sealed class Duplicata
{
    public decimal Valor { get; set; }
    public string Numero { get; set; } = "";
    /// <summary>
    /// DateTime.Today gives midnight of the day the object is created.
    /// </summary>
    public DateTime Vencimento { get; set; } = DateTime.Today;

    public Duplicata() { }

    /// <summary>
    /// The arguments come as number, due date, value, which is not the order the properties are
    /// declared in.
    /// </summary>
    public Duplicata(string numero, DateTime vencimento, decimal valor)
    {
        Numero = numero;
        Vencimento = vencimento;
        Valor = valor;
    }
}
