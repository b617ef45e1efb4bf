// Replacement for the SDK's PDF conformance: a PDF version or a PDF/A part and level.
using System.Text.RegularExpressions;

namespace PdfTools.Pdf
{
    /// <summary>
    /// A PDF version ("PDF 1.7", "PDF 2.0") or a PDF/A part and level ("PDF/A-2b").
    /// </summary>
    public class Conformance
    {
        public enum PdfALevel
        {
            A,
            B,
            U,
        }

        /// <summary>
        /// PDF version as major * 10 + minor, e.g. 17 for PDF 1.7; for PDF/A the version its part rests on.
        /// </summary>
        public int Version { get; }

        /// <summary>
        /// Part and level for PDF/A, else null.
        /// </summary>
        public (int, PdfALevel)? PdfA { get; }

        public bool IsPdfA => PdfA != null;

        public Conformance(int major, int minor)
        {
            Version = major * 10 + minor;
        }

        public Conformance(int part, PdfALevel level)
        {
            if (part < 1 || part > 3 || (part == 1 && level == PdfALevel.U))
                throw new ArgumentException($"Invalid PDF/A conformance PDF/A-{part}{level.ToString().ToLower()}.");
            PdfA = (part, level);
            Version = part == 1 ? 14 : 17;
        }

        public static Conformance Parse(string text)
        {
            var value = text?.Trim() ?? "";
            var match = Regex.Match(value, @"^(?:PDF\s*)?([12])\.(\d)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                int major = int.Parse(match.Groups[1].Value);
                int minor = int.Parse(match.Groups[2].Value);
                if ((major == 1 && minor <= 7) || (major == 2 && minor == 0))
                    return new Conformance(major, minor);
            }
            match = Regex.Match(value, @"^PDF/A-([123])([abu])$", RegexOptions.IgnoreCase);
            if (match.Success && !(match.Groups[1].Value == "1" && match.Groups[2].Value.ToLower() == "u"))
                return new Conformance(int.Parse(match.Groups[1].Value), Enum.Parse<PdfALevel>(match.Groups[2].Value, true));
            throw new ArgumentException($"Invalid conformance \"{text}\".");
        }

        public override string ToString()
        {
            if (PdfA is (int part, PdfALevel level))
                return $"PDF/A-{part}{level.ToString().ToLower()}";
            return $"PDF {Version / 10}.{Version % 10}";
        }
    }
}
