/*
 * Holds a vehicle record plus the tpRod and tpCar code tables. The two description properties turn
 * the stored codes into labels by looking them up in those tables.
 */
namespace CalvaNor.Core.Models;

/// <summary>Veículo do cadastro (tabela Veiculos): tração ou reboque do MDF-e.</summary>
public sealed class Veiculo
{
    public int Id { get; set; }
    public string Placa { get; set; } = "";
    public string Renavam { get; set; } = "";
    public string Uf { get; set; } = "";
    public int Tara { get; set; }           // kg
    public int CapacidadeKg { get; set; }
    public int CapacidadeM3 { get; set; }
    /// <summary>
    /// These defaults are keys of the Rodados and Carrocerias tables, so a new vehicle shows
    /// "Truck" and "Não aplicável".
    /// </summary>
    public string TipoRodado { get; set; } = "01";
    public string TipoCarroceria { get; set; } = "00";
    public int TipoProprietario { get; set; } = -1;   // -1 próprio; 0 TAC agregado; 1 TAC independente; 2 outros
    public string Rntrc { get; set; } = "";
    public string Descricao { get; set; } = "";

    /// <summary>Códigos tpRod do MDF-e (01..06).</summary>
    public static readonly IReadOnlyDictionary<string, string> Rodados = new Dictionary<string, string>
    {
        ["01"] = "Truck", ["02"] = "Toco", ["03"] = "Cavalo Mecânico",
        ["04"] = "VAN", ["05"] = "Utilitário", ["06"] = "Outros",
    };

    /// <summary>Códigos tpCar do MDF-e (00..05).</summary>
    public static readonly IReadOnlyDictionary<string, string> Carrocerias = new Dictionary<string, string>
    {
        ["00"] = "Não aplicável", ["01"] = "Aberta", ["02"] = "Fechada/Baú",
        ["03"] = "Granelera", ["04"] = "Porta Container", ["05"] = "Sider",
    };

    /// <summary>
    /// "03" becomes "Cavalo Mecânico". A code not in the table, such as "07", is shown as it is,
    /// and null gives "".
    /// </summary>
    public string TipoRodadoDescricao => Rodados.TryGetValue(TipoRodado ?? "", out var d) ? d : TipoRodado ?? "";
    /// <summary>
    /// This works the same way with Carrocerias: "02" becomes "Fechada/Baú", and an unknown code is
    /// returned as it is.
    /// </summary>
    public string TipoCarroceriaDescricao => Carrocerias.TryGetValue(TipoCarroceria ?? "", out var d) ? d : TipoCarroceria ?? "";
}
