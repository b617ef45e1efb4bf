// Replacement for the SDK's PDF writing: output options, claimed conformance, XMP metadata and saving, over PDFsharp.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Security;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Pdf
{
    /// <summary>
    /// What every PDF writer of the SDK shares: output options, claimed conformance, saving.
    /// </summary>
    internal static class Writer
    {
        /// <summary>
        /// Applies encryption and document information; null options keep the input's
        /// information and write no encryption.
        /// </summary>
        internal static void Apply(PdfSharpDocument pdf, OutputOptions options)
        {
            var encryption = options?.Encryption;
            var security = pdf.SecuritySettings;
            if (encryption == null)
                pdf.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            else
            {
                // AES needs PDF 1.6; an older version keeps its number with 128-bit RC4.
                int version = pdf.Version;
                security.UserPassword = encryption.UserPassword ?? "";
                // Without an owner password anyone could lift the permissions; a random one keeps them.
                security.OwnerPassword = encryption.OwnerPassword ?? Guid.NewGuid().ToString("N");
                if (version < 16)
                    pdf.SecurityHandler.SetEncryptionToV2With128Bits();
                else
                    pdf.SecurityHandler.SetEncryption(PdfDefaultEncryption.V4UsingAES);
                pdf.Version = Math.Max(version, 14);
                var p = encryption.Permissions;
                security.PermitPrint = p.HasFlag(Permission.Print);
                security.PermitModifyDocument = p.HasFlag(Permission.Modify);
                security.PermitExtractContent = p.HasFlag(Permission.Copy);
                security.PermitAnnotations = p.HasFlag(Permission.Annotate);
                security.PermitFormsFill = p.HasFlag(Permission.FillForms);
                security.PermitAssembleDocument = p.HasFlag(Permission.Assemble);
                security.PermitFullQualityPrint = p.HasFlag(Permission.DigitalPrint);
                // PDFsharp has no setter for bit 10 (extraction for accessibility): set it on its handler.
                var permissions = typeof(PdfStandardSecurityHandler).GetProperty("Permissions", BindingFlags.Instance | BindingFlags.NonPublic);
                var value = Convert.ToUInt32(permissions.GetValue(pdf.SecurityHandler));
                value = p.HasFlag(Permission.SupportDisabilities) ? value | 512u : value & ~512u;
                permissions.SetValue(pdf.SecurityHandler, Enum.ToObject(permissions.PropertyType, value));
            }

            var info = pdf.Info.Elements;
            if (!info.ContainsKey("/CreationDate"))
                info.SetString("/CreationDate", PdfDate(DateTimeOffset.Now));
            info.SetString("/ModDate", PdfDate(options?.MetadataSettings?.ModificationDate ?? DateTimeOffset.Now));
            var meta = options?.MetadataSettings;
            if (meta != null)
            {
                if (meta.Title != null) info.SetString("/Title", meta.Title);
                if (meta.Author != null) info.SetString("/Author", meta.Author);
                if (meta.Subject != null) info.SetString("/Subject", meta.Subject);
                if (meta.Keywords != null) info.SetString("/Keywords", meta.Keywords);
                if (meta.Creator != null) info.SetString("/Creator", meta.Creator);
                if (meta.Producer != null) info.SetString("/Producer", meta.Producer);
                if (meta.CreationDate != null) info.SetString("/CreationDate", PdfDate(meta.CreationDate.Value));
            }
        }

        /// <summary>
        /// Makes the document claim the conformance: a plain PDF version sets the header version and
        /// drops any PDF/A claim; PDF/A sets the version its part rests on, the XMP identification
        /// and an sRGB output intent. Null leaves the document as it is.
        /// </summary>
        internal static void SetConformance(PdfSharpDocument pdf, Conformance conformance)
        {
            if (conformance == null)
                return;
            pdf.Version = conformance.Version;
            WriteXmp(pdf, conformance.IsPdfA ? conformance : null);
            if (!conformance.IsPdfA)
                return;
            var intents = pdf.Internals.Catalog.Elements.GetArray("/OutputIntents");
            if (intents != null && intents.Elements.OfType<PdfItem>().Select(Resolve).OfType<PdfDictionary>().Any(x => x.Elements.GetName("/S") == "/GTS_PDFA1"))
                return;
            using var resource = typeof(PdfSharpDocument).Assembly.GetManifestResourceStream("PdfSharp.Resources.sRGB2014.icc");
            var icc = new MemoryStream();
            resource.CopyTo(icc);
            var profile = new PdfDictionary(pdf);
            pdf.Internals.AddObject(profile);
            profile.Elements.SetInteger("/N", 3);
            profile.CreateStream(icc.ToArray());
            var intent = new PdfDictionary(pdf);
            intent.Elements.SetName("/Type", "/OutputIntent");
            intent.Elements.SetName("/S", "/GTS_PDFA1");
            intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
            intent.Elements.SetString("/RegistryName", "http://www.color.org");
            intent.Elements.SetString("/Info", "sRGB IEC61966-2.1");
            intent.Elements.SetReference("/DestOutputProfile", profile);
            if (intents == null)
                pdf.Internals.Catalog.Elements["/OutputIntents"] = intents = new PdfArray(pdf);
            intents.Elements.Add(intent);
        }

        /// <summary>
        /// The PDF/A part and level that the XMP metadata claims, or null.
        /// </summary>
        internal static Conformance ReadPdfAIdentification(PdfSharpDocument pdf)
        {
            var metadata = Resolve(pdf.Internals.Catalog.Elements["/Metadata"]) as PdfDictionary;
            if (metadata?.Stream == null)
                return null;
            var xmp = Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue);
            var part = Regex.Match(xmp, @"pdfaid:part\s*(?:=\s*[""']|>)\s*(\d)");
            var level = Regex.Match(xmp, @"pdfaid:conformance\s*(?:=\s*[""']|>)\s*([ABUabu])");
            if (!part.Success)
                return null;
            try
            {
                return new Conformance(int.Parse(part.Groups[1].Value),
                    level.Success ? Enum.Parse<Conformance.PdfALevel>(level.Groups[1].Value, true) : Conformance.PdfALevel.B);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the whole document into the stream with its document information and XMP metadata
        /// exactly as set. PDFsharp rewrites the producer of the information dictionary that it holds
        /// and puts its own XMP into the catalog on save; so it gets a stand-in dictionary to
        /// rewrite, and the catalog is pointed back at this XMP stream in the written bytes (names
        /// and references are never encrypted, and the patch keeps every offset).
        /// </summary>
        internal static void Save(PdfSharpDocument pdf, Stream stream)
        {
            var info = pdf.Info.Elements;
            if (string.IsNullOrEmpty(info.GetString("/Producer")))
                info.SetString("/Producer", PdfSharp.PdfSharpProductVersionInformation.Producer);
            var xmp = WriteXmp(pdf, ReadPdfAIdentification(pdf));
            typeof(PdfSharpDocument).GetField("_info", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pdf, new PdfDocumentInformation(pdf));
            // PDFsharp sets bit 10 (extraction for accessibility) whatever was asked: where it wasn't,
            // the keys are made again with the asked permissions before the first object is written.
            var asked = pdf.SecuritySettings.IsEncrypted ? (uint)pdf.SecurityHandler.Elements.GetInteger("/P") : 512u;
            var buffer = new BeforeWriting(() => { if ((asked & 512) == 0) ClearAccessibilityPermission(pdf); });
            pdf.Save(buffer, false);
            var bytes = buffer.ToArray();
            var theirs = $"/Metadata {pdf.Internals.Catalog.Elements.GetReference("/Metadata").ObjectNumber} 0 R";
            var ours = $"/Metadata {PdfInternals.GetObjectNumber(xmp)} 0 R".PadRight(theirs.Length);
            var at = Encoding.Latin1.GetString(bytes).IndexOf(theirs, StringComparison.Ordinal);
            if (at >= 0 && ours.Length == theirs.Length)
                Encoding.Latin1.GetBytes(ours, 0, ours.Length, bytes, at);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Clears bit 10 of the permissions of a document that is being saved, and makes the owner
        /// and user values and the key that rest on them again.
        /// </summary>
        static void ClearAccessibilityPermission(PdfSharpDocument pdf)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var handler = pdf.SecurityHandler;
            var encryption = typeof(PdfStandardSecurityHandler).GetMethod("GetEncryption", flags).Invoke(handler, null);
            string Password(string name) => (string)typeof(PdfStandardSecurityHandler).GetProperty(name, flags).GetValue(handler);
            var (user, owner) = (Password("UserPassword"), Password("OwnerPassword"));
            var permissions = (uint)handler.Elements.GetInteger("/P") & ~512u;
            var (u, o) = ((byte[], byte[]))encryption.GetType().GetMethod("ComputeOwnerAndUserValues", flags).Invoke(encryption,
                [user, string.IsNullOrEmpty(owner) ? user : owner, Encoding.Latin1.GetBytes(pdf.Internals.FirstDocumentID), permissions]);
            handler.Elements.SetInteger("/P", (int)permissions);
            handler.Elements.SetString("/U", Encoding.Latin1.GetString(u));
            handler.Elements.SetString("/O", Encoding.Latin1.GetString(o));
        }

        /// <summary>
        /// A memory stream that runs an action before the first bytes are written into it.
        /// </summary>
        sealed class BeforeWriting(Action action) : MemoryStream
        {
            public override void Write(byte[] buffer, int offset, int count)
            {
                Interlocked.Exchange(ref action, null)?.Invoke();
                base.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Further rdf:Description elements that the XMP metadata of a document carries, such as
        /// the invoice properties that the PDF/A converter adds.
        /// </summary>
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PdfSharpDocument, string> XmpExtensions = new();

        private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", Dc = "http://purl.org/dc/elements/1.1/",
            Xmp = "http://ns.adobe.com/xap/1.0/", PdfNs = "http://ns.adobe.com/pdf/1.3/", PdfAId = "http://www.aiim.org/pdfa/ns/id/";

        /// <summary>
        /// Writes a new XMP metadata stream whose properties of the document information (and the
        /// PDF/A identification, when one is given) are those of the document; whatever else the
        /// present XMP says (other schemas, extension schemas) stays. The stream becomes the
        /// catalog's metadata.
        /// </summary>
        static PdfDictionary WriteXmp(PdfSharpDocument pdf, Conformance pdfA)
        {
            var info = pdf.Info.Elements;
            var ours = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", ""),
                new XAttribute(XNamespace.Xmlns + "dc", Dc), new XAttribute(XNamespace.Xmlns + "xmp", Xmp),
                new XAttribute(XNamespace.Xmlns + "pdf", PdfNs), new XAttribute(XNamespace.Xmlns + "pdfaid", PdfAId),
                new XElement(Dc + "format", "application/pdf"));
            XElement List(string kind, string value, bool language) =>
                new XElement(Rdf + kind, new XElement(Rdf + "li", language ? new XAttribute(XNamespace.Xml + "lang", "x-default") : null, value));
            foreach (var (key, name, list) in new[] { ("/Title", Dc + "title", "Alt"), ("/Author", Dc + "creator", "Seq"), ("/Subject", Dc + "description", "Alt"),
                ("/Keywords", PdfNs + "Keywords", null), ("/Producer", PdfNs + "Producer", null), ("/Creator", Xmp + "CreatorTool", null) })
                if (info.ContainsKey(key))
                    ours.Add(new XElement(name, list == null ? info.GetString(key) : List(list, info.GetString(key), list == "Alt")));
            foreach (var (key, name) in new[] { ("/CreationDate", Xmp + "CreateDate"), ("/ModDate", Xmp + "ModifyDate") })
                if ((info[key] is PdfDate d ? new DateTimeOffset(d.Value) : ParsePdfDate((info[key] as PdfString)?.Value)) is DateTimeOffset date)
                    ours.Add(new XElement(name, date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)));
            if (pdfA?.PdfA is (int part, Conformance.PdfALevel level))
                ours.Add(new XElement(PdfAId + "part", part), new XElement(PdfAId + "conformance", level));

            var managed = ours.Elements().Select(x => x.Name).Append(PdfAId + "part").Append(PdfAId + "conformance").Append(PdfAId + "amd").ToHashSet();
            XElement rdf;
            try
            {
                var present = Resolve(pdf.Internals.Catalog.Elements["/Metadata"]) as PdfDictionary;
                var text = Encoding.UTF8.GetString(present.Stream.UnfilteredValue).Trim('\uFEFF', '\0', ' ', '\r', '\n');
                rdf = XDocument.Parse(text).Descendants(Rdf + "RDF").First();
                foreach (var description in rdf.Elements(Rdf + "Description").ToArray())
                {
                    description.Elements().Where(x => managed.Contains(x.Name)).Remove();
                    description.Attributes().Where(x => managed.Contains(x.Name)).Remove();
                    if (!description.HasElements && !description.Attributes().Any(x => !x.IsNamespaceDeclaration && x.Name != Rdf + "about"))
                        description.Remove();
                }
            }
            catch (Exception e) when (e is NullReferenceException or XmlException or InvalidOperationException)
            {
                rdf = new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf));
            }
            rdf.Add(ours);
            if (XmpExtensions.TryGetValue(pdf, out var extensions))
                foreach (var description in XElement.Parse($"<x xmlns:rdf=\"{Rdf}\">{extensions}</x>").Elements())
                {
                    var names = description.Elements().Select(x => x.Name.Namespace).ToHashSet();
                    rdf.Elements(Rdf + "Description").Where(x => x.Elements().Any(e => names.Contains(e.Name.Namespace))).Remove();
                    rdf.Add(description);
                }
            var xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
                + new XElement(XNamespace.Get("adobe:ns:meta/") + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", "adobe:ns:meta/"), rdf)
                + "\n<?xpacket end=\"w\"?>";

            var metadata = new PdfDictionary(pdf);
            pdf.Internals.AddObject(metadata);
            metadata.Elements.SetName("/Type", "/Metadata");
            metadata.Elements.SetName("/Subtype", "/XML");
            metadata.CreateStream(Encoding.UTF8.GetBytes(xmp));
            pdf.Internals.Catalog.Elements.SetReference("/Metadata", metadata);
            return metadata;
        }

        /// <summary>
        /// A date in PDF's form, keeping its offset: D:20080501080632+01'00'.
        /// </summary>
        internal static string PdfDate(DateTimeOffset date)
        {
            var offset = date.Offset;
            return date.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a date in PDF's form (the parts after the year are optional), or null.
        /// </summary>
        internal static DateTimeOffset? ParsePdfDate(string text)
        {
            var m = Regex.Match(text ?? "", @"^(?:D:)?(\d{4})(\d\d)?(\d\d)?(\d\d)?(\d\d)?(\d\d)?(?:([+-])(\d\d)'?(\d\d)?'?|Z)?");
            if (!m.Success)
                return null;
            int Part(int i, int empty) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : empty;
            var offset = new TimeSpan(Part(8, 0), Part(9, 0), 0);
            try
            {
                return new DateTimeOffset(Part(1, 1), Part(2, 1), Part(3, 1), Part(4, 0), Part(5, 0), Part(6, 0),
                    m.Groups[7].Value == "-" ? -offset : offset);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The object that an item stands for, following an indirect reference.
        /// </summary>
        internal static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;
    }
}
