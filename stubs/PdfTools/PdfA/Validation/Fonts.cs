// Replacement for the SDK's font handling in PDF/A validation and conversion: which fonts need a
// ToUnicode map, the map that a simple font's encoding and glyph names give, and the installed
// Type 1 fonts of fonts-urw-base35 that stand in for the standard 14 fonts when they are not embedded.
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfTools.Pdf;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.AdobeFontMetrics;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Tokens;
using FontEncoding = UglyToad.PdfPig.Fonts.Encodings.Encoding;

namespace PdfTools.PdfA.Validation
{
    /// <summary>
    /// An installed Type 1 font program (.pfb) and its metrics (.afm).
    /// </summary>
    internal class StandIn
    {
        public string Program;
        public AdobeFontMetrics Metrics;

        /// <summary>
        /// The encoding of the font program itself.
        /// </summary>
        public FontEncoding BuiltIn => new BuiltInEncoding(Metrics.CharacterMetrics.Values.Where(m => m.CharacterCode >= 0)
            .GroupBy(m => m.CharacterCode).ToDictionary(g => g.Key, g => g.First().Name));
    }

    internal static class Fonts
    {
        private static readonly string[] Folders = { "/usr/share/fonts/X11/Type1", "/usr/share/fonts/type1/urw-base35" };

        /// <summary>
        /// The installed stand-in for a standard 14 font or its Windows name (Arial, TimesNewRoman,
        /// CourierNew with their styles), or null.
        /// </summary>
        internal static StandIn Find(string baseFont)
        {
            var name = Regex.Replace(baseFont.TrimStart('/'), "^[A-Z]{6}\\+", "");
            var match = Regex.Match(name, @"^(Helvetica|Arial|Times|TimesNewRoman|Courier|CourierNew)(?:PS)?(?:MT)?(?:[-,](Roman|Regular|Bold|Italic|Oblique|BoldItalic|BoldOblique)(?:MT)?)?$");
            string file = name switch
            {
                "Symbol" => "StandardSymbolsPS",
                "ZapfDingbats" => "D050000L",
                _ when match.Success => match.Groups[1].Value switch
                {
                    "Helvetica" or "Arial" => "NimbusSans",
                    "Times" or "TimesNewRoman" => "NimbusRoman",
                    _ => "NimbusMonoPS",
                } + "-" + match.Groups[2].Value switch
                {
                    "Bold" => "Bold",
                    "Italic" or "Oblique" => "Italic",
                    "BoldItalic" or "BoldOblique" => "BoldItalic",
                    _ => "Regular",
                },
                _ => null,
            };
            if (file == null)
                return null;
            var program = Folders.Select(f => Path.Combine(f, file + ".pfb")).FirstOrDefault(File.Exists);
            var metrics = Folders.Select(f => Path.Combine(f, file + ".afm")).FirstOrDefault(File.Exists);
            if (program == null || metrics == null)
                return null;
            return new StandIn { Program = program, Metrics = AdobeFontMetricsParser.Parse(new UglyToad.PdfPig.Core.MemoryInputBytes(File.ReadAllBytes(metrics)), false) };
        }

        /// <summary>
        /// Makes the font a Type 1 font with the stand-in's program embedded (with Length1, Length2
        /// and Length3), and its widths and descriptor taken from the stand-in's metrics.
        /// </summary>
        internal static void Embed(PdfDocument pdf, PdfDictionary font, StandIn standIn)
        {
            // A .pfb holds segments of 0x80, type (1 text, 2 binary, 3 end) and a 4-byte length.
            var pfb = File.ReadAllBytes(standIn.Program);
            var segments = new List<byte[]>();
            for (int at = 0; at + 6 <= pfb.Length && pfb[at + 1] != 3; at += 6 + segments[^1].Length)
                segments.Add(pfb[(at + 6)..(at + 6 + BitConverter.ToInt32(pfb, at + 2))]);
            var program = new PdfDictionary(pdf);
            program.CreateStream(segments.SelectMany(s => s).ToArray());
            for (int i = 0; i < 3; i++)
                program.Elements.SetInteger($"/Length{i + 1}", i < segments.Count ? segments[i].Length : 0);
            pdf.Internals.AddObject(program);

            var metrics = standIn.Metrics;
            var box = metrics.BoundingBox;
            var descriptor = new PdfDictionary(pdf);
            descriptor.Elements.SetName("/Type", "/FontDescriptor");
            descriptor.Elements.SetName("/FontName", "/" + metrics.FontName);
            bool symbolic = metrics.EncodingScheme == "FontSpecific";
            descriptor.Elements.SetInteger("/Flags", (symbolic ? 4 : 32) | (metrics.FontName.StartsWith("NimbusMono") ? 1 : 0) | (metrics.ItalicAngle != 0 ? 64 : 0));
            descriptor.Elements["/FontBBox"] = new PdfArray(pdf, new[] { box.Left, box.Bottom, box.Right, box.Top }.Select(v => new PdfInteger((int)v)).ToArray());
            descriptor.Elements.SetReal("/ItalicAngle", metrics.ItalicAngle);
            descriptor.Elements.SetInteger("/Ascent", (int)(metrics.Ascender != 0 ? metrics.Ascender : box.Top));
            descriptor.Elements.SetInteger("/Descent", (int)(metrics.Descender != 0 ? metrics.Descender : box.Bottom));
            descriptor.Elements.SetInteger("/CapHeight", (int)metrics.CapHeight);
            descriptor.Elements.SetInteger("/StemV", (int)metrics.VerticalStemWidth);
            descriptor.Elements.SetReference("/FontFile", program);
            pdf.Internals.AddObject(descriptor);

            var encoding = Encoding(font, standIn.BuiltIn);
            int Width(int code) => encoding.GetName(code) is string glyph && glyph != ".notdef" && metrics.CharacterMetrics.TryGetValue(glyph, out var m) ? (int)Math.Round(m.Width.X) : 0;
            var codes = Enumerable.Range(0, 256).Where(c => Width(c) != 0).DefaultIfEmpty(0).ToList();
            int first = font.Elements.ContainsKey("/FirstChar") ? font.Elements.GetInteger("/FirstChar") : codes.Min();
            int last = font.Elements.ContainsKey("/LastChar") ? font.Elements.GetInteger("/LastChar") : codes.Max();
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/" + metrics.FontName);
            font.Elements.SetInteger("/FirstChar", first);
            font.Elements.SetInteger("/LastChar", last);
            font.Elements["/Widths"] = new PdfArray(pdf, Enumerable.Range(first, last - first + 1).Select(c => new PdfInteger(Width(c))).ToArray());
            font.Elements.SetReference("/FontDescriptor", descriptor);
        }

