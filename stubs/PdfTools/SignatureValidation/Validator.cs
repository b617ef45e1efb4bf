// Replacement for the SDK's signature validator: checking signatures, time-stamps, certificate chains and revocation.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfTools.Pdf;
using PdfTools.SignatureValidation.Profiles;

namespace PdfTools.SignatureValidation
{
    /// <summary>
    /// Validates the signatures and document time-stamps of a document: the byte range and its
    /// digest, the CMS signature, the certificate chain and its trust, the validity periods at
    /// the validation time, and revocation.
    /// </summary>
    public class Validator
    {
        /// <summary>
        /// Raised for each check, as the signatures are enumerated.
        /// </summary>
        public event EventHandler<ValidatorConstraintEventArgs> Constraint;

        /// <summary>
        /// One result a signature, in the order of the revisions; the checks run as the results are
        /// enumerated.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(Document document, Profile profile, SignatureSelector selector)
        {
            var fields = document.SignatureFields.OfType<SignedSignatureField>().OrderBy(f => f.Revision.Length).ToList();
            if (selector == SignatureSelector.Latest)
                fields = fields.TakeLast(1).ToList();
            var sources = new Sources(document, profile);
            return fields.Select(f => new ValidationResult(f, new Check(this, sources, profile, f).Run()));
        }

        internal void Report(SignedSignatureField field, string part, ConstraintResult result) =>
            Constraint?.Invoke(this, new ValidatorConstraintEventArgs(field, part, result));
    }

    /// <summary>
    /// The certificates and CRLs that each data source offers for one document.
    /// </summary>
    sealed class Sources
    {
        internal static readonly DataSource[] All = Enum.GetValues<DataSource>();

        readonly Document document;
        readonly Profile profile;
        X509Certificate2Collection dssCertificates, systemCertificates;
        List<byte[]> dssCrls;

        internal Sources(Document document, Profile profile)
        {
            this.document = document;
            this.profile = profile;
        }

        /// <summary>
        /// Download gives no certificates in this stub, and nothing is fetched over the network;
        /// the real validator downloads certificates for that source.
        /// </summary>
        internal X509Certificate2Collection Certificates(DataSource source, X509Certificate2Collection embedded) => source switch
        {
            DataSource.EmbedInSignature => embedded,
            DataSource.EmbedInDocument => dssCertificates ??= new X509Certificate2Collection(Dss("/Certs").Select(TryLoad).Where(c => c != null).ToArray()),
            DataSource.System => systemCertificates ??= SystemStore(),
            DataSource.CustomTrustList => profile.CustomTrustList?.Certificates ?? new(),
            _ => new(),
        };

        /// <summary>
        /// This stub reads only CRLs for revocation, and Download gives none. The real validator
        /// also uses OCSP responses and downloads revocation information.
        /// </summary>
        internal IEnumerable<byte[]> Crls(DataSource source, IEnumerable<byte[]> embedded) => source switch
        {
            DataSource.EmbedInSignature => embedded,
            DataSource.EmbedInDocument => dssCrls ??= Dss("/CRLs"),
            DataSource.CustomTrustList => (IEnumerable<byte[]>)profile.CustomTrustList?.Crls ?? Array.Empty<byte[]>(),
            _ => Array.Empty<byte[]>(),
        };

        /// <summary>
        /// The streams of an array of the document security store.
        /// </summary>
        List<byte[]> Dss(string key)
        {
            var array = document.Pdf.Internals.Catalog.Elements.GetDictionary("/DSS")?.Elements.GetArray(key);
            var list = new List<byte[]>();
            for (int i = 0; array != null && i < array.Elements.Count; i++)
                if (array.Elements.GetDictionary(i)?.Stream?.UnfilteredValue is { } bytes)
                    list.Add(bytes);
            return list;
        }

        static X509Certificate2 TryLoad(byte[] der)
        {
            try { return X509CertificateLoader.LoadCertificate(der); }
            catch (CryptographicException) { return null; }
        }

        static X509Certificate2Collection SystemStore()
        {
            var all = new X509Certificate2Collection();
            foreach (var (name, location) in new[] { (StoreName.Root, StoreLocation.LocalMachine), (StoreName.Root, StoreLocation.CurrentUser), (StoreName.CertificateAuthority, StoreLocation.CurrentUser) })
            {
                try
                {
                    using var store = new X509Store(name, location);
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    all.AddRange(store.Certificates);
                }
                catch (CryptographicException)
                {
                }
            }
            return all;
        }
    }

