// Replacement for the SDK's PDF to image profiles: fax, archive and viewing.
using PdfTools.Geometry.Units;

namespace PdfTools.Pdf2Image.Profiles
{
    /// <summary>
    /// What a conversion renders, at which size, and into which image type.
    /// </summary>
    public abstract class Profile
    {
        public ContentOptions ContentOptions { get; } = new ContentOptions();

        internal abstract ImageOptions Image { get; }

        /// <summary>
        /// The image's pixel size and resolution in dpi for a page of the given size in points.
        /// </summary>
        internal abstract (int Width, int Height, double XDpi, double YDpi) Measure(double width, double height);
    }

    /// <summary>
    /// TIFF-F for facsimile: 204 dpi across, 98 or 196 dpi down; a page wider than the 1728
    /// pixels of a fax line is scaled down to fit, a narrower one is centred.
    /// </summary>
    public class Fax : Profile
    {
        public FaxImageOptions ImageOptions { get; } = new FaxImageOptions();

        internal override ImageOptions Image => ImageOptions;

        internal override (int, int, double, double) Measure(double width, double height)
        {
            double y = ImageOptions.VerticalResolution == FaxVerticalResolution.High ? 196 : 98;
            var scale = Math.Min(1, FaxImageOptions.Width / (width * 204 / 72));
            return (ImageSectionMapping.Pixels(width * 204 / 72 * scale), ImageSectionMapping.Pixels(height * y / 72 * scale), 204, y);
        }
    }

    /// <summary>
    /// A multi-page TIFF for archiving, LZW at 300 dpi by default.
    /// </summary>
    public class Archive : Profile
    {
        public ImageOptions ImageOptions { get; set; } = new TiffLzwImageOptions();

        public RenderPageAtResolution ImageSectionMapping { get; } = new RenderPageAtResolution(new Resolution(300, 300));

        internal override ImageOptions Image => ImageOptions;

        internal override (int, int, double, double) Measure(double width, double height) => ImageSectionMapping.Measure(width, height);
    }

    /// <summary>
    /// PNG (the default) or JPEG images for viewing, 300 dpi by default.
    /// </summary>
    public class Viewing : Profile
    {
        public ImageOptions ImageOptions { get; set; } = new PngImageOptions();

        public ImageSectionMapping ImageSectionMapping { get; set; } = new RenderPageAtResolution(new Resolution(300, 300));

        internal override ImageOptions Image => ImageOptions;

        internal override (int, int, double, double) Measure(double width, double height) => ImageSectionMapping.Measure(width, height);
    }
}
