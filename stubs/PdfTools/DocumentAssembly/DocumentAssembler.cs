// Replacement for the SDK's document assembler: merging and splitting pages with their parts, over PDFsharp.
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfTools.Pdf;
using static PdfTools.Pdf.Writer;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.DocumentAssembly
{
    /// <summary>
    /// Builds one output PDF from page ranges of opened documents. Pages are copied when appended;
    /// annotations, form fields, outlines, destinations, structure and document parts when the
    /// output is assembled, once every page that they may point to is known.
    /// </summary>
    public class DocumentAssembler : IDisposable
    {
        private record Part(Copier Copier, List<(PdfPage Source, PdfPage Page)> Pages, DocumentCopyOptions Document, PageCopyOptions Options);

        private readonly Stream stream;
        private readonly OutputOptions outputOptions;
        private readonly Conformance conformance;
        private readonly PdfSharpDocument output = new();
        private readonly List<Part> parts = new();
        private readonly Dictionary<Document, Copier> copiers = new(ReferenceEqualityComparer.Instance);
        private readonly List<(string, PdfItem)> destinations = new(), embeddedFiles = new();
        private PdfDictionary structure;
        private int structureKeys, flattened;

        public DocumentAssembler(Stream outputStream, OutputOptions outputOptions = null, Conformance conformance = null)
        {
            stream = outputStream;
            this.outputOptions = outputOptions;
            this.conformance = conformance;
            output.Version = 12;
        }

        /// <summary>
        /// Appends pages firstPage to lastPage (1-based, inclusive; null for the first and last page).
        /// </summary>
        public void Append(Document document, int? firstPage = null, int? lastPage = null,
            DocumentCopyOptions documentCopyOptions = null, PageCopyOptions pageCopyOptions = null)
        {
            var source = document.Pdf;
            var options = pageCopyOptions ?? new PageCopyOptions();
            int first = firstPage ?? 1, last = lastPage ?? source.PageCount;
            if (first < 1 || last > source.PageCount || first > last)
                throw new ArgumentException($"Page range {first}-{last} is outside the document's {source.PageCount} pages.");
            output.Version = Math.Max(output.Version, source.Version);
            if (!copiers.TryGetValue(document, out var copier))
            {
                copiers[document] = copier = new Copier(source, output, structureKeys);
                var root = Resolve(source.Internals.Catalog.Elements["/StructTreeRoot"]) as PdfDictionary;
                structureKeys += root == null ? 0 : Math.Max(root.Elements.GetInteger("/ParentTreeNextKey"), NumberTree(root.Elements["/ParentTree"]).Select(x => x.Key + 1).DefaultIfEmpty().Max());
            }
            var part = new Part(copier, new(), documentCopyOptions ?? new DocumentCopyOptions(), options);
            parts.Add(part);
            var skipped = new HashSet<string> { "/Type", "/Parent", "/Annots", "/B", "/StructParents" };
            if (!options.CopyAssociatedFiles)
                skipped.Add("/AF");
            for (int i = first - 1; i < last; i++)
            {
                var from = source.Pages[i];
                var page = output.AddPage();
                copier.Map(from, page);
                foreach (var key in from.Elements.Keys.Where(k => !skipped.Contains(k)))
                    page.Elements[key] = copier.Copy(from.Elements[key]);
                foreach (var key in new[] { "/Resources", "/MediaBox", "/CropBox", "/Rotate" })
                    for (var node = from.Elements.GetDictionary("/Parent"); node != null && !from.Elements.ContainsKey(key); node = node.Elements.GetDictionary("/Parent"))
                        if (node.Elements.ContainsKey(key))
                        {
                            page.Elements[key] = copier.Copy(node.Elements[key]);
                            break;
                        }
                page.Elements.SetInteger("/Rotate", ((page.Elements.GetInteger("/Rotate") + 90 * (int)options.PageRotation) % 360 + 360) % 360);
                if (options.CopyLogicalStructure && from.Elements.ContainsKey("/StructParents"))
                    page.Elements.SetInteger("/StructParents", copier.Key(from.Elements.GetInteger("/StructParents")));
                part.Pages.Add((from, page));
            }
        }

        public Document Assemble()
        {
            var fields = new List<(Copier, PdfDictionary)>();
            var widgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var part in parts)
                foreach (var (from, page) in part.Pages)
                    CopyAnnotations(part, from, page, fields, widgets);
            foreach (var part in parts)
                CopyDocumentParts(part);
            if (fields.Count > 0)
                WriteForm(fields, widgets);
            var names = new PdfDictionary(output);
            foreach (var (key, entries) in new[] { ("/Dests", destinations), ("/EmbeddedFiles", embeddedFiles) })
                if (entries.Count > 0)
                {
                    var tree = new PdfArray(output);
                    foreach (var (name, value) in entries.DistinctBy(x => x.Item1).OrderBy(x => x.Item1, StringComparer.Ordinal))
                    {
                        tree.Elements.Add(new PdfString(name));
                        tree.Elements.Add(value);
                    }
                    var node = new PdfDictionary(output);
                    node.Elements["/Names"] = tree;
                    names.Elements[key] = node;
                }
            if (names.Elements.Count > 0)
                output.Internals.Catalog.Elements["/Names"] = names;
            if (parts.All(x => x.Options.OptimizeResources))
                MergeDuplicates();
            SetConformance(output, conformance);
            return Document.Save(output, stream, outputOptions);
        }

        /// <summary>
        /// Copies, flattens or leaves out each annotation of a page as the options say.
        /// </summary>
        private void CopyAnnotations(Part part, PdfPage from, PdfPage page, List<(Copier, PdfDictionary)> fields, HashSet<PdfDictionary> widgets)
        {
            var options = part.Options;
            var copier = part.Copier;
            var annotations = new PdfArray(output);
            foreach (var item in from.Elements.GetArray("/Annots")?.Elements ?? Enumerable.Empty<PdfItem>())
            {
                if (Resolve(item) is not PdfDictionary annotation)
                    continue;
                var strategy = Strategy(annotation, options);
                if (strategy == CopyStrategy.Flatten)
                    Flatten(page, annotation, copier);
                if (strategy != CopyStrategy.Copy || !Retarget(annotation, copier, options, out var target))
                    continue;
                var copy = (PdfDictionary)Resolve(copier.Copy(item));
                if (target != null)
                {
                    var action = Resolve(copy.Elements["/A"]) as PdfDictionary;
                    (action ?? copy).Elements[action == null ? "/Dest" : "/D"] = target;
                }
                if (!options.CopyAssociatedFiles)
                    copy.Elements.Remove("/AF");
                if (!options.CopyLogicalStructure)
                    copy.Elements.Remove("/StructParent");
                else if (annotation.Elements.ContainsKey("/StructParent"))
                    copy.Elements.SetInteger("/StructParent", copier.Key(annotation.Elements.GetInteger("/StructParent")));
                annotations.Elements.Add(copy.Reference);
                if (copy.Elements.GetName("/Subtype") == "/Widget")
                {
                    widgets.Add(copy);
                    var root = copy;
                    while (Resolve(root.Elements["/Parent"]) is PdfDictionary parent)
                        root = parent;
                    if (!fields.Any(x => ReferenceEquals(x.Item2, root)))
                        fields.Add((copier, root));
                }
            }
            if (annotations.Elements.Count > 0)
                page.Elements["/Annots"] = annotations;
        }

        /// <summary>
        /// The strategy for an annotation by its kind; a popup goes with its parent annotation.
        /// </summary>
        private static CopyStrategy Strategy(PdfDictionary annotation, PageCopyOptions options)
        {
            switch (annotation.Elements.GetName("/Subtype"))
            {
                case "/Link":
                    return options.Links;
                case "/Popup":
                    return Resolve(annotation.Elements["/Parent"]) is PdfDictionary parent && Strategy(parent, options) == CopyStrategy.Copy
                        ? CopyStrategy.Copy : CopyStrategy.Remove;
                case "/Widget":
                    if (Inherited(annotation, "/FT") is PdfName { Value: "/Sig" })
                    {
                        if (Inherited(annotation, "/V") == null)
                            return options.UnsignedSignatures;
                        return options.SignedSignatures == RemovalStrategy.Flatten ? CopyStrategy.Flatten : CopyStrategy.Remove;
                    }
                    return options.FormFields;
                default:
                    return options.Annotations;
            }
        }

        private static PdfItem Inherited(PdfDictionary field, string key)
        {
            for (var node = field; node != null; node = Resolve(node.Elements["/Parent"]) as PdfDictionary)
                if (node.Elements.ContainsKey(key))
                    return Resolve(node.Elements[key]);
            return null;
        }

        /// <summary>
        /// Whether an item (annotation or outline item) that goes to a destination may be copied:
        /// only when its page is in the output. The target is the destination to write instead of
        /// the source's own: the explicit one when named destinations are resolved, else null.
        /// </summary>
        private static bool Retarget(PdfDictionary item, Copier copier, PageCopyOptions options, out PdfItem target)
        {
            target = null;
            var action = Resolve(item.Elements["/A"]) as PdfDictionary;
            var dest = action == null ? Resolve(item.Elements["/Dest"]) : action.Elements.GetName("/S") == "/GoTo" ? Resolve(action.Elements["/D"]) : null;
            if (dest == null)
                return true;
            var named = dest is PdfString or PdfName;
            var explicitDest = copier.Destination(dest);
            if (explicitDest?.Elements.Count is not > 0 || !copier.IsMapped(explicitDest.Elements[0]))
                return false;
            if (named && options.NamedDestinations == NamedDestinationCopyStrategy.Resolve)
                target = copier.Copy(explicitDest);
            return true;
        }

        /// <summary>
        /// Draws the normal appearance of a visible annotation into the page content.
        /// </summary>
        private void Flatten(PdfPage page, PdfDictionary annotation, Copier copier)
        {
            if ((annotation.Elements.GetInteger("/F") & 2) != 0 || Resolve(annotation.Elements["/AP"]) is not PdfDictionary ap)
                return;
            var normal = ap.Elements["/N"];
            if (Resolve(normal) is PdfDictionary { Stream: null } states)
                normal = states.Elements[annotation.Elements.GetName("/AS")];
            if (normal is not PdfReference || Resolve(normal) is not PdfDictionary { Stream: not null } form)
                return;
            var rect = Numbers(annotation.Elements["/Rect"]);
            var box = Numbers(form.Elements["/BBox"]);
            var m = Numbers(form.Elements["/Matrix"]) is { Length: 6 } matrix ? matrix : new double[] { 1, 0, 0, 1, 0, 0 };
            if (rect.Length != 4 || box.Length != 4)
                return;
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var (x, y) in new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) })
            {
                xs.Add(m[0] * x + m[2] * y + m[4]);
                ys.Add(m[1] * x + m[3] * y + m[5]);
            }
            double rx = Math.Min(rect[0], rect[2]), ry = Math.Min(rect[1], rect[3]);
            double sx = (Math.Abs(rect[2] - rect[0])) / Math.Max(xs.Max() - xs.Min(), 1e-6), sy = (Math.Abs(rect[3] - rect[1])) / Math.Max(ys.Max() - ys.Min(), 1e-6);
            var copy = (PdfDictionary)Resolve(copier.Copy(normal));
            copy.Elements.SetName("/Type", "/XObject");
            copy.Elements.SetName("/Subtype", "/Form");
            var name = "/Fl" + ++flattened;
            if (Resolve(page.Elements["/Resources"]) is not PdfDictionary resources)
                page.Elements["/Resources"] = resources = new PdfDictionary(output);
            if (Resolve(resources.Elements["/XObject"]) is not PdfDictionary xobjects)
                resources.Elements["/XObject"] = xobjects = new PdfDictionary(output);
            xobjects.Elements[name] = copy.Reference;
            var contents = new PdfArray(output);
            var existing = Resolve(page.Elements["/Contents"]);
            contents.Elements.Add(Stream("q\n"));
            foreach (var item in existing is PdfArray array ? array.Elements.ToArray() : existing == null ? Array.Empty<PdfItem>() : new[] { page.Elements["/Contents"] })
                contents.Elements.Add(item);
            contents.Elements.Add(Stream(FormattableString.Invariant($"\nQ q {sx} 0 0 {sy} {rx - xs.Min() * sx} {ry - ys.Min() * sy} cm {name} Do Q\n")));
            page.Elements["/Contents"] = contents;
        }

        private static double[] Numbers(PdfItem item) =>
            Resolve(item) is PdfArray array ? array.Elements.Select(Resolve).Select(x => x switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => 0.0 }).ToArray() : Array.Empty<double>();

        private PdfReference Stream(string content)
        {
            var stream = new PdfDictionary(output);
            output.Internals.AddObject(stream);
            stream.CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
            return stream.Reference;
        }

        /// <summary>
        /// Writes the form of the copied widgets: their root fields, without the widgets that stayed
        /// behind, with conflicting root field names merged or renamed.
        /// </summary>
        private void WriteForm(List<(Copier Copier, PdfDictionary Field)> fields, HashSet<PdfDictionary> widgets)
        {
            var form = new PdfDictionary(output);
            var roots = new PdfArray(output);
            var named = new Dictionary<string, (Copier, PdfDictionary)>();
            foreach (var (copier, field) in fields)
            {
                Prune(field, widgets);
                var name = field.Elements.GetString("/T") ?? "";
                if (!named.TryGetValue(name, out var taken) || ReferenceEquals(taken.Item1, copier))
                {
                    named[name] = (copier, field);
                    roots.Elements.Add(field.Reference);
                }
                else if (copier.Options.FormFieldConflictResolution == NameConflictResolution.Rename)
                {
                    int n = 1;
                    while (named.ContainsKey($"{name}_{n}"))
                        n++;
                    field.Elements.SetString("/T", $"{name}_{n}");
                    named[$"{name}_{n}"] = (copier, field);
                    roots.Elements.Add(field.Reference);
                }
                else
                {
                    var parent = AsParent(taken.Item2);
                    if (!ReferenceEquals(parent, taken.Item2))
                    {
                        roots.Elements.Remove(taken.Item2.Reference);
                        roots.Elements.Add(parent.Reference);
                        named[name] = (taken.Item1, parent);
                    }
                    var kids = parent.Elements.GetArray("/Kids");
                    foreach (var kid in AsParent(field).Elements.GetArray("/Kids").Elements.ToArray())
                    {
                        ((PdfDictionary)Resolve(kid)).Elements.SetReference("/Parent", parent);
                        kids.Elements.Add(kid);
                    }
                }
            }
            form.Elements["/Fields"] = roots;
            var (from, source) = fields.Select(x => (x.Copier, Resolve(x.Copier.Source.Internals.Catalog.Elements["/AcroForm"]) as PdfDictionary)).FirstOrDefault(x => x.Item2 != null);
            foreach (var key in new[] { "/DA", "/DR", "/NeedAppearances", "/Q" })
                if (source?.Elements.ContainsKey(key) == true)
                    form.Elements[key] = from.Copy(source.Elements[key]);
            if (widgets.Any(x => Inherited(x, "/FT") is PdfName { Value: "/Sig" }))
                form.Elements.SetInteger("/SigFlags", 1);
            output.Internals.Catalog.Elements["/AcroForm"] = form;
        }

        private static bool Prune(PdfDictionary field, HashSet<PdfDictionary> widgets)
        {
            if (field.Elements.GetArray("/Kids") is not PdfArray kids)
                return widgets.Contains(field);
            foreach (var kid in kids.Elements.ToArray())
                if (Resolve(kid) is not PdfDictionary child || !Prune(child, widgets))
                    kids.Elements.Remove(kid);
            return kids.Elements.Count > 0;
        }

        private static readonly string[] FieldKeys = { "/FT", "/T", "/TU", "/TM", "/Ff", "/V", "/DV", "/DA", "/Q", "/Opt", "/MaxLen", "/AA" };

        /// <summary>
        /// A field with kids: the field itself, or for a field merged with its widget, a new parent
        /// field that takes over the field entries and has the widget as its kid.
        /// </summary>
        private PdfDictionary AsParent(PdfDictionary field)
        {
            if (field.Elements.ContainsKey("/Kids"))
                return field;
            var parent = new PdfDictionary(output);
            output.Internals.AddObject(parent);
            foreach (var key in FieldKeys.Where(field.Elements.ContainsKey))
            {
                parent.Elements[key] = field.Elements[key];
                field.Elements.Remove(key);
            }
            var kids = new PdfArray(output);
            kids.Elements.Add(field.Reference);
            parent.Elements["/Kids"] = kids;
            field.Elements.SetReference("/Parent", parent);
            return parent;
        }

        /// <summary>
        /// Outlines, named destinations and logical structure once per source document; metadata,
        /// output intent, viewer settings and embedded files as the document copy options say.
        /// </summary>
        private void CopyDocumentParts(Part part)
        {
            var copier = part.Copier;
            var catalog = copier.Source.Internals.Catalog.Elements;
            var target = output.Internals.Catalog.Elements;
            if (copier.Options == null)
            {
                copier.Options = part.Options;
                if (part.Options.CopyOutlineItems && Resolve(catalog["/Outlines"]) is PdfDictionary outlines)
                {
                    if (Resolve(target["/Outlines"]) is not PdfDictionary root)
                    {
                        root = new PdfDictionary(output);
                        output.Internals.AddObject(root);
                        root.Elements.SetName("/Type", "/Outlines");
                    }
                    CopyOutlines(outlines, root, copier);
                    if (root.Elements.ContainsKey("/First"))
                        target["/Outlines"] = root.Reference;
                }
                if (part.Options.NamedDestinations == NamedDestinationCopyStrategy.Copy)
                    foreach (var (name, dest) in copier.NamedDestinations())
                        if (copier.Destination(dest) is { Elements.Count: > 0 } explicitDest && copier.IsMapped(explicitDest.Elements[0]))
                            destinations.Add((name, copier.Copy(dest)));
                if (part.Options.CopyLogicalStructure && Resolve(catalog["/StructTreeRoot"]) is PdfDictionary tree)
                    CopyStructure(tree, copier);
            }
            var options = part.Document;
            if (options.CopyMetadata)
            {
                foreach (var key in copier.Source.Info.Elements.Keys)
                    output.Info.Elements[key] = copier.Copy(copier.Source.Info.Elements[key]);
                if (catalog.ContainsKey("/Lang"))
                    target["/Lang"] = copier.Copy(catalog["/Lang"]);
            }
            if (options.CopyOutputIntent && Resolve(catalog["/OutputIntents"]) is PdfArray intents)
                target["/OutputIntents"] = copier.Copy(intents);
            if (options.CopyViewerSettings)
                foreach (var key in new[] { "/ViewerPreferences", "/PageMode", "/PageLayout" })
                    if (catalog.ContainsKey(key))
                        target[key] = copier.Copy(catalog[key]);
            if (options.CopyEmbeddedFiles)
            {
                var names = Resolve(catalog["/Names"]) as PdfDictionary;
                foreach (var (name, file) in NameTree(names?.Elements["/EmbeddedFiles"]))
                    embeddedFiles.Add((embeddedFiles.Any(x => x.Item1 == name) ? $"{name} ({embeddedFiles.Count})" : name, copier.Copy(file)));
                if (part.Options.CopyAssociatedFiles && Resolve(catalog["/AF"]) is PdfArray files)
                {
                    if (Resolve(target["/AF"]) is not PdfArray af)
                        target["/AF"] = af = new PdfArray(output);
                    foreach (var file in files.Elements)
                        af.Elements.Add(copier.Copy(file));
                }
            }
        }

        /// <summary>
        /// Appends the outline items whose destination is in the output (or that have such items
        /// below them) under an output outline node; returns how many were appended.
        /// </summary>
        private int CopyOutlines(PdfDictionary from, PdfDictionary parent, Copier copier)
        {
            int count = 0;
            for (var item = Resolve(from.Elements["/First"]) as PdfDictionary; item != null; item = Resolve(item.Elements["/Next"]) as PdfDictionary)
            {
                var copy = new PdfDictionary(output);
                output.Internals.AddObject(copy);
                copy.Elements["/Title"] = copier.Copy(item.Elements["/Title"]);
                var kept = Retarget(item, copier, copier.Options, out var target);
                if (kept && (item.Elements.ContainsKey("/Dest") || item.Elements.ContainsKey("/A")))
                {
                    var key = item.Elements.ContainsKey("/Dest") ? "/Dest" : "/A";
                    copy.Elements[key] = target != null && key == "/Dest" ? target : copier.Copy(item.Elements[key]);
                    if (target != null && key == "/A")
                        ((PdfDictionary)Resolve(copy.Elements["/A"])).Elements["/D"] = target;
                }
                else
                    kept = false;
                int children = CopyOutlines(item, copy, copier);
                if (!kept && children == 0)
                {
                    output.Internals.RemoveObject(copy);
                    continue;
                }
                if (children > 0)
                    copy.Elements.SetInteger("/Count", -children);
                copy.Elements.SetReference("/Parent", parent);
                if (Resolve(parent.Elements["/Last"]) is PdfDictionary last)
                {
                    last.Elements.SetReference("/Next", copy);
                    copy.Elements.SetReference("/Prev", last);
                }
                else
                    parent.Elements.SetReference("/First", copy);
                parent.Elements.SetReference("/Last", copy);
                count++;
            }
            if (parent.Elements.GetName("/Type") == "/Outlines")
                parent.Elements.SetInteger("/Count", parent.Elements.GetInteger("/Count") + count);
            return count;
        }

        /// <summary>
        /// Adds the structure elements of a source document under the output's structure tree root,
        /// with its parent tree entries moved by the document's key offset.
        /// </summary>
        private void CopyStructure(PdfDictionary root, Copier copier)
        {
            if (structure == null)
            {
                structure = new PdfDictionary(output);
                output.Internals.AddObject(structure);
                structure.Elements.SetName("/Type", "/StructTreeRoot");
                structure.Elements["/K"] = new PdfArray(output);
                var tree = new PdfDictionary(output);
                tree.Elements["/Nums"] = new PdfArray(output);
                structure.Elements["/ParentTree"] = tree;
                output.Internals.Catalog.Elements.SetReference("/StructTreeRoot", structure);
                var mark = new PdfDictionary(output);
                mark.Elements.SetBoolean("/Marked", true);
                output.Internals.Catalog.Elements["/MarkInfo"] = mark;
            }
            copier.Map(root, structure);
            var kids = structure.Elements.GetArray("/K");
            var k = Resolve(root.Elements["/K"]);
            foreach (var kid in k is PdfArray array ? array.Elements.ToArray() : k == null ? Array.Empty<PdfItem>() : new[] { root.Elements["/K"] })
                kids.Elements.Add(copier.Copy(kid));
            var nums = ((PdfDictionary)structure.Elements["/ParentTree"]).Elements.GetArray("/Nums");
            foreach (var (key, value) in NumberTree(root.Elements["/ParentTree"]).Where(x => copier.UsedKeys.Contains(x.Key)))
            {
                nums.Elements.Add(new PdfInteger(copier.Key(key)));
                nums.Elements.Add(copier.Copy(value));
            }
            structure.Elements.SetInteger("/ParentTreeNextKey", structureKeys);
            foreach (var key in new[] { "/RoleMap", "/ClassMap" })
                if (root.Elements.ContainsKey(key) && !structure.Elements.ContainsKey(key))
                    structure.Elements[key] = copier.Copy(root.Elements[key]);
        }

        /// <summary>
        /// Merges objects that are equal (same entries and stream bytes) into one, until no two are
        /// equal; references to the merged ones are pointed at the one kept.
        /// </summary>
        private void MergeDuplicates()
        {
            while (true)
            {
                var kept = new Dictionary<string, PdfDictionary>();
                var replaced = new Dictionary<PdfObject, PdfObject>(ReferenceEqualityComparer.Instance);
                foreach (var item in output.Internals.AllObjects.OfType<PdfDictionary>())
                {
                    if (item.Stream == null && item.Elements.GetName("/Type") is not ("/Font" or "/FontDescriptor" or "/ExtGState"))
                        continue;
                    var key = Key(item) + (item.Stream == null ? "" : Convert.ToHexString(SHA256.HashData(item.Stream.Value)));
                    if (kept.TryGetValue(key, out var first))
                        replaced[item] = first;
                    else
                        kept[key] = item;
                }
                if (replaced.Count == 0)
                    return;
                foreach (var item in output.Internals.AllObjects)
                    Rewrite(item, replaced);
                foreach (var item in replaced.Keys)
                    output.Internals.RemoveObject(item);
            }
        }

        private static string Key(PdfItem item) => item switch
        {
            PdfReference r => $"{r.ObjectNumber}R",
            PdfDictionary d => "<<" + string.Concat(d.Elements.Keys.Where(k => k != "/Length").Order(StringComparer.Ordinal).Select(k => k + " " + Key(d.Elements[k]))) + ">>",
            PdfArray a => "[" + string.Join(" ", a.Elements.Select(Key)) + "]",
            _ => item?.ToString(),
        };

        private static void Rewrite(PdfItem item, Dictionary<PdfObject, PdfObject> replaced)
        {
            if (item is PdfDictionary d)
                foreach (var key in d.Elements.Keys.ToArray())
                {
                    if (d.Elements[key] is PdfReference r && replaced.TryGetValue(r.Value, out var by))
                        d.Elements[key] = by.Reference;
                    else if (d.Elements[key] is PdfDictionary or PdfArray)
                        Rewrite(d.Elements[key], replaced);
                }
            else if (item is PdfArray a)
                for (int i = 0; i < a.Elements.Count; i++)
                {
                    if (a.Elements[i] is PdfReference r && replaced.TryGetValue(r.Value, out var by))
                        a.Elements[i] = by.Reference;
                    else if (a.Elements[i] is PdfDictionary or PdfArray)
                        Rewrite(a.Elements[i], replaced);
                }
        }

        /// <summary>
        /// The entries of a name tree (or of a number tree, with numbers as text) in key order.
        /// </summary>
        internal static IEnumerable<(string Key, PdfItem Value)> NameTree(PdfItem node, string entries = "/Names")
        {
            if (Resolve(node) is not PdfDictionary tree)
                yield break;
            if (tree.Elements.GetArray(entries) is PdfArray pairs)
                for (int i = 0; i + 1 < pairs.Elements.Count; i += 2)
                    yield return (Resolve(pairs.Elements[i]) switch { PdfString s => s.Value, PdfInteger n => n.Value.ToString(), var x => x?.ToString() }, pairs.Elements[i + 1]);
            foreach (var kid in tree.Elements.GetArray("/Kids")?.Elements ?? Enumerable.Empty<PdfItem>())
                foreach (var entry in NameTree(kid, entries))
                    yield return entry;
        }

        private static IEnumerable<(int Key, PdfItem Value)> NumberTree(PdfItem node) =>
            NameTree(node, "/Nums").Select(x => (int.Parse(x.Key), x.Value));

        public void Dispose()
        {
            output.Dispose();
        }

        /// <summary>
        /// Copies objects of one source document into the output, each object once, so that what
        /// the source shares stays shared. References to pages go to the page's copy, or to null
        /// for pages that are not in the output.
        /// </summary>
        private class Copier
        {
            private readonly PdfSharpDocument output;
            private readonly Dictionary<PdfObject, PdfObject> copies = new(ReferenceEqualityComparer.Instance);
            private readonly int keyOffset;

            internal PdfSharpDocument Source { get; }
            internal PageCopyOptions Options { get; set; }
            internal HashSet<int> UsedKeys { get; } = new();

            internal Copier(PdfSharpDocument source, PdfSharpDocument output, int keyOffset)
            {
                Source = source;
                this.output = output;
                this.keyOffset = keyOffset;
            }

            internal void Map(PdfObject from, PdfObject to) => copies.TryAdd(from, to);

            internal bool IsMapped(PdfItem page) => Resolve(page) is PdfObject o && copies.ContainsKey(o);

            /// <summary>
            /// A structure parent key of the source moved into the output's key range.
            /// </summary>
            internal int Key(int key)
            {
                UsedKeys.Add(key);
                return key + keyOffset;
            }

            internal PdfItem Copy(PdfItem item)
            {
                if (item is PdfReference reference)
                {
                    var value = reference.Value;
                    if (copies.TryGetValue(value, out var done))
                        return done.Reference;
                    if (value is PdfDictionary d && d.Elements.GetName("/Type") is "/Page" or "/Pages" || value is PdfPage)
                        return PdfNull.Value;
                    if (value is not (PdfDictionary or PdfArray))
                        return value switch
                        {
                            PdfIntegerObject i => new PdfInteger(i.Value),
                            PdfRealObject r => new PdfReal(r.Value),
                            PdfStringObject s => new PdfString(s.Value),
                            PdfNameObject n => new PdfName(n.Value),
                            PdfBooleanObject b => new PdfBoolean(b.Value),
                            _ => PdfNull.Value,
                        };
                    var copy = Fill(value, value is PdfArray ? new PdfArray(output) : new PdfDictionary(output), true);
                    return copy.Reference;
                }
                if (item is PdfDictionary or PdfArray)
                    return Fill(item, item is PdfArray ? new PdfArray(output) : new PdfDictionary(output), false);
                return item;
            }

            private PdfObject Fill(PdfItem from, PdfObject to, bool indirect)
            {
                if (indirect)
                {
                    output.Internals.AddObject(to);
                    copies[(PdfObject)from] = to;
                }
                if (from is PdfArray array)
                    foreach (var element in array.Elements)
                        ((PdfArray)to).Elements.Add(Copy(element));
                else
                {
                    var source = (PdfDictionary)from;
                    var target = (PdfDictionary)to;
                    foreach (var key in source.Elements.Keys.Where(k => source.Stream == null || k != "/Length"))
                        target.Elements[key] = Copy(source.Elements[key]);
                    if (source.Stream != null)
                        target.CreateStream(source.Stream.Value);
                }
                return to;
            }

            /// <summary>
            /// The named destinations of the source: the /Dests dictionary and the /Dests name tree.
            /// </summary>
            internal IEnumerable<(string Name, PdfItem Dest)> NamedDestinations()
            {
                var catalog = Source.Internals.Catalog.Elements;
                if (Resolve(catalog["/Dests"]) is PdfDictionary dests)
                    foreach (var key in dests.Elements.Keys)
                        yield return (key.TrimStart('/'), dests.Elements[key]);
                foreach (var entry in NameTree((Resolve(catalog["/Names"]) as PdfDictionary)?.Elements["/Dests"]))
                    yield return entry;
            }

            /// <summary>
            /// The explicit destination array of the source that a destination stands for.
            /// </summary>
            internal PdfArray Destination(PdfItem dest)
            {
                dest = Resolve(dest);
                if (dest is PdfString or PdfName)
                {
                    var name = dest is PdfString s ? s.Value : ((PdfName)dest).Value.TrimStart('/');
                    dest = Resolve(NamedDestinations().FirstOrDefault(x => x.Name == name).Dest);
                }
                if (dest is PdfDictionary d)
                    dest = Resolve(d.Elements["/D"]);
                return dest as PdfArray;
            }
        }
    }
}
