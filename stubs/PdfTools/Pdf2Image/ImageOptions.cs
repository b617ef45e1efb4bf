// Replacement for the SDK's PDF to image options: colour spaces, compression and image sizes.
using BitMiracle.LibTiff.Classic;
using PdfTools.Geometry.Units;
using SkiaSharp;

namespace PdfTools.Pdf2Image
{
    public enum AnnotationOptions
    {
        ShowAnnotations,
        HideAnnotations,
    }

    public enum BackgroundType
    {
        White,
        Transparent,
    }

    /// <summary>
    /// Colour space of a TIFF; where a null one is allowed it means blend: each page keeps its own
    /// colours, gray when it has no colour, else RGB.
    /// </summary>
    public enum ColorSpace
    {
        Rgb,
        Gray,
    }

    public enum JpegColorSpace
    {
        Rgb,
        Gray,
    }

    public enum PngColorSpace
    {
        Rgb,
        Gray,
    }

    /// <summary>
    /// Standard is 98 dpi, High 196 dpi; the horizontal resolution of a fax is always 204 dpi.
    /// </summary>
    public enum FaxVerticalResolution
    {
        Standard,
        High,
    }

    /// <summary>
    /// CCITT Group 3 (T.4) or Group 4 (T.6) compression of a bitonal TIFF.
    /// </summary>
    public enum TiffBitonalCompressionType
    {
        G3,
        G4,
    }

    public class ContentOptions
    {
        public AnnotationOptions Annotations { get; set; } = AnnotationOptions.ShowAnnotations;
    }

    /// <summary>
    /// How a page is laid onto the pixels of its image.
    /// </summary>
    public abstract class ImageSectionMapping
    {
        /// <summary>
        /// The image's pixel size and its resolution in dpi for a page of the given size in points.
        /// </summary>
        internal abstract (int Width, int Height, double XDpi, double YDpi) Measure(double width, double height);

        internal static int Pixels(double value) => Math.Max(1, (int)Math.Round(value));
    }

    public class RenderPageAtResolution : ImageSectionMapping
    {
        public RenderPageAtResolution(Resolution resolution)
        {
            Resolution = resolution;
        }

        public Resolution Resolution { get; set; }

        internal override (int, int, double, double) Measure(double width, double height) =>
            (Pixels(width * Resolution.Horizontal / 72), Pixels(height * Resolution.Vertical / 72), Resolution.Horizontal, Resolution.Vertical);
    }

    /// <summary>
    /// Scales the page, keeping its proportions, so that it just fits into the given pixel size.
    /// </summary>
    public class RenderPageToMaxImageSize : ImageSectionMapping
    {
        readonly Geometry.Integer.Size size;

        public RenderPageToMaxImageSize(Geometry.Integer.Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
                throw new ArgumentOutOfRangeException(nameof(size), $"Invalid maximum image size {size.Width} x {size.Height}: both must be positive.");
            this.size = size;
        }

        internal override (int, int, double, double) Measure(double width, double height)
        {
            var scale = Math.Min(size.Width / width, size.Height / height);
            return (Math.Min(size.Width, Pixels(width * scale)), Math.Min(size.Height, Pixels(height * scale)), 72 * scale, 72 * scale);
        }
    }

    /// <summary>
    /// The image type of a profile and how its pages are encoded.
    /// </summary>
    public abstract class ImageOptions
    {
        /// <summary>
        /// The colour pages are rendered on.
        /// </summary>
        internal virtual SKColor Canvas => SKColors.White;

        /// <summary>
        /// Encodes the rendered pages as one image file.
        /// </summary>
        internal abstract byte[] Encode(IEnumerable<Raster> pages);

        internal static SKColor BackgroundOf(BackgroundType type) => type == BackgroundType.Transparent ? SKColors.Transparent : SKColors.White;

        internal static int Quality(int value) => value is >= 1 and <= 100 ? value
            : throw new ArgumentOutOfRangeException(nameof(value), $"Invalid JPEG quality {value}: it must lie between 1 and 100.");
    }

