using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace Pdf.Tests
{
    public class OptimizeTests
    {
        /// <summary>
        /// Page 1: a 1200x900 photo drawn at 600 dpi, a link, a square annotation, an embedded
        /// Helvetica and an uncompressed thumbnail; page 2: an 850x1100 scan of gray pixels filling
        /// the page. Page 1 has XMP metadata, the document a title.
        /// </summary>
        static string Input(string dir, string name = "in.pdf")
        {
            using var doc = new PdfDocument();
            doc.Info.Title = "Sample";
            // 1200 px drawn 144 pt (2 in) wide is 600 dpi. optimize-web brings it to 300 px, which
            // is 150 dpi.
            var page = AddPage(doc, Photo(1200, 900), new XRect(72, 72, 144, 108));
            page.AddWebLink(new PdfRectangle(new XRect(72, 700, 100, 20)), "https://example.com/");
            // These program bytes are labelled Helvetica, a standard font, which optimize-minimal
            // drops.
            var program = Add(doc, PdfSharp.WPFonts.FontDataHelper.SegoeWP);
            var font = Add(doc, null, ("/Type", "/Font"), ("/Subtype", "/TrueType"), ("/BaseFont", "/Helvetica"), ("/Encoding", "/WinAnsiEncoding"));
            font.Elements["/FontDescriptor"] = Add(doc, null, ("/Type", "/FontDescriptor"), ("/FontName", "/Helvetica"), ("/FontFile2", program)).Reference;
            page.Resources.Elements["/Font"] = Add(doc, null, ("/FH", font));
            // A second content stream after the one XGraphics wrote. /FH names the font set above.
            page.Contents.AppendContent().CreateStream("BT /FH 24 Tf 72 600 Td (Hello) Tj ET"u8.ToArray());
            var appearance = Add(doc, "1 0 0 RG 1 1 98 48 re S"u8.ToArray(), ("/Subtype", "/Form"));
            appearance.Elements["/BBox"] = new PdfRectangle(new XRect(0, 0, 100, 50));
            var square = Add(doc, null, ("/Type", "/Annot"), ("/Subtype", "/Square"), ("/AP", Add(doc, null, ("/N", appearance))));
            square.Elements["/Rect"] = new PdfRectangle(new XRect(400, 600, 100, 50));
            // The web link has already created the page's annotation array.
            page.Elements.GetArray("/Annots").Elements.Add(square.Reference);
            // 30000 bytes are 100 x 100 RGB samples, stored without a filter.
            var thumb = Add(doc, Enumerable.Range(0, 30000).Select(i => (byte)(i % 251)).ToArray(), ("/Subtype", "/Image"), ("/ColorSpace", "/DeviceRGB"));
            foreach (var (key, value) in new[] { ("/Width", 100), ("/Height", 100), ("/BitsPerComponent", 8) })
                thumb.Elements.SetInteger(key, value);
            page.Elements["/Thumb"] = thumb.Reference;
            page.Elements["/Metadata"] = Add(doc, "<x:xmpmeta xmlns:x='adobe:ns:meta/'/>"u8.ToArray(), ("/Type", "/Metadata"), ("/Subtype", "/XML")).Reference;
            // 850 px across 612 pt (8.5 in) is 100 dpi. Black ink on white with silver dust is all
            // neutral, so optimize-web can store the scan as DeviceGray.
            AddPage(doc, Scan(850, 1100), new XRect(0, 0, 612, 792));
            var path = Path.Combine(dir, name);
            doc.Save(path);
            return path;
        }

        static PdfPage AddPage(PdfDocument doc, byte[] image, XRect rect)
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (XUnit.FromPoint(612), XUnit.FromPoint(792));
            using var g = XGraphics.FromPdfPage(page);
            g.DrawImage(XImage.FromStream(new MemoryStream(image)), rect);
            return page;
        }

        /// <summary>
        /// An indirect object with the given names or objects and stream.
        /// </summary>
        static PdfDictionary Add(PdfDocument doc, byte[] stream, params (string Key, object Value)[] entries)
        {
            var d = new PdfDictionary(doc);
            foreach (var (key, value) in entries)
                d.Elements[key] = value is string name ? new PdfName(name) : value is PdfDictionary { Reference: { } r } ? r : (PdfItem)value;
            if (stream != null)
                d.CreateStream(stream);
            // Registering makes the dictionary indirect, which gives it the Reference callers
            // store.
            doc.Internals.AddObject(d);
            return d;
        }

        static byte[] Photo(int width, int height)
        {
            using var bitmap = new SKBitmap(width, height);
            // Fixed seeds give the same images every run, so the size comparisons repeat.
            var random = new Random(1);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, new SKColor((byte)(x * 200 / width + random.Next(24)), (byte)(128 + 100 * Math.Sin(x / 40.0 + y / 60.0)), (byte)(y * 200 / height)));
            return bitmap.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        }

        static byte[] Scan(int width, int height)
        {
            using var bitmap = new SKBitmap(width, height);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.White);
            var random = new Random(2);
            using var ink = new SKPaint { Color = SKColors.Black };
            for (var y = 90; y < height - 90; y += 28)
                for (var x = 80; x < width - 80; x += random.Next(20, 90))
                    canvas.DrawRect(x, y, random.Next(10, 60), 12, ink);
            using var dust = new SKPaint { Color = SKColors.Silver };
            // 850 * 1100 / 50 = 18700 specks.
            for (var i = 0; i < width * height / 50; i++)
                canvas.DrawPoint(random.Next(width), random.Next(height), dust);
            return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        /// <summary>
        /// Runs the command on a new input, checks that the output is smaller with both pages,
        /// and returns the output opened.
        /// </summary>
        static PdfDocument Optimize(params string[] command)
        {
            var dir = Cli.TempDir();
            var input = Input(dir);
            var output = Path.Combine(dir, "out.pdf");
            var result = Cli.Run(new[] { input }.Concat(command).Append(output).ToArray());
            Assert.True(result.Code == 0, result.Err);
            // Every strategy must make the file smaller.
            Assert.True(new FileInfo(output).Length < new FileInfo(input).Length);
            var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
            Assert.Equal(2, pdf.PageCount);
            return pdf;
        }

        static PdfDictionary XObject(PdfDocument pdf, int page) =>
            pdf.Pages[page].Resources.Elements.GetDictionary("/XObject").Elements.Values.Select(v => ((PdfReference)v).Value as PdfDictionary).First();

        /// <summary>
        /// Page-level XMP, which Input puts on the first page.
        /// </summary>
        static bool HasMetadata(PdfDocument pdf) => pdf.Pages[0].Elements.ContainsKey("/Metadata");

        [Fact]
        public void OptimizeWebDownsamplesGraysAndRemoves()
        {
            var pdf = Optimize("optimize-web");
            Assert.Equal(300, XObject(pdf, 0).Elements.GetInteger("/Width"));
            Assert.Equal("/DeviceGray", XObject(pdf, 1).Elements.GetName("/ColorSpace"));
            Assert.False(pdf.Pages[0].Elements.ContainsKey("/Thumb") || HasMetadata(pdf));
        }

        [Fact]
        public void OptimizePrintKeepsResolution()
        {
            var pdf = Optimize("optimize-print", "-rm", "-ncm");
            Assert.Equal(1200, XObject(pdf, 0).Elements.GetInteger("/Width"));
            Assert.False(pdf.Pages[0].Elements.ContainsKey("/Thumb") || HasMetadata(pdf));
            // The title "Sample" set in Input reads empty.
            Assert.Equal("", pdf.Info.Title);
        }

        [Fact]
        public void OptimizeArchiveKeepsMetadataAndCompresses()
        {
            var pdf = Optimize("optimize-archive", "-kt");
            Assert.True(HasMetadata(pdf));
            // The thumbnail was stored unfiltered in Input; once kept, it comes out
            // Flate-compressed.
            Assert.Equal("/FlateDecode", pdf.Pages[0].Elements.GetDictionary("/Thumb").Elements.GetName("/Filter"));
        }

        [Fact]
        public void OptimizeMinimalRemovesStandardFontProgram()
        {
            var pdf = Optimize("optimize-minimal", "-q", "0.5");
            var font = pdf.Pages[0].Resources.Elements.GetDictionary("/Font").Elements.GetDictionary("/FH");
            // The standard Helvetica loses its embedded program.
            Assert.False(font.Elements.GetDictionary("/FontDescriptor").Elements.ContainsKey("/FontFile2"));
        }

        [Fact]
        public void OptimizeMrcLayersTheScan()
        {
            var pdf = Optimize("optimize-mrc", "-lr", "50", "-rp");
            Assert.Equal("/Form", XObject(pdf, 1).Elements.GetName("/Subtype"));
            Assert.Equal("/Image", XObject(pdf, 0).Elements.GetName("/Subtype"));

            // A fractional resolution reads the same under a locale with a decimal comma.
            static int BackgroundWidth(PdfDocument pdf) => XObject(pdf, 1).Elements.GetDictionary("/Resources")
                .Elements.GetDictionary("/XObject").Elements.GetDictionary("/B").Elements.GetInteger("/Width");
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under de-DE a comma is the decimal separator, so "50.0" read with the current
            // culture would not mean fifty.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(BackgroundWidth(pdf), BackgroundWidth(Optimize("optimize-mrc", "-lr", "50.0", "-rp")));
            }
            finally
            {
                // The culture is restored even when the assertion fails, since it stays set on the
                // thread.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ChainedAfterMergeAndWildcards()
        {
            var dir = Cli.TempDir();
            var inputs = new[] { Input(dir, "a.pdf"), Input(dir, "b.pdf") };
            // ":" chains merge into optimize-web; the two inputs give 2 + 2 pages.
            var merged = Cli.Run(inputs[0], inputs[1], "merge", ":", "optimize-web", Path.Combine(dir, "out.pdf"));
            Assert.True(merged.Code == 0, merged.Err);
            Assert.Equal(4, PdfReader.Open(Path.Combine(dir, "out.pdf"), PdfDocumentOpenMode.Import).PageCount);
            // The output folder is made beforehand. The input pattern also matches out.pdf.
            Directory.CreateDirectory(Path.Combine(dir, "web"));
            // "*" in the output takes each input's name, so a.pdf becomes a_web.pdf.
            Assert.Equal(0, Cli.Run(Path.Combine(dir, "*.pdf"), "optimize-web", Path.Combine(dir, "web", "*_web.pdf")).Code);
            Assert.True(File.Exists(Path.Combine(dir, "web", "a_web.pdf")) && File.Exists(Path.Combine(dir, "web", "b_web.pdf")));
        }

        [Fact]
        public void UnknownStrategyIsParameterError()
        {
            Assert.Equal(4, Cli.Run(Input(Cli.TempDir()), "optimize-web", "-csa", "Bogus", "out.pdf").Code);
        }

        [Fact]
        public void DownsamplingFollowsThreshold()
        {
            // A threshold of 700 dpi is above the photo's 600 dpi, so it keeps 1200 px.
            Assert.Equal(1200, XObject(Optimize("optimize-web", "-dt", "700"), 0).Elements.GetInteger("/Width"));
            // Downsampling to 300 dpi halves 1200 px to 600.
            Assert.Equal(600, XObject(Optimize("optimize-web", "-dr", "300"), 0).Elements.GetInteger("/Width"));
        }

        [Fact]
        public void RemovalSwitches()
        {
            // Flatten turns annotations into XObjects named with /Flat, and Remove drops the link,
            // so no /Annots is left. With -kt and -km the thumbnail and metadata stay.
            var pdf = Optimize("optimize-web", "-csa", "Flatten", "-csl", "Remove", "-kt", "-km");
            Assert.False(pdf.Pages[0].Elements.ContainsKey("/Annots"));
            Assert.Contains("/Flat", string.Join(" ", pdf.Pages[0].Resources.Elements.GetDictionary("/XObject").Elements.Keys));
            Assert.True(pdf.Pages[0].Elements.ContainsKey("/Thumb") && HasMetadata(pdf));

            var dir = Cli.TempDir();
            Assert.Equal(0, Cli.Run(Samples.Pdf(Path.Combine(dir, "f.pdf"), interactive: true), "optimize-print", "-csf", "Remove", "-rsa", "Remove", Path.Combine(dir, "out.pdf")).Code);
            var fields = PdfReader.Open(Path.Combine(dir, "out.pdf"), PdfDocumentOpenMode.Import);
            Assert.False(fields.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
            // The page must still have an /Annots array, and it holds no widgets.
            Assert.DoesNotContain(fields.Pages[0].Elements.GetArray("/Annots").Elements, a => ((PdfReference)a).Value is PdfDictionary d && d.Elements.GetName("/Subtype") == "/Widget");
        }
    }
}
