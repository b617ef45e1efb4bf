using System.Text.RegularExpressions;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Pdf
{
    /// <summary>
    /// What every PDF writer of the SDK shares: output options, claimed conformance.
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
            if (encryption == null)
            {
                pdf.SecuritySettings.UserPassword = null;
                pdf.SecuritySettings.OwnerPassword = null;
            }
            else
            {
                var security = pdf.SecuritySettings;
                security.UserPassword = encryption.UserPassword ?? "";
                security.OwnerPassword = encryption.OwnerPassword ?? encryption.UserPassword ?? "";
                var p = encryption.Permissions;
                security.PermitPrint = p.HasFlag(Permission.Print);
                security.PermitModifyDocument = p.HasFlag(Permission.Modify);
                security.PermitExtractContent = p.HasFlag(Permission.Copy);
                security.PermitAnnotations = p.HasFlag(Permission.Annotate);
                security.PermitFormsFill = p.HasFlag(Permission.FillForms);
                security.PermitAssembleDocument = p.HasFlag(Permission.Assemble);
                security.PermitFullQualityPrint = p.HasFlag(Permission.DigitalPrint);
            }

            var meta = options?.MetadataSettings;
            if (meta != null)
            {
                var info = pdf.Info;
                if (meta.Title != null) info.Title = meta.Title;
                if (meta.Author != null) info.Author = meta.Author;
                if (meta.Subject != null) info.Subject = meta.Subject;
                if (meta.Keywords != null) info.Keywords = meta.Keywords;
                if (meta.Creator != null) info.Creator = meta.Creator;
                if (meta.CreationDate != null) info.CreationDate = meta.CreationDate.Value.LocalDateTime;
                if (meta.ModificationDate != null) info.ModificationDate = meta.ModificationDate.Value.LocalDateTime;
            }
        }

        /// <summary>
        /// The PDF/A part and level that the XMP metadata claims, or null.
        /// </summary>
        internal static Conformance ReadPdfAIdentification(PdfSharpDocument pdf)
        {
            var metadata = pdf.Internals.Catalog.Elements.GetDictionary("/Metadata") as PdfSharp.Pdf.PdfDictionary;
            if (metadata?.Stream == null)
                return null;
            var xmp = System.Text.Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue);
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
    }
}
