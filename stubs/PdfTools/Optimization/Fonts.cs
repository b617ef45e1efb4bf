// Font merging here is a plain stand-in: fonts whose embedded programs are byte for byte the same
// share one program object; different subsets of one font are not combined into one program.
// Removing the standard fonts is done for real.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Optimization
{
    internal static class Fonts
    {
        static readonly string[] ProgramKeys = { "/FontFile", "/FontFile2", "/FontFile3" };

        /// <summary>
        /// The 14 standard fonts and the usual names of their metric-compatible Windows fonts.
        /// </summary>
        static readonly Regex Standard = new(@"^(Times-(Roman|Bold|Italic|BoldItalic)|(Helvetica|Courier)(-Bold|-Oblique|-BoldOblique)?|Symbol|ZapfDingbats|(Arial|TimesNewRoman|CourierNew)(PS)?(MT)?([,-](Bold|Italic|BoldItalic)(MT)?)?)$");

        internal static void Apply(PdfSharpDocument pdf, FontOptions options)
        {
            var objects = Optimizer.Objects(pdf).ToList();
            if (options.RemoveStandardFonts)
            {
                // Only simple fonts: a composite font's glyph ids need its own program.
                foreach (var font in objects.Where(d => d.Elements.GetName("/Type") == "/Font"))
                {
                    var subtype = font.Elements.GetName("/Subtype");
                    var descriptor = font.Elements.GetDictionary("/FontDescriptor");
                    var name = Regex.Replace(font.Elements.GetName("/BaseFont").TrimStart('/'), "^[A-Z]{6}\\+", "");
                    if (descriptor == null || subtype is not ("/Type1" or "/TrueType" or "/MMType1") || !Standard.IsMatch(name))
                        continue;
                    foreach (var key in ProgramKeys)
                        descriptor.Elements.Remove(key);
                    font.Elements.SetName("/BaseFont", "/" + name);
                    descriptor.Elements.SetName("/FontName", "/" + name);
                }
            }
            if (options.Merge)
            {
                var programs = new Dictionary<string, PdfItem>();
                foreach (var descriptor in objects.Where(d => d.Elements.GetName("/Type") == "/FontDescriptor"))
                    foreach (var key in ProgramKeys)
                    {
                        var program = descriptor.Elements.GetDictionary(key);
                        if (program?.Stream == null || program.Reference == null)
                            continue;
                        var id = key + Convert.ToHexString(SHA256.HashData(program.Stream.Value)) + Optimizer.Filters(program).Aggregate("", string.Concat);
                        if (programs.TryGetValue(id, out var shared))
                            descriptor.Elements[key] = shared;
                        else
                            programs[id] = program.Reference;
                    }
            }
        }
    }
}
