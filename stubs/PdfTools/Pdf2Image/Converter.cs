// Replacement for the SDK's PDF to image converter: rendering pages to TIFF, PNG and JPEG, over PDFtoImage and LibTiff.Net.
using BitMiracle.LibTiff.Classic;
using PDFtoImage;
using PdfTools.Pdf2Image.Profiles;
using SkiaSharp;

namespace PdfTools.Pdf2Image
{
    /// <summary>
    /// Renders PDF pages with PDFium (PDFtoImage) and encodes them as the profile's image type.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Writes every page into one image file, a multi-page TIFF, and returns it opened.
        /// </summary>
        public Image.Document ConvertDocument(Pdf.Document document, Stream outStream, Profile profile)
        {
            var pages = Enumerable.Range(1, document.PageCount).Select(page => Render(document, page, profile));
            return Image.Document.Write(profile.Image.Encode(pages), outStream);
        }

        /// <summary>
        /// Writes one page, numbered from 1, as an image file and returns it opened.
        /// </summary>
        public Image.Document ConvertPage(Pdf.Document document, Stream outStream, Profile profile, int pageNumber)
        {
            if (pageNumber < 1 || pageNumber > document.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber), $"Page {pageNumber} does not exist: the document has {document.PageCount} pages.");
            return Image.Document.Write(profile.Image.Encode(new[] { Render(document, pageNumber, profile) }), outStream);
        }

        static Raster Render(Pdf.Document document, int page, Profile profile)
        {
            var size = Conversion.GetPageSize(document.Bytes, page - 1, document.Password);
            var (width, height, x, y) = profile.Measure(size.Width, size.Height);
            // Form fields are drawn by PDFium's form filler, the other annotations by their appearances.
            var show = profile.ContentOptions.Annotations == AnnotationOptions.ShowAnnotations;
            var options = new RenderOptions(Width: width, Height: height, WithAspectRatio: false, WithAnnotations: show, WithFormFill: show,
                BackgroundColor: profile.Image.Canvas);
            using var bitmap = Conversion.ToImage(document.Bytes, page - 1, document.Password, options);
            using var rgba = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            using (var pixmap = bitmap.PeekPixels())
                pixmap.ReadPixels(rgba.Info, rgba.GetPixels(), rgba.RowBytes);
            return new Raster { Width = rgba.Width, Height = rgba.Height, XDpi = x, YDpi = y, Rgba = rgba.Bytes };
        }
    }

    /// <summary>
    /// A rendered page: unpremultiplied RGBA pixels, rows top to bottom, and its resolution.
    /// </summary>
    internal sealed class Raster
    {
        internal int Width, Height;
        internal double XDpi, YDpi;
        internal byte[] Rgba;

        static byte Luma(byte[] p, int i) => (byte)((p[i] * 299 + p[i + 1] * 587 + p[i + 2] * 114 + 500) / 1000);

        /// <summary>
        /// True when no pixel has colour.
        /// </summary>
        internal bool IsGray
        {
            get
            {
                for (int i = 0; i < Rgba.Length; i += 4)
                    if (Rgba[i] != Rgba[i + 1] || Rgba[i] != Rgba[i + 2])
                        return false;
                return true;
            }
        }

        internal void MakeGray()
        {
            for (int i = 0; i < Rgba.Length; i += 4)
                Rgba[i] = Rgba[i + 1] = Rgba[i + 2] = Luma(Rgba, i);
        }

        /// <summary>
        /// The pixels with 1 (gray, after MakeGray), 2 (gray and alpha), 3 (RGB) or 4 (RGBA) samples each.
        /// </summary>
        internal byte[] Samples(int count)
        {
            if (count == 4)
                return Rgba;
            var samples = new byte[Width * Height * count];
            for (int i = 0, o = 0; i < Rgba.Length; i += 4)
            {
                samples[o++] = Rgba[i];
                if (count == 3)
                {
                    samples[o++] = Rgba[i + 1];
                    samples[o++] = Rgba[i + 2];
                }
                else if (count == 2)
                {
                    samples[o++] = Rgba[i + 3];
                }
            }
            return samples;
        }

        /// <summary>
        /// One bit a pixel, 1 for black, rows centred in the given width.
        /// </summary>
        internal byte[] Bitonal(int width)
        {
            int rowBytes = (width + 7) / 8, left = Math.Max(0, (width - Width) / 2);
            var bits = new byte[rowBytes * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width && left + x < width; x++)
                    if (Luma(Rgba, (y * Width + x) * 4) < 128)
                        bits[y * rowBytes + (left + x) / 8] |= (byte)(0x80 >> ((left + x) % 8));
            return bits;
        }

        /// <summary>
        /// Encodes the page as PNG or JPEG through SkiaSharp. Gray with alpha is written as RGBA.
        /// </summary>
        internal byte[] Encode(SKEncodedImageFormat format, int quality, bool gray, bool alpha)
        {
            if (gray)
                MakeGray();
            var single = gray && !alpha;
            using var bitmap = new SKBitmap(new SKImageInfo(Width, Height, single ? SKColorType.Gray8 : SKColorType.Rgba8888, alpha ? SKAlphaType.Unpremul : SKAlphaType.Opaque));
            var pixels = single ? Samples(1) : Rgba;
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
            using var data = bitmap.Encode(format, quality);
            return data.ToArray();
        }
    }

    /// <summary>
    /// Writes rendered pages as one multi-page TIFF with LibTiff.
    /// </summary>
    internal static class TiffWriter
    {
        internal static byte[] Write(IEnumerable<Raster> pages, Action<Tiff, Raster> writePage)
        {
            var buffer = new MemoryStream();
            using (var tiff = Tiff.ClientOpen("image", "w", buffer, new TiffStream()))
            {
                foreach (var page in pages)
                {
                    writePage(tiff, page);
                    tiff.WriteDirectory();
                }
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// LZW or Deflate pages in the colour space asked for (null blends), with alpha for a
        /// transparent background.
        /// </summary>
        internal static byte[] WriteColor(IEnumerable<Raster> pages, Compression compression, bool alpha, ColorSpace? colorSpace) => Write(pages, (tiff, page) =>
        {
            var gray = colorSpace == null ? page.IsGray : colorSpace == ColorSpace.Gray;
            if (gray)
                page.MakeGray();
            int count = (gray ? 1 : 3) + (alpha ? 1 : 0);
            WritePage(tiff, page, page.Width, count, 8, gray ? Photometric.MINISBLACK : Photometric.RGB, compression, page.Samples(count), t =>
            {
                t.SetField(TiffTag.PREDICTOR, Predictor.HORIZONTAL);
                if (alpha)
                    t.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
            });
        });

        /// <summary>
        /// Sets the tags of a page (after the compression, its own through setTags) and writes its
        /// rows of packed samples.
        /// </summary>
        internal static void WritePage(Tiff tiff, Raster page, int width, int samplesPerPixel, int bitsPerSample, Photometric photometric,
            Compression compression, byte[] samples, Action<Tiff> setTags)
        {
            tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            tiff.SetField(TiffTag.IMAGEWIDTH, width);
            tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
            tiff.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
            tiff.SetField(TiffTag.PHOTOMETRIC, photometric);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            tiff.SetField(TiffTag.XRESOLUTION, page.XDpi);
            tiff.SetField(TiffTag.YRESOLUTION, page.YDpi);
            tiff.SetField(TiffTag.COMPRESSION, compression);
            setTags(tiff);
            tiff.SetField(TiffTag.ROWSPERSTRIP, tiff.DefaultStripSize(0));
            int rowBytes = (width * samplesPerPixel * bitsPerSample + 7) / 8;
            for (int row = 0; row < page.Height; row++)
                if (!tiff.WriteScanline(samples, row * rowBytes, row, 0))
                    throw new ProcessingException($"The TIFF row {row} could not be written.");
        }
    }
}
