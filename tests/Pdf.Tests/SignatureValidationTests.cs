using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Pdf.Tests
{
    /// <summary>
    /// A root CA, an intermediate CA, a signer's PKCS#12 file (with the intermediate, password
    /// "secret"), a CRL of the intermediate that revokes the signer, a local time-stamp authority
    /// and a file signed by the program.
    /// </summary>
    public sealed class ValidationFixture : IDisposable
    {
        public string Dir { get; } = Cli.TempDir();
        public Tsa.TimestampAuthority Tsa { get; }
        public string Signed { get; }

        public ValidationFixture()
        {
            using var rootKey = RSA.Create(2048);
            using var root = Ca("CN=Root CA", rootKey, null);
            using var interKey = RSA.Create(2048);
            using var inter = Ca("CN=Intermediate CA", interKey, root);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Peter Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.Create(inter, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), new byte[] { 7, 1 });
            using var withKey = cert.CopyWithPrivateKey(key);
            // The intermediate is reloaded without its key. The root is not in the PKCS#12, so a
            // chain completes only when the root comes from a trust option.
            var interPublic = X509CertificateLoader.LoadCertificate(inter.RawData);
            File.WriteAllBytes(Path(".p12"), new X509Certificate2Collection { withKey, interPublic }.Export(X509ContentType.Pkcs12, "secret"));
            File.WriteAllText(Path("ca.pem"), root.ExportCertificatePem());
            File.WriteAllBytes(Path("ca.der"), root.RawData);
            // This PKCS#12 holds the root alone, with password "x", for the -tp12 case.
            File.WriteAllBytes(Path("ca.p12"), X509CertificateLoader.LoadCertificate(root.RawData).Export(X509ContentType.Pkcs12, "x"));
            var crl = new CertificateRevocationListBuilder();
            // Revocation is dated an hour before the file is signed below, so the signer is
            // already revoked at signing time.
            crl.AddEntry(cert, DateTimeOffset.UtcNow.AddHours(-1));
            var crlDer = crl.Build(inter, 1, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // One file supplies both the trust anchor and the intermediate's CRL.
            File.WriteAllText(Path("crl.pem"), root.ExportCertificatePem() + "\n" + PemEncoding.WriteString("X509 CRL", crlDer));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Tsa = new Tsa.TimestampAuthority(port);
            File.WriteAllText(Path("tsa.pem"), Tsa.Certificate.ExportCertificatePem());
            Signed = Sign(Samples.Pdf(Path("in.pdf")), "s.pdf");
        }

        static X509Certificate2 Ca(string name, RSA key, X509Certificate2 issuer)
        {
            var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Both usages are needed so the intermediate can issue the signer and sign the CRL.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-2), to = DateTimeOffset.UtcNow.AddYears(issuer == null ? 2 : 1);
            // Create returns a certificate without a private key. The key is attached so the
            // intermediate can issue the signer and sign the CRL.
            return issuer == null ? request.CreateSelfSigned(from, to) : request.Create(issuer, from, to, new byte[] { 9, 2 }).CopyWithPrivateKey(key);
        }

        public string Path(string name) => System.IO.Path.Combine(Dir, name);

        /// <summary>
        /// Signs a file with the program (extra options such as -ts go before the output).
        /// </summary>
        public string Sign(string input, string output, params string[] options)
        {
            var (code, _, err) = Cli.Run(new[] { input, "sign-builtin", Path(".p12"), "secret" }.Concat(options).Append(Path(output)).ToArray());
            Assert.True(code == 0, err);
            return Path(output);
        }

        public void Dispose() => Tsa.Dispose();
    }

    public class SignatureValidationTests : IClassFixture<ValidationFixture>
    {
        readonly ValidationFixture fx;

        public SignatureValidationTests(ValidationFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>
        /// Runs validate-signatures on a file; options naming a fixture file (e.g. "ca.pem") get its path.
        /// </summary>
        (int Code, string Out) Validate(string file, params string[] options)
        {
            // Any option that names an existing fixture file is replaced by its full path. Other
            // values, such as "System" or the password "x", pass through unchanged.
            var args = options.Select(o => File.Exists(fx.Path(o)) ? fx.Path(o) : o);
            var (code, output, err) = Cli.Run(new[] { file, "validate-signatures" }.Concat(args).ToArray());
            // Both streams are joined, so assertions match text on either one.
            return (code, output + err);
        }

        [Fact]
        public void SignedFileIsValidWithItsCaAndIndeterminateWithout()
        {
            var (code, output) = Validate(fx.Signed, "-tc", "ca.pem");
            Assert.Equal(0, code);
            Assert.Contains("DocumentSignature of \"Peter Signer\"", output);
            Assert.Contains("  - Validity  : . None: The signature is valid.", output);
            Assert.Contains("  - Issuer Cert 2", output);
            Assert.Contains("  - Chain     : complete chain", output);

            (code, output) = Validate(fx.Signed);
            Assert.Equal(0, code);
            Assert.Contains("  - Validity  : ? NoCertificateChainFound", output);
        }

        [Fact]
        public void DocumentTimestampIsValidWithTheTsaTrusted()
        {
            var (code, _, err) = Cli.Run(fx.Path("in.pdf"), "timestamp-builtin", fx.Tsa.Url.ToString(), fx.Path("t.pdf"));
            Assert.True(code == 0, err);
            var output = Validate(fx.Path("t.pdf"), "-tc", "tsa.pem").Out;
            Assert.Contains("DocumentTimestamp of", output);
            Assert.Contains("  - Validity  : . None: The time-stamp is valid.", output);
        }

        [Fact]
        public void TimeStampedSignatureThenDocumentTimestampAreValid()
        {
            var signed = fx.Sign(fx.Path("in.pdf"), "sts.pdf", "-ts", fx.Tsa.Url.ToString());
            var (code, _, err) = Cli.Run(signed, "timestamp-builtin", fx.Tsa.Url.ToString(), fx.Path("stt.pdf"));
            Assert.True(code == 0, err);
            var output = Validate(fx.Path("stt.pdf"), "-tc", "ca.pem", "-tc", "tsa.pem").Out;
            // Two validity lines at top-level indent come from the signature and the document
            // time-stamp. The deeper-indented line is the signature's own time-stamp.
            Assert.Equal(2, Regex.Matches(output, @"^  - Validity  : \. None", RegexOptions.Multiline).Count);
            Assert.Contains("  - Revision  : intermediate", output);
            Assert.Contains("from ProofOfExistence", output);
            Assert.Contains("    - Validity  : . None: The time-stamp is valid.", output);

            // Keeping only the latest revision leaves just the document time-stamp.
            output = Validate(fx.Path("stt.pdf"), "-se", "Latest", "-tc", "tsa.pem").Out;
            Assert.DoesNotContain("DocumentSignature", output);
            Assert.Contains("DocumentTimestamp of", output);
        }

        [Fact]
        public void FileChangedAfterSigningIsInvalidAndExits11()
        {
            var bytes = File.ReadAllBytes(fx.Signed);
            // Flipping one bit near the start of the file changes the signed bytes, so the digest
            // no longer matches.
            bytes[12] ^= 1;
            File.WriteAllBytes(fx.Path("changed.pdf"), bytes);
            var (code, output) = Validate(fx.Path("changed.pdf"), "-tc", "ca.pem");
            Assert.Equal(11, code);
            Assert.Contains("  - Validity  : ! HashFailure", output);
        }

        [Theory]
        [InlineData("-ts System -tc ca.pem", 0, "  - Validity  : ? NoCertificateChainFound")]
        [InlineData("-ts EmbedInSignature", 0, "  - Validity  : . None")]
        [InlineData("-cs System,CustomTrustList -tc ca.pem", 0, "  - Chain     : incomplete chain")]
        [InlineData("-tc ca.der -tsu SignatureTime", 0, "from SignatureTime")]
        [InlineData("-tp12 ca.p12 x", 0, "  - Validity  : . None")]
        [InlineData("-tc ca.pem -rcp Required", 0, "  - Validity  : ? TryLater")]
        [InlineData("-tc crl.pem", 0, "  - Validity  : . None")]
        [InlineData("-tc crl.pem -ris CustomTrustList", 11, "  - Validity  : ! Revoked")]
        [InlineData("-tc crl.pem -ris CustomTrustList -rcp NoCheck", 0, "  - Validity  : . None")]
        public void OptionsTakeEffect(string options, int exit, string expected)
        {
            var (code, output) = Validate(fx.Signed, options.Split(' '));
            Assert.True(code == exit, output);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void MissingTrustFileExits2AndValidationAfterAnotherCommandExits4()
        {
            Assert.Equal(2, Validate(fx.Signed, "-tc", fx.Path("none.pem")).Code);
            // Naming validate-signatures after another command in the same call is rejected with
            // exit 4.
            Assert.Equal(4, Cli.Run(fx.Signed, "list-signature-fields", ":", "validate-signatures").Code);
        }

        [Fact]
        public void ByteRangeEndingBeforeItsRevisionEndIsInvalid()
        {
            var text = Encoding.Latin1.GetString(File.ReadAllBytes(fx.Signed));
            var m = Regex.Match(text, @"/ByteRange\s*\[\s*0 \d+ \d+ (\d+)");
            // The last range length loses 7 and is padded with spaces to its old width, so no
            // offset in the file moves. For example, "1000" becomes "993 ".
            var shorter = (int.Parse(m.Groups[1].Value) - 7).ToString().PadRight(m.Groups[1].Length);
            File.WriteAllBytes(fx.Path("short.pdf"), Encoding.Latin1.GetBytes(text.Remove(m.Groups[1].Index, m.Groups[1].Length).Insert(m.Groups[1].Index, shorter)));
            var (code, output) = Validate(fx.Path("short.pdf"), "-tc", "ca.pem");
            Assert.Equal(11, code);
            Assert.Contains("  - Validity  : ! FormatFailure: The byte range ends before the end of its revision.", output);
        }
    }
}
