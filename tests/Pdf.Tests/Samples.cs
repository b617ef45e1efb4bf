using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;

namespace Pdf.Tests
{
    /// <summary>
    /// Simple input PDFs made in code. Page i (1-based) is 200 + 10 * i points wide, so a page's
    /// origin can be told from its width, and carries a filled box.
    /// </summary>
    public static class Samples
    {
        /// <summary>
        /// Writes a PDF and returns its path. With interactive, every page has an outline item, a
        /// link to the next page and a text annotation; page 1 has a text form field "Name" and an
        /// unsigned signature field "Sig"; the document has a named destination "First" and an
        /// embedded file "data.txt".
        /// </summary>
        public static string Pdf(string path, int pages = 1, string userPassword = null, string ownerPassword = null, bool interactive = false)
        {
            using var pdf = new PdfDocument();
            pdf.Info.Title = Path.GetFileNameWithoutExtension(path);
            for (int i = 1; i <= pages; i++)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(200 + 10 * i);
                page.Height = XUnit.FromPoint(300);
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawRectangle(XBrushes.SteelBlue, 20, 20, 100, 10 * i);
            }
            if (interactive)
            {
                for (int i = 0; i < pages; i++)
                {
                    var page = pdf.Pages[i];
                    pdf.Outlines.Add("Page " + (i + 1), page);
                    page.Annotations.Add(new PdfTextAnnotation { Contents = "Note " + (i + 1), Rectangle = new PdfRectangle(new XRect(150, 250, 20, 20)) });
                    var link = new PdfDictionary(pdf);
                    link.Elements.SetName("/Type", "/Annot");
                    link.Elements.SetName("/Subtype", "/Link");
                    link.Elements["/Rect"] = new PdfRectangle(new XRect(20, 200, 50, 20));
                    var dest = new PdfArray(pdf);
                    dest.Elements.Add(pdf.Pages[(i + 1) % pages].Reference);
                    dest.Elements.Add(new PdfName("/Fit"));
                    link.Elements["/Dest"] = dest;
                    AddAnnotation(page, link);
                }
                var form = new PdfDictionary(pdf);
                var fields = new PdfArray(pdf);
                form.Elements["/Fields"] = fields;
                pdf.Internals.Catalog.Elements["/AcroForm"] = form;
                fields.Elements.Add(Field(pdf, "/Tx", "Name", new XRect(20, 100, 100, 20)).Reference);
                fields.Elements.Add(Field(pdf, "/Sig", "Sig", new XRect(20, 130, 100, 20)).Reference);
                pdf.AddNamedDestination("First", 1, PdfSharp.Pdf.Advanced.PdfNamedDestinationParameters.CreateFit());
                pdf.AddEmbeddedFile("data.txt", new MemoryStream("hello"u8.ToArray()));
            }
            if (userPassword != null || ownerPassword != null)
            {
                pdf.SecuritySettings.UserPassword = userPassword ?? "";
                pdf.SecuritySettings.OwnerPassword = ownerPassword ?? userPassword;
            }
            pdf.Save(path);
            return path;
        }

        /// <summary>
        /// A field with one widget on page 1 whose appearance is a filled box.
        /// </summary>
        static PdfDictionary Field(PdfDocument pdf, string type, string name, XRect rect)
        {
            var appearance = new PdfDictionary(pdf);
            pdf.Internals.AddObject(appearance);
            appearance.Elements.SetName("/Type", "/XObject");
            appearance.Elements.SetName("/Subtype", "/Form");
            appearance.Elements["/BBox"] = new PdfRectangle(new XRect(0, 0, rect.Width, rect.Height));
            appearance.CreateStream(System.Text.Encoding.ASCII.GetBytes($"1 0 0 rg 0 0 {rect.Width} {rect.Height} re f"));
            var ap = new PdfDictionary(pdf);
            ap.Elements.SetReference("/N", appearance);
            var widget = new PdfDictionary(pdf);
            widget.Elements.SetName("/Type", "/Annot");
            widget.Elements.SetName("/Subtype", "/Widget");
            widget.Elements.SetName("/FT", type);
            widget.Elements.SetString("/T", name);
            widget.Elements.SetInteger("/F", 4);
            widget.Elements["/Rect"] = new PdfRectangle(rect);
            widget.Elements["/AP"] = ap;
            AddAnnotation(pdf.Pages[0], widget);
            return widget;
        }

        static void AddAnnotation(PdfPage page, PdfDictionary annotation)
        {
            page.Owner.Internals.AddObject(annotation);
            annotation.Elements.SetReference("/P", page);
            if (page.Elements.GetArray("/Annots") is not PdfArray annots)
                page.Elements["/Annots"] = annots = new PdfArray(page.Owner);
            annots.Elements.Add(annotation.Reference);
        }
    }
}
