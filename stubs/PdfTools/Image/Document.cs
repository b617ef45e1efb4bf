// Replacement for the SDK's image documents: an opened image file and its pages.
namespace PdfTools.Image
{
    /// <summary>
    /// An opened raster image (jpg, png, bmp, gif or TIFF with all its frames), or an image
    /// document that the SDK wrote.
    /// </summary>
    public partial class Document : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Images that are converted together into one PDF.
    /// </summary>
    public class DocumentList : List<Document>
    {
    }
}
