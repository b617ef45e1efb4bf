// Replacement for the SDK's PDF documents: opening, passwords and saving, over PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Pdf
{
    /// <summary>
    /// An opened PDF document. The whole file is held in memory, so the document stays readable
    /// whatever happens to the stream it came from; writers open a fresh object model from it.
    /// </summary>
    public partial class Document : IDisposable
    {
        /// <summary>
        /// The file's bytes as read.
        /// </summary>
        internal byte[] Bytes { get; private set; }

        /// <summary>
        /// The password the document was opened with, null for an unencrypted one.
        /// </summary>
        internal string Password { get; private set; }

        /// <summary>
        /// The object model, opened for reading.
        /// </summary>
        internal PdfSharpDocument Pdf { get; private set; }

        public static Document Open(Stream stream, string password = null)
        {
            var buffer = new MemoryStream();
            if (stream.CanSeek)
                stream.Position = 0;
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();
            return new Document { Bytes = bytes, Password = password, Pdf = Read(bytes, password, PdfDocumentOpenMode.Import) };
        }

        /// <summary>
        /// Opens a new object model of this document that may be changed and saved.
        /// </summary>
        internal PdfSharpDocument OpenForModify()
        {
            try
            {
                return Read(Bytes, Password, PdfDocumentOpenMode.Modify);
            }
            catch (PasswordException)
            {
                // PDFsharp modifies only with the owner password, though the user password (or none,
                // where it is empty) decrypts the same content: open for import and let it be modified.
                var pdf = Read(Bytes, Password, PdfDocumentOpenMode.Import);
                _ = pdf.Pages.Count;
                typeof(PdfSharpDocument).GetField("_openMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(pdf, PdfDocumentOpenMode.Modify);
                return pdf;
            }
        }

        internal static PdfSharpDocument Read(byte[] bytes, string password, PdfDocumentOpenMode mode)
        {
            if (!Regex.IsMatch(System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024)), @"%PDF-\d\.\d"))
                throw new CorruptException("The file is not a PDF document.");
            try
            {
                var stream = new MemoryStream(bytes, false);
                return string.IsNullOrEmpty(password) ? PdfReader.Open(stream, mode) : PdfReader.Open(stream, password, mode);
            }
            catch (Exception e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new PasswordException("The password is missing or wrong.", e);
            }
            catch (Exception e) when (e is not PasswordException)
            {
                throw new CorruptException("The PDF document is corrupt.", e);
            }
        }

        /// <summary>
        /// Saves the object model into the output stream, with the output options applied, and
        /// returns the document opened on that output.
        /// </summary>
        internal static Document Save(PdfSharpDocument pdf, Stream output, OutputOptions options)
        {
            Writer.Apply(pdf, options);
            var buffer = new MemoryStream();
            Writer.Save(pdf, buffer);
            return Write(buffer.ToArray(), output, options?.Encryption);
        }

        /// <summary>
        /// Writes finished bytes into the output stream and returns the document opened on them.
        /// </summary>
        internal static Document Write(byte[] bytes, Stream output, Encryption encryption = null)
        {
            output.SetLength(0);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
            var password = encryption == null ? null : (encryption.OwnerPassword ?? encryption.UserPassword);
            return new Document { Bytes = bytes, Password = password, Pdf = Read(bytes, password, PdfDocumentOpenMode.Import) };
        }

        public int PageCount => Pdf.PageCount;

        /// <summary>
        /// The claimed conformance: the PDF/A identification of the XMP metadata, else the header version.
        /// </summary>
        public Conformance Conformance
        {
            get
            {
                var claimed = Writer.ReadPdfAIdentification(Pdf);
                if (claimed != null)
                    return claimed;
                var match = Regex.Match(System.Text.Encoding.ASCII.GetString(Bytes, 0, Math.Min(Bytes.Length, 1024)), @"%PDF-(\d)\.(\d)");
                return new Conformance(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
            }
        }

        public void Dispose()
        {
            Pdf?.Dispose();
        }
    }
}
