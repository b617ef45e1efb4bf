// Replacement for the SDK's optimizer: copying, flattening or removing annotations and form fields.
using System.Globalization;
using System.Numerics;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Optimization
{
    /// <summary>
    /// Copies, flattens or removes annotations, form fields, links and signature appearances.
    /// Flattening draws the annotation's normal appearance into the page content.
    /// </summary>
    internal static class Annotations
    {
        internal static void Apply(PdfSharpDocument pdf, RemovalOptions options)
        {
            var dropped = new HashSet<PdfDictionary>();
            foreach (var page in pdf.Pages)
            {
                var annots = page.Elements.GetArray("/Annots");
                if (annots == null)
                    continue;
                var content = new StringBuilder();
                foreach (var item in annots.Elements.ToArray())
                {
                    var annot = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
                    if (annot == null)
                        continue;
                    var strategy = Strategy(annot, options);
                    if (strategy == ConversionStrategy.Copy)
                        continue;
                    if (strategy == ConversionStrategy.Flatten)
                        Flatten(pdf, page, annot, content);
                    annots.Elements.Remove(item);
                    dropped.Add(annot);
                }
                if (annots.Elements.Count == 0)
                    page.Elements.Remove("/Annots");
                if (content.Length > 0)
                {
                    page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                    page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + content));
                }
            }

            var form = pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            var fields = form?.Elements.GetArray("/Fields");
            if (fields != null && dropped.Count > 0 && !Prune(fields, dropped))
                pdf.Internals.Catalog.Elements.Remove("/AcroForm");
        }

        /// <summary>
        /// Signed signature fields follow the signature appearance strategy, unsigned ones that of
        /// the form fields.
        /// </summary>
        static ConversionStrategy Strategy(PdfDictionary annot, RemovalOptions options)
        {
            switch (annot.Elements.GetName("/Subtype"))
            {
                case "/Link":
                    return options.Links;
                case "/Widget":
                    if (Inherited(annot, "/FT")?.ToString() != "/Sig" || Inherited(annot, "/V") == null)
                        return options.FormFields;
                    return options.RemoveSignatureAppearances == RemovalStrategy.Remove ? ConversionStrategy.Remove : ConversionStrategy.Flatten;
                default:
                    return options.Annotations;
            }
        }

        /// <summary>
        /// A field entry, inherited from the parent fields.
        /// </summary>
        static PdfItem Inherited(PdfDictionary field, string key)
        {
            for (var depth = 0; field != null && depth < 32; depth++, field = field.Elements.GetDictionary("/Parent"))
                if (field.Elements.ContainsKey(key))
                    return field.Elements[key];
            return null;
        }

        /// <summary>
        /// Drops the removed widgets from the field tree; false when no field is left.
        /// </summary>
        static bool Prune(PdfArray fields, HashSet<PdfDictionary> dropped)
        {
            foreach (var item in fields.Elements.ToArray())
            {
                var field = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
                var kids = field?.Elements.GetArray("/Kids");
                if (field == null || (kids == null ? dropped.Contains(field) : !Prune(kids, dropped)))
                    fields.Elements.Remove(item);
            }
            return fields.Elements.Count > 0;
        }

        /// <summary>
        /// Adds the drawing of a visible annotation's normal appearance to the page content.
        /// </summary>
        static void Flatten(PdfSharpDocument pdf, PdfPage page, PdfDictionary annot, StringBuilder content)
        {
            const int hidden = 2, noView = 32;
            if ((annot.Elements.GetInteger("/F") & (hidden | noView)) != 0)
                return;
            var normal = annot.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
            if (normal != null && normal.Stream == null)
                normal = normal.Elements.GetDictionary(annot.Elements.GetName("/AS"));
            if (normal?.Stream == null || !normal.Elements.ContainsKey("/BBox"))
                return;
            if (normal.Reference == null)
                pdf.Internals.AddObject(normal);
            normal.Elements["/Subtype"] = new PdfName("/Form");

            // The appearance box, transformed by the form matrix, is fitted into the annotation rectangle.
            var rect = annot.Elements.GetRectangle("/Rect");
            var box = normal.Elements.GetRectangle("/BBox");
            var m = normal.Elements.GetArray("/Matrix") is { Elements.Count: 6 } a
                ? new Matrix3x2((float)Number(a, 0), (float)Number(a, 1), (float)Number(a, 2), (float)Number(a, 3), (float)Number(a, 4), (float)Number(a, 5))
                : Matrix3x2.Identity;
            var corners = new[] { new Vector2((float)box.X1, (float)box.Y1), new Vector2((float)box.X2, (float)box.Y1), new Vector2((float)box.X1, (float)box.Y2), new Vector2((float)box.X2, (float)box.Y2) }
                .Select(p => Vector2.Transform(p, m)).ToArray();
            float x0 = corners.Min(p => p.X), y0 = corners.Min(p => p.Y), x1 = corners.Max(p => p.X), y1 = corners.Max(p => p.Y);
            if (x1 - x0 <= 0 || y1 - y0 <= 0)
                return;
            double sx = (rect.X2 - rect.X1) / (x1 - x0), sy = (rect.Y2 - rect.Y1) / (y1 - y0);

            var resources = page.Elements.GetDictionary("/Resources") ?? new PdfDictionary(pdf);
            page.Elements["/Resources"] = resources.Reference != null ? resources.Reference : resources;
            var xobjects = resources.Elements.GetDictionary("/XObject");
            if (xobjects == null)
                resources.Elements["/XObject"] = xobjects = new PdfDictionary(pdf);
            var name = "/Flat" + xobjects.Elements.Count;
            while (xobjects.Elements.ContainsKey(name))
                name += "x";
            xobjects.Elements[name] = normal.Reference;
            content.AppendFormat(CultureInfo.InvariantCulture, "q {0:0.#####} 0 0 {1:0.#####} {2:0.#####} {3:0.#####} cm {4} Do Q\n",
                sx, sy, rect.X1 - x0 * sx, rect.Y1 - y0 * sy, name);
        }

        internal static double Number(PdfArray array, int index) => array.Elements[index] switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            var other => double.Parse(other.ToString(), CultureInfo.InvariantCulture),
        };
    }
}
