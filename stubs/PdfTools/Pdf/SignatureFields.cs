// Replacement for the SDK's signature fields: reading the signed and unsigned fields of a document.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfTools.Geometry.Units;

namespace PdfTools.Pdf
{
    public partial class Document
    {
        /// <summary>
        /// The signature fields of the form, signed and unsigned, in the order of the form's fields.
        /// </summary>
        public SignatureFieldList SignatureFields => new(SignatureField.ReadAll(this));
    }

    public class SignatureFieldList : ReadOnlyCollection<SignatureField>
    {
        internal SignatureFieldList(IList<SignatureField> fields) : base(fields) { }
    }

    public abstract class SignatureField
    {
        public string FieldName { get; internal set; }

        /// <summary>
        /// The number of the page that shows the field's widget, 0 when it is on no page.
        /// </summary>
        public int PageNumber { get; internal set; }

        /// <summary>
        /// The widget's rectangle on its page, null for a field without a widget rectangle.
        /// </summary>
        public Rectangle? BoundingBox { get; internal set; }

        /// <summary>
        /// The document the field was read from.
        /// </summary>
        internal Document Document { get; set; }

        /// <summary>
        /// The field dictionary (merged with its widget when it has one kid).
        /// </summary>
        internal PdfDictionary Dictionary { get; set; }

        /// <summary>
        /// The widget annotation that shows the field (the field dictionary itself when merged).
        /// </summary>
        internal PdfDictionary Widget { get; set; }

        internal static List<SignatureField> ReadAll(Document document)
        {
            var list = new List<SignatureField>();
            var fields = document.Pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            if (fields != null)
                for (int i = 0; i < fields.Elements.Count; i++)
                    Collect(document, fields.Elements.GetDictionary(i), null, null, list);
            return list;
        }

        static void Collect(Document document, PdfDictionary field, string parentName, string parentType, List<SignatureField> list)
        {
            if (field == null)
                return;
            var partial = field.Elements.GetString("/T");
            var name = parentName == null ? partial : partial.Length == 0 ? parentName : parentName + "." + partial;
            var type = field.Elements.GetName("/FT") is { Length: > 0 } ft ? ft : parentType;
            var kids = field.Elements.GetArray("/Kids");
            var kidFields = new List<PdfDictionary>();
            for (int i = 0; kids != null && i < kids.Elements.Count; i++)
                if (kids.Elements.GetDictionary(i) is { } kid && kid.Elements.ContainsKey("/T"))
                    kidFields.Add(kid);
            if (kidFields.Count > 0)
            {
                foreach (var kid in kidFields)
                    Collect(document, kid, name, type, list);
                return;
            }
            if (type != "/Sig")
                return;

            var value = field.Elements.GetDictionary("/V");
            SignatureField result = value == null ? new UnsignedSignatureField() : SignedSignatureField.Create(document, value);
            result.FieldName = name;
            result.Document = document;
            result.Dictionary = field;
            result.Widget = field.Elements.GetName("/Subtype") == "/Widget" ? field : kids?.Elements.GetDictionary(0);
            if (result.Widget != null)
            {
                var rect = result.Widget.Elements.GetArray("/Rect");
                if (rect != null && rect.Elements.Count == 4)
                {
                    double v(int i) => rect.Elements.GetReal(i);
                    result.BoundingBox = new Rectangle(Math.Min(v(0), v(2)), Math.Min(v(1), v(3)), Math.Max(v(0), v(2)), Math.Max(v(1), v(3)));
                }
                for (int p = 0; p < document.Pdf.PageCount; p++)
                {
                    var annots = document.Pdf.Pages[p].Elements.GetArray("/Annots");
                    for (int a = 0; annots != null && a < annots.Elements.Count; a++)
                        if (ReferenceEquals(annots.Elements.GetDictionary(a), result.Widget))
                            result.PageNumber = p + 1;
                }
            }
            list.Add(result);
        }
    }

    public class UnsignedSignatureField : SignatureField
    {
    }

    public abstract class SignedSignatureField : SignatureField
    {
        /// <summary>
        /// The signer's name: the /Name entry, else the common name of the signing certificate.
        /// </summary>
        public string Name { get; internal set; }

        public DateTimeOffset? Date { get; internal set; }

        public Revision Revision { get; internal set; }

        /// <summary>
        /// The signature dictionary's /ByteRange: offset and length of the two signed parts.
        /// </summary>
        internal int[] ByteRange { get; set; }

        /// <summary>
        /// The signature dictionary's /Contents (the DER-encoded CMS or time-stamp token, without
        /// the zero padding).
        /// </summary>
        internal byte[] Contents { get; set; }

        /// <summary>
        /// The signature dictionary's /SubFilter without the slash, e.g. "adbe.pkcs7.detached".
        /// </summary>
        internal string SubFilter { get; set; }

        /// <summary>
        /// The signature dictionary (/V of the field).
        /// </summary>
        internal PdfDictionary Value { get; set; }

        /// <summary>
        /// The bytes that the signature covers: the two ranges of the byte range joined.
        /// </summary>
        internal byte[] SignedBytes
        {
            get
            {
                var bytes = new byte[ByteRange[1] + ByteRange[3]];
                Array.Copy(Document.Bytes, ByteRange[0], bytes, 0, ByteRange[1]);
                Array.Copy(Document.Bytes, ByteRange[2], bytes, ByteRange[1], ByteRange[3]);
                return bytes;
            }
        }

