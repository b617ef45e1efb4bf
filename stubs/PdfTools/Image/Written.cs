// Replacement for the SDK's image documents: the image files that the SDK writes.
namespace PdfTools.Image
{
    public partial class Document
    {
        /// <summary>
        /// Writes an image file that the SDK made into the output stream and returns the document
        /// opened on it.
        /// </summary>
        internal static Document Write(byte[] bytes, Stream output)
        {
            output.SetLength(0);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
            return Open(new MemoryStream(bytes, false));
        }
    }
}
