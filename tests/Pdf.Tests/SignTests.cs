using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Pdf.Tests
{
    /// <summary>
    /// A CA, a signer's PKCS#12 file (password "secret") issued by it, and a local time-stamp
    /// authority, shared by the signature tests.
    /// </summary>
    public sealed class SignFixture : IDisposable
    {
        public string Dir { get; } = Cli.TempDir();
        public string P12 { get; }
        public Tsa.TimestampAuthority Tsa { get; }

        public SignFixture()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The CA flag is set with no path length limit, so the signer certificate issued below
            // can chain to this one.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Validity starts a day back so the certificate is already valid when the program
            // signs moments later.
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Peter Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), new byte[] { 1, 2, 3 });
            using var withKey = cert.CopyWithPrivateKey(key);
            P12 = Path.Combine(Dir, "cert.p12");
            // The CA is reloaded from its raw bytes, so the file carries the chain but only the
            // signer's private key.
            File.WriteAllBytes(P12, new X509Certificate2Collection { withKey, X509CertificateLoader.LoadCertificate(ca.RawData) }.Export(X509ContentType.Pkcs12, "secret"));

            // Binding port 0 lets the OS pick a free loopback port. It is released straight away
            // so the time-stamp authority can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Tsa = new Tsa.TimestampAuthority(port);
        }

        public void Dispose() => Tsa.Dispose();
    }

    public class SignTests : IClassFixture<SignFixture>
    {
        readonly SignFixture fx;
        readonly string dir = Cli.TempDir();

        public SignTests(SignFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>
        /// Each call rewrites the same in.pdf. xUnit creates a new instance per test, so each test
        /// gets its own dir.
        /// </summary>
        string Input(bool interactive = false) => Samples.Pdf(Path.Combine(dir, "in.pdf"), 2, interactive: interactive);

        string Run(params string[] args)
        {
            var (code, output, err) = Cli.Run(args);
            // The message carries both streams so a failure shows the program's own error text.
            Assert.True(code == 0, $"exit {code}: {output}{err}");
            return output;
        }

        /// <summary>
        /// The signatures of a file: byte range, the covered bytes and the DER of /Contents.
        /// </summary>
        static List<(int[] Range, byte[] Signed, byte[] Contents)> Signatures(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // Latin-1 maps each byte to one char, so string indexes equal byte offsets in the
            // file.
            var text = Encoding.Latin1.GetString(bytes);
            var list = new List<(int[], byte[], byte[])>();
            foreach (Match m in Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+) (\d+) (\d+) (\d+)\s*\]"))
            {
                // The range holds [start1 length1 start2 length2]. The signed bytes are [0, r1)
                // followed by [r2, r2 + r3).
                var r = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
                var signed = bytes.Take(r[1]).Concat(bytes.Skip(r[2]).Take(r[3])).ToArray();
                // The hex string between r1 and r2 includes its '<' and '>' delimiters, which are
                // skipped. For example, r1 = 1000 and r2 = 9002 give 8000 hex chars, which is 4000
                // bytes.
                var der = Convert.FromHexString(text.Substring(r[1] + 1, r[2] - r[1] - 2));
                var reader = new System.Formats.Asn1.AsnReader(der, System.Formats.Asn1.AsnEncodingRules.BER);
                // /Contents is zero-padded after the signature. Reading one encoded value drops
                // the padding, and BER rules also accept indefinite lengths.
                list.Add((r, signed, reader.ReadEncodedValue().ToArray()));
            }
            return list;
        }

        static SignedCms Verify(byte[] signed, byte[] contents)
        {
            var cms = new SignedCms(new ContentInfo(signed), detached: true);
            cms.Decode(contents);
            // Passing true checks only the signature math, not the certificate chain, which would
            // not build to this untrusted test CA.
            cms.CheckSignature(true);
            return cms;
        }

        [Fact]
        public void SignBuiltinCoversTheWholeFileButTheContents()
        {
            var output = Path.Combine(dir, "out.pdf");
            Run(Input(), "sign-builtin", fx.P12, "secret", "-sci", "Peter", output);

            var (range, signed, contents) = Assert.Single(Signatures(output));
            // These three checks together prove that only the /Contents string is left out of the
            // signed bytes.
            Assert.Equal(0, range[0]);
            Assert.Equal(new FileInfo(output).Length, range[2] + range[3]);
            Assert.Equal((byte)'<', File.ReadAllBytes(output)[range[1]]);
            Assert.Equal("Peter Signer", Verify(signed, contents).SignerInfos[0].Certificate.GetNameInfo(X509NameType.SimpleName, false));
            var list = Run(output, "list-signature-fields");
            Assert.Contains("Document Signature:", list);
            Assert.Contains("Contact info : Peter", list);
            Assert.Contains("Revision     : latest, end of file=" + new FileInfo(output).Length, list);
        }

        [Fact]
        public void SignTwiceKeepsTheFirstRevisionAndSignature()
        {
            var first = Path.Combine(dir, "1.pdf");
            var second = Path.Combine(dir, "2.pdf");
            Run(Input(), "sign-builtin", fx.P12, "secret", first);
            Run(first, "sign-builtin", fx.P12, "secret", "-h", "Sha512", second);

            var bytes = File.ReadAllBytes(second);
            // The second signature is an incremental update, so the first file must be an exact
            // byte prefix of the second.
            Assert.Equal(File.ReadAllBytes(first), bytes.Take((int)new FileInfo(first).Length));
            var signatures = Signatures(second);
            Assert.Equal(2, signatures.Count);
            // The signatures are in file order, so the first one's range ends exactly at the end
            // of the first revision.
            Assert.Equal(new FileInfo(first).Length, signatures[0].Range[2] + signatures[0].Range[3]);
            foreach (var s in signatures)
                Verify(s.Signed, s.Contents);
            var list = Run(second, "list-signature-fields");
            Assert.Contains("Signature1", list);
            Assert.Contains("Signature2", list);
            Assert.Contains("intermediate, end of file=" + new FileInfo(first).Length, list);

            // pdfsig must be on PATH. It serves as an independent check that both revisions still
            // verify.
            var pdfsig = Process.Start(new ProcessStartInfo("pdfsig", second) { RedirectStandardOutput = true, RedirectStandardError = true });
            var report = pdfsig.StandardOutput.ReadToEnd();
            pdfsig.WaitForExit();
            Assert.Equal(2, Regex.Matches(report, "Signature is Valid").Count);
        }

        [Theory]
        [InlineData(null, "NoChanges", 1)]
        [InlineData("Annotate", "Annotate", 3)]
        public void CertifyBuiltinWritesTheDocMdpPermission(string option, string name, int p)
        {
            var output = Path.Combine(dir, "c.pdf");
            var args = new List<string> { Input(), "certify-builtin", fx.P12, "secret" };
            if (option != null)
                args.AddRange(new[] { "-pm", option });
            Run(args.Append(output).ToArray());

            var text = Encoding.Latin1.GetString(File.ReadAllBytes(output));
            // DocMDP P is 1 for no changes and 3 when annotations are allowed. Leaving out -pm
            // gives NoChanges.
            Assert.Matches($@"/TransformMethod /DocMDP /TransformParams << /Type /TransformParams /P {p} ", text);
            Assert.Matches(@"/Perms << /DocMDP \d+ 0 R >>", text);
            var list = Run(output, "list-signature-fields");
            Assert.Contains("Certification Signature:", list);
            Assert.Contains("Permissions  : " + name, list);
        }

        [Fact]
        public void TimestampBuiltinAddsAValidDocumentTimestamp()
        {
            var output = Path.Combine(dir, "t.pdf");
            Run(Input(), "timestamp-builtin", fx.Tsa.Url.ToString(), output);

            var (_, signed, contents) = Assert.Single(Signatures(output));
            // A document time-stamp stores an RFC 3161 token, not a CMS signature by the signer,
            // and its imprint covers the signed bytes directly.
            Assert.True(Rfc3161TimestampToken.TryDecode(contents, out var token, out _));
            Assert.True(token.VerifySignatureForData(signed, out var signer, new X509Certificate2Collection(fx.Tsa.Certificate)));
            Assert.Equal(fx.Tsa.Certificate.Thumbprint, signer.Thumbprint);
            Assert.Contains("ETSI.RFC3161", File.ReadAllText(output, Encoding.Latin1));
            Assert.Contains("Document Timestamp Signature:", Run(output, "list-signature-fields"));
        }

        [Fact]
        public void SignWithTimestampServerEmbedsASignatureTimestamp()
        {
            var output = Path.Combine(dir, "ts.pdf");
            Run(Input(), "sign-builtin", fx.P12, "secret", "-ts", fx.Tsa.Url.ToString(), output);

            var (_, signed, contents) = Assert.Single(Signatures(output));
            var info = Verify(signed, contents).SignerInfos[0];
            // This OID is the unsigned attribute that carries a signature time-stamp token.
            var attribute = info.UnsignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14");
            Assert.True(Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _));
            // The token's imprint covers the signer's signature value, not the document bytes.
            Assert.True(token.VerifySignatureForSignerInfo(info, out _, new X509Certificate2Collection(fx.Tsa.Certificate)));
        }

        [Fact]
        public void SignIntoAddedSignatureFieldUsesIt()
        {
            var field = Path.Combine(dir, "f.pdf");
            var signed = Path.Combine(dir, "fs.pdf");
            var app = Path.Combine(dir, "app.json");
            // {name} and {company} are placeholders; the value for company is supplied with -tv
            // below.
            File.WriteAllText(app, "{\"width\": \"100pt\", \"height\": \"30pt\", \"text\": [\"By {name}\", \"{company}\"]}");
            Run(Input(), "add-signature-field", "120pt", "40pt", "-p", "1", "-rm", "9pt", "-bm", "11pt", "-fn", "F", field);
            var list = Run(field, "list-signature-fields");
            Assert.Contains("Signature Field:", list);
            Assert.Contains("Page no      : 1", list);
            // The box is 120 by 40 points, matching the size arguments: 201 - 81 = 120 and 51 - 11
            // = 40.
            Assert.Contains("Bounding Box : [81pt 11pt 201pt 51pt]", list);

            Run(field, "sign-builtin", fx.P12, "secret", "-fn", "F", app, "-tv", "company=Nebula", signed);
            list = Run(signed, "list-signature-fields");
            // Signing fills the field, so it is no longer listed as an unsigned field.
            Assert.DoesNotContain("Signature Field:", list);
            Assert.Contains("Document Signature:", list);
            // The field's box is kept after signing, even though the appearance asks for 100 by 30
            // points.
            Assert.Contains("Bounding Box : [81pt 11pt 201pt 51pt]", list);
            Verify(Signatures(signed)[0].Signed, Signatures(signed)[0].Contents);
        }

        [Fact]
        public void SignIntoTheSamplesUnsignedField()
        {
            var output = Path.Combine(dir, "sig.pdf");
            // Sig is an unsigned field in the interactive sample, and signing uses it rather than
            // adding a new field.
            Run(Input(interactive: true), "sign-builtin", fx.P12, "secret", "-fn", "Sig", output);
            var list = Run(output, "list-signature-fields");
            Assert.Contains("Field name   : Sig", list);
            Assert.DoesNotContain("Signature Field:", list);
        }

        [Fact]
        public void ProcessSignaturesRemovesSignedOrAddsValidationInformation()
        {
            var signed = Path.Combine(dir, "s.pdf");
            var removed = Path.Combine(dir, "r.pdf");
            var ltv = Path.Combine(dir, "ltv.pdf");
            Run(Input(interactive: true), "sign-builtin", fx.P12, "secret", signed);

            Run(signed, "process-signatures", "-rs", "Signed", removed);
            var list = Run(removed, "list-signature-fields");
            Assert.DoesNotContain("Document Signature:", list);
            // The signature is removed but the field Sig itself stays.
            Assert.Contains("Field name   : Sig", list);

            var output = Run(signed, "process-signatures", "-avi", "All", ltv);
            // The test certificates carry no CRL or OCSP extensions, so no revocation data is
            // found, yet the command still exits 0.
            Assert.Contains("No revocation information", output);
            // Validation data is added as an incremental update that leaves the signed revision
            // intact.
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(ltv).Take((int)new FileInfo(signed).Length));
            Assert.Matches(@"/DSS \d+ 0 R", File.ReadAllText(ltv, Encoding.Latin1));
            // Two certificates are expected: the signer and the CA, both taken from the PKCS#12
            // file.
            Assert.Matches(@"/Certs \[\d+ 0 R \d+ 0 R\]", File.ReadAllText(ltv, Encoding.Latin1));
        }

        [Fact]
        public void WrongPasswordExits5AndMissingPasswordExits4()
        {
            var input = Input();
            Assert.Equal(5, Cli.Run(input, "sign-builtin", fx.P12, "wrong", Path.Combine(dir, "x.pdf")).Code);
            // With the password left out, the output path fills that slot and the arguments no
            // longer fit the command, which gives exit 4.
            Assert.Equal(4, Cli.Run(input, "sign-builtin", fx.P12, Path.Combine(dir, "x.pdf")).Code);
        }
    }
}
