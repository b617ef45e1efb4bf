// Replacement for the SDK's signer: signing, certifying, time-stamping, signature fields and validation information.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfTools.Pdf;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Sign
{
    /// <summary>
    /// Signs, certifies and time-stamps documents, adds signature fields and processes signatures.
    /// Signatures are appended as incremental updates, so earlier signatures stay valid.
    /// </summary>
    public class Signer
    {
        const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";

        /// <summary>
        /// Raised for what can't be done but doesn't stop the operation, e.g. revocation
        /// information that can't be fetched.
        /// </summary>
        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// What goes into the signature dictionary and how its /Contents is made.
        /// </summary>
        class Value
        {
            public string Entries;
            public int Reserve;
            public Func<byte[], byte[]> Sign;
            public MdpPermissions? Permissions;
            public Dictionary<string, string> Variables;
        }

        public Pdf.Document Sign(Pdf.Document document, SignatureConfiguration configuration, Stream streamOut, OutputOptions outputOptions = null)
        {
            return Write(document, outputOptions, streamOut, doc => AddField(doc, configuration.FieldName, configuration.Appearance, Signature(configuration, null)));
        }

        /// <summary>
        /// A certification (DocMDP) signature; null permissions mean NoChanges.
        /// </summary>
        public Pdf.Document Certify(Pdf.Document document, SignatureConfiguration configuration, Stream streamOut, MdpPermissionOptions permissions = null, OutputOptions outputOptions = null)
        {
            return Write(document, outputOptions, streamOut, doc =>
            {
                if (doc.SignatureFields.OfType<SignedSignatureField>().Any())
                    throw new ProcessingException("The document is signed already; only the first signature can certify it.");
                return AddField(doc, configuration.FieldName, configuration.Appearance, Signature(configuration, permissions?.Permissions ?? MdpPermissions.NoChanges));
            });
        }

        /// <summary>
        /// A document time-stamp (ETSI.RFC3161) from the provider's time-stamp authority.
        /// </summary>
        public Pdf.Document AddTimestamp(Pdf.Document document, TimestampConfiguration configuration, Stream streamOut, OutputOptions outputOptions = null)
        {
            var url = configuration.Provider?.TimestampUrl ?? throw new ProcessingException("The provider has no time-stamp URL.");
            var value = new Value
            {
                Entries = "/Type /DocTimeStamp /Filter /Adobe.PPKLite /SubFilter /ETSI.RFC3161",
                Reserve = 12288,
                Sign = data => Crypto.Timestamp.Request(url, data, configuration.HashAlgorithm).AsSignedCms().Encode(),
                Variables = new() { ["date"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) },
            };
            return Write(document, outputOptions, streamOut, doc => AddField(doc, configuration.FieldName, configuration.Appearance, value));
        }

        /// <summary>
        /// An empty signature field, placed by its appearance (page, last by default, and margins).
        /// </summary>
        public Pdf.Document AddSignatureField(Pdf.Document document, SignatureFieldOptions options, Stream streamOut, OutputOptions outputOptions = null)
        {
            return Write(document, outputOptions, streamOut, doc =>
            {
                if (options.FieldName != null && doc.SignatureFields.Any(f => f.FieldName == options.FieldName))
                    throw new ProcessingException($"The document has a signature field \"{options.FieldName}\" already.");
                return AddField(doc, options.FieldName, options.Appearance, null);
            });
        }

        /// <summary>
        /// Applies only the output options: signature removal and validation information.
        /// </summary>
        public Pdf.Document Process(Pdf.Document document, Stream streamOut, OutputOptions outputOptions = null, Crypto.Provider provider = null)
        {
            return Write(document, outputOptions, streamOut, null, provider);
        }

        /// <summary>
        /// Removes signatures (a rewrite) and applies encryption or document information as the
        /// options ask, then the step (an incremental update), then adds validation information
        /// (another one, completed from the provider's certificates), and writes the result.
        /// </summary>
        Pdf.Document Write(Pdf.Document document, OutputOptions options, Stream output, Func<Pdf.Document, byte[]> step, Crypto.Provider provider = null)
        {
            var removal = options?.RemoveSignatures ?? SignatureRemoval.None;
            var validation = options?.AddValidationInformation ?? AddValidationInformation.None;
            var doc = document;
            if (removal != SignatureRemoval.None || options?.Encryption != null || options?.MetadataSettings != null)
            {
                if (options.Encryption != null && (step != null || validation != AddValidationInformation.None))
                    throw new ProcessingException("Signed documents can't be encrypted here: write the encrypted document first, without signing.");
                var pdf = doc.OpenForModify();
                Remove(pdf, removal);
                if (doc.SignatureFields.Any(f => f is SignedSignatureField) && removal == SignatureRemoval.None)
                    Warn("The document is rewritten to apply the output options, so its signatures no longer cover it.", null);
                var buffer = new MemoryStream();
                doc = Pdf.Document.Save(pdf, buffer, options);
                if (options.Encryption != null)
                    return Pdf.Document.Write(doc.Bytes, output, options.Encryption);
            }
            if (step != null)
                doc = Open(step(doc));
            if (validation != AddValidationInformation.None)
                doc = Open(AddValidation(doc, validation, provider?.HeldCertificates.ToList() ?? []));
            return Pdf.Document.Write(doc.Bytes, output);
        }

        static Pdf.Document Open(byte[] bytes) => Pdf.Document.Open(new MemoryStream(bytes));

        void Warn(string message, string context) => Warning?.Invoke(this, new WarningEventArgs(message, context));

        /// <summary>
        /// Removes the top-level signature fields that the removal names, with their widgets, and
        /// the DocMDP permissions that belong to a removed signature.
        /// </summary>
        static void Remove(PdfSharpDocument pdf, SignatureRemoval removal)
        {
            var catalog = pdf.Internals.Catalog;
            var fields = catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            if (removal == SignatureRemoval.None || fields == null)
                return;
            for (int i = fields.Elements.Count - 1; i >= 0; i--)
            {
                var field = fields.Elements.GetDictionary(i);
                if (field?.Elements.GetName("/FT") != "/Sig" || (removal == SignatureRemoval.Signed && field.Elements["/V"] == null))
                    continue;
                fields.Elements.RemoveAt(i);
                var widgets = new List<PdfDictionary> { field };
                var kids = field.Elements.GetArray("/Kids");
                for (int k = 0; kids != null && k < kids.Elements.Count; k++)
                    widgets.Add(kids.Elements.GetDictionary(k));
                foreach (var page in pdf.Pages)
                {
                    var annots = page.Elements.GetArray("/Annots");
                    for (int a = annots?.Elements.Count - 1 ?? -1; a >= 0; a--)
                        if (widgets.Any(w => ReferenceEquals(w, annots.Elements.GetDictionary(a))))
                            annots.Elements.RemoveAt(a);
                }
                if (field.Elements["/V"] != null)
                    catalog.Elements.Remove("/Perms");
            }
        }

        /// <summary>
        /// A CMS signature (adbe.pkcs7.detached) with the configuration's key, with a signature
        /// time-stamp when the provider has a time-stamp URL; with permissions, a certification.
        /// </summary>
        static Value Signature(SignatureConfiguration c, MdpPermissions? permissions)
        {
            if (c.Certificate == null || c.PrivateKey == null)
                throw new ProcessingException("The signature configuration has no certificate with a private key.");
            var time = DateTimeOffset.Now;
            var name = c.Name ?? c.Certificate.GetNameInfo(X509NameType.SimpleName, false);
            var entries = new StringBuilder($"/Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /Name {Update.String(name)} /M {Update.Date(time)}");
            foreach (var (key, text) in new[] { ("/Location", c.Location), ("/Reason", c.Reason), ("/ContactInfo", c.ContactInfo) })
                if (text != null)
                    entries.Append($" {key} {Update.String(text)}");
            if (permissions is { } p)
                entries.Append($" /Reference [<< /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type /TransformParams /P {(int)p} /V /1.2 >> >>]");
            var url = c.Provider?.TimestampUrl;
            return new Value
            {
                Entries = entries.ToString(),
                Reserve = 4096 + c.Certificate.RawData.Length + c.Issuers.Sum(i => i.RawData.Length) + (url != null ? 12288 : 0),
                Permissions = permissions,
                Variables = new()
                {
                    ["name"] = name,
                    ["date"] = time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                    ["reason"] = c.Reason,
                    ["location"] = c.Location,
                    ["contact"] = c.ContactInfo,
                },
                Sign = data =>
                {
                    var cms = new SignedCms(new ContentInfo(data), detached: true);
                    var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, c.Certificate, c.PrivateKey)
                    {
                        DigestAlgorithm = Crypto.Timestamp.Oid(c.HashAlgorithm),
                        IncludeOption = X509IncludeOption.EndCertOnly,
                    };
                    signer.Certificates.AddRange(c.Issuers.ToArray());
                    signer.SignedAttributes.Add(new Pkcs9SigningTime(time.UtcDateTime));
                    cms.ComputeSignature(signer, true);
                    if (url != null)
                    {
                        var info = cms.SignerInfos[0];
                        var token = Crypto.Timestamp.Request(url, info.GetSignature(), c.HashAlgorithm);
                        info.AddUnsignedAttribute(new AsnEncodedData(TimestampTokenOid, token.AsSignedCms().Encode()));
                    }
                    return cms.Encode();
                },
            };
        }

        /// <summary>
        /// Appends an update with a signature field: the unsigned field of that name when there is
        /// one, else a new one placed by the appearance. With a value the field is signed: the
        /// byte range covers the whole new file except the /Contents hex string, which then gets
        /// the signature.
        /// </summary>
        static byte[] AddField(Pdf.Document doc, string fieldName, Appearance appearance, Value value)
        {
            var update = new Update(doc);
            var fields = doc.SignatureFields;
            var existing = fieldName == null ? null : fields.FirstOrDefault(f => f.FieldName == fieldName);
            if (existing is SignedSignatureField)
                throw new ProcessingException($"The signature field \"{fieldName}\" is signed already.");
            if (fieldName == null)
            {
                int n = 1;
                while (fields.Any(f => f.FieldName == "Signature" + n))
                    n++;
                fieldName = "Signature" + n;
            }

            var catalog = update.Catalog;
            var acroForm = catalog.Elements.GetDictionary("/AcroForm") ?? new PdfDictionary();
            if (acroForm.Reference == null)
                update.Set(catalog, "/AcroForm", update.Ref(acroForm));
            var signature = value == null ? null : $"{update.Add()} 0 R";
            string ap(double width, double height) => appearance == null || width <= 0 || height <= 0
                ? null : $"<< /N {Form(update, appearance.Draw(width, height, value?.Variables ?? new()), width, height)} >>";

            if (existing != null)
            {
                var widget = existing.Widget ?? existing.Dictionary;
                update.Set(existing.Dictionary, "/V", signature);
                var box = existing.BoundingBox;
                if (box != null && ap(box.Value.Right.Points - box.Value.Left.Points, box.Value.Top.Points - box.Value.Bottom.Points) is { } normal)
                    update.Set(widget, "/AP", normal);
            }
            else
            {
                var number = appearance?.PageNumber ?? doc.PageCount;
                if (number < 1 || number > doc.PageCount)
                    throw new ArgumentException($"The page number {number} is not between 1 and {doc.PageCount}.");
                var page = doc.Pdf.Pages[number - 1];
                var rect = appearance?.Place(page.MediaBox) ?? new double[4];
                var widget = new StringBuilder($"<< /Type /Annot /Subtype /Widget /FT /Sig /T {Update.String(fieldName)} /F {(value == null ? 4 : 132)}");
                widget.Append($" /Rect [{string.Join(" ", rect.Select(Update.Number))}] /P {update.Ref(page)}");
                if (signature != null)
                    widget.Append($" /V {signature}");
                if (ap(rect[2] - rect[0], rect[3] - rect[1]) is { } normal)
                    widget.Append($" /AP {normal}");
                var reference = $"{update.Add(widget.Append(" >>").ToString())} 0 R";
                update.Append(page, "/Annots", reference);
                update.Append(acroForm, "/Fields", reference);
            }
            if (value == null)
                return update.Write();

            update.Set(acroForm, "/SigFlags", "3");
            if (value.Permissions != null)
                update.Set(catalog, "/Perms", $"<< /DocMDP {signature} >>");
            const string placeholder = "/ByteRange [0 0000000000 0000000000 0000000000]";
            update.Replace(int.Parse(signature.Split(' ')[0]), $"<< {value.Entries} {placeholder} /Contents <{new string('0', value.Reserve * 2)}> >>");
            var bytes = update.Write();

            var text = Encoding.Latin1.GetString(bytes);
            var at = text.IndexOf(placeholder, doc.Bytes.Length, StringComparison.Ordinal);
            var start = text.IndexOf('<', at + placeholder.Length);
            var end = text.IndexOf('>', start) + 1;
            var range = $"[0 {start} {end} {bytes.Length - end}]";
            Encoding.ASCII.GetBytes(("/ByteRange " + range).PadRight(placeholder.Length)).CopyTo(bytes, at);

            var signed = new byte[start + bytes.Length - end];
            Array.Copy(bytes, signed, start);
            Array.Copy(bytes, end, signed, start, bytes.Length - end);
            var contents = Convert.ToHexString(value.Sign(signed));
            if (contents.Length > end - start - 2)
                throw new ProcessingException("The signature is larger than the space reserved for it.");
            Encoding.ASCII.GetBytes(contents).CopyTo(bytes, start + 1);
            return bytes;
        }

        /// <summary>
        /// Copies a drawn page into the update as a form XObject and returns its reference.
        /// </summary>
        static string Form(Update update, PdfPage page, double width, double height)
        {
            var map = new Dictionary<PdfObject, int>();
            var resources = Update.Serialize(page.Elements["/Resources"], r => update.Import(r.Value, map));
            var content = new MemoryStream();
            var item = page.Elements["/Contents"] is PdfReference r ? r.Value : page.Elements["/Contents"];
            foreach (var part in item is PdfArray array ? array.Elements.Select(e => ((PdfReference)e).Value) : new[] { (PdfObject)item })
            {
                content.Write(((PdfDictionary)part).Stream.UnfilteredValue);
                content.WriteByte((byte)'\n');
            }
            var form = $"<< /Type /XObject /Subtype /Form /BBox [0 0 {Update.Number(width)} {Update.Number(height)}] /Resources {resources} >>";
            return $"{update.Add(form, content.ToArray())} 0 R";
        }

        /// <summary>
        /// Appends a document security store (DSS) with the certificates of the signatures (and of
        /// their time-stamps, with the held issuers that complete their chains), and the CRLs that
        /// their distribution points give; a warning names each certificate whose revocation
        /// information can't be had.
        /// </summary>
        byte[] AddValidation(Pdf.Document doc, AddValidationInformation which, List<X509Certificate2> held)
        {
            var signatures = doc.SignatureFields.OfType<SignedSignatureField>().ToList();
            if (which == AddValidationInformation.Latest && signatures.Count > 0)
                signatures = new() { signatures.MaxBy(s => s.Revision.Length) };
            var update = new Update(doc);
            var dss = update.Catalog.Elements.GetDictionary("/DSS") ?? new PdfDictionary();
            if (dss.Reference == null)
                update.Set(update.Catalog, "/DSS", update.Ref(dss));
            var known = new HashSet<string>();
            var certs = dss.Elements.GetArray("/Certs");
            for (int i = 0; certs != null && i < certs.Elements.Count; i++)
                if (certs.Elements.GetDictionary(i)?.Stream?.UnfilteredValue is { } der)
                    known.Add(Convert.ToHexString(SHA256.HashData(der)));

            foreach (var signature in signatures)
            {
                var chain = Certificates(signature.Contents).ToList();
                for (int i = 0; i < chain.Count; i++)
                    if (!chain.Any(c => c.SubjectName.RawData.AsSpan().SequenceEqual(chain[i].IssuerName.RawData))
                        && held.FirstOrDefault(c => c.SubjectName.RawData.AsSpan().SequenceEqual(chain[i].IssuerName.RawData)) is { } issuer)
                        chain.Add(issuer);
                foreach (var certificate in chain)
                {
                    if (!known.Add(Convert.ToHexString(SHA256.HashData(certificate.RawData))))
                        continue;
                    update.Append(dss, "/Certs", $"{update.Add("<< >>", certificate.RawData)} 0 R");
                    if (certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData))
                        continue;
                    var crl = FetchCrl(certificate, out var reason);
                    if (crl != null)
                        update.Append(dss, "/CRLs", $"{update.Add("<< >>", crl)} 0 R");
                    else
                        Warn($"No revocation information for the certificate \"{certificate.Subject}\": {reason}", signature.FieldName);
                }
            }
            return update.Write();
        }

        /// <summary>
        /// The certificates of a CMS signature or time-stamp token and of the time-stamp tokens
        /// of its signers.
        /// </summary>
        static IEnumerable<X509Certificate2> Certificates(byte[] contents)
        {
            var cms = new SignedCms();
            cms.Decode(contents);
            var list = cms.Certificates.Cast<X509Certificate2>().ToList();
            foreach (SignerInfo info in cms.SignerInfos)
                foreach (var attribute in info.UnsignedAttributes)
                    if (attribute.Oid.Value == TimestampTokenOid)
                        foreach (var value in attribute.Values)
                            list.AddRange(Certificates(value.RawData));
            return list;
        }

        /// <summary>
        /// The CRL from the first HTTP distribution point of the certificate that answers.
        /// </summary>
        static byte[] FetchCrl(X509Certificate2 certificate, out string reason)
        {
            reason = "it names no CRL distribution point.";
            var data = certificate.Extensions["2.5.29.31"]?.RawData ?? Array.Empty<byte>();
            for (int i = 0; i + 2 < data.Length; i++)
            {
                // A distribution point URI is a [6] IA5String.
                if (data[i] != 0x86 || data[i + 1] >= 0x80 || i + 2 + data[i + 1] > data.Length)
                    continue;
                var url = Encoding.ASCII.GetString(data, i + 2, data[i + 1]);
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    using var client = Sdk.CreateHttpClient();
                    client.Timeout = TimeSpan.FromSeconds(10);
                    return client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
                {
                    reason = $"the CRL at {url} can't be fetched ({e.Message}).";
                }
            }
            return null;
        }
    }
}
