// Substituto (stubs/iText) da parte de leitura da API iText que src/Program.cs usa:
// só os membros chamados, com o trabalho real entregue ao iTextSharp.LGPLv2.Core.
using System;
using System.Collections.Generic;
using System.IO;
using Itsp = iTextSharp.text.pdf;

namespace iText.Kernel.Geom
{
    public class Rectangle(float x, float y, float largura, float altura)
    {
        public float GetWidth() => largura;
        public float GetHeight() => altura;
        internal iTextSharp.text.Rectangle ParaITextSharp() => new(x, y, x + largura, y + altura);
    }
}

namespace iText.Kernel.Pdf
{
    public class PdfName(string nome) : Itsp.PdfName(nome)
    {
        public static readonly Itsp.PdfName BaseFont = Basefont;
    }

    public class PdfReader(Stream entrada) : IDisposable
    {
        internal readonly Itsp.PdfReader Leitor = new(entrada, false);
        public void Dispose() => Leitor.Dispose();
    }

    public class PdfDocument(PdfReader leitor) : IDisposable
    {
        internal readonly Itsp.PdfReader Leitor = leitor.Leitor;
        public PdfPage GetPage(int numero) => new(Leitor, numero);
        public PdfCatalog GetCatalog() => new(Leitor.Catalog);
        /// <summary>
        /// Dispose does nothing in this stub, so the iTextSharp reader stays open until the
        /// PdfReader wrapper is disposed, whereas disposing an iText PdfDocument closes the
        /// document.
        /// </summary>
        public void Dispose() { }
    }

    public class PdfCatalog(Itsp.PdfDictionary catalogo)
    {
        public PdfDictionary GetPdfObject() => new(catalogo);
    }

    public class PdfDictionary(Itsp.PdfDictionary dicionario)
    {
        public bool ContainsKey(PdfName chave) => dicionario.Contains(chave);
        public ICollection<Itsp.PdfName> KeySet() => dicionario.Keys;
        public PdfDictionary? GetAsDictionary(Itsp.PdfName chave) => dicionario.GetAsDict(chave) is { } valor ? new(valor) : null;
        public Itsp.PdfName? GetAsName(Itsp.PdfName chave) => dicionario.GetAsName(chave);
    }

    public class PdfPage(Itsp.PdfReader leitor, int numero)
    {
        public Geom.Rectangle GetPageSize()
        {
            var caixa = leitor.GetPageSize(numero);
            return new(caixa.Left, caixa.Bottom, caixa.Width, caixa.Height);
        }

        public PdfResources GetResources() => new(leitor.GetPageN(numero).GetAsDict(Itsp.PdfName.Resources));
    }

    public class PdfResources(Itsp.PdfDictionary recursos)
    {
        public PdfDictionary? GetResource(Itsp.PdfName tipo) =>
            recursos?.GetAsDict(tipo) is { } dicionario ? new(dicionario) : null;
    }

    public class StampingProperties;
}
