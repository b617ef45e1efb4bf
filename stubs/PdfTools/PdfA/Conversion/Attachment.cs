// Plain stand-in: embeds the converter's associated files and electronic invoices with PDFsharp's
// object model (EmbeddedFiles name tree, AF arrays, invoice XMP properties).
using System.Security;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfTools.Pdf;
using PdfTools.PdfA.Validation;

namespace PdfTools.PdfA.Conversion
{
    public enum InvoiceType
    {
        Zugferd,
        FacturX,
    }

    /// <summary>
    /// How an associated file relates to the object it is associated with.
    /// </summary>
    public enum AFRelationship
    {
        Source,
        Data,
        Alternative,
        Supplement,
        Unspecified,
    }

    /// <summary>
    /// A file to embed, read from its stream when the converter writes it.
    /// </summary>
    internal class Attachment
    {
        public Stream Data;
        public string Name;
        public int? Associate;
        public AFRelationship? Relationship;
        public string MimeType;
        public string Description;
        public DateTimeOffset? ModificationDate;
        public InvoiceType? Invoice;

        /// <summary>
        /// The XMP properties an invoice adds to the document, set by Embed.
        /// </summary>
        public string Xmp;

        /// <summary>
        /// Embeds the file into a document that becomes PDF/A of the given part and tells how it is
        /// associated; a file that cannot be embedded there gives a problem instead.
        /// </summary>
        internal string Embed(PdfDocument pdf, int part, out string problem)
        {
            var buffer = new MemoryStream();
            Data.CopyTo(buffer);
            var bytes = buffer.ToArray();
            problem = Invoice is InvoiceType type ? DescribeInvoice(type, bytes, part) : null;
            Name ??= "attachment";
            problem ??= part == 1 ? $"PDF/A-1 does not allow embedded files: {Name} was not embedded."
                : part == 2 && !IsPdfA(bytes) ? $"PDF/A-2 allows only PDF/A files to be embedded: {Name} is none."
                : null;
            int associate = Associate ?? (part == 3 ? 0 : -1);
            if (associate > pdf.PageCount)
                problem ??= $"The file {Name} cannot be associated with page {associate}: the document has {pdf.PageCount} pages.";
            if (problem != null)
                return null;

            var file = new PdfDictionary(pdf);
            pdf.Internals.AddObject(file);
            file.Elements.SetName("/Type", "/EmbeddedFile");
            file.Elements.SetName("/Subtype", "/" + (MimeType ?? "application/octet-stream"));
            var parameters = new PdfDictionary(pdf);
            parameters.Elements.SetInteger("/Size", bytes.Length);
            if (ModificationDate is DateTimeOffset date)
                parameters.Elements.SetString("/ModDate", Writer.PdfDate(date));
            file.Elements["/Params"] = parameters;
            file.CreateStream(bytes);
            file.Stream.Zip();

            var spec = new PdfDictionary(pdf);
            pdf.Internals.AddObject(spec);
            spec.Elements.SetName("/Type", "/Filespec");
            spec.Elements.SetString("/F", Name);
            spec.Elements.SetString("/UF", Name);
            var streams = new PdfDictionary(pdf);
            streams.Elements.SetReference("/F", file);
            streams.Elements.SetReference("/UF", file);
            spec.Elements["/EF"] = streams;
            if (!string.IsNullOrEmpty(Description))
                spec.Elements.SetString("/Desc", Description);
            if (part == 3)
                spec.Elements.SetName("/AFRelationship", "/" + (Relationship ?? AFRelationship.Unspecified));

            AddToNameTree(pdf, spec);
            if (associate < 0)
                return "not associated";
            PdfDictionary owner = associate == 0 ? pdf.Internals.Catalog : pdf.Pages[associate - 1];
            if (Rules.Array(owner, "/AF") is not PdfArray af)
                owner.Elements["/AF"] = af = new PdfArray(pdf);
            af.Elements.Add(spec.Reference);
            return associate == 0 ? "associated with the document" : $"associated with page {associate}";
        }

        /// <summary>
        /// Adds the file specification to the EmbeddedFiles name tree, kept as one sorted leaf.
        /// </summary>
        private void AddToNameTree(PdfDocument pdf, PdfDictionary spec)
        {
            var catalog = pdf.Internals.Catalog;
            if (Rules.Dict(catalog, "/Names") is not PdfDictionary names)
                catalog.Elements["/Names"] = names = new PdfDictionary(pdf);
            var entries = new List<(string, PdfItem)>();
            void Collect(PdfDictionary node)
            {
                var leaf = Rules.Array(node, "/Names")?.Elements;
                for (int i = 0; i + 1 < (leaf?.Count ?? 0); i += 2)
                    entries.Add(((Writer.Resolve(leaf[i]) as PdfString)?.Value ?? "", leaf[i + 1]));
                foreach (var kid in Rules.Array(node, "/Kids")?.Elements.Select(Writer.Resolve).OfType<PdfDictionary>() ?? Enumerable.Empty<PdfDictionary>())
                    Collect(kid);
            }
            Collect(Rules.Dict(names, "/EmbeddedFiles"));
            entries.Add((Name, spec.Reference));
            var tree = new PdfDictionary(pdf);
            var array = new PdfArray(pdf);
            foreach (var (name, item) in entries.OrderBy(e => e.Item1, StringComparer.Ordinal))
            {
                array.Elements.Add(new PdfString(name));
                array.Elements.Add(item);
            }
            tree.Elements["/Names"] = array;
            names.Elements["/EmbeddedFiles"] = tree;
        }

