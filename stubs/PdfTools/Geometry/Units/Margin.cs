// Replacement for the SDK's geometry units: page margins.
namespace PdfTools.Geometry.Units
{
    /// <summary>
    /// The space kept free at the left, bottom, right and top of a page.
    /// </summary>
    public readonly struct Margin
    {
        internal static readonly Margin Default = FromLength(Length.Parse("20mm"));

        internal Length Left { get; }
        internal Length Bottom { get; }
        internal Length Right { get; }
        internal Length Top { get; }

        Margin(Length left, Length bottom, Length right, Length top)
        {
            if (left.Points < 0 || bottom.Points < 0 || right.Points < 0 || top.Points < 0)
                throw new ArgumentException("Invalid margin: no side may be negative.");
            (Left, Bottom, Right, Top) = (left, bottom, right, top);
        }

        /// <summary>
        /// The same margin on all four sides.
        /// </summary>
        public static Margin FromLength(Length length) => new(length, length, length, length);

        /// <summary>
        /// Four lengths in the order left, bottom, right, top, e.g. "10mm 15mm 10mm 8mm".
        /// </summary>
        public static Margin Parse(string text)
        {
            var parts = (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
                throw new FormatException($"Invalid margin \"{text}\": four lengths (left, bottom, right, top) are expected.");
            return new Margin(Length.Parse(parts[0]), Length.Parse(parts[1]), Length.Parse(parts[2]), Length.Parse(parts[3]));
        }
    }
}
