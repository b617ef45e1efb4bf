// Replacement for the SDK's optimization profiles: web, print, archive, minimal file size and MRC.
namespace PdfTools.Optimization.Profiles
{
    /// <summary>
    /// The settings of one optimization. Each profile starts from the defaults its command's help
    /// states.
    /// </summary>
    public abstract class Profile
    {
        public ImageRecompressionOptions ImageRecompressionOptions { get; } = new ImageRecompressionOptions();
        public FontOptions FontOptions { get; } = new FontOptions();
        public RemovalOptions RemovalOptions { get; } = new RemovalOptions();

        /// <summary>
        /// False drops the document information and the document's metadata.
        /// </summary>
        public bool CopyMetadata { get; set; } = true;

        /// <summary>
        /// Target resolution of downsampling; 0 when the profile does not downsample.
        /// </summary>
        internal double Resolution { get; set; }

        /// <summary>
        /// Images drawn above this resolution are downsampled; by default 1.4 times the target.
        /// </summary>
        internal double? Threshold { get; set; }

        internal double EffectiveThreshold => Threshold ?? 1.4 * Resolution;

        protected Profile(CompressionAlgorithmSelection algorithm, double quality)
        {
            ImageRecompressionOptions.AlgorithmSelection = algorithm;
            ImageRecompressionOptions.CompressionQuality = quality;
        }

        protected void Remove(bool articleThreads, bool metadata, bool outputIntents, bool pieceInfo, bool structureTree, bool thumbnails, bool alternateImages = false)
        {
            var r = RemovalOptions;
            (r.RemoveArticleThreads, r.RemoveMetadata, r.RemoveOutputIntents, r.RemovePieceInfo, r.RemoveStructureTree, r.RemoveThumbnails, r.RemoveAlternateImages) =
                (articleThreads, metadata, outputIntents, pieceInfo, structureTree, thumbnails, alternateImages);
        }
    }

    /// <summary>
    /// Small files for viewing on screen: images downsampled to 150 dpi.
    /// </summary>
    public class Web : Profile
    {
        public Web() : base(CompressionAlgorithmSelection.Balanced, 0.8)
        {
            Resolution = 150;
            Remove(articleThreads: true, metadata: true, outputIntents: false, pieceInfo: true, structureTree: true, thumbnails: true);
        }

        public double ResolutionDPI { get => Resolution; set => Resolution = value; }
        public double ThresholdDPI { get => EffectiveThreshold; set => Threshold = value; }
    }

    /// <summary>
    /// Printing: images keep their resolution and lossless images stay lossless.
    /// </summary>
    public class Print : Profile
    {
        public Print() : base(CompressionAlgorithmSelection.PreserveQuality, 0.9)
        {
            Remove(articleThreads: true, metadata: false, outputIntents: false, pieceInfo: true, structureTree: true, thumbnails: true, alternateImages: true);
        }
    }

    /// <summary>
    /// Archiving: only thumbnails are removed by default.
    /// </summary>
    public class Archive : Profile
    {
        public Archive() : base(CompressionAlgorithmSelection.PreserveQuality, 0.9)
        {
            Remove(articleThreads: false, metadata: false, outputIntents: false, pieceInfo: false, structureTree: false, thumbnails: true);
        }
    }

    /// <summary>
    /// The smallest file: images downsampled to 130 dpi, standard fonts and most extras removed.
    /// </summary>
    public class MinimalFileSize : Profile
    {
        public MinimalFileSize() : base(CompressionAlgorithmSelection.Balanced, 0.75)
        {
            Resolution = 130;
            FontOptions.RemoveStandardFonts = true;
            Remove(articleThreads: true, metadata: true, outputIntents: true, pieceInfo: true, structureTree: true, thumbnails: true);
        }

        public double ResolutionDPI { get => Resolution; set => Resolution = value; }
        public double ThresholdDPI { get => EffectiveThreshold; set => Threshold = value; }
    }

    /// <summary>
    /// Scanned documents: page-sized scans are split into a low-resolution background layer and a
    /// full-resolution foreground mask (see Mrc.cs, a stand-in).
    /// </summary>
    public class Mrc : Profile
    {
        public Mrc() : base(CompressionAlgorithmSelection.Balanced, 0.8)
        {
            ImageRecompressionOptions.ReduceColorComplexity = false;
            Remove(articleThreads: true, metadata: false, outputIntents: false, pieceInfo: true, structureTree: true, thumbnails: true);
        }

        /// <summary>
        /// Resolution of the background layer.
        /// </summary>
        public double LayerResolutionDPI { get; set; } = 70;

        /// <summary>
        /// JPEG quality of the background layer.
        /// </summary>
        public double LayerCompressionQuality { get; set; } = 0.25;

        /// <summary>
        /// Photographic page images keep the normal image settings instead of being layered.
        /// </summary>
        public bool RecognizePictures { get; set; }
    }
}
