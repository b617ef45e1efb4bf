using System.Globalization;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfTools.Geometry.Units;
using SkiaSharp;
using Xunit;

namespace Pdf.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// 20 mm in points: 1440 / 25.4 ≈ 56.69. Dividing by the double 25.4 keeps the fraction.
        /// </summary>
        const double Mm20 = 20 * 72 / 25.4;

        /// <summary>
        /// A red disc on white (400x300, jpg), a blue disc on transparency (200x500, png), a
        /// three-frame 300x150 TIFF at 150 dpi, a 100x100 BMP at 96 dpi and a 120x80 GIF.
        /// </summary>
        static string Images()
        {
            var dir = Cli.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "a.jpg"), Disc(400, 300, SKColors.Red).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "b.png"), Disc(200, 500, SKColors.Blue, true).Encode(SKEncodedImageFormat.Png, 100).ToArray());
            // 3780 pixels per metre is 96 dpi (3780 * 0.0254 = 96.01), so the 100 px disc becomes
            // 75 pt.
            File.WriteAllBytes(Path.Combine(dir, "d.bmp"), Bmp(Disc(100, 100, SKColors.Black), 3780));
            File.WriteAllBytes(Path.Combine(dir, "e.gif"), Gif(Disc(120, 80, SKColors.Green)));
            // Disposed only when the method returns, which closes the TIFF with all three frames
            // before the caller reads it.
            using var tiff = Tiff.Open(Path.Combine(dir, "c.tiff"), "w");
            for (int page = 0; page < 3; page++)
            {
                // Fields are set again for every frame since each directory starts empty. One
                // strip holds all 150 rows.
                foreach (var (tag, value) in new[] { (TiffTag.IMAGEWIDTH, 300), (TiffTag.IMAGELENGTH, 150), (TiffTag.SAMPLESPERPIXEL, 1), (TiffTag.BITSPERSAMPLE, 8),
                    (TiffTag.PHOTOMETRIC, (int)Photometric.MINISBLACK), (TiffTag.ROWSPERSTRIP, 150), (TiffTag.RESOLUTIONUNIT, (int)ResUnit.INCH), (TiffTag.COMPRESSION, (int)Compression.LZW) })
                    tiff.SetField(tag, value);
                // At 150 dpi the 300x150 frame measures 2 x 1 in, that is 144 x 72 pt.
                tiff.SetField(TiffTag.XRESOLUTION, 150.0);
                tiff.SetField(TiffTag.YRESOLUTION, 150.0);
                var row = new byte[300];
                for (int y = 0; y < 150; y++)
                {
                    for (int x = 0; x < 300; x++)
                        row[x] = (byte)((x / 10 + y / 10 + page) % 2 * 255);
                    tiff.WriteScanline(row, y);
                }
                tiff.WriteDirectory();
            }
            return dir;
        }

        static SKBitmap Disc(int width, int height, SKColor color, bool transparent = false)
        {
            var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, transparent ? SKAlphaType.Unpremul : SKAlphaType.Opaque);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(transparent ? SKColors.Transparent : SKColors.White);
            canvas.DrawCircle(width / 2f, height / 2f, Math.Min(width, height) / 3f, new SKPaint { Color = color });
            return bitmap;
        }

        /// <summary>
        /// A 24-bit BMP (SkiaSharp encodes none), bottom-up rows padded to 4 bytes, with its pixels per metre.
        /// </summary>
        static byte[] Bmp(SKBitmap bitmap, int pixelsPerMetre)
        {
            // Rows pad to a multiple of 4 bytes. 100 px take 300 bytes, so the file is 54 + 300 *
            // 100 = 30054 bytes.
            int row = (bitmap.Width * 3 + 3) & ~3, size = 54 + row * bitmap.Height;
            var b = new byte[size];
            (b[0], b[1]) = ((byte)'B', (byte)'M');
            // Offsets of the header fields: file size, pixel offset 54, info header size 40,
            // width, and a positive height for bottom-up rows. Then come planes 1 and 24 bits as
            // the two 16-bit halves of one int, then both resolutions. Compression at 30 stays
            // zero.
            foreach (var (at, value) in new[] { (2, size), (10, 54), (14, 40), (18, bitmap.Width), (22, bitmap.Height), (26, 1 | 24 << 16), (38, pixelsPerMetre), (42, pixelsPerMetre) })
                BitConverter.GetBytes(value).CopyTo(b, at);
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // Rows are stored bottom-up, each pixel as blue, green, red.
                    var c = bitmap.GetPixel(x, bitmap.Height - 1 - y);
                    (b[54 + y * row + x * 3], b[55 + y * row + x * 3], b[56 + y * row + x * 3]) = (c.Blue, c.Green, c.Red);
                }
            return b;
        }

        /// <summary>
        /// A GIF (SkiaSharp encodes none) with a white, black, red, green palette: each pixel a
        /// literal 3-bit LZW code, a clear code before every two, so the code width never grows.
        /// </summary>
        static byte[] Gif(SKBitmap bitmap)
        {
            var palette = new[] { SKColors.White, SKColors.Black, SKColors.Red, SKColors.Green };
            byte[] size = { (byte)bitmap.Width, (byte)(bitmap.Width >> 8), (byte)bitmap.Height, (byte)(bitmap.Height >> 8) };
            var o = new List<byte>(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            // 0x81 sets the global colour table flag with size field 1, meaning 2^(1+1) = 4
            // entries, one per palette colour. Background index and aspect stay zero.
            o.AddRange(size.Concat(new byte[] { 0x81, 0, 0 }));
            foreach (var c in palette)
                o.AddRange(new[] { c.Red, c.Green, c.Blue });
            // Image descriptor at 0,0 with no local table and no interlace, followed by LZW
            // minimum code size 2.
            o.AddRange(new byte[] { 0x2C, 0, 0, 0, 0 }.Concat(size).Concat(new byte[] { 0, 2 }));
            var data = new List<byte>();
            int bits = 0, count = 0, acc = 0;
            void Put(int code)
            {
                // Codes are packed least significant bit first. Each full byte leaves the
                // accumulator at once, so at most 7 bits wait between calls.
                for (acc |= code << bits, bits += 3; bits >= 8; acc >>= 8, bits -= 8)
                    data.Add((byte)acc);
            }
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // Minimum code size 2 makes 4 the clear code and 5 the end code. After a
                    // clear, the first code adds no table entry and the second adds entry 6. The
                    // table never reaches 8 entries, so every code stays 3 bits wide.
                    if (count++ % 2 == 0)
                        Put(4);
                    // A colour outside the palette gives -1 from IndexOf and is written as white.
                    Put(Math.Max(0, Array.IndexOf(palette, bitmap.GetPixel(x, y))));
                }
            Put(5);
            // The remaining bits go out in a final byte with its upper bits zero.
            data.Add((byte)acc);
            // Data goes in sub-blocks of at most 255 bytes, each led by its length.
            for (int i = 0; i < data.Count; i += 255)
                o.AddRange(data.Skip(i).Take(255).Prepend((byte)Math.Min(255, data.Count - i)));
            // An empty sub-block ends the image data; 0x3B ends the file.
            o.AddRange(new byte[] { 0, 0x3B });
            return o.ToArray();
        }

        /// <summary>
        /// Runs the program on the files of the folder; the last argument is the output, which is returned opened.
        /// </summary>
        static PdfDocument Run(string dir, params string[] args)
        {
            var (code, _, err) = Cli.Run(InDir(dir, args));
            Assert.True(code == 0, err);
            return PdfReader.Open(Path.Combine(dir, args[^1]), PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Only bare names with these extensions are placed in the folder. Options and lengths such
        /// as 0.1m pass unchanged.
        /// </summary>
        static string[] InDir(string dir, string[] args) => args.Select(a => Regex.IsMatch(a, @"^\w+\.(jpg|png|tiff|bmp|gif|pdf)$") ? Path.Combine(dir, a) : a).ToArray();

        static void Near(double expected, double actual) => Assert.InRange(actual, expected - 0.02, expected + 0.02);

        /// <summary>
        /// The page's width and height, and where the image lies: x, y, width, height.
        /// </summary>
        static double[] Layout(PdfPage page)
        {
            var content = page.Contents.CreateSingleContent().Stream.UnfilteredValue;
            // The first scale-only matrix "w 0 0 h x y cm" gives the image's size and position.
            // Only unsigned decimals match.
            var cm = Regex.Match(System.Text.Encoding.ASCII.GetString(content), @"([\d.]+) 0 0 ([\d.]+) ([\d.]+) ([\d.]+) cm");
            double N(int i) => double.Parse(cm.Groups[i].Value, CultureInfo.InvariantCulture);
            return new[] { page.MediaBox.Width, page.MediaBox.Height, N(3), N(4), N(1), N(2) };
        }

        [Fact]
        public void ImportPutsEachImageAndTiffFrameOnAPageOfItsNaturalSize()
        {
            var dir = Images();
            using var pdf = Run(dir, "a.jpg", "b.png", "c.tiff", "d.bmp", "e.gif", "import", "-cl", "PDF 1.4", "out.pdf");
            // PDFsharp reports version 1.4 as 14.
            Assert.Equal(14, pdf.Version);
            // Seven pages: JPEG, PNG, the three TIFF frames, BMP and GIF.
            Assert.Equal(7, pdf.PageCount);
            // Auto: the page is the image plus 20mm margins; TIFF at 150 dpi, BMP at 96 dpi, else 72 dpi.
            var sizes = new[] { (400, 300), (200, 500), (144, 72), (144, 72), (144, 72), (75, 75), (120, 80) };
            // Each page is the image plus 2 * 56.69 pt, with the image at (56.69, 56.69). The JPEG
            // page is 513.39 x 413.39.
            for (int i = 0; i < 7; i++)
                Assert.Equal(new[] { sizes[i].Item1 + 2 * Mm20, sizes[i].Item2 + 2 * Mm20, Mm20, Mm20, sizes[i].Item1, sizes[i].Item2 },
                    Layout(pdf.Pages[i]), new Tolerance());
        }

        [Fact]
        public void ImportArchiveTagsEachImageWithItsAlternateText()
        {
            var dir = Images();
            using var pdf = Run(dir, "a.jpg", "import-archive", "-cl", "PDF/A-2a", "-at", "A red disc", "-l", "en", "out.pdf");
            var catalog = pdf.Internals.Catalog.Elements;
            Assert.Equal("en", catalog.GetString("/Lang"));
            Assert.True(catalog.GetDictionary("/MarkInfo").Elements.GetBoolean("/Marked"));
            var document = catalog.GetDictionary("/StructTreeRoot").Elements.GetDictionary("/K");
            // The figure is the first child of the document element, held as an indirect
            // reference.
            var figure = (PdfDictionary)((PdfReference)document.Elements.GetArray("/K").Elements[0]).Value;
            Assert.Equal("/Figure", figure.Elements.GetName("/S"));
            Assert.Equal("A red disc", figure.Elements.GetString("/Alt"));
            var xmp = System.Text.Encoding.UTF8.GetString(catalog.GetDictionary("/Metadata").Stream.UnfilteredValue);
            // [\s\S]* spans the line breaks between the two XMP elements.
            Assert.Matches(@"pdfaid:part>2<[\s\S]*pdfaid:conformance>A<", xmp);
            Assert.NotNull(catalog.GetArray("/OutputIntents"));
        }

        /// <summary>
        /// The JPEG is 400 x 300 pt. Plain fit on A4 centres it at (595.28 - 400) / 2 = 97.64. With
        /// 10mm margins the area is 538.58 pt wide, a scale of 1.3465, giving 403.94 pt high. With
        /// auto, 200 - 2 * 10 = 180 pt is a scale of 0.45, so the page is 135 + 20 = 155 pt high.
        /// </summary>
        [Theory]
        // fit: never enlarged unless -ff; centred in the area inside the margin.
        [InlineData("fit", 595.28, 841.89, 97.64, 270.94, 400, 300)]
        [InlineData("fit -pm 10mm -ff", 595.28, 841.89, 28.35, 218.98, 538.58, 403.94)]
        [InlineData("fit -ps 300pt 300pt -pm 0pt", 300, 300, 0, 37.5, 300, 225)]
        // auto: shrunk so that image and margins fit the maximum page size.
        [InlineData("auto -mps 200pt 1m -dpm 10pt", 200, 155, 10, 10, 180, 135)]
        // page: the page turns to the image's orientation; margins left, bottom, right, top.
        [InlineData("page -ps a5 -pm 10pt 20pt 30pt 40pt", 595.28, 419.53, 87.64, 49.77, 400, 300)]
        [InlineData("page -ps 4in 3in -pm 0pt", 288, 216, 0, 0, 288, 216)]
        public void MappingsSizeAndPlaceThePage(string mapping, double width, double height, double x, double y, double imageWidth, double imageHeight)
        {
            var dir = Images();
            // The mapping text becomes separate arguments between "import" and the output.
            using var pdf = Run(dir, new[] { "a.jpg", "import" }.Concat(mapping.Split(' ')).Append("out.pdf").ToArray());
            Assert.Equal(new[] { width, height, x, y, imageWidth, imageHeight }, Layout(pdf.Pages[0]), new Tolerance());
        }

        /// <summary>
        /// 0.1m = 100 mm = 283.46 pt and 2.5 in = 180 pt. Size names ignore case.
        /// </summary>
        [Theory]
        [InlineData("a3", 841.89, 1190.55)]
        [InlineData("letter", 612, 792)]
        [InlineData("LEGAL", 612, 1008)]
        [InlineData("21cm 29.7cm", 595.28, 841.89)]
        [InlineData("0.1m 2.5in", 283.46, 180)]
        [InlineData("100mm 150.5pt", 283.46, 150.5)]
        public void PageSizesParseWithUnits(string size, double width, double height)
        {
            var dir = Images();
            // The 75 x 75 pt BMP fits every size, so only the page size varies.
            using var pdf = Run(dir, new[] { "d.bmp", "import", "fit", "-ps" }.Concat(size.Split(' ')).Append("out.pdf").ToArray());
            Near(width, pdf.Pages[0].MediaBox.Width);
            Near(height, pdf.Pages[0].MediaBox.Height);
        }

        [Fact]
        public void BadUnitsThrow()
        {
            // A length needs a number, a known unit and a point as decimal separator.
            foreach (var text in new[] { "", "12", "12px", "mm", "1,5mm" })
                Assert.Throws<FormatException>(() => Length.Parse(text));
            foreach (var text in new[] { "a7", "10mm", "1mm 2mm 3mm" })
                Assert.Throws<FormatException>(() => Size.Parse(text));
            // Syntax and count mistakes throw FormatException; a zero size or a negative margin
            // throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Size.Parse("0mm 10mm"));
            Assert.Throws<FormatException>(() => Margin.Parse("1mm 2mm 3mm"));
            Assert.Throws<ArgumentException>(() => Margin.Parse("1mm -2mm 3mm 4mm"));
        }

        [Theory]
        [InlineData("a.jpg", "import", "-cl", "PDF/A-2b", "out.pdf")]
        [InlineData("a.jpg", "import-archive", "-cl", "PDF 1.7", "out.pdf")]
        [InlineData("a.jpg", "import", "fit", "-ps", "a7", "out.pdf")]
        [InlineData("a.jpg", "import", "fit", "-pm", "300mm", "out.pdf")]
        [InlineData("x.pdf", "x.pdf", "merge", ":", "import", "out.pdf")]
        public void HarmlessMistakesExit4(params string[] args)
        {
            var dir = Images();
            // x.pdf must exist so that the last case fails on its arguments, not on a missing
            // input.
            Run(dir, "a.jpg", "import", "x.pdf").Dispose();
            Assert.Equal(4, Cli.Run(InDir(dir, args)).Code);
        }

        class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 0.02;
            /// <summary>
            /// A constant hash puts every value in one bucket, so any hashed comparison falls back
            /// to Equals and its tolerance.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