        internal static SignedSignatureField Create(Document document, PdfDictionary value)
        {
            var subFilter = value.Elements.GetName("/SubFilter").TrimStart('/');
            SignedSignatureField result;
            if (subFilter == "ETSI.RFC3161" || value.Elements.GetName("/Type") == "/DocTimeStamp")
                result = new DocumentTimestamp();
            else if (ReadPermissions(value) is { } permissions)
                result = new CertificationSignature { Permissions = permissions };
            else
                result = new DocumentSignature();
            if (result is Signature signature)
            {
                signature.Location = NullIfEmpty(value.Elements.GetString("/Location"));
                signature.Reason = NullIfEmpty(value.Elements.GetString("/Reason"));
                signature.ContactInfo = NullIfEmpty(value.Elements.GetString("/ContactInfo"));
            }
            result.Document = document;
            result.Value = value;
            result.SubFilter = subFilter;
            var range = value.Elements.GetArray("/ByteRange");
            result.ByteRange = range == null ? new int[4] : Enumerable.Range(0, range.Elements.Count).Select(range.Elements.GetInteger).ToArray();
            result.Contents = ReadContents(document.Bytes, result.ByteRange);
            result.Revision = new Revision(document, result.ByteRange[2] + result.ByteRange[3]);

            var signer = ReadSigner(result.Contents, result is DocumentTimestamp, out var time);
            result.Name = NullIfEmpty(value.Elements.GetString("/Name")) ?? signer;
            result.Date = ParseDate(value.Elements.GetString("/M")) ?? time;
            return result;
        }

        /// <summary>
        /// The DocMDP permission of a certification signature, null when the signature has none.
        /// </summary>
        static Sign.MdpPermissions? ReadPermissions(PdfDictionary value)
        {
            var references = value.Elements.GetArray("/Reference");
            for (int i = 0; references != null && i < references.Elements.Count; i++)
            {
                var reference = references.Elements.GetDictionary(i);
                if (reference?.Elements.GetName("/TransformMethod") != "/DocMDP")
                    continue;
                var p = reference.Elements.GetDictionary("/TransformParams")?.Elements.GetInteger("/P") ?? 2;
                return p switch { 1 => Sign.MdpPermissions.NoChanges, 3 => Sign.MdpPermissions.Annotate, _ => Sign.MdpPermissions.FormFilling };
            }
            return null;
        }

        /// <summary>
        /// Reads the hex string that lies in the gap of the byte range, and drops its zero padding
        /// by the length of the DER encoding.
        /// </summary>
        static byte[] ReadContents(byte[] bytes, int[] range)
        {
            int start = range[0] + range[1], end = range[2];
            if (start <= 0 || end > bytes.Length || end <= start)
                return Array.Empty<byte>();
            var hex = Encoding.ASCII.GetString(bytes, start, end - start).Trim().Trim('<', '>');
            var der = Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0");
            if (der.Length < 2 || der[0] != 0x30)
                return der;
            int length = der[1], header = 2;
            if (length > 0x80)
            {
                header += length - 0x80;
                length = 0;
                for (int i = 2; i < header && i < der.Length; i++)
                    length = length * 256 + der[i];
            }
            return der.AsSpan(0, Math.Min(der.Length, header + length)).ToArray();
        }

        /// <summary>
        /// The common name of the CMS signer, and for a time-stamp token its time.
        /// </summary>
        static string ReadSigner(byte[] contents, bool timestamp, out DateTimeOffset? time)
        {
            time = null;
            try
            {
                var cms = new SignedCms();
                cms.Decode(contents);
                if (timestamp && Rfc3161TimestampToken.TryDecode(contents, out var token, out _))
                    time = token.TokenInfo.Timestamp;
                return cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) : null;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }

        internal static DateTimeOffset? ParseDate(string date)
        {
            var m = Regex.Match(date ?? "", @"^(?:D:)?(\d{4})(\d\d)?(\d\d)?(\d\d)?(\d\d)?(\d\d)?([Zz+-])?(\d\d)?'?(\d\d)?");
            if (!m.Success)
                return null;
            int g(int i, int d) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : d;
            var offset = new TimeSpan(g(8, 0), g(9, 0), 0);
            if (m.Groups[7].Value == "-")
                offset = -offset;
            return new DateTimeOffset(g(1, 1), g(2, 1), g(3, 1), g(4, 0), g(5, 0), g(6, 0), offset);
        }

        static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
    }

    public abstract class Signature : SignedSignatureField
    {
        public string Location { get; internal set; }
        public string Reason { get; internal set; }
        public string ContactInfo { get; internal set; }
    }

    public class DocumentSignature : Signature
    {
    }

    public class CertificationSignature : Signature
    {
        public Sign.MdpPermissions Permissions { get; internal set; }
    }

    public class DocumentTimestamp : SignedSignatureField
    {
    }

    /// <summary>
    /// The document as it was when a signature was made: the file's bytes up to the end of the
    /// signed range.
    /// </summary>
    public class Revision
    {
        readonly Document document;

        /// <summary>
        /// The length of the file at this revision.
        /// </summary>
        internal int Length { get; }

        internal Revision(Document document, int length)
        {
            this.document = document;
            Length = length;
        }

        /// <summary>
        /// True when no update follows this revision.
        /// </summary>
        public bool IsLatest => Encoding.Latin1.GetString(document.Bytes, Length, document.Bytes.Length - Length).IndexOf("%%EOF", StringComparison.Ordinal) < 0;

        public void Write(Stream stream) => stream.Write(document.Bytes, 0, Length);
    }
}

namespace PdfTools.Geometry.Units
{
    /// <summary>
    /// A rectangle on a page, with the page's lower left corner as origin.
    /// </summary>
    public struct Rectangle
    {
        internal Rectangle(double left, double bottom, double right, double top)
        {
            Left = new Length(left);
            Bottom = new Length(bottom);
            Right = new Length(right);
            Top = new Length(top);
        }

        public Length Left { get; }
        public Length Bottom { get; }
        public Length Right { get; }
        public Length Top { get; }
    }
}
