// Replacement for the SDK's geometry units: a width and height.
namespace PdfTools.Geometry.Units
{
    /// <summary>
    /// A width and height, e.g. a page size.
    /// </summary>
    public readonly struct Size
    {
        static readonly Dictionary<string, (double, double)> PaperSizes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["a3"] = (841.89, 1190.55), ["a4"] = (595.28, 841.89), ["a5"] = (419.53, 595.28),
            ["letter"] = (612, 792), ["legal"] = (612, 1008),
        };

        internal static readonly Size A4 = Parse("a4");

        internal Length Width { get; }
        internal Length Height { get; }

        Size(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Both lengths must be positive.
        /// </summary>
        public static Size FromLengths(Length width, Length height)
        {
            if (width.Points <= 0 || height.Points <= 0)
                throw new ArgumentException($"Invalid size {width} x {height}: width and height must be positive.");
            return new Size(width, height);
        }

        /// <summary>
        /// A paper size (a3, a4, a5, letter, legal) or "&lt;width&gt; &lt;height&gt;" with units.
        /// </summary>
        public static Size Parse(string text)
        {
            var value = text?.Trim() ?? "";
            if (PaperSizes.TryGetValue(value, out var paper))
                return new Size(new Length(paper.Item1), new Length(paper.Item2));
            var parts = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new FormatException($"Invalid size \"{text}\": a3, a4, a5, letter, legal or \"<width> <height>\" is expected.");
            return FromLengths(Length.Parse(parts[0]), Length.Parse(parts[1]));
        }
    }
}
