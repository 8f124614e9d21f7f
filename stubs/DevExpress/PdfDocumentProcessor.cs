// Stand-in for DevExpress (DevExpress.Pdf.PdfDocumentProcessor and its graphics), written from this
// repository's callers only. The processor loads a document and writes it anew with
// iTextSharp.LGPLv2.Core (a full rewrite, not an incremental update), so what it saves holds
// no signatures: the signature values are taken out of the signature fields, which stay, empty.

using System.Drawing;
using iTextSharp.text.pdf;
using ItextRectangle = iTextSharp.text.Rectangle;

namespace DevExpress.Pdf
{
    /// <summary>Loads a PDF, adds pages, and saves it.</summary>
    public class PdfDocumentProcessor : IDisposable
    {
        private byte[] content;

        /// <summary>The loaded document; null before <see cref="LoadDocument(string)"/>.</summary>
        public PdfDocument Document { get; private set; }

        /// <summary>Reads the whole file, so the same path may be saved to afterwards.</summary>
        public void LoadDocument(string path)
        {
            content = File.ReadAllBytes(path);
            Document = new PdfDocument(content);
        }

        /// <summary>A surface to draw on, put on a page by <see cref="RenderNewPage"/>.</summary>
        public PdfGraphics CreateGraphics() => new PdfGraphics();

        /// <summary>
        /// Appends a page of <paramref name="pageSize"/> after the last one, carrying what was drawn on
        /// <paramref name="graphics"/>. Graphics coordinates are points from the page's top left
        /// corner, y growing downwards.
        /// </summary>
        public void RenderNewPage(PdfPaperSize pageSize, PdfGraphics graphics)
        {
            RequireDocument();
            if (pageSize == null)
                throw new ArgumentNullException(nameof(pageSize));
            if (graphics == null)
                throw new ArgumentNullException(nameof(graphics));
            using var reader = new PdfReader(content);
            var output = new MemoryStream();
            var stamper = new PdfStamper(reader, output);
            int page = reader.NumberOfPages + 1;
            float width = (float)pageSize.Width, height = (float)pageSize.Height;
            stamper.InsertPage(page, new ItextRectangle(width, height));
            foreach (PdfGraphicsAcroFormSignatureField field in graphics.SignatureFields)
            {
                if (stamper.AcroFields.GetFieldItem(field.Name) != null)
                    throw new InvalidOperationException($"The document already has a field named '{field.Name}'.");
                RectangleF box = field.Rectangle;
                var rect = new ItextRectangle(box.Left, height - box.Bottom, box.Right, height - box.Top);
                stamper.AddAnnotation(EmptySignatureField(stamper.Writer, field.Name, rect, field.Text), page);
            }
            stamper.Close();
            content = output.ToArray();
            Document = new PdfDocument(content);
        }

        /// <summary>Writes the document anew, without signatures (see the file's head).</summary>
        public void SaveDocument(string path)
        {
            RequireDocument();
            using var reader = new PdfReader(content);
            AcroFields fields = reader.AcroFields;
            foreach (string name in fields.GetSignatureNames())
            {
                AcroFields.Item item = fields.GetFieldItem(name);
                for (int i = 0; i < item.Size; i++)
                {
                    item.GetValue(i).Remove(PdfName.V);
                    item.GetWidget(i).Remove(PdfName.Ap);
                }
            }
            PdfDictionary catalog = reader.Catalog;
            catalog.Remove(new PdfName("DSS"));
            catalog.Remove(PdfName.Perms);
            (PdfReader.GetPdfObject(catalog.Get(PdfName.Acroform)) as PdfDictionary)?.Remove(PdfName.Sigflags);
            reader.RemoveUnusedObjects();

            var output = new MemoryStream();
            var stamper = new PdfStamper(reader, output);
            stamper.Close();
            content = output.ToArray();
            File.WriteAllBytes(path, content);
            Document = new PdfDocument(content);
        }

        public void Dispose()
        {
            content = null;
            Document = null;
        }

        private void RequireDocument()
        {
            if (content == null)
                throw new InvalidOperationException("No document is loaded.");
        }

        /// <summary>An unsigned signature field whose appearance is a frame with the text in it.</summary>
        private static PdfFormField EmptySignatureField(PdfWriter writer, string name, ItextRectangle rect, string text)
        {
            PdfFormField field = PdfFormField.CreateSignature(writer);
            field.FieldName = name;
            field.SetWidget(rect, PdfAnnotation.HighlightInvert);
            field.Flags = PdfAnnotation.FLAGS_PRINT;

            PdfAppearance appearance = PdfAppearance.CreateAppearance(writer, rect.Width, rect.Height);
            appearance.SetLineWidth(1);
            appearance.Rectangle(0.5f, 0.5f, rect.Width - 1, rect.Height - 1);
            appearance.Stroke();
            if (!string.IsNullOrEmpty(text))
            {
                BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);
                float size = Math.Min(12f, rect.Height / 2);
                appearance.BeginText();
                appearance.SetFontAndSize(font, size);
                appearance.SetTextMatrix(4, (rect.Height - size) / 2 + size * 0.2f);
                appearance.ShowText(text);
                appearance.EndText();
            }
            field.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
            return field;
        }
    }

    /// <summary>The loaded document, as far as callers look into it.</summary>
    public class PdfDocument
    {
        internal PdfDocument(byte[] content)
        {
            using var reader = new PdfReader(content);
            var pages = new List<PdfPage>();
            for (int i = 1; i <= reader.NumberOfPages; i++)
            {
                ItextRectangle box = reader.GetPageSize(i);
                pages.Add(new PdfPage(new PdfRectangle(box.Left, box.Bottom, box.Right, box.Top)));
            }
            Pages = pages;
        }

        public IReadOnlyList<PdfPage> Pages { get; }
    }

    /// <summary>A page of a loaded document.</summary>
    public class PdfPage
    {
        internal PdfPage(PdfRectangle mediaBox) => MediaBox = mediaBox;

        public PdfRectangle MediaBox { get; }
    }

    /// <summary>What is to be drawn on a new page; here, form fields.</summary>
    public class PdfGraphics : IDisposable
    {
        internal List<PdfGraphicsAcroFormSignatureField> SignatureFields { get; } = new List<PdfGraphicsAcroFormSignatureField>();

        public void AddFormField(PdfGraphicsAcroFormSignatureField field)
        {
            SignatureFields.Add(field ?? throw new ArgumentNullException(nameof(field)));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>An empty signature field to draw, in graphics coordinates (points, top left origin).</summary>
    public class PdfGraphicsAcroFormSignatureField
    {
        public PdfGraphicsAcroFormSignatureField(string name, RectangleF rectangle)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A field needs a name.", nameof(name));
            if (name.Contains('.'))
                throw new ArgumentException("Field names cannot contain a dot.", nameof(name));
            Name = name;
            Rectangle = rectangle;
        }

        internal string Name { get; }
        internal RectangleF Rectangle { get; }

        /// <summary>Text shown in the field until it is signed.</summary>
        public string Text { get; set; }
    }
}
