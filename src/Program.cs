/*
 * Runs a local HTTP service that signs with a certificate from the current user's Windows store.
 * One endpoint takes a client-computed hash and returns a detached CMS (PKCS#7) envelope. Another
 * reports page-1 size and existing signature state of a PDF. A third adds a visible certification
 * signature to a PDF. Both signing paths find the certificate by thumbprint through
 * ObterCertificado, reach the private key as a CNG handle through ObterChaveRsaSegura, and sign a
 * precomputed hash with the native NCryptSignHash call in RsaSignHashRawBCrypt; the PDF path
 * reaches that call through iText's PdfSigner and X509Certificate2ExternalSignature.Sign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using iText.Bouncycastle.Crypto;
using iText.Commons.Bouncycastle.Cert.Ocsp;
using iText.Forms.Form.Element;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Asn1;
using Cms = Org.BouncyCastle.Asn1.Cms;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

// ========================================================
// PROGRAMA PRINCIPAL
// ========================================================
var builder = WebApplication.CreateBuilder(args);

// Permite que páginas web locais (React) comuniquem com o Agente sem bloqueios
builder.Services.AddCors(options =>
{
    // Allows any origin, header and method, so any page loaded in a browser on this machine can
    // call these endpoints.
    options.AddPolicy("PoliticaCors", p =>
        p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
});

var app = builder.Build();
// Applies the policy as middleware to every request, including the endpoints mapped below.
app.UseCors("PoliticaCors");

// ========================================================
// ENDPOINT 1: Assinatura de Documentos Gerais (CAdES-Base64)
// ========================================================
app.MapPost("/api/sign", (PedidoAssinatura request) =>
{
    // Any exception, such as invalid Base64 or an unknown algorithm name, becomes a 400 carrying
    // the exception message.
    try
    {
        var certificado = ObterCertificado(request.Thumbprint);
        if (certificado == null) return Results.BadRequest("Certificado não encontrado.");
        
        if (string.IsNullOrEmpty(request.HashBase64)) return Results.BadRequest("Hash ausente.");

        // A missing algorithm defaults to SHA256, and the uppercased name serves both as the OID
        // friendly name and as the NCrypt algorithm id, e.g. "sha384" becomes "SHA384".
        string algoritmoHash = string.IsNullOrWhiteSpace(request.AlgoritmoHash) ? "SHA256" : request.AlgoritmoHash.ToUpper();
        byte[] hashBytes = Convert.FromBase64String(request.HashBase64);

        Console.WriteLine($"🔏 Assinando Geral com Algoritmo: {algoritmoHash}");

        // Returns null when the private key is not CNG-backed, and the out handle is then null
        // too.
        using var rsa = ObterChaveRsaSegura(certificado, out var safeHandle);
        if (rsa == null) return Results.BadRequest("A chave RSA não é nativa do Windows.");
        using var handleChave = safeHandle;

        // Atributos assinados: o messageDigest é o hash recebido do cliente; a chave assina o hash dos atributos
        var algoritmoDigest = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(new DerObjectIdentifier(new Oid(algoritmoHash).Value), DerNull.Instance);
        // The signed attributes are DER-encoded as a SET, the form a CMS signature covers: content
        // type data, signing time in UTC, messageDigest, and one more attribute with the OID shown
        // and an empty octet string value.
        var atributos = new DerSet(
            new Cms.Attribute(Cms.CmsAttributes.ContentType, new DerSet(Cms.CmsObjectIdentifiers.Data)),
            new Cms.Attribute(Cms.CmsAttributes.SigningTime, new DerSet(new Cms.Time(DateTime.UtcNow))),
            new Cms.Attribute(Cms.CmsAttributes.MessageDigest, new DerSet(new DerOctetString(hashBytes))),
            new Cms.Attribute(new DerObjectIdentifier("1.3.6.1.5.5.7.48.1.2"), new DerSet(new DerOctetString(Array.Empty<byte>()))));

        // Hashes the DER bytes of the attribute set with the same algorithm and has NCrypt sign
        // that hash with PKCS#1 v1.5 padding; the document itself never reaches this endpoint.
        byte[] assinaturaRaw = RsaSignHashRawBCrypt(safeHandle!, CryptographicOperations.HashData(new HashAlgorithmName(algoritmoHash), atributos.GetDerEncoded()), algoritmoHash);

        // Constrói o Envelope PKCS#7 destacado com a cadeia inteira e a assinatura da chave
        using var chain = new X509Chain();
        // The boolean result of Build is ignored; ChainElements still lists what was built,
        // starting with the signer's certificate, so cadeia[0] is the leaf used in the signer
        // identifier.
        chain.Build(certificado);
        var cadeia = chain.ChainElements.Select(e => Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(e.Certificate.RawData)).ToArray();
        // The signer is identified by the leaf's issuer and serial number, the signature algorithm
        // is rsaEncryption with NULL parameters, and there are no unsigned attributes.
        var signerInfo = new Cms.SignerInfo(new Cms.SignerIdentifier(new Cms.IssuerAndSerialNumber(cadeia[0].Issuer, cadeia[0].SerialNumber)), algoritmoDigest, atributos,
            new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(assinaturaRaw), null);
        // The encapsulated content is Data with no content, so the envelope is detached and a
        // verifier must supply the document whose hash was sent; every chain certificate goes into
        // the certificates set, with no CRLs.
        byte[] pkcs7Bytes = new Cms.ContentInfo(Cms.CmsObjectIdentifiers.SignedData, new Cms.SignedData(new DerSet(algoritmoDigest),
            new Cms.ContentInfo(Cms.CmsObjectIdentifiers.Data, null), new DerSet(cadeia), null, new DerSet(signerInfo))).GetDerEncoded();
        // Only reported in the response's debug text; it is negative when the envelope is longer
        // than the constant.
        int bytesRemovidos = 4936 - pkcs7Bytes.Length;

        // Lê o certificado da carteira
        Console.WriteLine("\n=== RAIO-X DO CERTIFICADO ===");
        
        // The extension scan and chain check below only print to the console and do not change the
        // envelope already built.
        bool temOID_SubjectInfo = false;
        foreach (var ext in certificado.Extensions)
        {
            // 1.3.6.1.5.5.7.1.11 = Subject Information Access
            if (ext.Oid.Value == "1.3.6.1.5.5.7.1.11") temOID_SubjectInfo = true;
            
            // Matches the exact dotted OID string, and only the extension's length is logged.
            if (ext.Oid.Value == "1.2.840.113549.1.9.16.2.1465774820109065565")
            {
                Console.WriteLine($"CERTIFICADO ALT ENCONTRADO! (OID 1465...) Tamanho: {ext.RawData.Length} bytes");
            }
        }

        if (temOID_SubjectInfo)
            Console.WriteLine("✅ Campo Subject Info Access (SIA) está PRESENTE.");
        else
            Console.WriteLine("❌ Campo Subject Info Access (SIA) NÃO encontrado.");

        // Verify runs chain validation with the default policy and returns only true or false.
        Console.WriteLine($"Chain Status: {certificado.Verify()}");
        Console.WriteLine("=============================\n");

        return Results.Ok(new { 
            BytesPkcs7Base64 = Convert.ToBase64String(pkcs7Bytes),
            DebugSapo = $"SAPO REMOVIDO: {bytesRemovidos} bytes!"
        });
    }
    catch (Exception ex) { return Results.BadRequest($"Erro interno: {ex.Message}"); }
});

// ========================================================
// ENDPOINT 2: Extração de Página para Certificação Visual
// ========================================================
app.MapPost("/api/extrair-info-pdf", (PedidoInfoPdf request) =>
{
    // Invalid Base64, an unreadable PDF or a document without pages ends here as a 400 with the
    // message.
    try
    {
        var pdfBytes = Convert.FromBase64String(request.PdfBase64);
        using var pdfReader = new PdfReader(new MemoryStream(pdfBytes));
        using var pdfDoc = new PdfDocument(pdfReader);

        // Only page 1 is inspected; iText numbers pages from 1.
        var pagina = pdfDoc.GetPage(1);
        // The size is the page's media box in PDF points without rotation applied, e.g. an A4 page
        // gives about 595 by 842.
        float largura = pagina.GetPageSize().GetWidth();
        float altura = pagina.GetPageSize().GetHeight();

        // A /Perms entry in the catalog is where a certification (DocMDP) signature is registered,
        // so its presence is reported as already certified.
        bool temCertificacao = pdfDoc.GetCatalog().GetPdfObject().ContainsKey(new PdfName("Perms"));
        // Passing false means no AcroForm is created when absent, so null means the document has
        // no form.
        var acroForm = iText.Forms.PdfAcroForm.GetAcroForm(pdfDoc, false);
        bool temAssinaturaVisual = false;

        if (acroForm != null)
        {
            foreach (var field in acroForm.GetAllFormFields())
            {
                // Any signature field counts, whether visible or signed or not, and the loop stops
                // at the first one.
                if (field.Value is iText.Forms.Fields.PdfSignatureFormField) { temAssinaturaVisual = true; break; }
            }
        }

        return Results.Ok(new { 
            NumeroPagina = 1, 
            LarguraPagina = largura, 
            AlturaPagina = altura, 
            JaPossuiVisual = temAssinaturaVisual,
            JaPossuiDocMDP = temCertificacao 
        });
    }
    catch (Exception ex) { return Results.BadRequest($"Erro na extração: {ex.Message}"); }
});

// ========================================================
// ENDPOINT 3: Certificação de Documento PDF (PAdES-B + Visual)
// ========================================================
app.MapPost("/api/sign/certify-pdf", (PedidoAssinaturaPdf request) =>
{
    try
    {
        var certificado = ObterCertificado(request.Thumbprint);
        if (certificado == null) return Results.BadRequest("Certificado não encontrado.");

        var pdfBytes = Convert.FromBase64String(request.PdfBase64);
        // The chain is built from the Windows stores and its result is not checked; its elements
        // are handed to iText below.
        using var chain = new X509Chain();
        chain.Build(certificado);
        
        // Not uppercased here; the external signature's constructor does that.
        string algoritmoHash = string.IsNullOrWhiteSpace(request.AlgoritmoHash) ? "SHA256" : request.AlgoritmoHash;
        var externalSignature = new X509Certificate2ExternalSignature(certificado, algoritmoHash);

        // This document is opened only to read page fonts; the signer below reads the same bytes
        // through its own reader.
        using var pdfReader = new PdfReader(new MemoryStream(pdfBytes));
        using var pdfDoc = new PdfDocument(pdfReader);

        // Verifica as extensões do certificado para o diagnóstico LTV
        bool usarLTV = false;
        // Subject Information Access (PKIX)
        const string OID_SUBJECT_INFO = "1.3.6.1.5.5.7.1.11";
        
        const string OID_CERTIFICADO_ALT = "1.2.16.76.1.10.1.1"; 
        
        const string OID_CHAIN_CERT_ALT = "1.2.840.113549.1.9.16.2.1465774820109065565";

        foreach (var ext in certificado.Extensions)
        {
            if (ext.Oid.Value == OID_SUBJECT_INFO) 
            { 
                usarLTV = true; 
            }
            if (ext.Oid.Value == OID_CERTIFICADO_ALT || ext.Oid.Value == OID_CHAIN_CERT_ALT) 
            { 
                usarLTV = true; 
            }
        }

        Console.WriteLine($"--> DIAGNÓSTICO: PAdES-B-LT Ativado? {usarLTV}");

// 🖼️ VALIDAÇÃO VISUAL: Extrai as fontes da página focando na acentuação correta excluindo a Symbol do Google Docs
        var textoParaAssinar = request.TextoExibicao;
        
        // Without display text, the appearance shows the certificate subject and the local time as
        // dd/MM/yyyy HH:mm:ss.
        if (string.IsNullOrWhiteSpace(textoParaAssinar)) 
        {
            var dataAssinatura = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            textoParaAssinar = $"Assinado digitalmente por:\n{certificado.Subject}\nData: {dataAssinatura}";
        }
        else 
        {
            // Turns literal backslash-n sequences sent by the client into line breaks and shortens
            // the given phrase.
            textoParaAssinar = textoParaAssinar.Replace("\\n", "\n").Replace("Assinado por Agente Local Gov.br", "Agente Local Gov.br");
        }

        iText.Layout.Element.Paragraph? paragrafoVisual = null;
        Console.WriteLine($"\n=== EXTRAÇÃO INTELIGENTE DE FONTES (Mantendo Acentos) ===");

        // request.Pagina is 1-based and is also the page that receives the signature field.
        var pagina = pdfDoc.GetPage(request.Pagina);
        var recursos = pagina.GetResources();
        List<string> fontesParaTentar = new List<string>();

        // The inner try keeps a failed font scan from aborting signing; e.g. a page with no /Font
        // resource leaves fontesResources null, the loop throws, the error is logged and the
        // default font is used.
        try 
        {
            var fontesResources = recursos.GetResource(PdfName.Font);
            foreach (var nomeFonte in fontesResources.KeySet())
            {
                // A chave do recurso é só um apelido (ex: /F1); o nome real está no /BaseFont da fonte
                string nomeOriginal = (fontesResources.GetAsDictionary(nomeFonte)?.GetAsName(PdfName.BaseFont) ?? nomeFonte).ToString();
                
                // BLACKLIST: Remove a fonte Symbol injetada pelo Google Docs que não suporta acentuação
                if (nomeOriginal.Contains("Symbol", StringComparison.OrdinalIgnoreCase) ||
                    nomeOriginal.Contains("WingDings", StringComparison.OrdinalIgnoreCase) ||
                    nomeOriginal.Contains("Wdn", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"❌ Fonte incompatível ignorada: {nomeOriginal}");
                    continue;
                }

                // Limpa prefixos de subset e separadores para pegar o nome físico real (ex: /AAAAAB+Roboto-Regular)
                string nomeBase = nomeOriginal.ToLower().Replace("/", "").Replace("#2d", "-").Trim();
                // By now the name is lowercased, stripped of slashes, and "#2d", the PDF name
                // escape for a hyphen, is turned into "-".
                int idx = nomeBase.IndexOf('+');
                // A plus sign within the first 12 characters is taken as a subset tag, e.g.
                // "/AAAAAB+Roboto-Regular" becomes "roboto-regular"; the checks that follow test
                // bold and italic variants before the plain family because "roboto-bold" also
                // contains "roboto", map Arial names to Arimo, and add nothing for unmatched
                // fonts.
                if (idx != -1 && idx < 12) 
                {
                    nomeBase = nomeBase.Substring(idx + 1);
                }

                // Mapeamento para as famílias de fonte conhecidas
                if (nomeBase.Contains("roboto-bold")) fontesParaTentar.Add("roboto-bold");
                else if (nomeBase.Contains("roboto-italic")) fontesParaTentar.Add("roboto-italic");
                else if (nomeBase.Contains("roboto")) fontesParaTentar.Add("roboto");
                else if (nomeBase.Contains("lato-bold")) fontesParaTentar.Add("lato-bold");
                else if (nomeBase.Contains("lato-italic")) fontesParaTentar.Add("lato-italic");
                else if (nomeBase.Contains("lato")) fontesParaTentar.Add("lato");
                else if (nomeBase.Contains("montserrat-bold")) fontesParaTentar.Add("montserrat-bold");
                else if (nomeBase.Contains("montserrat")) fontesParaTentar.Add("montserrat");
                else if (nomeBase.Contains("opensans-bold")) fontesParaTentar.Add("opensans-bold");
                else if (nomeBase.Contains("opensans")) fontesParaTentar.Add("opensans");
                else if (nomeBase.Contains("lora-bold")) fontesParaTentar.Add("lora-bold");
                else if (nomeBase.Contains("lora")) fontesParaTentar.Add("lora");
                else if (nomeBase.Contains("arimo-bold")) fontesParaTentar.Add("arimo-bold");
                else if (nomeBase.Contains("arimo")) fontesParaTentar.Add("arimo");
                else if (nomeBase.Contains("arial-bold")) fontesParaTentar.Add("arimo-bold");
                else if (nomeBase.Contains("arial")) fontesParaTentar.Add("arimo");
                else if (nomeBase.Contains("helvetica")) fontesParaTentar.Add("helvetica");
                else if (nomeBase.Contains("times")) fontesParaTentar.Add("timesroman");
                else if (nomeBase.Contains("courier")) fontesParaTentar.Add("courier");
            }
        }
        catch (Exception ex) { Console.WriteLine($"--> Erro na varredura da página: {ex.Message}"); }

        // Sem fontes reconhecidas, a aparência usa apenas o texto com a fonte padrão
        if (fontesParaTentar.Count > 0)
        {
            // Limpa duplicatas mantendo a ordem de preferência do usuário
            var fontesFinais = fontesParaTentar.Distinct().ToList();
            
            // The list keeps first-seen order from the page resources, so the first entry logged
            // is the preferred family and the rest act as fallbacks.
            Console.WriteLine($"--> Fontes consolidadas (sem a Symbol): {string.Join(", ", fontesFinais)}");
            Console.WriteLine($"✅ Sucesso! Injetando texto no PDF usando a fonte: {fontesFinais[0]}");
            
            paragrafoVisual = new iText.Layout.Element.Paragraph(textoParaAssinar);
            // Families are passed by name to iText's layout font resolution, and the size is fixed
            // at 6 points.
            paragrafoVisual.SetFontFamily(fontesFinais); 
            paragrafoVisual.SetFontSize(6);
        }
        Console.WriteLine("========================================================\n");

        // The field name matches the one set in the signer properties below.
        var appearance = new SignatureFieldAppearance("Assinatura");
        if (paragrafoVisual != null)
            appearance.SetContent(new iText.Layout.Element.Div().Add(paragrafoVisual));
        else
            appearance.SetContent(textoParaAssinar);

        // A null reason or location falls back to fixed defaults, the rectangle is X, Y, width and
        // height in PDF points on the chosen page, and certification level 1 in iText means no
        // changes are allowed after signing.
        var signerProperties = new SignerProperties()
            .SetFieldName("Assinatura")
            .SetReason(request.Motivo ?? "Documento Assinado Digitalmente - ICP-Brasil")
            .SetLocation(request.Localizacao ?? "Cidade Exemplo - Brasil")
            .SetPageNumber(request.Pagina)
            .SetPageRect(new iText.Kernel.Geom.Rectangle(request.Area.X, request.Area.Y, request.Area.Largura, request.Area.Altura))
            .SetSignatureCreator("Assinador Desktop OBDETIA")
            .SetCertificationLevel(1) // 🛡️ 1 = DocMDP (Proteção Governo)
            .SetSignatureAppearance(appearance);

        // Converts each chain certificate from its raw DER bytes into iText's BouncyCastle
        // wrapper, keeping the leaf first.
        var parser = new Org.BouncyCastle.X509.X509CertificateParser();
        var cadeia = chain.ChainElements
            .Select(e => (iText.Commons.Bouncycastle.Cert.IX509Certificate)new iText.Bouncycastle.X509.X509CertificateBC(parser.ReadCertificate(e.Certificate.RawData)))
            .ToArray();

        using var saida = new MemoryStream();
        // The signer reads a fresh reader over the original bytes and writes the signed PDF into
        // the in-memory output stream.
        var pdfSigner = new PdfSigner(new PdfReader(new MemoryStream(pdfBytes)), saida, new StampingProperties());
        pdfSigner.SetSignerProperties(signerProperties);

        // CRL list, OCSP client and timestamp client are null, an estimated size of 0 lets iText
        // size the signature container itself, and CMS is chosen instead of CAdES; iText hashes
        // the document with BouncyCastleDigest and hands the bytes to be signed to
        // externalSignature.Sign.
        pdfSigner.SignDetached(
            new BouncyCastleDigest(),
            externalSignature,
            cadeia,
            null,
            null,
            null,
            0,
            PdfSigner.CryptoStandard.CMS
        );

        // Returns the whole signed PDF as Base64.
        return Results.Ok(new { PdfCertificadoBase64 = Convert.ToBase64String(saida.ToArray()) });
    }
    catch (Exception ex) { return Results.BadRequest($"Erro na certificação PAdES: {ex.Message}"); }
});

// Binds only to the loopback address on port 5055 over plain HTTP; Run blocks until the host shuts
// down.
app.Urls.Add("http://localhost:5055");
app.Run();

// ========================================================
// FUNÇÕES AUXILIARES E CAMADAS CRIPTOGRÁFICAS
// ========================================================

X509Certificate2? ObterCertificado(string thumbprint)
{
    // Removes all whitespace and uppercases, so "ab 12 cd" becomes "AB12CD"; a null thumbprint
    // throws here and the calling endpoint turns that into a 400.
    string padrao = Regex.Replace(thumbprint, @"\s+", "").ToUpper().Trim();
    // The one-argument constructor targets the current user's personal (My) store.
    using var store = new X509Store(StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadOnly);
    
    // validOnly is false, so expired or untrusted certificates are also returned, and only the
    // first match is used.
    var certificados = store.Certificates.Find(X509FindType.FindByThumbprint, padrao, false);
    var certificado = certificados.Count > 0 ? certificados[0] : null;
    store.Close();

    if (certificado != null)
        Console.WriteLine($"🔑 Usando Certificado: {certificado.Subject}");

    return certificado;
}

partial class Program
{
    /// <summary>
    /// Gets the certificate's RSA private key and, only when it is an RSACng, exposes its NCrypt
    /// key handle through safeHandle; a certificate without an RSA private key, or with another RSA
    /// implementation, yields null for both.
    /// </summary>
    internal static RSA? ObterChaveRsaSegura(X509Certificate2 coreCert, out SafeNCryptKeyHandle? safeHandle)
    {
        safeHandle = null;
        using RSA cspRsa = coreCert.GetRSAPrivateKey()!; 
        if (cspRsa is RSACng cngAlg)
        {
            safeHandle = cngAlg.Key.Handle;
            return cngAlg;
        }
        return null;
    }

    /// <summary>
    /// Signs an already computed hash in two NCryptSignHash calls: the first, with no output
    /// buffer, asks for the signature size and the second writes it. HashAlgName goes into the
    /// PKCS#1 padding info as the algorithm id, such as "SHA256", and must match how hashBytes was
    /// made.
    /// </summary>
    internal static byte[] RsaSignHashRawBCrypt(SafeNCryptKeyHandle safeHandle, byte[] hashBytes, string HashAlgName)
    {
        var paddingInfo = new NCryptInterop.BCRYPT_PKCS1_PADDING_INFO { pszAlgId = HashAlgName };
        // Used only if the size query fails or reports zero; 256 bytes fits a 2048-bit modulus.
        int tamanhoSaida = 256; // Padrão RSA 2048 bits

        int status = NCryptInterop.NCryptSignHash(safeHandle, ref paddingInfo, hashBytes, hashBytes.Length, null!, 0, out int tamRequerido, NCryptInterop.NCRYPT_PAD_PKCS1_FLAG);
        if (status == 0 && tamRequerido > 0) tamanhoSaida = tamRequerido;

        byte[] assinaturaRaw = new byte[tamanhoSaida];
        status = NCryptInterop.NCryptSignHash(safeHandle, ref paddingInfo, hashBytes, hashBytes.Length, assinaturaRaw, assinaturaRaw.Length, out int tamFinal, NCryptInterop.NCRYPT_PAD_PKCS1_FLAG);
        // Any nonzero status from the signing call raises an exception carrying the numeric code.
        if (status != 0) throw new Exception($"Erro nCrypt: {status}");

        // Keeps only the tamFinal bytes actually written.
        byte[] assinaturaCortada = new byte[tamFinal];
        Array.Copy(assinaturaRaw, assinaturaCortada, tamFinal);
        return assinaturaCortada;
    }
}

// ========================================================
// MODELOS DE DADOS (Contratos JSON da API)
// ========================================================
record PedidoAssinatura(string Thumbprint, string HashBase64, string AlgoritmoHash);
record PedidoInfoPdf(string PdfBase64);
/// <summary>
/// Values are PDF points, with X and Y the rectangle's lower-left corner.
/// </summary>
record RetanguloAssinatura(float X, float Y, float Largura, float Altura);
/// <summary>
/// Pagina is 1-based; Area must be present because its fields are read directly; Motivo and
/// Localizacao may be null and get defaults; a blank TextoExibicao gets generated text.
/// </summary>
record PedidoAssinaturaPdf(string Thumbprint, string PdfBase64, int Pagina, RetanguloAssinatura Area, string Motivo, string Localizacao, string TextoExibicao, string AlgoritmoHash);

// Declaração manual da função nativa NCryptSignHash
internal static class NCryptInterop
{
    /// <summary>
    /// The Windows flag selecting PKCS#1 v1.5 padding, which pairs with the padding info structure
    /// below.
    /// </summary>
    public const int NCRYPT_PAD_PKCS1_FLAG = 0x00000002;

    /// <summary>
    /// Returns a status code instead of throwing; a null signature buffer asks only for the needed
    /// length in pcbResult.
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptSignHash(
        Microsoft.Win32.SafeHandles.SafeNCryptKeyHandle hKey,
        ref BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
        byte[] pbHashValue,
        int cbHashValue,
        byte[] pbSignature,
        int cbSignature,
        out int pcbResult,
        int dwFlags
    );

    /// <summary>
    /// Sequential layout with one Unicode string pointer matches the native padding structure,
    /// which holds only the algorithm name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BCRYPT_PKCS1_PADDING_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszAlgId;
    }
}

/// <summary>
/// Adapter through which iText's PdfSigner obtains an RSA signature: it hashes the bytes it is
/// given and signs that hash with the CNG key of the stored certificate.
/// </summary>
internal class X509Certificate2ExternalSignature : IExternalSignature
{
    private readonly X509Certificate2 _certificado;
    private readonly string _hashAlgorithm;

    public X509Certificate2ExternalSignature(X509Certificate2 certificado, string hashAlgorithm)
    {
        _certificado = certificado;
        // Uppercased so one name serves iText's digest lookup, .NET's HashAlgorithmName and the
        // NCrypt algorithm id.
        _hashAlgorithm = hashAlgorithm.ToUpper();
    }

    public string GetDigestAlgorithmName() => this._hashAlgorithm;
    public string GetSignatureAlgorithmName() => "RSA";
    /// <summary>
    /// Null means no extra mechanism parameters, matching the PKCS#1 v1.5 padding used in signing.
    /// </summary>
    public ISignatureMechanismParams? GetSignatureMechanismParameters() => null;

    /// <summary>
    /// iText passes the encoded signed attributes; they are hashed, e.g. to 32 bytes with SHA256,
    /// and the raw RSA signature returned is placed in the SignerInfo. The key is fetched again on
    /// each call.
    /// </summary>
    public byte[] Sign(byte[] messageSignatureBytes)
    {
        using var hasher = IncrementalHash.CreateHash(new HashAlgorithmName(this._hashAlgorithm));
        hasher.AppendData(messageSignatureBytes);
        byte[] hashBytes = hasher.GetHashAndReset();

        using var rsa = Program.ObterChaveRsaSegura(this._certificado, out var safeHandle);
        if (rsa == null) throw new Exception("A chave RSA não é nativa do Windows.");
        using var handleChave = safeHandle;
        return Program.RsaSignHashRawBCrypt(safeHandle!, hashBytes, this._hashAlgorithm);
    }
}
