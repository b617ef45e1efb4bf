// Replacement for the SDK's signature validation: the custom trust list of certificates.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PdfTools.SignatureValidation
{
    /// <summary>
    /// Certificates the user trusts. A PEM file may also carry CRLs ("X509 CRL"), which serve as
    /// revocation information from the CustomTrustList source.
    /// </summary>
    public class CustomTrustList
    {
        internal X509Certificate2Collection Certificates { get; } = new();
        internal List<byte[]> Crls { get; } = new();

        /// <summary>
        /// Adds the certificates of a PEM file (one or many) or of a DER file.
        /// </summary>
        public void AddCertificates(Stream stream)
        {
            var bytes = ReadAll(stream);
            var text = Encoding.ASCII.GetString(bytes);
            try
            {
                if (!text.Contains("-----BEGIN"))
                {
                    Certificates.Add(X509CertificateLoader.LoadCertificate(bytes));
                    return;
                }
                var count = Certificates.Count + Crls.Count;
                for (var rest = text.AsMemory(); PemEncoding.TryFind(rest.Span, out var pem); rest = rest[pem.Location.End..])
                {
                    var label = rest.Span[pem.Label].ToString();
                    var der = Convert.FromBase64String(rest.Span[pem.Base64Data].ToString());
                    if (label == "CERTIFICATE" || label == "TRUSTED CERTIFICATE")
                        Certificates.Add(X509CertificateLoader.LoadCertificate(der));
                    else if (label == "X509 CRL")
                        Crls.Add(der);
                }
                if (count == Certificates.Count + Crls.Count)
                    throw new CryptographicException("The PEM file holds no certificate.");
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                throw new CorruptException("The certificate file can't be read: " + e.Message, e);
            }
        }

        /// <summary>
        /// Adds the certificates of a PKCS#12 archive.
        /// </summary>
        public void AddArchive(Stream stream, string password)
        {
            try
            {
                Certificates.AddRange(X509CertificateLoader.LoadPkcs12Collection(ReadAll(stream), password));
            }
            catch (CryptographicException e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new Pdf.PasswordException("The password of the PKCS#12 file is wrong.", e);
            }
            catch (CryptographicException e)
            {
                throw new CorruptException("The PKCS#12 file can't be read: " + e.Message, e);
            }
        }

        static byte[] ReadAll(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
