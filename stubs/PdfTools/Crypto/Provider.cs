// Replacement for the SDK's cryptographic providers: their common base, hash algorithms and signature configurations.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfTools.Crypto
{
    public enum HashAlgorithm
    {
        Sha1,
        Sha256,
        Sha384,
        Sha512,
    }

    /// <summary>
    /// A source of signing keys and time-stamps (the built-in provider or a PKCS#11 session).
    /// </summary>
    public abstract class Provider : IDisposable
    {
        /// <summary>
        /// URL of the RFC 3161 time-stamp authority; null means no time-stamps.
        /// </summary>
        public Uri TimestampUrl { get; set; }

        /// <summary>
        /// The certificates that the provider holds, a source for validation information.
        /// </summary>
        internal virtual IEnumerable<X509Certificate2> HeldCertificates => [];

        public virtual void Dispose()
        {
        }
    }
}

namespace PdfTools.Sign
{
    /// <summary>
    /// What a signature is made with and how it looks. The provider that creates it sets the
    /// certificate, its issuers and the key that signs.
    /// </summary>
    public abstract class SignatureConfiguration
    {
        public string FieldName { get; set; }
        public Appearance Appearance { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
        public string ContactInfo { get; set; }
        public Crypto.HashAlgorithm HashAlgorithm { get; set; } = Crypto.HashAlgorithm.Sha256;

        internal X509Certificate2 Certificate { get; set; }
        internal IReadOnlyList<X509Certificate2> Issuers { get; set; } = new List<X509Certificate2>();
        /// <summary>
        /// Signs with the key; for a device it calls the device, so the key never leaves it.
        /// </summary>
        internal AsymmetricAlgorithm PrivateKey { get; set; }
        internal Crypto.Provider Provider { get; set; }
    }

    /// <summary>
    /// A document time-stamp from the provider's time-stamp authority.
    /// </summary>
    public abstract class TimestampConfiguration
    {
        public string FieldName { get; set; }
        public Appearance Appearance { get; set; }
        public Crypto.HashAlgorithm HashAlgorithm { get; set; } = Crypto.HashAlgorithm.Sha256;

        internal Crypto.Provider Provider { get; set; }
    }
}
