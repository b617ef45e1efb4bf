// Replacement for the SDK's image to PDF converter: placing image pages on PDF pages, over PDFsharp.
using System.Globalization;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfTools.Image;
using PdfTools.Image2Pdf.Profiles;
using PdfTools.Pdf;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Image2Pdf
{
    /// <summary>
    /// Turns images into one PDF, a page for each image (each TIFF frame).
    /// </summary>
    public class Converter
    {
        public Pdf.Document ConvertMultiple(DocumentList images, Stream stream, Profile profile, OutputOptions outputOptions)
        {
            var pdf = new PdfSharpDocument();
            // Else PDFsharp gives each new page a transparency group, which PDF/A-1 forbids and images don't need.
            pdf.Options.ColorMode = PdfColorMode.Undefined;
            // The content streams are a line each; PDFsharp's deflate of them leaves the zlib end out.
            pdf.Options.CompressContentStreams = false;
            var conformance = profile.Conformance;
            var archive = profile as Archive;
            // PDF/A-1 allows no transparency, and levels a and u carry the logical structure.
            bool opaque = conformance.PdfA?.Item1 == 1;
            bool tagged = archive != null && conformance.PdfA?.Item2 is Conformance.PdfALevel.A or Conformance.PdfALevel.U;
            var figures = new List<PdfDictionary>();

            foreach (var frame in images.SelectMany(image => image.RasterFrames))
            {
                var place = profile.ImageOptions.Mapping.Place(frame.Width * 72 / frame.DpiX, frame.Height * 72 / frame.DpiY);
                var page = pdf.AddPage();
                page.MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(place.PageWidth, place.PageHeight));
                var xobjects = new PdfDictionary(pdf);
                xobjects.Elements.SetReference("/Im0", ImageObject(pdf, frame, opaque));
                page.Resources.Elements["/XObject"] = xobjects;

                var draw = string.Format(CultureInfo.InvariantCulture, "q {0:0.###} 0 0 {1:0.###} {2:0.###} {3:0.###} cm /Im0 Do Q", place.Width, place.Height, place.X, place.Y);
                if (tagged)
                {
                    draw = "/Figure <</MCID 0>> BDC " + draw + " EMC";
                    var figure = Add(pdf, "/StructElem", ("/S", new PdfName("/Figure")), ("/Pg", page.Reference), ("/K", new PdfInteger(0)));
                    if (figures.Count < archive.AlternateText.Count)
                        figure.Elements["/Alt"] = new PdfString(archive.AlternateText[figures.Count], PdfStringEncoding.Unicode);
                    page.Elements.SetInteger("/StructParents", figures.Count);
                    figures.Add(figure);
                }
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(draw));
            }

            if (tagged)
                AddStructure(pdf, figures);
            if (archive?.Language != null)
                pdf.Language = archive.Language;
            Writer.SetConformance(pdf, conformance);
            return Pdf.Document.Save(pdf, stream, outputOptions);
        }

        static PdfDictionary Add(PdfSharpDocument pdf, string type, params (string Key, PdfItem Value)[] entries)
        {
            var dictionary = new PdfDictionary(pdf);
            if (type != null)
                dictionary.Elements.SetName("/Type", type);
            foreach (var (key, value) in entries)
                dictionary.Elements[key] = value;
            pdf.Internals.AddObject(dictionary);
            return dictionary;
        }

        /// <summary>
        /// The structure tree: a Document element holding one Figure per page, each page's marked
        /// content 0, and the parent tree that leads from the pages back to them.
        /// </summary>
        static void AddStructure(PdfSharpDocument pdf, List<PdfDictionary> figures)
        {
            var root = Add(pdf, "/StructTreeRoot", ("/ParentTreeNextKey", new PdfInteger(figures.Count)));
            var kids = new PdfArray(pdf);
            var nums = new PdfArray(pdf);
            var document = Add(pdf, "/StructElem", ("/S", new PdfName("/Document")), ("/P", root.Reference), ("/K", kids));
            for (int i = 0; i < figures.Count; i++)
            {
                figures[i].Elements["/P"] = document.Reference;
                kids.Elements.Add(figures[i].Reference);
                nums.Elements.Add(new PdfInteger(i));
                nums.Elements.Add(new PdfArray(pdf, figures[i].Reference));
            }
            var parentTree = new PdfDictionary(pdf);
            parentTree.Elements["/Nums"] = nums;
            root.Elements["/ParentTree"] = parentTree;
            root.Elements["/K"] = document.Reference;
            var markInfo = new PdfDictionary(pdf);
            markInfo.Elements.SetBoolean("/Marked", true);
            pdf.Internals.Catalog.Elements["/MarkInfo"] = markInfo;
            pdf.Internals.Catalog.Elements["/StructTreeRoot"] = root.Reference;
        }

        /// <summary>
        /// The image XObject: JPEG data embedded as it is, else the pixels deflated as 1-bit gray
        /// (black and white only), 8-bit gray or RGB, with their alpha as soft mask unless the
        /// image is to be flattened onto white.
        /// </summary>
        static PdfDictionary ImageObject(PdfSharpDocument pdf, RasterFrame frame, bool opaque)
        {
            var image = Add(pdf, "/XObject", ("/Subtype", new PdfName("/Image")), ("/Width", new PdfInteger(frame.Width)),
                ("/Height", new PdfInteger(frame.Height)), ("/BitsPerComponent", new PdfInteger(8)));
            if (frame.Jpeg != null)
            {
                image.Elements.SetName("/ColorSpace", frame.JpegComponents == 1 ? "/DeviceGray" : "/DeviceRGB");
                image.Elements.SetName("/Filter", "/DCTDecode");
                image.CreateStream(frame.Jpeg);
                return image;
            }

            var px = (byte[])frame.Rgba.Clone();
            int count = frame.Width * frame.Height;
            bool alpha = false, gray = true, bitonal = true;
            for (int i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] != 255 && opaque)
                {
                    for (int c = 0; c < 3; c++)
                        px[i + c] = (byte)((px[i + c] * px[i + 3] + 255 * (255 - px[i + 3])) / 255);
                    px[i + 3] = 255;
                }
                alpha |= px[i + 3] != 255;
                gray &= px[i] == px[i + 1] && px[i] == px[i + 2];
                bitonal &= px[i] is 0 or 255;
            }

            byte[] data;
            if (gray && bitonal && !alpha)
            {
                int rowBytes = (frame.Width + 7) / 8;
                data = new byte[rowBytes * frame.Height];
                for (int i = 0; i < count; i++)
                    if (px[i * 4] != 0)
                        data[i / frame.Width * rowBytes + i % frame.Width / 8] |= (byte)(0x80 >> (i % frame.Width % 8));
                image.Elements.SetInteger("/BitsPerComponent", 1);
            }
            else
            {
                data = new byte[count * (gray ? 1 : 3)];
                for (int i = 0, j = 0; i < px.Length; i += 4)
                    for (int c = 0; c < (gray ? 1 : 3); c++)
                        data[j++] = px[i + c];
            }
            image.Elements.SetName("/ColorSpace", gray ? "/DeviceGray" : "/DeviceRGB");
            Deflate(image, data);

            if (alpha)
            {
                var mask = Add(pdf, "/XObject", ("/Subtype", new PdfName("/Image")), ("/Width", new PdfInteger(frame.Width)),
                    ("/Height", new PdfInteger(frame.Height)), ("/BitsPerComponent", new PdfInteger(8)), ("/ColorSpace", new PdfName("/DeviceGray")));
                var alphas = new byte[count];
                for (int i = 0; i < count; i++)
                    alphas[i] = px[i * 4 + 3];
                Deflate(mask, alphas);
                image.Elements["/SMask"] = mask.Reference;
            }
            return image;
        }

        static void Deflate(PdfDictionary image, byte[] data)
        {
            var buffer = new MemoryStream();
            using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal))
                zlib.Write(data);
            image.Elements.SetName("/Filter", "/FlateDecode");
            image.CreateStream(buffer.ToArray());
        }
    }
}
