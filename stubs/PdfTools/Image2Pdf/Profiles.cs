// Replacement for the SDK's image to PDF profiles: the default and the archive profile.
using PdfTools.Pdf;

namespace PdfTools.Image2Pdf.Profiles
{
    /// <summary>
    /// What the converter makes of the images.
    /// </summary>
    public abstract class Profile
    {
        public ImageOptions ImageOptions { get; } = new();

        /// <summary>
        /// The version or PDF/A level that the output claims.
        /// </summary>
        public abstract Conformance Conformance { get; set; }
    }

    /// <summary>
    /// A plain PDF, by default PDF 1.7.
    /// </summary>
    public class Default : Profile
    {
        public override Conformance Conformance { get; set; } = new(1, 7);
    }

    /// <summary>
    /// A PDF/A for archiving, by default PDF/A-2b; levels a and u are tagged, each image a Figure
    /// with its alternate text.
    /// </summary>
    public class Archive : Profile
    {
        public override Conformance Conformance { get; set; } = new(2, Conformance.PdfALevel.B);

        /// <summary>
        /// The nth text describes the nth image (each TIFF frame counts as an image).
        /// </summary>
        public List<string> AlternateText { get; } = new();

        /// <summary>
        /// The document language, e.g. "en-US"; null for none.
        /// </summary>
        public string Language { get; set; }
    }
}
