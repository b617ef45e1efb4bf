// Plain stand-in for the SDK's PDF/A converter: it mends what the rules of ../Validation/Rules.cs
// find (identification, output intent, encryption, fonts that are not embedded, ToUnicode maps,
// forbidden actions, PDF/A-1 transparency and embedded files), embeds invoices and associated files, and reports each step through
// ConversionEvent. What it cannot mend is an Error event, and then Convert throws.
using PdfSharp.Pdf;
using PdfTools.Pdf;
using PdfTools.PdfA.Validation;

namespace PdfTools.PdfA.Conversion
{
    public class ConversionOptions
    {
        /// <summary>
        /// The target; null takes the one of the analysis.
        /// </summary>
        public Conformance Conformance { get; set; }

        /// <summary>
        /// Keeps the document information and XMP metadata; false removes them.
        /// </summary>
        public bool CopyMetadata { get; set; } = true;

        private double _imageQuality = 0.8;

        /// <summary>
        /// The JPEG quality, 0.01 to 1, of images that must be recompressed.
        /// </summary>
        public double ImageQuality
        {
            get => _imageQuality;
            set => _imageQuality = value is >= 0.01 and <= 1.0 ? value
                : throw new ArgumentOutOfRangeException(nameof(ImageQuality), value, "The image quality must be from 0.01 to 1.0.");
        }
    }

    public enum EventSeverity
    {
        Information = 1,
        Warning = 2,
        Error = 3,
    }

    public enum EventCategory
    {
        Format,
        Encryption,
        Metadata,
        OutputIntent,
        Font,
        Unicode,
        Action,
        Transparency,
        EmbeddedFile,
        Structure,
    }

    public class ConversionEventArgs : EventArgs
    {
        internal ConversionEventArgs(EventSeverity severity, EventCategory category, string message, string context, int pageNo, string dataPart)
        {
            Severity = severity;
            Category = category;
            Message = message;
            Context = context;
            PageNo = pageNo;
            DataPart = dataPart;
        }

        public EventSeverity Severity { get; }
        public EventCategory Category { get; }
        public string Message { get; }
        public string Context { get; }
        public int PageNo { get; }

        /// <summary>
        /// The embedded file the event is about; null for the document itself.
        /// </summary>
        public string DataPart { get; }
    }

    public class Converter
    {
        public event EventHandler<ConversionEventArgs> ConversionEvent;

        private readonly List<Attachment> _attachments = new();

        /// <summary>
        /// Embeds a ZUGFeRD or Factur-X invoice as the document's associated file, named and
        /// described in the XMP metadata as its standard asks. The stream is read by Convert.
        /// </summary>
        public void AddInvoiceXml(InvoiceType invoiceType, Stream invoice, AFRelationship? relationship = null)
        {
            _attachments.Add(new Attachment { Data = invoice, Invoice = invoiceType, Relationship = relationship, Associate = 0 });
        }

        /// <summary>
        /// Embeds a file, associated with the document (0), a page (its number) or nothing (-1);
        /// null associates it with the document for PDF/A-3 and with nothing otherwise. The stream
        /// is read by Convert.
        /// </summary>
        public void AddAssociatedFile(Stream data, string name, int? associate = null, AFRelationship? relationship = null,
            string mimeType = null, string description = null, DateTimeOffset? modificationDate = null)
        {
            _attachments.Add(new Attachment
            {
                Data = data, Name = name, Associate = associate, Relationship = relationship,
                MimeType = mimeType, Description = description, ModificationDate = modificationDate,
            });
        }

        public Document Convert(AnalysisResult analysis, Document input, Stream output, ConversionOptions options = null)
        {
            options ??= new ConversionOptions();
            var target = options.Conformance ?? analysis.Conformance;
            if (target?.PdfA is not (int part, _))
                throw new ArgumentException($"The conversion target must be PDF/A, not {target}.");
            var pdf = input.OpenForModify();
            bool failed = false;
            void Raise(EventSeverity severity, ErrorCategory category, string message, string context = null, int pageNo = 0, string dataPart = null)
            {
                failed |= severity == EventSeverity.Error;
                ConversionEvent?.Invoke(this, new ConversionEventArgs(severity, Enum.Parse<EventCategory>(category.ToString()), message, context, pageNo, dataPart));
            }

            foreach (var finding in Rules.Check(pdf, target, true, Rules.HeaderVersion(input.Bytes), options.ImageQuality))
            {
                if (finding.Mend == null)
                {
                    Raise(EventSeverity.Error, finding.Category, finding.Message, finding.Context, finding.PageNo);
                    continue;
                }
                finding.Mend();
                Raise(finding.Lossy ? EventSeverity.Warning : EventSeverity.Information, finding.Category, finding.Mended, finding.Context, finding.PageNo);
            }

            if (!options.CopyMetadata)
            {
                pdf.Info.Elements.Clear();
                Raise(EventSeverity.Information, ErrorCategory.Metadata, "Removed the document information and XMP metadata.", "metadata");
            }

            string invoiceXmp = null;
            foreach (var attachment in _attachments)
            {
                var embedded = attachment.Embed(pdf, part, out var problem);
                if (problem != null)
                    Raise(EventSeverity.Error, ErrorCategory.EmbeddedFile, problem, "embedded file", 0, attachment.Name);
                else
                    Raise(EventSeverity.Information, ErrorCategory.EmbeddedFile, $"Embedded the file {attachment.Name} ({embedded}).", "embedded file", 0, attachment.Name);
                invoiceXmp ??= attachment.Xmp;
            }
            if (failed)
                throw new ProcessingException($"The document cannot be converted to {target}.");

            // Otherwise PDFsharp gives every page of a non-PDF/A document a transparency group on save.
            pdf.Options.ColorMode = PdfSharp.Pdf.PdfColorMode.Undefined;
            Writer.SetConformance(pdf, target);
            if (invoiceXmp != null)
                Writer.XmpExtensions.AddOrUpdate(pdf, invoiceXmp);
            return Document.Save(pdf, output, null);
        }
    }
}
