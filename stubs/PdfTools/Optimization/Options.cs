// Replacement for the SDK's optimization options: compression, conversion and removal strategies.
namespace PdfTools.Optimization
{
    /// <summary>
    /// How re-encoded images are compressed.
    /// </summary>
    public enum CompressionAlgorithmSelection
    {
        /// <summary>Lossless images stay lossless (Flate); JPEG images are re-encoded only when downsampled or grayed.</summary>
        PreserveQuality,
        /// <summary>JPEG at the quality, or Flate for a lossless image when that is smaller.</summary>
        Balanced,
    }

    /// <summary>
    /// What becomes of annotations, form fields or links.
    /// </summary>
    public enum ConversionStrategy
    {
        Copy,
        /// <summary>The appearance is drawn into the page content and the interactive object is dropped.</summary>
        Flatten,
        Remove,
    }

    /// <summary>
    /// What becomes of signature appearances.
    /// </summary>
    public enum RemovalStrategy
    {
        Flatten,
        Remove,
    }

    public class ImageRecompressionOptions
    {
        public CompressionAlgorithmSelection AlgorithmSelection { get; set; }

        /// <summary>
        /// Quality of lossy (JPEG) compression, 0.0 to 1.0.
        /// </summary>
        public double CompressionQuality { get; set; }

        /// <summary>
        /// Images whose pixels are all gray are stored in DeviceGray.
        /// </summary>
        public bool ReduceColorComplexity { get; set; } = true;
    }

    public class FontOptions
    {
        /// <summary>
        /// Fonts with the same font program share one copy of it.
        /// </summary>
        public bool Merge { get; set; } = true;

        /// <summary>
        /// The embedded programs of the 14 standard fonts are dropped.
        /// </summary>
        public bool RemoveStandardFonts { get; set; }
    }

    public class RemovalOptions
    {
        public bool RemoveAlternateImages { get; set; }
        public bool RemoveArticleThreads { get; set; }
        public bool RemoveMetadata { get; set; }
        public bool RemoveOutputIntents { get; set; }
        public bool RemovePieceInfo { get; set; }
        public bool RemoveStructureTree { get; set; }
        public bool RemoveThumbnails { get; set; }
        public RemovalStrategy RemoveSignatureAppearances { get; set; } = RemovalStrategy.Flatten;
        public ConversionStrategy Annotations { get; set; } = ConversionStrategy.Copy;
        public ConversionStrategy FormFields { get; set; } = ConversionStrategy.Copy;
        public ConversionStrategy Links { get; set; } = ConversionStrategy.Copy;
    }
}
