using System.IO.Compression;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using CalvaNor.Core.Models;
using CalvaNor.Core.Utils;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;

namespace CalvaNor.Core.Fiscal;

public sealed record NfeDados(string Chave, decimal Valor, decimal Peso, string Ncm = "", string Produto = "");

// TomadorEhRemetente/TomadorEhDestinatario são computados a partir de ModFrete: 0 = Por conta do
// Emitente (REMETENTE é o tomador), 1 = Por conta do Destinatário (DESTINATÁRIO é o tomador).
public sealed record DanfeDados(
    string Chave = "", decimal Valor = 0, decimal Peso = 0,
    string Ncm = "", string Produto = "",
    string EmitCnpj = "", string EmitNome = "",
    string DestCnpj = "", string DestNome = "",
    int ModFrete = -1)
{
    public bool TomadorEhRemetente    => ModFrete == 0;
    public bool TomadorEhDestinatario => ModFrete == 1;
}
