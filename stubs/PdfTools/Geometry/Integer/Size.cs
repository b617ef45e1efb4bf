// Replacement for the SDK's integer geometry: a size in pixels.
namespace PdfTools.Geometry.Integer
{
    /// <summary>
    /// A width and height in whole units, e.g. pixels.
    /// </summary>
    public struct Size
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }
}
