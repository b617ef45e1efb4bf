// Replacement for the SDK's geometry units: a length with its unit.
using System.Globalization;
using System.Text.RegularExpressions;

namespace PdfTools.Geometry.Units
{
    /// <summary>
    /// A length with its unit, e.g. "20mm", "8.5in", "595pt".
    /// </summary>
    public readonly struct Length
    {
        static readonly Dictionary<string, double> PointsPerUnit = new()
        {
            ["pt"] = 1, ["in"] = 72, ["mm"] = 72 / 25.4, ["cm"] = 72 / 2.54, ["m"] = 72 / 0.0254,
        };

        /// <summary>
        /// The length in PDF points (1/72 inch).
        /// </summary>
        internal double Points { get; }

        internal Length(double points)
        {
            Points = points;
        }

        /// <summary>
        /// A number followed by one of the units pt, in, mm, cm, m.
        /// </summary>
        public static Length Parse(string text)
        {
            var match = Regex.Match(text?.Trim() ?? "", @"^([-+]?(?:\d+\.?\d*|\.\d+))\s*(pt|in|mm|cm|m)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException($"Invalid length \"{text}\": a number with one of the units pt, in, mm, cm, m is expected.");
            return new Length(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * PointsPerUnit[match.Groups[2].Value.ToLowerInvariant()]);
        }

        public override string ToString() => Points.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
    }
}
