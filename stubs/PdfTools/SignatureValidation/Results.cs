// Replacement for the SDK's signature validation results: constraint results and validation results.
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using PdfTools.Pdf;

namespace PdfTools.SignatureValidation
{
    public class ConstraintResult
    {
        internal ConstraintResult(Indication indication, SubIndication subIndication, string message)
        {
            Indication = indication;
            SubIndication = subIndication;
            Message = message;
        }

        public Indication Indication { get; }
        public SubIndication SubIndication { get; }
        public string Message { get; }

        internal static ConstraintResult Valid(string message) => new(Indication.Valid, SubIndication.None, message);

        /// <summary>
        /// The first of the worst results (Invalid before Indeterminate before Valid), or the
        /// valid one given when all are valid.
        /// </summary>
        internal static ConstraintResult Worst(IEnumerable<ConstraintResult> results, ConstraintResult valid) =>
            results.FirstOrDefault(r => r.Indication == Indication.Invalid)
            ?? results.FirstOrDefault(r => r.Indication == Indication.Indeterminate) ?? valid;
    }

    public class ValidatorConstraintEventArgs : EventArgs
    {
        internal ValidatorConstraintEventArgs(SignedSignatureField signature, string dataPart, ConstraintResult result)
        {
            Signature = signature;
            DataPart = dataPart;
            Indication = result.Indication;
            SubIndication = result.SubIndication;
            Message = result.Message;
        }

        public SignedSignatureField Signature { get; }
        /// <summary>The part of the signature checked, "" for the signature itself.</summary>
        public string DataPart { get; }
        public Indication Indication { get; }
        public SubIndication SubIndication { get; }
        public string Message { get; }
    }

    public class ValidationResult
    {
        internal ValidationResult(SignedSignatureField field, SignatureContent content)
        {
            SignatureField = field;
            SignatureContent = content;
        }

        public SignedSignatureField SignatureField { get; }
        public SignatureContent SignatureContent { get; }
    }

    public abstract class SignatureContent
    {
        public ConstraintResult Validity { get; internal set; }
    }

    /// <summary>
    /// A signature of a kind that is not validated (e.g. adbe.pkcs7.sha1 or adbe.x509.rsa_sha1).
    /// </summary>
    public class UnsupportedSignatureContent : SignatureContent
    {
    }

    public class CmsSignatureContent : SignatureContent
    {
        public DateTimeOffset ValidationTime { get; internal set; }
        public TimeSource ValidationTimeSource { get; internal set; }
        public Crypto.HashAlgorithm HashAlgorithm { get; internal set; }
        public Certificate SigningCertificate { get; internal set; }
        public CertificateChain CertificateChain { get; internal set; }
        /// <summary>The signature time-stamp, null if there is none.</summary>
        public TimeStampContent TimeStamp { get; internal set; }
    }

    public class TimeStampContent : SignatureContent
    {
        public DateTimeOffset ValidationTime { get; internal set; }
        public TimeSource ValidationTimeSource { get; internal set; }
        public Crypto.HashAlgorithm HashAlgorithm { get; internal set; }
        public Certificate SigningCertificate { get; internal set; }
        public CertificateChain CertificateChain { get; internal set; }
        /// <summary>The time that the time-stamp authority certifies.</summary>
        public DateTimeOffset Date { get; internal set; }
    }

    public class Certificate
    {
        internal Certificate(X509Certificate2 cert, DataSource source)
        {
            SubjectName = cert.Subject;
            IssuerName = cert.Issuer;
            NotBefore = cert.NotBefore.ToUniversalTime();
            NotAfter = cert.NotAfter.ToUniversalTime();
            RawData = cert.RawData;
            Source = source;
        }

        public string SubjectName { get; }
        public string IssuerName { get; }
        public DateTimeOffset NotBefore { get; }
        public DateTimeOffset NotAfter { get; }
        public byte[] RawData { get; }
        /// <summary>Where the certificate was found (for a trust anchor: the trust source).</summary>
        public DataSource Source { get; }
        public ConstraintResult Validity { get; internal set; }
    }

    /// <summary>
    /// The issuers of a signing certificate, from its issuer up to the root.
    /// </summary>
    public class CertificateChain : IEnumerable<Certificate>
    {
        internal List<Certificate> Issuers { get; } = new();

        /// <summary>True when the chain reaches a self-signed root.</summary>
        public bool IsComplete { get; internal set; }

        public IEnumerator<Certificate> GetEnumerator() => Issuers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
