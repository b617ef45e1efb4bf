// Replacement for the SDK's time-stamp client: RFC 3161 requests over HTTP.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace PdfTools.Crypto
{
    /// <summary>
    /// RFC 3161 time-stamp requests over HTTP, through <see cref="Sdk.Proxy"/> when it is set.
    /// </summary>
    internal static class Timestamp
    {
        internal static HashAlgorithmName Name(HashAlgorithm algorithm) => algorithm switch
        {
            HashAlgorithm.Sha1 => HashAlgorithmName.SHA1,
            HashAlgorithm.Sha384 => HashAlgorithmName.SHA384,
            HashAlgorithm.Sha512 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };

        internal static Oid Oid(HashAlgorithm algorithm) => new(algorithm switch
        {
            HashAlgorithm.Sha1 => "1.3.14.3.2.26",
            HashAlgorithm.Sha384 => "2.16.840.1.101.3.4.2.2",
            HashAlgorithm.Sha512 => "2.16.840.1.101.3.4.2.3",
            _ => "2.16.840.1.101.3.4.2.1",
        });

        /// <summary>
        /// A time-stamp token over the data from the authority at the URL.
        /// </summary>
        internal static Rfc3161TimestampToken Request(Uri url, byte[] data, HashAlgorithm algorithm)
        {
            var name = Name(algorithm);
            var request = Rfc3161TimestampRequest.CreateFromHash(CryptographicOperations.HashData(name, data),
                name, requestSignerCertificates: true, nonce: RandomNumberGenerator.GetBytes(8));
            try
            {
                using var client = Sdk.CreateHttpClient();
                var content = new ByteArrayContent(request.Encode());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                using var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    throw new ProcessingException($"The time-stamp server {url} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                return request.ProcessResponse(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(), out _);
            }
            catch (Exception e) when (e is HttpRequestException or CryptographicException or TaskCanceledException)
            {
                throw new ProcessingException($"No time-stamp from {url}: {e.Message}", e);
            }
        }
    }
}
