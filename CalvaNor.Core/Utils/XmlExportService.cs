/*
 * Writes the stored CT-e and MDF-e XMLs into "CTe" and "MDFe" subfolders of the given folder,
 * creating the folders as needed. It returns the number of files written. Each listed record is
 * loaded in full to read its XML.
 */
using CalvaNor.Core.Data;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Utils;

/// <summary>Exporta XMLs autorizados para uma pasta (--exportar-xml).</summary>
public static class XmlExportService
{
    public static int ExportarTodos(string pasta)
    {
        Directory.CreateDirectory(pasta);
        int n = 0;

        string pCte = Path.Combine(pasta, "CTe");
        Directory.CreateDirectory(pCte);
        foreach (var c in new CteRepositorio().Listar(null))
        {
            var comp = new CteRepositorio().ObterCompleto(c.Id);
            // Uses the authorized XML and falls back to the signed one; a record with neither is
            // skipped and not counted.
            string? xml = !string.IsNullOrWhiteSpace(comp?.XmlAutorizado) ? comp?.XmlAutorizado : comp?.XmlAssinado;
            if (string.IsNullOrWhiteSpace(xml)) continue;
            // Without a key, Numero 15 and Serie 1 give "CTe-15-1-cte.xml"; File.WriteAllText
            // overwrites an existing file with the same name.
            string nome = (string.IsNullOrWhiteSpace(c.Chave) ? $"CTe-{c.Numero}-{c.Serie}" : c.Chave) + "-cte.xml";
            File.WriteAllText(Path.Combine(pCte, nome), xml);
            n++;
        }

        string pMdfe = Path.Combine(pasta, "MDFe");
        Directory.CreateDirectory(pMdfe);
        var mr = new MdfeRepositorio();
        foreach (var m in mr.Listar(null))
        {
            var comp = mr.ObterCompleto(m.Id);
            string? xml = !string.IsNullOrWhiteSpace(comp?.XmlAutorizado) ? comp?.XmlAutorizado : comp?.XmlAssinado;
            if (string.IsNullOrWhiteSpace(xml)) continue;
            string nome = (string.IsNullOrWhiteSpace(m.Chave) ? $"MDFe-{m.Numero}-{m.Serie}" : m.Chave) + "-mdfe.xml";
            File.WriteAllText(Path.Combine(pMdfe, nome), xml);
            n++;
        }
        // The count covers files from both loops.
        return n;
    }
}
