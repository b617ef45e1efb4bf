// Replacement for the SDK's built-in provider: signing keys from PKCS#12 files and time-stamps over HTTP.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfTools.Crypto.Providers.BuiltIn
{
    /// <summary>
    /// Signs with keys from PKCS#12 files and takes time-stamps from <see cref="Crypto.Provider.TimestampUrl"/>.
    /// </summary>
    public class Provider : Crypto.Provider
    {
        readonly List<X509Certificate2> loaded = new();

        /// <summary>
        /// A signature with the certificate of the PKCS#12 data that has a private key; the other
        /// certificates of the file are its issuers. A wrong password throws PasswordException.
        /// </summary>
        public SignatureConfiguration CreateSignatureFromCertificate(Stream stream, string password)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            X509Certificate2Collection certificates;
            try
            {
                certificates = X509CertificateLoader.LoadPkcs12Collection(buffer.ToArray(), password, X509KeyStorageFlags.EphemeralKeySet);
            }
            catch (CryptographicException e)
            {
                throw new Pdf.PasswordException("The password of the certificate file is wrong, or the file is no PKCS#12 file.", e);
            }
            loaded.AddRange(certificates);
            var certificate = certificates.FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new ProcessingException("The certificate file holds no private key.");
            return new SignatureConfiguration
            {
                Certificate = certificate,
                Issuers = certificates.Where(c => c != certificate).ToList(),
                PrivateKey = (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey(),
                Provider = this,
            };
        }

        /// <summary>
        /// A document time-stamp from <see cref="Crypto.Provider.TimestampUrl"/>.
        /// </summary>
        public TimestampConfiguration CreateTimestamp()
        {
            return new TimestampConfiguration { Provider = this };
        }

        public override void Dispose()
        {
            foreach (var certificate in loaded)
                certificate.Dispose();
            loaded.Clear();
        }
    }

    public class SignatureConfiguration : Sign.SignatureConfiguration
    {
        internal SignatureConfiguration()
        {
        }
    }

    public class TimestampConfiguration : Sign.TimestampConfiguration
    {
        internal TimestampConfiguration()
        {
        }
    }
}