    /// <summary>
    /// The checks of one signature; each is reported through the validator's event.
    /// </summary>
    sealed class Check
    {
        readonly Validator validator;
        readonly Sources sources;
        readonly Profile profile;
        readonly SignedSignatureField field;

        internal Check(Validator validator, Sources sources, Profile profile, SignedSignatureField field)
        {
            this.validator = validator;
            this.sources = sources;
            this.profile = profile;
            this.field = field;
        }

        internal SignatureContent Run()
        {
            var range = Report("", CheckByteRange(out bool readable));
            if (!readable)
                return new UnsupportedSignatureContent { Validity = range };
            if (field.SubFilter == "ETSI.RFC3161")
                return CheckTimeStamp(field.Contents, field.SignedBytes, "", range);
            if (field.SubFilter is "adbe.pkcs7.detached" or "ETSI.CAdES.detached")
                return CheckCms(range);
            return new UnsupportedSignatureContent
            {
                Validity = Report("", new(Indication.Indeterminate, SubIndication.FormatFailure, $"The sub-filter {field.SubFilter} is not supported.")),
            };
        }

        ConstraintResult Report(string part, ConstraintResult result)
        {
            validator.Report(field, part, result);
            return result;
        }

        static ConstraintResult Invalid(SubIndication sub, string message) => new(Indication.Invalid, sub, message);

        static ConstraintResult Indeterminate(SubIndication sub, string message) => new(Indication.Indeterminate, sub, message);

        /// <summary>
        /// The byte range must start at the file's beginning, leave out exactly the hex string of
        /// the contents and end where the revision ends (at its %%EOF).
        /// </summary>
        ConstraintResult CheckByteRange(out bool readable)
        {
            var r = field.ByteRange;
            var bytes = field.Document.Bytes;
            readable = r.Length == 4 && r.All(v => v >= 0) && r[0] + r[1] <= r[2] && (long)r[2] + r[3] <= bytes.Length && field.Contents.Length > 0;
            if (!readable || r[0] != 0)
                return Invalid(SubIndication.FormatFailure, "The byte range does not lie in the file or does not start at its beginning.");
            if (!Regex.IsMatch(Encoding.Latin1.GetString(bytes, r[1], r[2] - r[1]), "^<[0-9A-Fa-f]*>$"))
                return Invalid(SubIndication.FormatFailure, "The gap in the byte range is not the signature's contents alone.");
            int end = r[2] + r[3], tail = Math.Min(end, 8);
            if (!Regex.IsMatch(Encoding.Latin1.GetString(bytes, end - tail, tail), @"%%EOF\s*$"))
                return Invalid(SubIndication.FormatFailure, "The byte range ends before the end of its revision.");
            return ConstraintResult.Valid("The byte range covers the whole revision except the contents.");
        }

        CmsSignatureContent CheckCms(ConstraintResult range)
        {
            var content = new CmsSignatureContent { ValidationTime = DateTimeOffset.UtcNow, ValidationTimeSource = TimeSource.CurrentTime };
            var results = new List<ConstraintResult> { range };
            var signed = field.SignedBytes;
            var cms = new SignedCms(new ContentInfo(signed), true);
            SignerInfo signer;
            try
            {
                cms.Decode(field.Contents);
                signer = cms.SignerInfos[0];
                content.HashAlgorithm = HashAlgorithmOf(signer.DigestAlgorithm.Value, out var name);
                var digest = signer.SignedAttributes.Cast<CryptographicAttributeObject>().SelectMany(a => a.Values.OfType<Pkcs9MessageDigest>()).FirstOrDefault();
                if (digest != null)
                    results.Add(Report("", digest.MessageDigest.AsSpan().SequenceEqual(CryptographicOperations.HashData(name, signed))
                        ? ConstraintResult.Valid("The digest of the signed bytes matches.")
                        : Invalid(SubIndication.HashFailure, "The digest of the signed bytes does not match: the document was changed after signing.")));
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException or InvalidOperationException)
            {
                content.Validity = Report("", Invalid(SubIndication.FormatFailure, "The CMS signature can't be read: " + e.Message));
                return content;
            }

            var embedded = cms.Certificates;
            var certificate = FindSigner(signer, embedded, out var source);
            if (certificate == null)
                results.Add(Report("", Indeterminate(SubIndication.NoSignerCertificateFound, "The signing certificate is in none of the certificate sources.")));
            else if (results[^1].Indication != Indication.Invalid)
                results.Add(Report("", Verify(() => signer.CheckSignature(new X509Certificate2Collection(certificate), true),
                    "The signature verifies against the signing certificate.", "The signature does not verify against the signing certificate.")));

            var token = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14")?.Values[0].RawData;
            if (token != null)
            {
                // A time-stamp that can't be trusted only goes unused as a proof of existence;
                // an invalid one makes the signature invalid.
                content.TimeStamp = CheckTimeStamp(token, signer.GetSignature(), "time-stamp", null);
                if (content.TimeStamp.Validity.Indication == Indication.Invalid)
                    results.Add(content.TimeStamp.Validity);
            }

            var timeSource = profile.ValidationOptions.TimeSource;
            if (timeSource.HasFlag(TimeSource.ProofOfExistence) && content.TimeStamp?.Validity.Indication == Indication.Valid)
                (content.ValidationTime, content.ValidationTimeSource) = (content.TimeStamp.Date, TimeSource.ProofOfExistence);
            else if (timeSource.HasFlag(TimeSource.SignatureTime) && field.Date != null)
                (content.ValidationTime, content.ValidationTimeSource) = (field.Date.Value, TimeSource.SignatureTime);

            if (certificate != null)
            {
                (content.SigningCertificate, content.CertificateChain) = CheckChain(certificate, source, embedded, Crls(cms),
                    content.ValidationTime, profile.SigningCertTrustConstraints, "cert", results);
            }
            content.Validity = ConstraintResult.Worst(results, ConstraintResult.Valid("The signature is valid."));
            return content;
        }

