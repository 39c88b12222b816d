using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace CalvaNor.App;

// O que o .NET mais novo traz e o net48 não tem: só o que o app usa.

/// <summary>Equivale ao ApplicationConfiguration que o .NET gera para apps WinForms.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48Extensoes
{
    private static readonly ConditionalWeakTable<TextBox, Label> Dicas = new();

    extension(TextBox caixa)
    {
        /// <summary>Texto cinza mostrado enquanto a caixa está vazia (TextBox.PlaceholderText do .NET mais novo).</summary>
        public string PlaceholderText
        {
            get => Dicas.TryGetValue(caixa, out var l) ? l.Text : "";
            set => Dicas.GetValue(caixa, Dica).Text = value;
        }
    }

    private static Label Dica(TextBox caixa)
    {
        var l = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = Color.Gray, BackColor = caixa.BackColor, Cursor = Cursors.IBeam };
        l.Click += (_, _) => caixa.Focus();
        caixa.TextChanged += (_, _) => l.Visible = caixa.TextLength == 0;
        caixa.Controls.Add(l);
        return l;
    }

    /// <summary>Lê uma chave pública RSA em PEM ("BEGIN PUBLIC KEY", SubjectPublicKeyInfo), como RSA.ImportFromPem.</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        var base64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var der = Convert.FromBase64String(base64);
        int i = 0;
        Entrar(der, ref i, 0x30);                       // SubjectPublicKeyInfo
        int algoritmo = Tamanho(der, ref i, 0x30);      // AlgorithmIdentifier (pula)
        i += algoritmo;
        Entrar(der, ref i, 0x03); i++;                  // BIT STRING + bits não usados
        Entrar(der, ref i, 0x30);                       // RSAPublicKey
        var modulo = Inteiro(der, ref i);
        var expoente = Inteiro(der, ref i);
        rsa.ImportParameters(new RSAParameters { Modulus = modulo, Exponent = expoente });
    }

    private static void Entrar(byte[] d, ref int i, byte tag) => Tamanho(d, ref i, tag);

    /// <summary>Confere a etiqueta DER em <paramref name="i"/>, avança até o conteúdo e devolve o tamanho dele.</summary>
    private static int Tamanho(byte[] d, ref int i, byte tag)
    {
        if (d[i++] != tag) throw new CryptographicException("Chave PEM inválida.");
        int n = d[i++];
        if (n < 0x80) return n;
        int bytes = n & 0x7F, t = 0;
        while (bytes-- > 0) t = (t << 8) | d[i++];
        return t;
    }

    private static byte[] Inteiro(byte[] d, ref int i)
    {
        int n = Tamanho(d, ref i, 0x02);
        int ini = i; i += n;
        while (n > 1 && d[ini] == 0) { ini++; n--; }    // zero de sinal à esquerda
        return d.Skip(ini).Take(n).ToArray();
    }
}
