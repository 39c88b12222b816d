namespace CalvaNor.Core.Fiscal;

/// <summary>Pessoa (emitente, tomador etc.) exibida no DACTE.</summary>
public sealed class DactePessoa
{
    public string Nome { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string Documento { get; set; } = "";
    public string Ie { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Fone { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>
    /// A party counts as filled only when it has a name; the other fields alone do not make it
    /// printable.
    /// </summary>
    public bool Preenchido => !string.IsNullOrWhiteSpace(Nome);

    /// <summary>Linha composta "Município/UF — CEP 00000-000" (partes com dado apenas).</summary>
    public string CidadeUfCep
    {
        get
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Municipio))
                partes.Add(Municipio + (string.IsNullOrWhiteSpace(Uf) ? "" : "/" + Uf));
            if (!string.IsNullOrWhiteSpace(Cep))
                partes.Add("CEP " + Cep);
            // Empty parts are skipped, so with only a CEP the result is just "CEP ..." with no
            // separator.
            return string.Join("  —  ", partes);
        }
    }
}

/// <summary>Uma linha do quadro "Componentes do valor da prestação do serviço".</summary>
public sealed class DacteComponente
{
    public string Nome = "";
    public decimal Valor;
}

/// <summary>Um par do quadro "Quantidades totais da carga" (ex.: Tipo="PESO BRUTO", Quantidade=..., Unidade="KG").</summary>
public sealed class DacteQuantidade
{
    public string Tipo = "";
    public decimal Quantidade;
    public string Unidade = "";
}