        /// <summary>
        /// Checks a time-stamp token over the data it time-stamps: a document time-stamp (with the
        /// result of its byte range) or the time-stamp of a signature's value.
        /// </summary>
        TimeStampContent CheckTimeStamp(byte[] bytes, byte[] data, string part, ConstraintResult range)
        {
            var content = new TimeStampContent { ValidationTime = DateTimeOffset.UtcNow, ValidationTimeSource = TimeSource.CurrentTime };
            var results = new List<ConstraintResult>();
            if (range != null)
                results.Add(range);
            if (!Rfc3161TimestampToken.TryDecode(bytes, out var token, out _))
            {
                content.Validity = Report(part, Invalid(SubIndication.FormatFailure, "The time-stamp token can't be read."));
                return content;
            }
            var info = token.TokenInfo;
            content.Date = info.Timestamp;
            var cms = token.AsSignedCms();
            var signer = cms.SignerInfos[0];
            try
            {
                content.HashAlgorithm = HashAlgorithmOf(info.HashAlgorithmId.Value, out var name);
                results.Add(Report(part, info.GetMessageHash().Span.SequenceEqual(CryptographicOperations.HashData(name, data))
                    ? ConstraintResult.Valid("The message imprint of the time-stamp matches.")
                    : Invalid(SubIndication.HashFailure, "The message imprint of the time-stamp does not match the time-stamped data.")));
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                results.Add(Report(part, Invalid(SubIndication.FormatFailure, "The time-stamp's hash algorithm is not supported.")));
            }

            var certificate = FindSigner(signer, cms.Certificates, out var source);
            if (certificate == null)
            {
                results.Add(Report(part, Indeterminate(SubIndication.NoSignerCertificateFound, "The time-stamp's certificate is in none of the certificate sources.")));
            }
            else
            {
                results.Add(Report(part, Verify(() => signer.CheckSignature(new X509Certificate2Collection(certificate), true),
                    "The time-stamp's signature verifies against its certificate.", "The time-stamp's signature does not verify against its certificate.")));
                // A time-stamp whose certificate has expired since is checked at its own time.
                if (certificate.NotAfter < DateTime.Now && profile.ValidationOptions.TimeSource.HasFlag(TimeSource.ExpiredTimeStamp))
                    (content.ValidationTime, content.ValidationTimeSource) = (content.Date, TimeSource.ExpiredTimeStamp);
                (content.SigningCertificate, content.CertificateChain) = CheckChain(certificate, source, cms.Certificates, Crls(cms),
                    content.ValidationTime, profile.TimeStampTrustConstraints, part.Length > 0 ? part + "/cert" : "cert", results);
            }
            content.Validity = ConstraintResult.Worst(results, ConstraintResult.Valid("The time-stamp is valid."));
            return content;
        }

        static ConstraintResult Verify(Action check, string valid, string invalid)
        {
            try
            {
                check();
                return ConstraintResult.Valid(valid);
            }
            catch (CryptographicException e)
            {
                return Invalid(SubIndication.SigCryptoFailure, $"{invalid} ({e.Message.TrimEnd('.')})");
            }
        }

