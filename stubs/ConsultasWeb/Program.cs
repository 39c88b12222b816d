// Substituto (stubs/) dos serviços públicos de consulta de CEP (respostas no formato do ViaCEP) e de CNPJ
// (formato da BrasilAPI), que não se alcançam desta máquina. Escuta só em 127.0.0.1 e responde a partir de um
// arquivo de dados JSON escrito por quem o usa (teste ou tentativa), relido a cada pedido:
//   { "cep":  { "01001000": { "logradouro": "...", "bairro": "...", "localidade": "...", "uf": "SP", "ibge": "3550308" } },
//     "cnpj": { "11222333000181": { "razao_social": "...", "descricao_situacao_cadastral": "ATIVA", ... } } }
// O pedido é reconhecido pelo trecho do caminho com a chave: 8 dígitos = CEP, 14 caracteres = CNPJ.
// CEP ausente: {"erro": true} (como o ViaCEP); CNPJ ausente: HTTP 404 com {"message": ...}.
// Uso: mono ConsultasWeb.exe <arquivo-de-dados> [porta]   (sem porta ou 0: uma livre). A 1ª linha da saída é a URL base.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length < 1) { Console.Error.WriteLine("Uso: ConsultasWeb <arquivo-de-dados> [porta]"); return 2; }
string dados = Path.GetFullPath(args[0]);
int porta = args.Length > 1 ? int.Parse(args[1]) : 0;
if (porta == 0)
{
    // HttpListener não aceita a porta 0: pede uma livre ao sistema e a usa.
    var t = new TcpListener(IPAddress.Loopback, 0);
    t.Start(); porta = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
}
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{porta}/");
http.Start();
Console.WriteLine($"http://127.0.0.1:{porta}/");
Console.Out.Flush();

while (true)
{
    var ctx = http.GetContext();
    int status = 200; string corpo;
    try
    {
        var chave = ctx.Request.Url.AbsolutePath.Split('/')
            .FirstOrDefault(s => (s.Length == 8 && s.All(char.IsDigit)) || (s.Length == 14 && s.All(char.IsLetterOrDigit)));
        var tabela = chave?.Length == 8 ? "cep" : "cnpj";
        var registro = chave is null ? null : JsonNode.Parse(File.ReadAllText(dados))?[tabela]?[chave.ToUpperInvariant()];
        if (chave is null) { status = 400; corpo = "{\"message\":\"Informe um CEP (8 dígitos) ou um CNPJ (14 caracteres).\"}"; }
        else if (registro is not null) corpo = registro.ToJsonString();
        else if (tabela == "cep") corpo = "{\"erro\":true}";
        else { status = 404; corpo = $"{{\"message\":\"CNPJ {chave} não encontrado.\"}}"; }
    }
    catch (Exception ex) { status = 500; corpo = new JsonObject { ["message"] = ex.Message }.ToJsonString(); }
    Console.Error.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(corpo);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    ctx.Response.Close();
}
