// Replacement for the SDK's image to PDF options: how an image is mapped onto its page.
using PdfTools.Geometry.Units;

namespace PdfTools.Image2Pdf
{
    public class ImageOptions
    {
        /// <summary>
        /// How images are placed on pages; by default each page takes the size of its image.
        /// </summary>
        public ImageMapping Mapping { get; set; } = new Auto();
    }

    /// <summary>
    /// Where an image of a given natural size goes: the page size and the image's box on it, in points.
    /// </summary>
    internal readonly record struct Placement(double PageWidth, double PageHeight, double X, double Y, double Width, double Height);

    public abstract class ImageMapping
    {
        internal abstract Placement Place(double width, double height);

        /// <summary>
        /// Scales the image proportionally into the page's area inside the margin, never
        /// enlarging it unless asked, and centres it there.
        /// </summary>
        internal static Placement Fit(double pageWidth, double pageHeight, Margin margin, double width, double height, bool enlarge)
        {
            double areaWidth = pageWidth - margin.Left.Points - margin.Right.Points;
            double areaHeight = pageHeight - margin.Bottom.Points - margin.Top.Points;
            if (areaWidth <= 0 || areaHeight <= 0)
                throw new ArgumentException("The page margin leaves no room for the image.");
            double scale = Math.Min(areaWidth / width, areaHeight / height);
            if (!enlarge)
                scale = Math.Min(scale, 1);
            return new Placement(pageWidth, pageHeight, margin.Left.Points + (areaWidth - width * scale) / 2,
                margin.Bottom.Points + (areaHeight - height * scale) / 2, width * scale, height * scale);
        }
    }

    /// <summary>
    /// Every page has the given size; oversized images are shrunk to fit, smaller ones too are
    /// enlarged with ForceFit.
    /// </summary>
    public class ShrinkToFit : ImageMapping
    {
        public Size PageSize { get; set; } = Size.A4;
        public Margin PageMargin { get; set; } = Margin.Default;
        public bool ForceFit { get; set; }

        internal override Placement Place(double width, double height) =>
            Fit(PageSize.Width.Points, PageSize.Height.Points, PageMargin, width, height, ForceFit);
    }

    /// <summary>
    /// Each page is its image plus the margin; images that would make the page larger than
    /// MaxPageSize are shrunk.
    /// </summary>
    public class Auto : ImageMapping
    {
        public Size MaxPageSize { get; set; } = Size.A4;
        public Margin DefaultPageMargin { get; set; } = Margin.Default;

        internal override Placement Place(double width, double height)
        {
            var m = DefaultPageMargin;
            var box = Fit(MaxPageSize.Width.Points, MaxPageSize.Height.Points, m, width, height, false);
            return new Placement(box.Width + m.Left.Points + m.Right.Points, box.Height + m.Bottom.Points + m.Top.Points,
                m.Left.Points, m.Bottom.Points, box.Width, box.Height);
        }
    }

    /// <summary>
    /// Every page has the given size, turned to portrait or landscape as the image is; oversized
    /// images are shrunk.
    /// </summary>
    public class ShrinkToPage : ImageMapping
    {
        public Size PageSize { get; set; } = Size.A4;
        public Margin PageMargin { get; set; } = Margin.Default;

        internal override Placement Place(double width, double height)
        {
            double w = PageSize.Width.Points, h = PageSize.Height.Points;
            if ((width > height) != (w > h))
                (w, h) = (h, w);
            return Fit(w, h, PageMargin, width, height, false);
        }
    }
}
