/*
 * End-to-end tests that start the signing agent as a separate process on port 5055 and call it
 * over HTTP. The Agente fixture first puts a fresh self-signed certificate in the current user's
 * personal store. It then launches the prebuilt project and collects its console output in a
 * buffer that tests poll to see what the agent logged. The tests build small PDFs by hand, post
 * JSON requests and check the status, the JSON body and, for fonts, the console. Disposing the
 * fixture kills the process and removes the certificate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Xunit;

// Inicia o agente como o README manda (dotnet run na porta 5055), com um certificado de teste na loja "My" do usuário.
public sealed class Agente : IDisposable
{
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:5055") };
    public readonly X509Certificate2 Certificado;
    private readonly Process _processo;
    private readonly StringBuilder _saida = new();

    public Agente()
    {
        using var rsa = RSA.Create(2048);
        // The certificate is valid from one day before to one day after now, so it is current for
        // the whole run.
        Certificado = new CertificateRequest("CN=Teste Agente", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate goes into CurrentUser\My, the store the agent process, running as the
        // same user, is expected to search; Dispose removes it again.
        using (var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser)) { loja.Open(OpenFlags.ReadWrite); loja.Add(Certificado); }

        // The loop walks up from the test output folder until it reaches a directory holding
        // src/Program.csproj; if no ancestor has one, GetDirectoryName returns null at the root
        // and Path.Combine throws.
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "src", "Program.csproj"))) raiz = Path.GetDirectoryName(raiz)!;
        // With --no-build the src project must already be compiled. Standard output is redirected
        // so that startup and log lines can be matched.
        _processo = Process.Start(new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.Combine(raiz, "src")])
            { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
        // OutputDataReceived runs on another thread while tests read Saida, so every access to the
        // buffer takes the same lock; the null Data that ends the stream adds an empty line.
        _processo.OutputDataReceived += (_, e) => { lock (_saida) _saida.AppendLine(e.Data); };
        _processo.BeginOutputReadLine();
        // The constructor blocks for up to 60 seconds until the host's listening message appears;
        // on timeout the exception carries everything logged so far.
        if (!ConsoleMostra("Now listening on: http://localhost:5055")) throw new Exception("O agente não iniciou:\n" + Saida);
    }

    public string Saida { get { lock (_saida) return _saida.ToString(); } }
    /// <summary>
    /// The whole buffer is searched on each poll and is never cleared, so a match can come from
    /// output logged during an earlier test; the method returns false after 60 seconds.
    /// </summary>
    public bool ConsoleMostra(string texto) => SpinWait.SpinUntil(() => Saida.Contains(texto), TimeSpan.FromSeconds(60));

    public void Dispose()
    {
        // dotnet run hosts the program in a child process, so killing only the dotnet process
        // would leave the server holding port 5055.
        _processo.Kill(entireProcessTree: true);
        using var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        loja.Open(OpenFlags.ReadWrite);
        loja.Remove(Certificado);
    }
}

/// <summary>
/// xUnit builds one Agente for all tests in this class and injects it, so they share one running
/// agent and one certificate; Impressao turns the 40-character thumbprint into five groups of
/// eight.
/// </summary>
public class AgenteTests(Agente agente) : IClassFixture<Agente>
{
    // A impressão digital como o usuário a copia: em minúsculas e com espaços.
    private string Impressao => string.Join(" ", agente.Certificado.Thumbprint.ToLower().Chunk(8).Select(c => new string(c)));

    // PDF de uma página A4; o objeto 5, quando há, é o extra.
    private static string Pdf(string catalogo = "", string fontes = "/F1 4 0 R", string pagina = "", string? extra = null)
    {
        // Objects are numbered by list position: the catalog is 1, the page tree 2, the page 3 and
        // the Helvetica font 4, so callers refer to the optional extra as 5 0 R.
        var objetos = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R {catalogo}>>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << {fontes} >> >> {pagina}>>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        if (extra != null) objetos.Add(extra);
        var pdf = new StringBuilder("%PDF-1.7\n");
        // Each offset is the builder length just before that object is appended, so object 1 sits
        // at 9, right after the 9-character header. ToList runs the lazy Select in order before
        // the xref is written. Offsets count characters, which equal bytes only because the text
        // is encoded as ASCII.
        var posicoes = objetos.Select((o, i) => { int p = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return p; }).ToList();
        int xref = pdf.Length;
        // Each xref entry is exactly 20 characters: a 10-digit offset, a space, a 5-digit
        // generation, a space, the type, a space and a newline; entry 0 heads the free list.
        pdf.Append($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
        posicoes.ForEach(p => pdf.Append($"{p:D10} 00000 n \n"));
        // /Size counts entry 0 too, hence Count + 1, and startxref holds the offset taken just
        // before the xref keyword.
        pdf.Append($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf.ToString()));
    }

    /// <summary>
    /// The body is parsed as JSON whatever the status, because error replies are JSON strings read
    /// with GetString; an empty body would make ReadFromJsonAsync throw.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Corpo)> Post(string rota, object pedido)
    {
        var resposta = await agente.Http.PostAsJsonAsync(rota, pedido);
        return (resposta.StatusCode, await resposta.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// The request is complete apart from the certificate: page 1, a 200 by 60 box at (50, 50), no
    /// reason or location, and empty display text and hash algorithm.
    /// </summary>
    private static object PedidoPdf(string impressao, string pdf) => new
    {
        Thumbprint = impressao, PdfBase64 = pdf, Pagina = 1,
        Area = new { X = 50, Y = 50, Largura = 200, Altura = 60 },
        Motivo = (string?)null, Localizacao = (string?)null, TextoExibicao = "", AlgoritmoHash = ""
    };

    [Fact]
    public async Task Inicio_RespondeNaPortaComCorsAberto()
    {
        // A CORS preflight from an arbitrary origin must get the wildcard Allow-Origin header;
        // Single also fails if the header is repeated.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/sign");
        preflight.Headers.Add("Origin", "http://pagina.local:3000");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        var resposta = await agente.Http.SendAsync(preflight);
        Assert.Equal("*", resposta.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task ExtrairInfo_PdfSimples_DaTamanhoSemAssinaturaNemCertificacao()
    {
        var (status, corpo) = await Post("/api/extrair-info-pdf", new { PdfBase64 = Pdf() });
        Assert.Equal(HttpStatusCode.OK, status);
        // 595 by 842 is the A4 MediaBox that Pdf writes.
        Assert.Equal((595f, 842f), (corpo.GetProperty("larguraPagina").GetSingle(), corpo.GetProperty("alturaPagina").GetSingle()));
        Assert.False(corpo.GetProperty("jaPossuiVisual").GetBoolean());
        Assert.False(corpo.GetProperty("jaPossuiDocMDP").GetBoolean());
    }

    [Fact]
    public async Task ExtrairInfo_PdfComCampoDeAssinaturaEPerms_DaVerdadeiroNosDois()
    {
        // Object 5 is both the /Sig field listed in /AcroForm and the page's widget annotation,
        // and /Perms /DocMDP points at it too, so this one object is expected to make both flags
        // true.
        var pdf = Pdf("/AcroForm << /Fields [5 0 R] >> /Perms << /DocMDP 5 0 R >> ", pagina: "/Annots [5 0 R] ",
            extra: "<< /FT /Sig /T (Assinatura) /Type /Annot /Subtype /Widget /Rect [0 0 0 0] /P 3 0 R >>");
        var (_, corpo) = await Post("/api/extrair-info-pdf", new { PdfBase64 = pdf });
        Assert.True(corpo.GetProperty("jaPossuiVisual").GetBoolean());
        Assert.True(corpo.GetProperty("jaPossuiDocMDP").GetBoolean());
    }

    [Fact]
    public async Task ExtrairInfo_EntradaQueNaoEPdf_Responde400()
    {
        // These bytes have no PDF structure, and the reply must be a 400 whose JSON string starts
        // with the extraction error label.
        var (status, corpo) = await Post("/api/extrair-info-pdf", new { PdfBase64 = Convert.ToBase64String("isto não é PDF"u8.ToArray()) });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.StartsWith("Erro na extração: ", corpo.GetString());
    }

    [Fact]
    public async Task CertificadoDesconhecido_NasDuasRotasDeAssinatura()
    {
        // The thumbprint matches no certificate while the other fields are usable, the hash
        // included, so both routes are expected to fail on the lookup with the same message.
        var (_, sign) = await Post("/api/sign", new { Thumbprint = "00 11 22", HashBase64 = "AAAA", AlgoritmoHash = "" });
        var (_, certify) = await Post("/api/sign/certify-pdf", PedidoPdf("00 11 22", Pdf()));
        Assert.Equal("Certificado não encontrado.", sign.GetString());
        Assert.Equal("Certificado não encontrado.", certify.GetString());
    }

    [Fact]
    public async Task Sign_HashAusente()
    {
        // A known thumbprint with an empty hash isolates the missing-hash check.
        var (_, corpo) = await Post("/api/sign", new { Thumbprint = Impressao, HashBase64 = "", AlgoritmoHash = "" });
        Assert.Equal("Hash ausente.", corpo.GetString());
    }

    [Fact]
    public async Task Sign_ComHash_ChegaAChaveDoWindows()
    {
        // This message shows that the spaced, lowercase thumbprint found the test certificate and
        // the request reached its private key; the test expects that key error as a 400, not a
        // signature.
        var hash = Convert.ToBase64String(SHA256.HashData("documento"u8));
        var (status, corpo) = await Post("/api/sign", new { Thumbprint = Impressao, HashBase64 = hash, AlgoritmoHash = "sha256" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("A chave RSA não é nativa do Windows.", corpo.GetString());
    }

    [Fact]
    public async Task CertifyPdf_IgnoraSymbolEscolheRobotoEChegaAAssinatura()
    {
        // Como nos PDFs reais, as chaves dos recursos são apelidos e o nome da fonte está no /BaseFont.
        var pdf = Pdf(fontes: "/F1 << /Type /Font /Subtype /Type1 /BaseFont /Symbol >> /F2 5 0 R",
            extra: "<< /Type /Font /Subtype /TrueType /BaseFont /AAAAAB+Roboto-Regular >>");
        // Symbol sits inline under /F1 and Roboto, with a subset prefix, is reached through object
        // 5 under /F2, while the default Helvetica object 4 is left unreferenced. The console must
        // show Symbol skipped and Roboto chosen before signing stops at the same key error as in
        // Sign_ComHash_ChegaAChaveDoWindows.
        var (_, corpo) = await Post("/api/sign/certify-pdf", PedidoPdf(Impressao, pdf));
        Assert.True(agente.ConsoleMostra("❌ Fonte incompatível ignorada: /Symbol"));
        Assert.True(agente.ConsoleMostra("usando a fonte: roboto"));
        Assert.Equal("Erro na certificação PAdES: A chave RSA não é nativa do Windows.", corpo.GetString());
    }
}