        private static bool IsPdfA(byte[] bytes)
        {
            try
            {
                return Writer.ReadPdfAIdentification(Document.Read(bytes, null, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the file name, MIME type, description, relationship and XMP properties that the
        /// invoice's standard and version (read from the XML) give; or returns why it cannot.
        /// </summary>
        private string DescribeInvoice(InvoiceType type, byte[] bytes, int part)
        {
            XDocument xml;
            try
            {
                xml = XDocument.Load(new MemoryStream(bytes));
            }
            catch (System.Xml.XmlException e)
            {
                return $"The invoice is not well-formed XML: {e.Message}";
            }
            var root = xml.Root.Name.LocalName;
            var profile = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "GuidelineSpecifiedDocumentContextParameter")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value?.ToLowerInvariant() ?? "";
            var level = profile.Contains("xrechnung") ? "XRECHNUNG" : profile.Contains("extended") ? "EXTENDED"
                : profile.Contains("basicwl") ? "BASIC WL" : profile.Contains("basic") ? "BASIC" : profile.Contains("minimum") ? "MINIMUM"
                : profile.Contains("comfort") ? "COMFORT" : "EN 16931";
            string schema = "Factur-X PDFA Extension Schema", ns = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#", prefix = "fx", version = "1.0";
            Name = level == "XRECHNUNG" ? "xrechnung.xml" : "factur-x.xml";
            if (root == "CrossIndustryDocument" && type == InvoiceType.Zugferd)
                (schema, ns, prefix, version, Name) = ("ZUGFeRD PDFA Extension Schema", "urn:ferd:pdfa:CrossIndustryDocument:invoice:1p0#", "zf", "1.0", "ZUGFeRD-invoice.xml");
            else if (root != "CrossIndustryInvoice")
                return $"The invoice is no {(type == InvoiceType.Zugferd ? "ZUGFeRD" : "Factur-X")} Cross Industry Invoice (its root is {root}).";
            else if (type == InvoiceType.Zugferd && profile.Contains("zugferd.de:2p0"))
                (schema, ns, version, Name) = ("ZUGFeRD PDFA Extension Schema", "urn:zugferd:pdfa:CrossIndustryDocument:invoice:2p0#", "2p0", "zugferd-invoice.xml");
            if (part != 3)
                return $"An electronic invoice needs PDF/A-3: {Name} was not embedded.";
            MimeType = "text/xml";
            Description = type == InvoiceType.Zugferd ? "ZUGFeRD invoice" : "Factur-X invoice";
            Relationship ??= type == InvoiceType.FacturX || level is "MINIMUM" or "BASIC WL" ? AFRelationship.Data : AFRelationship.Alternative;

            string Property(string name, string description) =>
                $"<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>{name}</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType>"
                + $"<pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>{description}</pdfaProperty:description></rdf:li>\n";
            Xmp = $"<rdf:Description rdf:about=\"\" xmlns:{prefix}=\"{ns}\">\n<{prefix}:DocumentType>INVOICE</{prefix}:DocumentType>\n"
                + $"<{prefix}:DocumentFileName>{SecurityElement.Escape(Name)}</{prefix}:DocumentFileName>\n<{prefix}:Version>{version}</{prefix}:Version>\n"
                + $"<{prefix}:ConformanceLevel>{level}</{prefix}:ConformanceLevel>\n</rdf:Description>\n"
                + "<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\""
                + " xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n"
                + $"<pdfaExtension:schemas><rdf:Bag><rdf:li rdf:parseType=\"Resource\">\n<pdfaSchema:schema>{schema}</pdfaSchema:schema>\n"
                + $"<pdfaSchema:namespaceURI>{ns}</pdfaSchema:namespaceURI>\n<pdfaSchema:prefix>{prefix}</pdfaSchema:prefix>\n<pdfaSchema:property><rdf:Seq>\n"
                + Property("DocumentFileName", "The name of the embedded XML invoice file")
                + Property("DocumentType", "INVOICE")
                + Property("Version", "The version of the standard that the embedded XML invoice follows")
                + Property("ConformanceLevel", "The conformance level of the embedded XML invoice")
                + "</rdf:Seq></pdfaSchema:property>\n</rdf:li></rdf:Bag></pdfaExtension:schemas>\n</rdf:Description>\n";
            return null;
        }
    }
}