        /// <summary>
        /// Whether PDF/A levels u and a ask the font for a ToUnicode map. They don't for a simple font
        /// with MacRoman, MacExpert or WinAnsi encoding or Differences whose glyph names are all in
        /// the Adobe Glyph List, a Type 0 font over an Adobe CJK collection, or a non-symbolic
        /// TrueType font.
        /// </summary>
        internal static bool NeedsToUnicode(PdfDictionary font, string subtype, PdfDictionary descriptor)
        {
            if (font.Elements.ContainsKey("/ToUnicode"))
                return false;
            if (subtype == "/Type0")
            {
                var info = Rules.Dict(Writer.Resolve(Rules.Array(font, "/DescendantFonts")?.Elements.FirstOrDefault()) as PdfDictionary, "/CIDSystemInfo");
                return !(info?.Elements.GetString("/Registry") == "Adobe" && info.Elements.GetString("/Ordering") is "GB1" or "CNS1" or "Japan1" or "Korea1");
            }
            if (subtype == "/TrueType" && (descriptor?.Elements.GetInteger("/Flags") & 4) == 0)
                return false;
            var encoding = Writer.Resolve(font.Elements["/Encoding"]);
            if (encoding is PdfName name)
                return name.Value is not ("/MacRomanEncoding" or "/MacExpertEncoding" or "/WinAnsiEncoding");
            var differences = Rules.Array(encoding as PdfDictionary, "/Differences");
            return differences == null || !differences.Elements.Select(Writer.Resolve).OfType<PdfName>()
                .All(g => !string.IsNullOrEmpty(GlyphList.AdobeGlyphList.NameToUnicode(g.Value.TrimStart('/'))));
        }

        /// <summary>
        /// The glyph names of a simple font's codes: its Encoding, a name or Differences over a base
        /// encoding, which is the built-in one when none is named. Null when none is known.
        /// </summary>
        internal static FontEncoding Encoding(PdfDictionary font, FontEncoding builtIn)
        {
            static FontEncoding Named(string name) => name != null && FontEncoding.TryGetNamedEncoding(NameToken.Create(name.TrimStart('/')), out var named) ? named : null;
            var entry = Writer.Resolve(font.Elements["/Encoding"]);
            if (entry is PdfName name)
                return Named(name.Value);
            var differences = new List<(int, string)>();
            int code = 0;
            foreach (var item in Rules.Array(entry as PdfDictionary, "/Differences")?.Elements.Select(Writer.Resolve) ?? Enumerable.Empty<PdfItem>())
            {
                if (item is PdfInteger start)
                    code = start.Value;
                else if (item is PdfName glyph)
                    differences.Add((code++, glyph.Value.TrimStart('/')));
            }
            var baseEncoding = Named((Writer.Resolve((entry as PdfDictionary)?.Elements["/BaseEncoding"]) as PdfName)?.Value) ?? builtIn;
            if (baseEncoding == null)
                return differences.Count == 0 ? null : new BuiltInEncoding(differences.GroupBy(d => d.Item1).ToDictionary(g => g.Key, g => g.Last().Item2));
            return differences.Count == 0 ? baseEncoding : new DifferenceBasedEncoding(baseEncoding, differences);
        }

        /// <summary>
        /// A ToUnicode CMap for the codes FirstChar to LastChar (all one-byte codes without them) that
        /// the encoding names, or null when a glyph name gives no Unicode value.
        /// </summary>
        internal static byte[] ToUnicode(PdfDictionary font, FontEncoding encoding)
        {
            if (encoding == null)
                return null;
            int first = font.Elements.ContainsKey("/FirstChar") ? font.Elements.GetInteger("/FirstChar") : 0;
            int last = font.Elements.ContainsKey("/LastChar") ? font.Elements.GetInteger("/LastChar") : 255;
            var entries = new List<string>();
            for (int code = first; code <= last; code++)
            {
                var glyph = encoding.GetName(code);
                if (glyph is null or ".notdef")
                    continue;
                var text = GlyphList.AdobeGlyphList.NameToUnicode(glyph);
                if (string.IsNullOrEmpty(text))
                    text = GlyphList.ZapfDingbats.NameToUnicode(glyph);
                if (string.IsNullOrEmpty(text))
                    return null;
                entries.Add($"<{code:X2}> <{Convert.ToHexString(System.Text.Encoding.BigEndianUnicode.GetBytes(text))}>");
            }
            var cmap = new System.Text.StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
                + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n"
                + "1 begincodespacerange\n<00> <FF>\nendcodespacerange\n");
            foreach (var block in entries.Chunk(100))
                cmap.Append($"{block.Length} beginbfchar\n{string.Join("\n", block)}\nendbfchar\n");
            cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return System.Text.Encoding.ASCII.GetBytes(cmap.ToString());
        }
    }
}
