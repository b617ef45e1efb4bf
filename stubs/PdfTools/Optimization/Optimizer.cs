// Replacement for the SDK's optimizer: rewriting a document as its profile asks, over PDFsharp.
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfTools.Optimization.Profiles;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Optimization
{
    /// <summary>
    /// Writes a smaller copy of a PDF: the profile's removals, annotation conversions, image
    /// recompression and font options are applied and every stream is compressed.
    /// </summary>
    public class Optimizer
    {
        public Pdf.Document OptimizeDocument(Pdf.Document document, Stream stream, Profile profile, Pdf.OutputOptions outputOptions)
        {
            var pdf = document.OpenForModify();
            Annotations.Apply(pdf, profile.RemovalOptions);
            Remove(pdf, profile);
            Images.Apply(pdf, profile);
            Fonts.Apply(pdf, profile.FontOptions);
            foreach (var dictionary in Objects(pdf))
                Compress(dictionary);
            pdf.Options.CompressContentStreams = true;
            pdf.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            return Pdf.Document.Save(pdf, stream, outputOptions);
        }

        /// <summary>
        /// Applies the removal switches and the metadata options.
        /// </summary>
        static void Remove(PdfSharpDocument pdf, Profile profile)
        {
            var r = profile.RemovalOptions;
            var catalog = pdf.Internals.Catalog.Elements;
            if (!profile.CopyMetadata)
            {
                pdf.Info.Elements.Clear();
                catalog.Remove("/Metadata");
            }
            if (r.RemoveArticleThreads)
                catalog.Remove("/Threads");
            if (r.RemoveStructureTree)
            {
                catalog.Remove("/StructTreeRoot");
                catalog.Remove("/MarkInfo");
            }
            if (r.RemoveOutputIntents)
                catalog.Remove("/OutputIntents");
            var pageKeys = new List<string>();
            if (r.RemoveArticleThreads) pageKeys.Add("/B");
            if (r.RemoveOutputIntents) pageKeys.Add("/OutputIntents");
            if (r.RemoveThumbnails) pageKeys.Add("/Thumb");
            foreach (var page in pdf.Pages)
                foreach (var key in pageKeys)
                    page.Elements.Remove(key);
            var keys = new List<string>();
            if (r.RemoveStructureTree) keys.AddRange(new[] { "/StructParent", "/StructParents" });
            if (r.RemovePieceInfo) keys.Add("/PieceInfo");
            if (r.RemoveMetadata) keys.Add("/Metadata");
            if (r.RemoveAlternateImages) keys.Add("/Alternates");
            foreach (var dictionary in Objects(pdf).SelectMany(Nested).ToList())
                foreach (var key in keys)
                    dictionary.Elements.Remove(key);
        }

        /// <summary>
        /// The dictionaries reachable from the catalog and the document information.
        /// </summary>
        internal static IEnumerable<PdfDictionary> Objects(PdfSharpDocument pdf) =>
            pdf.Internals.GetClosure(pdf.Internals.Catalog).Concat(new[] { pdf.Info }).OfType<PdfDictionary>().Distinct();

        /// <summary>
        /// A dictionary and the direct dictionaries inside it.
        /// </summary>
        static IEnumerable<PdfDictionary> Nested(PdfDictionary dictionary)
        {
            yield return dictionary;
            foreach (var item in dictionary.Elements.Values.SelectMany(Direct))
                yield return item;
        }

        static IEnumerable<PdfDictionary> Direct(PdfItem item) => item switch
        {
            PdfDictionary d when d.Reference == null => Nested(d),
            PdfArray a when a.Reference == null => a.Elements.SelectMany(Direct),
            _ => Enumerable.Empty<PdfDictionary>(),
        };

        internal static readonly string[] GeneralFilters = { "/FlateDecode", "/LZWDecode", "/ASCIIHexDecode", "/ASCII85Decode" };

        /// <summary>
        /// Compresses a stream with Flate at the best level when it is uncompressed or only
        /// compressed by general filters and gets smaller. Metadata stays uncompressed (PDF/A).
        /// </summary>
        static void Compress(PdfDictionary dictionary)
        {
            var stream = dictionary.Stream;
            if (stream == null || dictionary.Elements.GetName("/Type") == "/Metadata" || dictionary.Elements.ContainsKey("/DecodeParms"))
                return;
            var filters = Filters(dictionary);
            if (filters.Any(f => !GeneralFilters.Contains(f)))
                return;
            var packed = Deflate(filters.Length == 0 ? stream.Value : stream.UnfilteredValue);
            if (filters.Length > 0 && packed.Length >= stream.Value.Length)
                return;
            stream.Value = packed;
            dictionary.Elements["/Filter"] = new PdfName("/FlateDecode");
        }

        internal static string[] Filters(PdfDictionary dictionary) => PdfTools.Pdf.Writer.Resolve(dictionary.Elements["/Filter"]) switch
        {
            PdfArray array => array.Elements.Select(f => f.ToString()).ToArray(),
            null => Array.Empty<string>(),
            var filter => new[] { filter.ToString() },
        };


        internal static byte[] Deflate(ReadOnlySpan<byte> data)
        {
            var buffer = new MemoryStream();
            using (var zlib = new ZLibStream(buffer, CompressionLevel.SmallestSize))
                zlib.Write(data);
            return buffer.ToArray();
        }
    }
}