    /// <summary>
    /// TIFF-F: bitonal pages 1728 pixels wide at 204 dpi across.
    /// </summary>
    public class FaxImageOptions : ImageOptions
    {
        internal const int Width = 1728;

        public FaxVerticalResolution VerticalResolution { get; set; } = FaxVerticalResolution.Standard;

        public TiffBitonalCompressionType Compression { get; set; } = TiffBitonalCompressionType.G3;

        internal override byte[] Encode(IEnumerable<Raster> pages) => TiffWriter.Write(pages, (tiff, page) =>
        {
            var g4 = Compression == TiffBitonalCompressionType.G4;
            TiffWriter.WritePage(tiff, page, Width, 1, 1, Photometric.MINISWHITE, g4 ? BitMiracle.LibTiff.Classic.Compression.CCITTFAX4 : BitMiracle.LibTiff.Classic.Compression.CCITTFAX3,
                page.Bitonal(Width), t => { if (!g4) t.SetField(TiffTag.GROUP3OPTIONS, Group3Opt.FILLBITS); });
        });
    }

    public class TiffLzwImageOptions : ImageOptions
    {
        public BackgroundType Background { get; set; } = BackgroundType.White;

        public ColorSpace? ColorSpace { get; set; } = Pdf2Image.ColorSpace.Rgb;

        internal override SKColor Canvas => BackgroundOf(Background);

        internal override byte[] Encode(IEnumerable<Raster> pages) =>
            TiffWriter.WriteColor(pages, BitMiracle.LibTiff.Classic.Compression.LZW, Background == BackgroundType.Transparent, ColorSpace);
    }

    public class TiffFlateImageOptions : ImageOptions
    {
        public BackgroundType Background { get; set; } = BackgroundType.White;

        public ColorSpace? ColorSpace { get; set; } = Pdf2Image.ColorSpace.Rgb;

        internal override SKColor Canvas => BackgroundOf(Background);

        internal override byte[] Encode(IEnumerable<Raster> pages) =>
            TiffWriter.WriteColor(pages, BitMiracle.LibTiff.Classic.Compression.ADOBE_DEFLATE, Background == BackgroundType.Transparent, ColorSpace);
    }

    public class TiffJpegImageOptions : ImageOptions
    {
        int quality = 85;

        public int JpegQuality { get => quality; set => quality = Quality(value); }

        public JpegColorSpace? ColorSpace { get; set; } = JpegColorSpace.Rgb;

        internal override byte[] Encode(IEnumerable<Raster> pages) => TiffWriter.Write(pages, (tiff, page) =>
        {
            var gray = ColorSpace == null ? page.IsGray : ColorSpace == JpegColorSpace.Gray;
            if (gray)
                page.MakeGray();
            TiffWriter.WritePage(tiff, page, page.Width, gray ? 1 : 3, 8, gray ? Photometric.MINISBLACK : Photometric.YCBCR, BitMiracle.LibTiff.Classic.Compression.JPEG,
                page.Samples(gray ? 1 : 3), t =>
                {
                    t.SetField(TiffTag.JPEGQUALITY, JpegQuality);
                    if (!gray)
                        t.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);
                });
        });
    }

    public class PngImageOptions : ImageOptions
    {
        public BackgroundType Background { get; set; } = BackgroundType.White;

        public PngColorSpace ColorSpace { get; set; } = PngColorSpace.Rgb;

        internal override SKColor Canvas => BackgroundOf(Background);

        internal override byte[] Encode(IEnumerable<Raster> pages) =>
            pages.Single().Encode(SKEncodedImageFormat.Png, 100, ColorSpace == PngColorSpace.Gray, Background == BackgroundType.Transparent);
    }

    public class JpegImageOptions : ImageOptions
    {
        int quality = 85;

        public int JpegQuality { get => quality; set => quality = Quality(value); }

        public JpegColorSpace? ColorSpace { get; set; } = JpegColorSpace.Rgb;

        internal override byte[] Encode(IEnumerable<Raster> pages)
        {
            var page = pages.Single();
            return page.Encode(SKEncodedImageFormat.Jpeg, JpegQuality, ColorSpace == null ? page.IsGray : ColorSpace == JpegColorSpace.Gray, false);
        }
    }
}
