using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Xunit;

namespace Pdf.Tests
{
    /// <summary>
    /// render-fax, render-archive and render-viewing. Sample page i is 200 + 10 * i by 300 points.
    /// </summary>
    public class RenderTests
    {
        /// <summary>
        /// A record, so Assert.Equal compares every field of a page at once.
        /// </summary>
        record Page(int Width, int Height, Compression Compression, Photometric Photometric, int Bits, int Samples, double XDpi, double YDpi);

        static List<Page> ReadTiff(string path)
        {
            var pages = new List<Page>();
            using var tiff = Tiff.Open(path, "r");
            do
            {
                // Every page must carry each of these tags, or reading it fails.
                int Get(TiffTag tag) => tiff.GetField(tag)[0].ToInt();
                pages.Add(new Page(Get(TiffTag.IMAGEWIDTH), Get(TiffTag.IMAGELENGTH), (Compression)Get(TiffTag.COMPRESSION), (Photometric)Get(TiffTag.PHOTOMETRIC),
                    Get(TiffTag.BITSPERSAMPLE), Get(TiffTag.SAMPLESPERPIXEL), tiff.GetField(TiffTag.XRESOLUTION)[0].ToDouble(), tiff.GetField(TiffTag.YRESOLUTION)[0].ToDouble()));
            }
            while (tiff.ReadDirectory());
            return pages;
        }

        static (string Dir, string A, string B) Inputs(bool interactive = false)
        {
            var dir = Cli.TempDir();
            // a has three pages and b has one.
            return (dir, Samples.Pdf(Path.Combine(dir, "a.pdf"), 3, interactive: interactive), Samples.Pdf(Path.Combine(dir, "b.pdf")));
        }

        [Fact]
        public void RenderFax_WritesOneBitonalTiffFPerPdf()
        {
            var (dir, a, b) = Inputs();
            // Two inputs, so the output is numbered out1.tif and out2.tif.
            var result = Cli.Run(a, b, "render-fax", "-vr", "High", "-c", "G4", Path.Combine(dir, "out.tif"));
            Assert.Equal(0, result.Code);
            var pages = ReadTiff(Path.Combine(dir, "out1.tif"));
            Assert.Equal(3, pages.Count);
            // 1728 pixels wide at 204 dpi across; page 1 is 300 pt high at 196 dpi.
            Assert.Equal(new Page(1728, 817, Compression.CCITTFAX4, Photometric.MINISWHITE, 1, 1, 204, 196), pages[0]);
            Assert.Single(ReadTiff(Path.Combine(dir, "out2.tif")));
        }

        [Fact]
        public void RenderFax_DefaultsToG3AtStandardResolution()
        {
            var (dir, a, _) = Inputs();
            Assert.Equal(0, Cli.Run(a, "render-fax", Path.Combine(dir, "out.tif")).Code);
            var page = ReadTiff(Path.Combine(dir, "out.tif"))[0];
            // 300 * 98 / 72 = 408.3 gives 408 rows.
            Assert.Equal((Compression.CCITTFAX3, 408, 98.0), (page.Compression, page.Height, page.YDpi));
        }

        [Fact]
        public void RenderArchive_WritesTiffJpegAtTheGivenResolution()
        {
            var (dir, a, _) = Inputs();
            var result = Cli.Run(a, "render-archive", "tiffjpg", "-q", "80", "-dr", "144", "72", Path.Combine(dir, "out.tif"));
            Assert.Equal(0, result.Code);
            var pages = ReadTiff(Path.Combine(dir, "out.tif"));
            // 210, 220 and 230 pt at 144 dpi give 420, 440 and 460; 300 pt at 72 dpi stays 300.
            Assert.Equal(new[] { 420, 440, 460 }, pages.Select(p => p.Width));
            Assert.Equal(new Page(420, 300, Compression.JPEG, Photometric.YCBCR, 8, 3, 144, 72), pages[0]);
        }

        [Theory]
        [InlineData("tifflzw", Compression.LZW)]
        [InlineData("tiffflate", Compression.ADOBE_DEFLATE)]
        public void RenderArchive_CompressionAndColorSpace(string type, Compression compression)
        {
            var (dir, a, _) = Inputs();
            Assert.Equal(0, Cli.Run(a, "render-archive", type, "-cs", "Gray", Path.Combine(dir, "gray.tif")).Code);
            Assert.Equal(0, Cli.Run(a, "render-archive", type, "-bg", "Transparent", Path.Combine(dir, "rgba.tif")).Code);
            var gray = ReadTiff(Path.Combine(dir, "gray.tif"))[0];
            // 300 dpi by default.
            Assert.Equal(new Page(875, 1250, compression, Photometric.MINISBLACK, 8, 1, 300, 300), gray);
            var rgba = ReadTiff(Path.Combine(dir, "rgba.tif"))[0];
            // A transparent background adds an alpha channel: four samples.
            Assert.Equal((Photometric.RGB, 4), (rgba.Photometric, rgba.Samples));
        }