        static Crypto.HashAlgorithm HashAlgorithmOf(string oid, out HashAlgorithmName name)
        {
            name = HashAlgorithmName.FromOid(oid);
            return Enum.Parse<Crypto.HashAlgorithm>(name.Name, true);
        }

        /// <summary>
        /// The signer's certificate: the one the CMS carries (whatever the certificate sources),
        /// else one from a certificate source with the signer's issuer and serial number.
        /// </summary>
        X509Certificate2 FindSigner(SignerInfo signer, X509Certificate2Collection embedded, out DataSource source)
        {
            source = DataSource.EmbedInSignature;
            if (signer.Certificate != null)
                return signer.Certificate;
            if (signer.SignerIdentifier.Value is not System.Security.Cryptography.Xml.X509IssuerSerial id)
                return null;
            foreach (var s in Sources.All.Where(s => profile.ValidationOptions.CertificateSources.HasFlag(s)))
            {
                source = s;
                var found = sources.Certificates(s, embedded).FirstOrDefault(c => c.IssuerName.Name == id.IssuerName && c.SerialNumber == id.SerialNumber);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Builds the chain of a signing certificate from the certificate sources, decides whether
        /// a trust source holds it, and checks each certificate at the validation time.
        /// </summary>
        (Certificate, CertificateChain) CheckChain(X509Certificate2 leaf, DataSource leafSource, X509Certificate2Collection embedded, List<byte[]> crls,
            DateTimeOffset time, TrustConstraints constraints, string part, List<ConstraintResult> results)
        {
            var options = profile.ValidationOptions;
            var used = Sources.All.Where(s => options.CertificateSources.HasFlag(s)).ToList();
            using var chain = new X509Chain();
            var policy = chain.ChainPolicy;
            policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.RevocationMode = X509RevocationMode.NoCheck;
            policy.DisableCertificateDownloads = true;
            policy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            policy.VerificationTime = time.UtcDateTime;
            foreach (var source in used)
            {
                var certificates = sources.Certificates(source, embedded);
                policy.ExtraStore.AddRange(certificates);
                if (constraints.TrustSources.HasFlag(source))
                    policy.CustomTrustStore.AddRange(certificates);
            }
            chain.Build(leaf);

            var elements = chain.ChainElements.ToList();
            var last = elements[^1].Certificate;
            var result = new CertificateChain { IsComplete = last.SubjectName.RawData.AsSpan().SequenceEqual(last.IssuerName.RawData) };
            int anchor = elements.FindIndex(e => policy.CustomTrustStore.Contains(e.Certificate));
            DataSource SourceOf(X509Certificate2 c, Func<DataSource, bool> among) =>
                used.Where(among).FirstOrDefault(s => sources.Certificates(s, embedded).Contains(c), DataSource.System);

            if (anchor >= 0)
                results.Add(Report(part, ConstraintResult.Valid($"The chain ends in {elements[anchor].Certificate.Subject} of {SourceOf(elements[anchor].Certificate, s => constraints.TrustSources.HasFlag(s))}, a trusted source.")));
            else if (result.IsComplete)
                results.Add(Report(part, Indeterminate(SubIndication.NoCertificateChainFound, $"The chain ends in {last.Subject}, which no trusted source ({constraints.TrustSources}) holds.")));
            else
                results.Add(Report(part, Indeterminate(SubIndication.NoCertificateChainFound, $"The issuer {last.Issuer} of {last.Subject} is in none of the certificate sources ({options.CertificateSources})"
                    + (options.CertificateSources.HasFlag(DataSource.Download) ? "; Download can't reach it, there is no network access here." : "."))));

            Certificate signing = null;
            for (int i = 0; i < elements.Count && (anchor < 0 || i <= anchor); i++)
            {
                var c = elements[i].Certificate;
                var checks = new List<ConstraintResult>();
                var valid = new List<string>();
                if (elements[i].ChainElementStatus.Any(s => s.Status == X509ChainStatusFlags.NotSignatureValid))
                    checks.Add(Invalid(SubIndication.SigCryptoFailure, "The certificate's signature does not verify against its issuer."));
                if (time < c.NotBefore)
                    checks.Add(Invalid(SubIndication.NotYetValid, $"The certificate is not valid yet at {time:u}."));
                else if (time > c.NotAfter)
                    checks.Add(Indeterminate(SubIndication.OutOfBoundsNoPoe, $"The certificate has expired at {time:u} and nothing proves an earlier existence."));
                else
                    valid.Add($"valid at {time:u}");
                if (i == anchor)
                    valid.Add("trust anchor");
                else if (anchor < 0 && i == elements.Count - 1)
                    checks.Add(Indeterminate(SubIndication.NoCertificateChainFound, result.IsComplete ? "The root certificate is not trusted." : "The issuer of the certificate was not found."));
                else if (CheckRevocation(c, i + 1 < elements.Count ? elements[i + 1].Certificate : null, crls, time, constraints.RevocationCheckPolicy) is { } revocation)
                {
                    if (revocation.Indication == Indication.Valid)
                        valid.Add(revocation.Message);
                    else
                        checks.Add(revocation);
                }
                var source = i == anchor ? SourceOf(c, s => constraints.TrustSources.HasFlag(s)) : i == 0 ? leafSource : SourceOf(c, _ => true);
                var certificate = new Certificate(c, source)
                {
                    Validity = ConstraintResult.Worst(checks, ConstraintResult.Valid("The certificate is " + string.Join(", ", valid) + ".")),
                };
                results.Add(Report(part, new(certificate.Validity.Indication, certificate.Validity.SubIndication, $"{c.Subject}: {certificate.Validity.Message}")));
                if (i == 0)
                    signing = certificate;
                else
                    result.Issuers.Add(certificate);
            }
            return (signing, result);
        }

        /// <summary>
        /// Looks for a CRL of the certificate's issuer in the revocation information sources;
        /// without one, the policy decides. Null when the policy asks for no check.
        /// </summary>
        ConstraintResult CheckRevocation(X509Certificate2 certificate, X509Certificate2 issuer, List<byte[]> embedded, DateTimeOffset time, RevocationCheckPolicy policy)
        {
            if (policy == RevocationCheckPolicy.NoCheck)
                return null;
            var sourceList = profile.ValidationOptions.RevocationInformationSources;
            foreach (var source in Sources.All.Where(s => sourceList.HasFlag(s)))
            {
                foreach (var crl in sources.Crls(source, embedded).Select(Crl.Parse))
                {
                    if (crl == null || issuer == null || !crl.Issuer.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData) || !crl.IsSignedBy(issuer))
                        continue;
                    var entry = crl.Revoked.FirstOrDefault(e => e.Serial.AsSpan().SequenceEqual(certificate.SerialNumberBytes.Span));
                    if (entry.Serial == null)
                        return ConstraintResult.Valid($"not revoked (CRL from {source})");
                    return entry.Date <= time
                        ? Invalid(SubIndication.Revoked, $"The certificate was revoked on {entry.Date:u} (CRL from {source}).")
                        : ConstraintResult.Valid($"revoked only on {entry.Date:u}, after the validation time (CRL from {source})");
                }
            }
            var missing = "no revocation information at hand" + (sourceList.HasFlag(DataSource.Download) ? " (Download: no network access here)" : "");
            // Supported asks for revocation information only where the certificate names a CRL
            // distribution point or an OCSP responder.
            bool named = certificate.Extensions["2.5.29.31"] != null || certificate.Extensions["1.3.6.1.5.5.7.1.1"] != null;
            if (policy == RevocationCheckPolicy.Required || policy == RevocationCheckPolicy.Supported && named)
                return Indeterminate(SubIndication.TryLater, $"The certificate's revocation status is unknown: {missing}, which the policy {policy} does not allow.");
            return ConstraintResult.Valid($"{missing}, which the policy {policy} allows");
        }

        /// <summary>
        /// The CRLs in the signed adbe-revocationInfoArchival attribute of a CMS signature.
        /// </summary>
        static List<byte[]> Crls(SignedCms cms)
        {
            var list = new List<byte[]>();
            try
            {
                foreach (var value in cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>().Where(a => a.Oid.Value == "1.2.840.113583.1.1.8").SelectMany(a => a.Values.Cast<AsnEncodedData>()))
                {
                    var archival = new System.Formats.Asn1.AsnReader(value.RawData, System.Formats.Asn1.AsnEncodingRules.BER).ReadSequence();
                    while (archival.HasData)
                    {
                        var tag = archival.PeekTag();
                        var items = archival.ReadSequence(tag);
                        if (tag.TagValue == 0)
                            for (var crls = items.ReadSequence(); crls.HasData;)
                                list.Add(crls.ReadEncodedValue().ToArray());
                    }
                }
            }
            catch (System.Formats.Asn1.AsnContentException)
            {
            }
            return list;
        }
    }
}
