// Replacement for the SDK's geometry units: a resolution in dots per inch.
namespace PdfTools.Geometry.Units
{
    /// <summary>
    /// A horizontal and vertical resolution in dots per inch.
    /// </summary>
    public readonly struct Resolution
    {
        internal double Horizontal { get; }

        internal double Vertical { get; }

        /// <summary>
        /// Both values lie in the range (0, 10000] dpi.
        /// </summary>
        public Resolution(double horizontal, double vertical)
        {
            if (!(horizontal > 0 && horizontal <= 10000 && vertical > 0 && vertical <= 10000))
                throw new ArgumentOutOfRangeException(null, $"Invalid resolution {horizontal} x {vertical} dpi: each value must be greater than 0 and at most 10000.");
            Horizontal = horizontal;
            Vertical = vertical;
        }
    }
}
