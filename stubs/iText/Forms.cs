// Substituto (stubs/iText) dos formulários e da aparência da API iText que src/Program.cs usa:
// só os membros chamados, com a leitura dos campos entregue ao iTextSharp.LGPLv2.Core.
using System.Collections.Generic;
using System.Linq;
using iText.Forms.Fields;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using Itsp = iTextSharp.text.pdf;

namespace iText.Forms.Fields
{
    public class PdfFormField;
    public class PdfSignatureFormField : PdfFormField;
}

namespace iText.Forms
{
    public class PdfAcroForm(Itsp.AcroFields campos)
    {
        // Nulo quando o PDF não tem formulário (/AcroForm); este substituto nunca cria um.
        public static PdfAcroForm? GetAcroForm(PdfDocument documento, bool criarSeAusente) =>
            documento.Leitor.Catalog.Contains(Itsp.PdfName.Acroform) ? new(documento.Leitor.AcroFields) : null;

        public IDictionary<string, PdfFormField> GetAllFormFields() => campos.Fields.Keys.ToDictionary(
            nome => nome,
            nome => campos.GetFieldType(nome) == Itsp.AcroFields.FIELD_TYPE_SIGNATURE ? new PdfSignatureFormField() : new PdfFormField());
    }
}

namespace iText.Forms.Form.Element
{
    public class SignatureFieldAppearance(string id)
    {
        internal List<Paragraph> Paragrafos = new();
        public void SetContent(Div conteudo) => Paragrafos = conteudo.Paragrafos;
        public void SetContent(string texto) => Paragrafos = new() { new Paragraph(texto) };
    }
}

namespace iText.Layout.Element
{
    public class Paragraph(string texto)
    {
        internal readonly string Texto = texto;
        internal IList<string> Familias = new List<string>();
        internal float Tamanho; // 0: o texto se ajusta ao retângulo
        public void SetFontFamily(IList<string> familias) => Familias = familias;
        public void SetFontSize(float tamanho) => Tamanho = tamanho;
    }

    public class Div
    {
        internal readonly List<Paragraph> Paragrafos = new();
        public Div Add(Paragraph paragrafo) { Paragrafos.Add(paragrafo); return this; }
    }
}