        [Fact]
        public void RenderArchive_BlendKeepsGrayPagesGray()
        {
            var dir = Cli.TempDir();
            var path = Path.Combine(dir, "gray.pdf");
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(pdf.AddPage()))
                    gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Gray, 20, 20, 100, 100);
                pdf.Save(path);
            }
            Assert.Equal(0, Cli.Run(path, "render-archive", "-cs", "Blend", "-dr", "72", "72", Path.Combine(dir, "gray.tif")).Code);
            // The gray-only page must stay single-channel, while the sample page must come out
            // RGB.
            Assert.Equal(0, Cli.Run(Samples.Pdf(Path.Combine(dir, "blue.pdf")), "render-archive", "-cs", "Blend", "-dr", "72", "72", Path.Combine(dir, "blue.tif")).Code);
            Assert.Equal(Photometric.MINISBLACK, ReadTiff(Path.Combine(dir, "gray.tif"))[0].Photometric);
            Assert.Equal(Photometric.RGB, ReadTiff(Path.Combine(dir, "blue.tif"))[0].Photometric);
        }

        [Fact]
        public void RenderViewing_WritesOneJpegPerPage()
        {
            var (dir, a, _) = Inputs();
            var result = Cli.Run(a, "render-viewing", "jpg", "-q", "90", Path.Combine(dir, "out.jpg"));
            Assert.Equal(0, result.Code);
            for (int i = 1; i <= 3; i++)
            {
                using var codec = SKCodec.Create(Path.Combine(dir, $"out{i}.jpg"));
                Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
                // Heights are 1250 on every page: 300 pt at the 300 dpi default.
                Assert.Equal((Pixels(200 + 10 * i, 300), 1250), (codec.Info.Width, codec.Info.Height));
            }
        }

        static int Pixels(double points, double dpi) => (int)Math.Round(points * dpi / 72);

        [Fact]
        public void RenderViewing_FitsGrayPngsIntoMaxSizeAndNamesThemPerPdfAndPage()
        {
            var (dir, a, b) = Inputs();
            var result = Cli.Run(a, b, "render-viewing", "png", "-cs", "Gray", "-max", "400", "600", Path.Combine(dir, "out.png"));
            Assert.Equal(0, result.Code);
            // The three-page input gets a _page suffix per page; the one-page input doesn't.
            var names = Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).Order();
            Assert.Equal(new[] { "out1_1.png", "out1_2.png", "out1_3.png", "out2.png" }, names);
            using var codec = SKCodec.Create(Path.Combine(dir, "out1_3.png"));
            // 230 x 300 pt: the width limits, 400 / 230 gives 522 pixels down.
            Assert.Equal((400, 522, SKColorType.Gray8), (codec.Info.Width, codec.Info.Height, codec.Info.ColorType));
            using var tall = SKCodec.Create(Path.Combine(dir, "out2.png"));
            // 300 * 400 / 210 = 571.4 gives 571 rows, under the 600 limit, so the width still
            // limits.
            Assert.Equal((400, 571), (tall.Info.Width, tall.Info.Height));
        }

        [Fact]
        public void RenderViewing_HidesAnnotationsWhenAsked()
        {
            var (dir, a, _) = Inputs(interactive: true);
            Assert.Equal(0, Cli.Run(a, "render-viewing", "-dr", "72", "72", Path.Combine(dir, "show.png")).Code);
            Assert.Equal(0, Cli.Run(a, "render-viewing", "-ao", "HideAnnotations", "-dr", "72", "72", Path.Combine(dir, "hide.png")).Code);
            // The "Name" field's widget is a red box 20 to 120 pt across, 180 to 200 pt down.
            using var shown = SKBitmap.Decode(Path.Combine(dir, "show1.png"));
            using var hidden = SKBitmap.Decode(Path.Combine(dir, "hide1.png"));
            // At 72 dpi a pixel is a point, so (70, 190) lies inside the box.
            Assert.Equal(SKColors.Red, shown.GetPixel(70, 190));
            Assert.Equal(SKColors.White, hidden.GetPixel(70, 190));
        }

        [Fact]
        public void RenderViewing_HarmlessMistakesExit4()
        {
            var (dir, a, _) = Inputs();
            // Each call has one mistake: no output path, an unknown color space, a zero
            // resolution.
            Assert.Equal(4, Cli.Run(a, "render-viewing").Code);
            Assert.Equal(4, Cli.Run(a, "render-viewing", "png", "-cs", "Purple", Path.Combine(dir, "out.png")).Code);
            Assert.Equal(4, Cli.Run(a, "render-viewing", "-dr", "0", "72", Path.Combine(dir, "out.png")).Code);
        }
    }
}
