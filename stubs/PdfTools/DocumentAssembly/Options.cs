// Replacement for the SDK's document assembly options: copy and removal strategies.
namespace PdfTools.DocumentAssembly
{
    /// <summary>
    /// How a kind of interactive element is copied: kept as it is, its appearance drawn into the page
    /// content (no longer interactive), or left out.
    /// </summary>
    public enum CopyStrategy
    {
        Copy,
        Flatten,
        Remove,
    }

    /// <summary>
    /// What becomes of signed signature fields, whose signatures can't stay valid in a new document.
    /// </summary>
    public enum RemovalStrategy
    {
        Flatten,
        Remove,
    }

    /// <summary>
    /// Named destinations are copied with their names, or links and outline items that use them get
    /// the destination itself and the names are dropped.
    /// </summary>
    public enum NamedDestinationCopyStrategy
    {
        Copy,
        Resolve,
    }

    /// <summary>
    /// Clockwise rotation added to each copied page.
    /// </summary>
    public enum PageRotation
    {
        NoRotation,
        Rotate90,
        Rotate180,
        Rotate270,
    }

    /// <summary>
    /// A form field whose name is already taken: joined with the existing field, or renamed.
    /// </summary>
    public enum NameConflictResolution
    {
        Merge,
        Rename,
    }

    public class PageCopyOptions
    {
        public CopyStrategy Links { get; set; } = CopyStrategy.Copy;
        public CopyStrategy FormFields { get; set; } = CopyStrategy.Copy;
        public RemovalStrategy SignedSignatures { get; set; } = RemovalStrategy.Remove;
        public CopyStrategy UnsignedSignatures { get; set; } = CopyStrategy.Copy;
        public CopyStrategy Annotations { get; set; } = CopyStrategy.Copy;
        public bool CopyOutlineItems { get; set; } = true;
        public bool CopyAssociatedFiles { get; set; } = true;
        public bool CopyLogicalStructure { get; set; } = true;
        public NamedDestinationCopyStrategy NamedDestinations { get; set; } = NamedDestinationCopyStrategy.Copy;
        public bool OptimizeResources { get; set; } = true;
        public PageRotation PageRotation { get; set; } = PageRotation.NoRotation;
        public NameConflictResolution FormFieldConflictResolution { get; set; } = NameConflictResolution.Merge;
    }

    /// <summary>
    /// Document level parts taken from the appended document; none by default.
    /// </summary>
    public class DocumentCopyOptions
    {
        public bool CopyMetadata { get; set; }
        public bool CopyOutputIntent { get; set; }
        public bool CopyViewerSettings { get; set; }
        public bool CopyEmbeddedFiles { get; set; }
    }
}
