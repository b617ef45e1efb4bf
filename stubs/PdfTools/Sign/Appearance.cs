// Replacement for the SDK's signature appearances: the visible box of a signature, read from an appearance file.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools.Geometry.Units;

namespace PdfTools.Sign
{
    /// <summary>
    /// The visible box of a signature: its size, lines of text with variables, page and margins.
    /// The appearance file gives the size and the text, e.g.
    /// <c>&lt;Appearance width="200pt" height="50pt"&gt;&lt;Text&gt;Signed by {name}&lt;/Text&gt;&lt;Text&gt;{company}&lt;/Text&gt;&lt;/Appearance&gt;</c>
    /// or <c>{"width": "200pt", "height": "50pt", "text": ["Signed by {name}", "{company}"]}</c>,
    /// with an optional font size ("fontSize"). The variables {name}, {date}, {reason},
    /// {location} and {contact} come from the signature, any other from <see cref="CustomTextVariables"/>.
    /// </summary>
    public partial class Appearance
    {
        internal double Width { get; private set; }
        internal double Height { get; private set; }
        internal List<string> Lines { get; private set; } = new();
        internal double? FontSize { get; private set; }

        /// <summary>
        /// The page the box is placed on; null means the last page.
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// Distances of the box from the page edges. Left wins over right and top over bottom;
        /// without them the box sits in the lower right corner.
        /// </summary>
        public Length? Left { get; set; }
        public Length? Right { get; set; }
        public Length? Top { get; set; }
        public Length? Bottom { get; set; }

        public IDictionary<string, string> CustomTextVariables { get; } = new Dictionary<string, string>();

        /// <summary>
        /// An appearance that only sets the size of the box, with no text.
        /// </summary>
        public static Appearance CreateFieldBoundingBox(Size size)
        {
            return new Appearance { Width = size.Width.Points, Height = size.Height.Points };
        }

        public static Appearance CreateFromXml(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            return Create(root.Attribute("width")?.Value, root.Attribute("height")?.Value, root.Attribute("fontSize")?.Value,
                root.Elements().Where(e => e.Name.LocalName.Equals("text", StringComparison.OrdinalIgnoreCase)).Select(e => e.Value));
        }

        public static Appearance CreateFromJson(Stream stream)
        {
            using var json = JsonDocument.Parse(stream);
            var root = json.RootElement;
            string get(string name) => root.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: not JsonValueKind.Undefined } p
                ? (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()) : null;
            var text = root.EnumerateObject().FirstOrDefault(p => p.Name.Equals("text", StringComparison.OrdinalIgnoreCase)).Value;
            return Create(get("width"), get("height"), get("fontSize"),
                text.ValueKind == JsonValueKind.Array ? text.EnumerateArray().Select(e => e.GetString()) : Enumerable.Empty<string>());
        }

        static Appearance Create(string width, string height, string fontSize, IEnumerable<string> lines)
        {
            if (width == null || height == null)
                throw new FormatException("The appearance needs a width and a height, e.g. width=\"200pt\" height=\"50pt\".");
            var size = Size.Parse($"{width} {height}");
            return new Appearance
            {
                Width = size.Width.Points,
                Height = size.Height.Points,
                Lines = lines.ToList(),
                FontSize = fontSize == null ? null : double.Parse(fontSize, CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// The box [left, bottom, right, top] on a page with the given media box.
        /// </summary>
        internal double[] Place(PdfRectangle media)
        {
            double x = Left is { } l ? media.X1 + l.Points : media.X2 - Width - (Right?.Points ?? 0);
            double y = Top is { } t ? media.Y2 - t.Points - Height : media.Y1 + (Bottom?.Points ?? 0);
            return new[] { x, y, x + Width, y + Height };
        }

        /// <summary>
        /// Draws the text lines, with the variables filled in, into a page of the box's size
        /// and returns that page of a saved and reopened document, to be copied as a form.
        /// </summary>
        internal PdfPage Draw(double width, double height, IDictionary<string, string> variables)
        {
            FontResolver.Register();
            var lines = Lines.Select(line => Regex.Replace(line, @"\{([^{}]+)\}", m =>
                CustomTextVariables.TryGetValue(m.Groups[1].Value, out var v) || variables.TryGetValue(m.Groups[1].Value, out v) ? v ?? "" : m.Value)).ToList();
            var pdf = new PdfDocument();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                gfx.DrawRectangle(new XPen(XColors.DarkBlue, 0.5), 0.25, 0.25, width - 0.5, height - 0.5);
                if (lines.Count > 0)
                {
                    const double padding = 3;
                    var size = FontSize ?? (height - 2 * padding) / (lines.Count * 1.2);
                    var font = new XFont(FontResolver.Family, size);
                    var widest = lines.Max(line => gfx.MeasureString(line, font).Width);
                    if (FontSize == null && widest > width - 2 * padding)
                        font = new XFont(FontResolver.Family, size * (width - 2 * padding) / widest);
                    for (int i = 0; i < lines.Count; i++)
                        gfx.DrawString(lines[i], font, XBrushes.Black, new XRect(padding, padding + i * font.Size * 1.2, width - 2 * padding, font.Size * 1.2), XStringFormats.TopLeft);
                }
            }
            var saved = new MemoryStream();
            pdf.Save(saved, false);
            return PdfReader.Open(saved, PdfDocumentOpenMode.Import).Pages[0];
        }

        /// <summary>
        /// Gives PDFsharp a system font (Debian's fonts-dejavu-core) for any family asked for.
        /// </summary>
        class FontResolver : IFontResolver
        {
            internal const string Family = "DejaVu Sans";
            const string Path = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            static readonly object Lock = new();

            internal static void Register()
            {
                lock (Lock)
                    GlobalFontSettings.FontResolver ??= new FontResolver();
            }

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new("DejaVuSans");

            public byte[] GetFont(string faceName)
            {
                if (!File.Exists(Path))
                    throw new ProcessingException($"The font {Path} is missing (Debian package fonts-dejavu-core).");
                return File.ReadAllBytes(Path);
            }
        }
    }
}
