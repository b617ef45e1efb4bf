// Plain stand-in: the few PDF/A rules that the validator checks and the converter mends, read from
// the PDF object model. Each broken rule becomes a Finding; those that can be mended carry the mend.
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfTools.Pdf;

namespace PdfTools.PdfA.Validation
{
    /// <summary>
    /// One broken rule. Mend, when set, repairs it in the document it was found in; Mended tells
    /// what that did and Lossy whether it changes the content.
    /// </summary>
    internal class Finding
    {
        public ErrorCategory Category;
        public string Message;
        public string Context;
        public int PageNo;
        public int ObjectNo;
        public Action Mend;
        public string Mended;
        public bool Lossy;
    }

    internal class Rules
    {
        private readonly PdfDocument _pdf;
        private readonly List<Finding> _findings = new();

        private readonly double _imageQuality;

        private Rules(PdfDocument pdf, double imageQuality)
        {
            _pdf = pdf;
            _imageQuality = imageQuality;
        }

        /// <summary>
        /// The rules of the conformance that the document breaks. For "PDF 1.x" and "PDF 2.0" the
        /// file parses (it is open) and its header version is not above the one asked. The image
        /// quality (0.01 to 1) is for images that a mend must recompress.
        /// </summary>
        internal static List<Finding> Check(PdfDocument pdf, Conformance conformance, bool strict, int headerVersion, double imageQuality = 0.8)
        {
            var rules = new Rules(pdf, imageQuality);
            if (conformance.PdfA is not (int part, Conformance.PdfALevel level))
            {
                if (headerVersion > conformance.Version)
                    rules.Add(ErrorCategory.Format, $"The file header version {headerVersion / 10}.{headerVersion % 10} is above {conformance}.", "file header", 0, 0);
                return rules._findings;
            }
            int rank = Rank(level);
            rules.CheckIdentification(part, rank, conformance);
            rules.CheckEncryption();
            rules.CheckOutputIntent();
            rules.CheckFonts(rank >= Rank(Conformance.PdfALevel.U));
            rules.CheckActions();
            if (part == 1)
            {
                rules.CheckTransparency();
                rules.CheckEmbeddedFiles();
            }
            if (level == Conformance.PdfALevel.A)
                rules.CheckStructure();
            if (strict)
                rules.CheckMetadataAgreement();
            return rules._findings;
        }

