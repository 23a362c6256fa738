// Substituto (stubs/iText) da parte de assinatura da API iText que src/Program.cs usa:
// só os membros chamados; a certificação (DocMDP) com assinatura visível é feita pelo
// PdfStamper.CreateSignature e MakeSignature.SignDetached do iTextSharp.LGPLv2.Core.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Bouncycastle.Crypto;
using iText.Bouncycastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Commons.Bouncycastle.Cert.Ocsp;
using iText.Forms.Form.Element;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using Itsp = iTextSharp.text.pdf;
using Seguranca = iTextSharp.text.pdf.security;

namespace iText.Commons.Bouncycastle.Cert
{
    public interface IX509Certificate;
}

namespace iText.Commons.Bouncycastle.Cert.Ocsp
{
    public interface IOcspClient : Itsp.IOcspClient;
}

namespace iText.Bouncycastle.X509
{
    public class X509CertificateBC(Org.BouncyCastle.X509.X509Certificate certificado) : IX509Certificate
    {
        internal Org.BouncyCastle.X509.X509Certificate Certificado => certificado;
    }
}

namespace iText.Bouncycastle.Crypto
{
    // O resumo é calculado pelo próprio iTextSharp com o algoritmo da IExternalSignature.
    public class BouncyCastleDigest;
}

namespace iText.Signatures
{
    public interface ISignatureMechanismParams;

    public interface IExternalSignature
    {
        string GetDigestAlgorithmName();
        string GetSignatureAlgorithmName();
        ISignatureMechanismParams? GetSignatureMechanismParameters();
        byte[] Sign(byte[] mensagem);
    }

    public class SignerProperties
    {
        internal string? NomeCampo, Motivo, Local, Criador;
        internal int Pagina = 1, NivelCertificacao;
        internal iText.Kernel.Geom.Rectangle? Retangulo;
        internal SignatureFieldAppearance? Aparencia;

        public SignerProperties SetFieldName(string nome) { NomeCampo = nome; return this; }
        public SignerProperties SetReason(string motivo) { Motivo = motivo; return this; }
        public SignerProperties SetLocation(string local) { Local = local; return this; }
        public SignerProperties SetPageNumber(int pagina) { Pagina = pagina; return this; }
        public SignerProperties SetPageRect(iText.Kernel.Geom.Rectangle retangulo) { Retangulo = retangulo; return this; }
        public SignerProperties SetSignatureCreator(string criador) { Criador = criador; return this; }
        public SignerProperties SetCertificationLevel(int nivel) { NivelCertificacao = nivel; return this; }
        public SignerProperties SetSignatureAppearance(SignatureFieldAppearance aparencia) { Aparencia = aparencia; return this; }
    }

    public class PdfSigner(PdfReader leitor, Stream saida, StampingProperties propriedades)
    {
        public enum CryptoStandard { CMS, CADES }

        private SignerProperties _propriedades = new();

        public void SetSignerProperties(SignerProperties propriedades) => _propriedades = propriedades;

        /// <summary>
        /// The digest argument is never read here, whereas iText's PdfSigner computes the document
        /// digest with the IExternalDigest it is given.
        /// </summary>
        public void SignDetached(BouncyCastleDigest resumo, IExternalSignature assinatura, IX509Certificate[] cadeia,
            ICollection<Seguranca.ICrlClient>? crl, IOcspClient? ocsp, Itsp.ITsaClient? tsa, int tamanhoEstimado, CryptoStandard padrao)
        {
            var p = _propriedades;
            var aparencia = Itsp.PdfStamper.CreateSignature(leitor.Leitor, saida, '\0').SignatureAppearance;
            aparencia.Reason = p.Motivo;
            aparencia.Location = p.Local;
            aparencia.SignatureCreator = p.Criador;
            aparencia.CertificationLevel = p.NivelCertificacao;
            aparencia.Acro6Layers = true; // sem as camadas antigas do Acrobat (ponto de interrogação)
            if (p.Retangulo != null)
                aparencia.SetVisibleSignature(p.Retangulo.ParaITextSharp(), p.Pagina, p.NomeCampo);

            // Only the paragraphs' text, joined by line breaks, and the font and size of the first
            // paragraph reach the appearance, whereas iText's SignatureFieldAppearance lays out
            // each paragraph with its own font settings.
            var paragrafos = p.Aparencia?.Paragrafos ?? new();
            if (paragrafos.Count > 0)
            {
                aparencia.Layer2Text = string.Join("\n", paragrafos.Select(x => x.Texto));
                aparencia.Layer2Font = Fonte(paragrafos[0]);
            }

            Seguranca.MakeSignature.SignDetached(aparencia, new AssinaturaExterna(assinatura),
                cadeia.Select(c => ((X509CertificateBC)c).Certificado).ToList(), crl, ocsp, tsa, tamanhoEstimado,
                padrao == CryptoStandard.CMS ? Seguranca.CryptoStandard.Cms : Seguranca.CryptoStandard.Cades);
        }

        // A primeira família do parágrafo que é uma fonte padrão do PDF, senão Helvetica; WinAnsi imprime os acentos.
        private static iTextSharp.text.Font Fonte(Paragraph paragrafo)
        {
            var nome = paragrafo.Familias.Select(f => f.ToLowerInvariant() switch
            {
                "helvetica" => Itsp.BaseFont.HELVETICA,
                "timesroman" => Itsp.BaseFont.TIMES_ROMAN,
                "courier" => Itsp.BaseFont.COURIER,
                _ => null
            }).FirstOrDefault(n => n != null) ?? Itsp.BaseFont.HELVETICA;
            return new iTextSharp.text.Font(Itsp.BaseFont.CreateFont(nome, Itsp.BaseFont.CP1252, false), paragrafo.Tamanho);
        }

        /// <summary>
        /// GetSignatureMechanismParameters is never passed on, so mechanism parameters such as
        /// RSASSA-PSS settings from the caller have no effect here, unlike in iText.
        /// </summary>
        private class AssinaturaExterna(IExternalSignature assinatura) : Seguranca.IExternalSignature
        {
            public string GetHashAlgorithm() => assinatura.GetDigestAlgorithmName();
            public string GetEncryptionAlgorithm() => assinatura.GetSignatureAlgorithmName();
            public byte[] Sign(byte[] mensagem) => assinatura.Sign(mensagem);
        }
    }
}
