// Substituto de Unimake.Business.DFe (stubs/): serialização dos objetos dos leiautes em XML (e de volta),
// a chave de acesso de 44 dígitos e o documento "proc" (documento assinado + protocolo).
// Os objetos usam os atributos de System.Xml.Serialization ([XmlRoot], [XmlElement], [XmlAttribute],
// [XmlEnum], [XmlText], [XmlIgnore]); nulo e "" não saem no XML; double sai com duas casas (ou [Formato]),
// enum com o texto do [XmlEnum] (ou, com [Formato("G")], o nome: a sigla da UF),
// DateTime como data (yyyy-MM-dd) e DateTimeOffset como data e hora com fuso.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Utility;

/// <summary>Formato de um número ou data no XML (ex.: "0.0000", "yyyy-MM-ddTHH:mm:ss").</summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class FormatoAttribute(string formato) : Attribute
{
    public string Formato { get; } = formato;
}

public static class XMLUtility
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static XmlDocument Serializar<T>(T objeto, XmlSerializerNamespaces? namespaces = null)
    {
        var tipo = objeto!.GetType();
        var raiz = tipo.GetCustomAttribute<XmlRootAttribute>();
        var doc = new XmlDocument();
        var el = doc.CreateElement(raiz?.ElementName ?? tipo.Name, raiz?.Namespace ?? "");
        doc.AppendChild(el);
        Escrever(el, objeto);
        return doc;
    }

    /// <summary>Lê o XML de volta para um objeto (o elemento raiz é o do próprio objeto).</summary>
    public static T Deserializar<T>(XmlNode raiz) where T : new() => (T)Ler(typeof(T), (XmlElement)(raiz is XmlDocument d ? d.DocumentElement! : raiz));

    public static T Deserializar<T>(string xml) where T : new()
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return Deserializar<T>(doc);
    }

    private static IEnumerable<PropertyInfo> Propriedades(Type t) =>
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
         .Where(p => p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(XmlIgnoreAttribute)))
         .OrderBy(p => Profundidade(p.DeclaringType!)).ThenBy(p => p.MetadataToken);

    private static int Profundidade(Type t) { int n = 0; while (t.BaseType != null) { n++; t = t.BaseType; } return n; }

    private static string Nome(PropertyInfo p) =>
        p.GetCustomAttribute<XmlElementAttribute>()?.ElementName is { Length: > 0 } n ? n
        : p.GetCustomAttribute<XmlAttributeAttribute>()?.AttributeName is { Length: > 0 } a ? a
        : char.ToLowerInvariant(p.Name[0]) + p.Name[1..];

    private static void Escrever(XmlElement el, object obj)
    {
        var doc = el.OwnerDocument;
        foreach (var p in Propriedades(obj.GetType()))
        {
            var v = p.GetValue(obj);
            if (v == null || v is "") continue;
            if (p.IsDefined(typeof(XmlAttributeAttribute))) { el.SetAttribute(Nome(p), Texto(v, p)); continue; }
            if (p.IsDefined(typeof(XmlTextAttribute))) { el.AppendChild(doc.CreateTextNode(Texto(v, p))); continue; }
            var itens = v is IList lista ? lista.Cast<object>() : new[] { v };
            foreach (var item in itens)
            {
                if (item == null || item is "") continue;
                var filho = (XmlElement)el.AppendChild(doc.CreateElement(Nome(p), el.NamespaceURI));
                if (Simples(item.GetType())) filho.InnerText = Texto(item, p);
                else Escrever(filho, item);
            }
        }
    }

    private static bool Simples(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
        || t == typeof(DateTime) || t == typeof(DateTimeOffset);

    private static string Texto(object v, PropertyInfo p)
    {
        var f = p.GetCustomAttribute<FormatoAttribute>()?.Formato;
        return v switch
        {
            string s => s,
            Enum e when f != null => e.ToString(f),   // [Formato("G")]: o nome (a sigla da UF)
            Enum e => e.GetType().GetField(e.ToString())?.GetCustomAttribute<XmlEnumAttribute>()?.Name ?? Convert.ToInt32(e).ToString(Inv),
            double d => d.ToString(f ?? "0.00", Inv),
            decimal m => m.ToString(f ?? "0.00", Inv),
            DateTime dt => dt.ToString(f ?? "yyyy-MM-dd", Inv),
            DateTimeOffset dto => dto.ToString(f ?? "yyyy-MM-ddTHH:mm:sszzz", Inv),
            IFormattable n => n.ToString(f, Inv),
            _ => v.ToString() ?? "",
        };
    }

    private static object Ler(Type t, XmlElement el)
    {
        var obj = Activator.CreateInstance(t)!;
        foreach (var p in Propriedades(t).Where(p => p.CanWrite))
        {
            var nome = Nome(p);
            if (p.IsDefined(typeof(XmlAttributeAttribute)))
            {
                if (el.HasAttribute(nome)) p.SetValue(obj, Valor(p.PropertyType, el.GetAttribute(nome)));
                continue;
            }
            if (p.IsDefined(typeof(XmlTextAttribute))) { p.SetValue(obj, Valor(p.PropertyType, el.InnerText)); continue; }
            var filhos = el.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == nome).ToList();
            if (filhos.Count == 0) continue;
            if (typeof(IList).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
            {
                var lista = (IList)Activator.CreateInstance(p.PropertyType)!;
                var tItem = p.PropertyType.GetGenericArguments()[0];
                foreach (var f in filhos) lista.Add(Simples(tItem) ? Valor(tItem, f.InnerText) : Ler(tItem, f));
                p.SetValue(obj, lista);
            }
            else
            {
                var tp = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(obj, Simples(tp) ? Valor(tp, filhos[0].InnerText) : Ler(tp, filhos[0]));
            }
        }
        return obj;
    }

    private static object? Valor(Type t, string s)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        s = s.Trim();
        if (t == typeof(string)) return s;
        if (s.Length == 0) return null;
        if (t.IsEnum)
        {
            var campo = t.GetFields(BindingFlags.Public | BindingFlags.Static)
                         .FirstOrDefault(f => f.GetCustomAttribute<XmlEnumAttribute>()?.Name == s);
            return campo != null ? campo.GetValue(null) : char.IsDigit(s[0]) ? Enum.ToObject(t, int.Parse(s, Inv)) : Enum.Parse(t, s);
        }
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(s, Inv);
        if (t == typeof(DateTime)) return DateTime.Parse(s, Inv);
        return Convert.ChangeType(s, t, Inv);
    }

    // ------------------------------------------------------------------ chave de acesso

    /// <summary>
    /// Chave de acesso de 44 dígitos de um DF-e: cUF(2) AAMM(4) CNPJ/CPF(14) modelo(2) série(3)
    /// número(9) tpEmis(1) código numérico(8) DV(1, módulo 11).
    /// </summary>
    public static string MontarChaveDFe(int cUF, DateTimeOffset dataEmissao, string cnpjCpf, int modelo, int serie,
        long numero, int tipoEmissao, int codigoNumerico)
    {
        var doc = new string((cnpjCpf ?? "").Where(char.IsDigit).ToArray()).PadLeft(14, '0');
        var sem = $"{cUF:00}{dataEmissao:yyMM}{doc}{modelo:00}{serie:000}{numero:000000000}{tipoEmissao}{codigoNumerico:00000000}";
        return sem + CalcularDVChave(sem);
    }

    /// <summary>DV módulo 11 sobre os 43 primeiros dígitos (pesos 2 a 9 da direita para a esquerda).</summary>
    public static int CalcularDVChave(string chave43)
    {
        int soma = 0, peso = 2;
        for (int i = chave43.Length - 1; i >= 0; i--) { soma += (chave43[i] - '0') * peso; peso = peso == 9 ? 2 : peso + 1; }
        int resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    /// <summary>Código numérico aleatório de 8 dígitos da chave, diferente do número do documento.</summary>
    public static int GerarCodigoNumerico(long numeroDocumento)
    {
        var bytes = new byte[4];
        int codigo;
        using var rng = RandomNumberGenerator.Create();
        do { rng.GetBytes(bytes); codigo = (int)(BitConverter.ToUInt32(bytes, 0) % 100_000_000); }
        while (codigo == numeroDocumento);
        return codigo;
    }

    // ------------------------------------------------------------------ proc

    /// <summary>Monta o documento "proc" (ex.: cteProc, procEventoCTe): o documento assinado seguido do retorno.</summary>
    internal static XmlDocument GerarProc(string raiz, string versao, string ns, params XmlNode?[] partes)
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
        var el = (XmlElement)doc.AppendChild(doc.CreateElement(raiz, ns));
        el.SetAttribute("versao", versao);
        foreach (var p in partes.Where(p => p != null))
            el.AppendChild(doc.ImportNode(p is XmlDocument d ? d.DocumentElement! : p!, true));
        return doc;
    }
}