        /// <summary>
        /// The header version as major * 10 + minor.
        /// </summary>
        internal static int HeaderVersion(byte[] bytes)
        {
            var match = Regex.Match(System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024)), @"%PDF-(\d)\.(\d)");
            return int.Parse(match.Groups[1].Value) * 10 + int.Parse(match.Groups[2].Value);
        }

        // a covers u covers b
        private static int Rank(Conformance.PdfALevel level) => level switch
        {
            Conformance.PdfALevel.A => 2,
            Conformance.PdfALevel.U => 1,
            _ => 0,
        };

        private PdfDictionary Catalog => _pdf.Internals.Catalog;

        private static int No(PdfObject item) => item?.IsIndirect == true ? PdfSharp.Pdf.Advanced.PdfInternals.GetObjectNumber(item) : 0;

        private void Add(ErrorCategory category, string message, string context, int pageNo, int objectNo,
            Action mend = null, string mended = null, bool lossy = false)
        {
            _findings.Add(new Finding
            {
                Category = category, Message = message, Context = context, PageNo = pageNo, ObjectNo = objectNo,
                Mend = mend, Mended = mended, Lossy = lossy,
            });
        }

        internal static PdfDictionary Dict(PdfDictionary owner, string key) => owner == null ? null : Writer.Resolve(owner.Elements[key]) as PdfDictionary;
        internal static PdfArray Array(PdfDictionary owner, string key) => owner == null ? null : Writer.Resolve(owner.Elements[key]) as PdfArray;
        private static string Name(PdfDictionary owner, string key) => owner == null ? null : (Writer.Resolve(owner.Elements[key]) as PdfName)?.Value;

        // The mends of identification, output intent, encryption and metadata are done by the
        // converter as it writes the output, so their Mend does nothing here.
        private static readonly Action Written = () => { };

        private void CheckIdentification(int part, int rank, Conformance conformance)
        {
            var claimed = Writer.ReadPdfAIdentification(_pdf);
            if (claimed?.PdfA is (int claimedPart, Conformance.PdfALevel claimedLevel) && claimedPart == part && Rank(claimedLevel) >= rank)
                return;
            var message = claimed == null
                ? "The XMP metadata has no PDF/A identification."
                : $"The XMP metadata claims {claimed}, not {conformance}.";
            Add(ErrorCategory.Metadata, message, "metadata", 0, 0, Written, $"Wrote the {conformance} identification into the XMP metadata.");
        }

        private void CheckEncryption()
        {
            if (_pdf.SecurityHandler.Elements["/Filter"] != null)
                Add(ErrorCategory.Encryption, "The document is encrypted.", "trailer", 0, 0, Written, "Removed the encryption.");
        }

        private void CheckOutputIntent()
        {
            var intents = Array(Catalog, "/OutputIntents");
            if (intents != null && intents.Elements.Any(i => Writer.Resolve(i) is PdfDictionary d && Name(d, "/S") == "/GTS_PDFA1" && Dict(d, "/DestOutputProfile") != null))
                return;
            Add(ErrorCategory.OutputIntent, "The document has no PDF/A output intent (GTS_PDFA1).", "document catalog", 0, 0, Written, "Added an sRGB output intent.");
        }

        /// <summary>
        /// The resource dictionaries of every page and of the forms they draw, each once, with the
        /// number of the first page that uses it.
        /// </summary>
        private IEnumerable<(PdfDictionary Resources, int PageNo)> Resources()
        {
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < _pdf.PageCount; i++)
            {
                var pending = new Stack<PdfDictionary>();
                pending.Push(Dict(_pdf.Pages[i], "/Resources"));
                while (pending.TryPop(out var resources))
                {
                    if (resources == null || !seen.Add(resources))
                        continue;
                    yield return (resources, i + 1);
                    var xobjects = Dict(resources, "/XObject");
                    foreach (var key in xobjects?.Elements.Keys ?? System.Array.Empty<string>())
                    {
                        var xobject = Dict(xobjects, key);
                        if (Name(xobject, "/Subtype") == "/Form")
                            pending.Push(Dict(xobject, "/Resources"));
                    }
                }
            }
        }

        private void CheckFonts(bool unicode)
        {
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var (resources, pageNo) in Resources())
            {
                var fonts = Dict(resources, "/Font");
                foreach (var key in fonts?.Elements.Keys ?? System.Array.Empty<string>())
                {
                    var font = Dict(fonts, key);
                    if (font == null || !seen.Add(font))
                        continue;
                    var name = Name(font, "/BaseFont") ?? key;
                    var subtype = Name(font, "/Subtype");
                    var program = subtype == "/Type0" ? Writer.Resolve(Array(font, "/DescendantFonts")?.Elements.FirstOrDefault()) as PdfDictionary : font;
                    var descriptor = Dict(program, "/FontDescriptor");
                    StandIn standIn = null;
                    if (subtype != "/Type3" && !new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(k => descriptor?.Elements.ContainsKey(k) == true))
                    {
                        standIn = subtype == "/Type0" ? null : Fonts.Find(name);
                        Add(ErrorCategory.Font, $"The font {name.TrimStart('/')} is not embedded.", $"font {name.TrimStart('/')}", pageNo, No(font),
                            standIn == null ? null : () => Fonts.Embed(_pdf, font, standIn), $"Embedded the font {standIn?.Metrics.FontName} for {name.TrimStart('/')}.");
                    }
                    if (unicode && Fonts.NeedsToUnicode(font, standIn != null ? "/Type1" : subtype, descriptor))
                    {
                        var map = subtype == "/Type0" ? null : Fonts.ToUnicode(font, Fonts.Encoding(font, standIn?.BuiltIn));
                        Add(ErrorCategory.Unicode, $"The font {name.TrimStart('/')} has no ToUnicode map.", $"font {name.TrimStart('/')}", pageNo, No(font),
                            map == null ? null : () => { var cmap = new PdfDictionary(_pdf); cmap.CreateStream(map); _pdf.Internals.AddObject(cmap); font.Elements.SetReference("/ToUnicode", cmap); }, $"Wrote a ToUnicode map for the font {name.TrimStart('/')}.");
                    }
                }
            }
        }

        /// <summary>
        /// No JavaScript or Launch actions: in the catalog, in pages and in annotations, as their
        /// action, open action or additional actions, nor a JavaScript name tree.
        /// </summary>
        private void CheckActions()
        {
            CheckActions(Catalog, "document catalog", 0);
            var names = Dict(Catalog, "/Names");
            if (Dict(names, "/JavaScript") != null)
                Add(ErrorCategory.Action, "The document holds document-level JavaScript.", "document catalog", 0, No(Catalog),
                    () => names.Elements.Remove("/JavaScript"), "Removed the document-level JavaScript.", true);
            for (int i = 0; i < _pdf.PageCount; i++)
            {
                var page = _pdf.Pages[i];
                CheckActions(page, "page", i + 1);
                foreach (var annotation in Array(page, "/Annots")?.Elements.Select(Writer.Resolve).OfType<PdfDictionary>() ?? Enumerable.Empty<PdfDictionary>())
                    CheckActions(annotation, "annotation", i + 1);
            }
        }

        private void CheckActions(PdfDictionary owner, string context, int pageNo)
        {
            foreach (var (holder, key) in new[] { (owner, "/OpenAction"), (owner, "/A") }
                .Concat(Dict(owner, "/AA") is PdfDictionary aa ? aa.Elements.Keys.Select(k => (aa, k)) : Enumerable.Empty<(PdfDictionary, string)>()))
            {
                var type = Name(Dict(holder, key), "/S");
                if (type is "/JavaScript" or "/Launch")
                    Add(ErrorCategory.Action, $"A {type.TrimStart('/')} action is not allowed.", context, pageNo, No(owner),
                        () => holder.Elements.Remove(key), $"Removed a {type.TrimStart('/')} action.", true);
            }
        }

        /// <summary>
        /// PDF/A-1: no soft masks (of images or in graphics states) and no transparency groups.
        /// </summary>
        private void CheckTransparency()
        {
            for (int i = 0; i < _pdf.PageCount; i++)
                CheckGroup(_pdf.Pages[i], "page", i + 1);
            foreach (var (resources, pageNo) in Resources())
            {
                var states = Dict(resources, "/ExtGState");
                foreach (var key in states?.Elements.Keys ?? System.Array.Empty<string>())
                {
                    var state = Dict(states, key);
                    if (state?.Elements["/SMask"] is PdfItem mask && !(Writer.Resolve(mask) is PdfName { Value: "/None" }))
                        Add(ErrorCategory.Transparency, "A graphics state uses a soft mask.", "graphics state", pageNo, No(state),
                            () => state.Elements["/SMask"] = new PdfName("/None"), "Removed the soft mask of a graphics state.", true);
                }
                var xobjects = Dict(resources, "/XObject");
                foreach (var key in xobjects?.Elements.Keys ?? System.Array.Empty<string>())
                {
                    var xobject = Dict(xobjects, key);
                    if (Name(xobject, "/Subtype") == "/Form")
                        CheckGroup(xobject, "form", pageNo);
                    else if (Dict(xobject, "/SMask") != null)
                        Add(ErrorCategory.Transparency, "An image has a soft mask.", "image", pageNo, No(xobject),
                            () => Flatten(xobject), "Flattened the soft mask of an image onto white.", true);
                }
            }
        }

        private void CheckGroup(PdfDictionary owner, string context, int pageNo)
        {
            if (Name(Dict(owner, "/Group"), "/S") == "/Transparency")
                Add(ErrorCategory.Transparency, "A transparency group is not allowed.", context, pageNo, No(owner),
                    () => owner.Elements.Remove("/Group"), "Removed a transparency group.");
        }

        /// <summary>
        /// Blends an 8-bit RGB or gray image that is flate or JPEG encoded onto white through its soft
        /// mask and stores it as a JPEG at the image quality; other images just lose the mask.
        /// </summary>
        private void Flatten(PdfDictionary image)
        {
            var mask = Dict(image, "/SMask");
            image.Elements.Remove("/SMask");
            int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
            var filter = Name(image, "/Filter");
            var colorSpace = Name(image, "/ColorSpace");
            int channels = colorSpace == "/DeviceRGB" ? 3 : colorSpace == "/DeviceGray" ? 1 : 0;
            var alpha = mask.Stream?.UnfilteredValue;
            if (channels == 0 || alpha?.Length != width * height || mask.Elements.GetInteger("/BitsPerComponent") != 8)
                return;
            using var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque);
            if (filter == "/DCTDecode")
            {
                using var decoded = SkiaSharp.SKBitmap.Decode(image.Stream.Value);
                if (decoded?.Width != width || decoded.Height != height)
                    return;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, Blend(decoded.GetPixel(x, y), alpha[y * width + x]));
            }
            else
            {
                var samples = image.Stream.UnfilteredValue;
                if (image.Elements.GetInteger("/BitsPerComponent") != 8 || samples.Length != width * height * channels)
                    return;
                for (int p = 0; p < width * height; p++)
                {
                    int s = p * channels;
                    var color = channels == 3 ? new SkiaSharp.SKColor(samples[s], samples[s + 1], samples[s + 2]) : new SkiaSharp.SKColor(samples[s], samples[s], samples[s]);
                    bitmap.SetPixel(p % width, p / width, Blend(color, alpha[p]));
                }
            }
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, (int)Math.Round(_imageQuality * 100));
            image.Stream.Value = data.ToArray();
            image.Elements.SetInteger("/Length", image.Stream.Length);
            image.Elements["/Filter"] = new PdfName("/DCTDecode");
            image.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
            image.Elements.Remove("/DecodeParms");
        }

        private static SkiaSharp.SKColor Blend(SkiaSharp.SKColor color, byte alpha)
        {
            byte On(byte c) => (byte)((c * alpha + 255 * (255 - alpha)) / 255);
            return new SkiaSharp.SKColor(On(color.Red), On(color.Green), On(color.Blue));
        }

        private void CheckEmbeddedFiles()
        {
            var names = Dict(Catalog, "/Names");
            if (Dict(names, "/EmbeddedFiles") != null)
                Add(ErrorCategory.EmbeddedFile, "PDF/A-1 does not allow embedded files.", "document catalog", 0, No(Catalog),
                    () => names.Elements.Remove("/EmbeddedFiles"), "Removed the embedded files.", true);
        }

        private void CheckStructure()
        {
            if (Dict(Catalog, "/StructTreeRoot") == null)
                Add(ErrorCategory.Structure, "The document has no structure tree.", "document catalog", 0, No(Catalog));
            if (!(Writer.Resolve(Dict(Catalog, "/MarkInfo")?.Elements["/Marked"]) is PdfBoolean { Value: true }))
                Add(ErrorCategory.Structure, "The document is not marked (MarkInfo Marked true).", "document catalog", 0, No(Catalog));
            if (string.IsNullOrWhiteSpace(_pdf.Language))
                Add(ErrorCategory.Structure, "The document has no language (Lang).", "document catalog", 0, No(Catalog));
        }

        /// <summary>
        /// Strict: every entry of the document information has the same value in the XMP metadata.
        /// </summary>
        private void CheckMetadataAgreement()
        {
            var metadata = Dict(Catalog, "/Metadata");
            if (metadata?.Stream == null)
                return;
            XDocument xmp;
            try
            {
                xmp = XDocument.Parse(System.Text.Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue).Trim('\uFEFF', '\0', ' ', '\r', '\n'));
            }
            catch (System.Xml.XmlException)
            {
                Add(ErrorCategory.Metadata, "The XMP metadata is not well-formed.", "metadata", 0, No(metadata), Written, "Wrote new XMP metadata.");
                return;
            }
            XNamespace dc = "http://purl.org/dc/elements/1.1/", pdf = "http://ns.adobe.com/pdf/1.3/", xmpNs = "http://ns.adobe.com/xap/1.0/";
            var info = _pdf.Info;
            foreach (var (entry, value, property) in new[]
            {
                ("Title", info.Title, dc + "title"), ("Author", info.Author, dc + "creator"), ("Subject", info.Subject, dc + "description"),
                ("Keywords", info.Keywords, pdf + "Keywords"), ("Creator", info.Creator, xmpNs + "CreatorTool"), ("Producer", info.Producer, pdf + "Producer"),
            })
            {
                if (string.IsNullOrEmpty(value))
                    continue;
                var element = xmp.Descendants(property).FirstOrDefault();
                var xmpValue = element == null
                    ? xmp.Descendants().Select(d => d.Attribute(property)?.Value).FirstOrDefault(v => v != null)
                    : string.Join(", ", element.Descendants().Where(d => d.Name.LocalName == "li").Select(d => d.Value).DefaultIfEmpty(element.Value));
                if (xmpValue?.Trim() != value.Trim())
                    Add(ErrorCategory.Metadata, $"The document information {entry} does not agree with the XMP metadata.", "metadata", 0, No(metadata),
                        Written, $"Wrote the document information {entry} into the XMP metadata.");
            }
        }
    }
}
