// Stand-in for the outside time-stamp servers that the help examples name: a small RFC 3161
// time-stamp authority over HTTP on 127.0.0.1, signing with a certificate it generates.
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Tsa
{
    /// <summary>
    /// Answers time-stamp queries (POST application/timestamp-query) on http://127.0.0.1:port/
    /// with tokens signed by a self-signed TSA certificate (critical id-kp-timeStamping usage).
    /// </summary>
    public sealed class TimestampAuthority : IDisposable
    {
        readonly HttpListener listener = new();
        long serial = DateTime.UtcNow.Ticks;

        public X509Certificate2 Certificate { get; }

        public Uri Url { get; }

        public TimestampAuthority(int port)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Local Time-Stamp Authority, O=pdf tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            // Self-signed, unlike public time-stamp servers whose certificates chain to a CA, so
            // verifiers accept its tokens only once the PEM written by --cert is in their trust
            // list.
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Url = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                try
                {
                    var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    var reply = Answer(body.ToArray());
                    // An unreadable query gets a bare HTTP 400 with no body, whereas RFC 3161
                    // answers it with a TimeStampResp carrying a rejection status.
                    context.Response.StatusCode = reply == null ? 400 : 200;
                    context.Response.ContentType = "application/timestamp-reply";
                    if (reply != null)
                        await context.Response.OutputStream.WriteAsync(reply);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// The TimeStampResp for a TimeStampReq, null when the request can't be read.
        /// </summary>
        byte[] Answer(byte[] query)
        {
            if (!Rfc3161TimestampRequest.TryDecode(query, out var request, out _))
                return null;
            var info = new Rfc3161TimestampTokenInfo(new Oid("1.3.6.1.4.1.99999.1"), request.HashAlgorithmId, request.GetMessageHash(),
                new BigInteger(Interlocked.Increment(ref serial)).ToByteArray(isUnsigned: true, isBigEndian: true), DateTimeOffset.UtcNow,
                nonce: request.GetNonce());
            var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, Certificate)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
            };
            signer.SignedAttributes.Add(SigningCertificateV2());
            cms.ComputeSignature(signer, true);

            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                    writer.WriteInteger(0);
                writer.WriteEncodedValue(cms.Encode());
            }
            return writer.Encode();
        }

        /// <summary>
        /// The ESS signing-certificate-v2 attribute (RFC 5035) naming the TSA certificate by its
        /// SHA-256 hash, which RFC 3161 tokens carry.
        /// </summary>
        AsnEncodedData SigningCertificateV2()
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            using (writer.PushSequence())
            using (writer.PushSequence())
                writer.WriteOctetString(SHA256.HashData(Certificate.RawData));
            return new AsnEncodedData("1.2.840.113549.1.9.16.2.47", writer.Encode());
        }

        public void Dispose()
        {
            listener.Close();
            Certificate.Dispose();
        }
    }

    static class Program
    {
        /// <summary>
        /// Tsa &lt;port&gt; [--cert tsa.pem]: serves until stopped; --cert writes the TSA certificate
        /// as PEM for trust lists.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port) || (args.Length > 1 && (args.Length != 3 || args[1] != "--cert")))
            {
                Console.Error.WriteLine("Usage: Tsa <port> [--cert tsa.pem]");
                return 4;
            }
            using var tsa = new TimestampAuthority(port);
            if (args.Length == 3)
                File.WriteAllText(args[2], tsa.Certificate.ExportCertificatePem() + "\n");
            Console.WriteLine($"Time-stamp authority listening on {tsa.Url}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
