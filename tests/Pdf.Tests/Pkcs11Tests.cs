using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Xunit;

namespace Pdf.Tests
{
    /// <summary>
    /// A SoftHSM token in a temporary folder: an RSA key generated on the token (sensitive, never
    /// extractable) with its certificate "Cert 1", and the issuing CA's certificate "Test CA"; beside
    /// it signer.p12 (password "secret"), a key and certificate of the same CA without the CA's.
    /// </summary>
    public class SoftHsmToken
    {
        /// <summary>
        /// Native path of the SoftHSM module, passed to the CLI in every test and loaded directly
        /// by With.
        /// </summary>
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public readonly string Dir = Cli.TempDir();
        public X509Certificate2 Certificate;

        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        public SoftHsmToken()
        {
            // SoftHSM reads SOFTHSM2_CONF from the native environment at C_Initialize;
            // Environment.SetEnvironmentVariable doesn't reach it.
            var conf = Path.Combine(Dir, "softhsm2.conf");
            // The token directory is created before SoftHSM is first loaded, since the config
            // written next points it there.
            Directory.CreateDirectory(Path.Combine(Dir, "tokens"));
            File.WriteAllText(conf, $"directories.tokendir = {Dir}/tokens\n");
            // The 1 overwrites any SOFTHSM2_CONF already in the process environment, so the module
            // can't pick up another token directory.
            setenv("SOFTHSM2_CONF", conf, 1);

            // init: true makes With take a blank slot and initialize it before the session opens.
            With((session, f, m) =>
            {
                // Both halves share CKA_ID 1, the id the "Cert 1" certificate object gets below.
                // The private key is created sensitive and non-extractable, so it never exists off
                // the token.
                session.GenerateKeyPair(m.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                    new List<IObjectAttribute> { f.Create(CKA.CKA_TOKEN, true), f.Create(CKA.CKA_ID, new byte[] { 1 }),
                        f.Create(CKA.CKA_VERIFY, true), f.Create(CKA.CKA_MODULUS_BITS, 2048ul), f.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }) },
                    new List<IObjectAttribute> { f.Create(CKA.CKA_TOKEN, true), f.Create(CKA.CKA_PRIVATE, true), f.Create(CKA.CKA_ID, new byte[] { 1 }),
                        f.Create(CKA.CKA_SIGN, true), f.Create(CKA.CKA_SENSITIVE, true), f.Create(CKA.CKA_EXTRACTABLE, false) },
                    out var publicKey, out _);
                // Only the public modulus and exponent are read back. The certificate request
                // needs just the public key, because the CA's software key signs it.
                var values = session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                using var rsa = RSA.Create(new RSAParameters { Modulus = values[0].GetValueAsByteArray(), Exponent = values[1].GetValueAsByteArray() });

                using var caKey = RSA.Create(2048);
                var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // CA flag set and path length unconstrained, so chain building accepts it as the
                // issuer of both leaf certificates.
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                // Back-dated a day so the CA is already valid when the tests sign.
                var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                var request = new CertificateRequest("CN=Cert 1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
                // The leaves reuse the CA's validity window exactly. CertificateRequest.Create
                // throws for a window outside the issuer's. Serials 7,1 and 7,2 keep the two
                // leaves distinct under the same issuer.
                Certificate = request.Create(ca, ca.NotBefore, ca.NotAfter, new byte[] { 7, 1 });
                // Used by the chain test as the trust anchor.
                File.WriteAllText(Path.Combine(Dir, "ca.pem"), ca.ExportCertificatePem());
                using var signerKey = RSA.Create(2048);
                var signer = new CertificateRequest("CN=Signer", signerKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .Create(ca, ca.NotBefore, ca.NotAfter, new byte[] { 7, 2 });
                // The PKCS#12 carries only the signer's certificate and key. The chain test relies
                // on the CA certificate being absent here.
                File.WriteAllBytes(Path.Combine(Dir, "signer.p12"), signer.CopyWithPrivateKey(signerKey).Export(X509ContentType.Pkcs12, "secret"));

                // Certificates are found by label ("Cert 1" is the name the tests pass). The CA
                // gets id 2 and has no key on the token.
                foreach (var (label, id, cert) in new[] { ("Test CA", (byte)2, ca), ("Cert 1", (byte)1, Certificate) })
                    session.CreateObject(new List<IObjectAttribute> { f.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        f.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), f.Create(CKA.CKA_TOKEN, true), f.Create(CKA.CKA_LABEL, label),
                        f.Create(CKA.CKA_ID, new[] { id }), f.Create(CKA.CKA_SUBJECT, cert.SubjectName.RawData), f.Create(CKA.CKA_VALUE, cert.RawData) });
            }, init: true);
        }

        /// <summary>
        /// Runs the action in a user session on the token, through Pkcs11Interop directly.
        /// </summary>
        public void With(Action<ISession, IObjectAttributeFactory, IMechanismFactory> action, bool init = false)
        {
            RuntimeHelpers.RunClassConstructor(typeof(PdfTools.Crypto.Providers.Pkcs11.Module).TypeHandle); // its libdl resolver
            var factories = new Pkcs11InteropFactories();
            // Disposing the library finalizes the module, so each With call loads and finalizes it
            // on its own.
            using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Module, AppType.MultiThreaded);
            // With init, take a slot whose token is still uninitialized; otherwise the initialized
            // one. First throws if none matches.
            var slot = library.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().TokenFlags.TokenInitialized != init);
            if (init)
            {
                // SO PIN 5678 and user PIN 1234. The tests pass 1234 to the CLI, and 9999 as the
                // wrong PIN.
                slot.InitToken("5678", "Test");
                using var so = slot.OpenSession(SessionType.ReadWrite);
                so.Login(CKU.CKU_SO, "5678");
                so.InitPin("1234");
            }
            // The SO session closed with the block above. Login state is shared by all of an
            // application's sessions, so a user login alongside it would be refused.
            using var session = slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_USER, "1234");
            action(session, factories.ObjectAttributeFactory, factories.MechanismFactory);
        }
    }

    public class Pkcs11Tests : IClassFixture<SoftHsmToken>, IClassFixture<SignFixture>
    {
        const string Module = SoftHsmToken.Module;
        readonly SoftHsmToken token;
        readonly SignFixture sign;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and can reuse
        /// "out.pdf".
        /// </summary>
        readonly string dir = Cli.TempDir();

        public Pkcs11Tests(SoftHsmToken token, SignFixture sign)
        {
            this.token = token;
            this.sign = sign;
        }

        string Input(string name = "a.pdf") => Samples.Pdf(Path.Combine(dir, name));

        /// <summary>
        /// Checks the file's last signature over its byte ranges (a time-stamp token's message
        /// imprint, or a detached CMS signature) and returns its signer's certificate.
        /// </summary>
        static X509Certificate2 LastSigner(string pdf)
        {
            var bytes = File.ReadAllBytes(pdf);
            var text = Encoding.Latin1.GetString(bytes);
            // The last /ByteRange is taken as the newest signature, since later signatures are
            // appended after earlier ones.
            var range = Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Last().Groups;
            int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(range[i].Value)).ToArray();
            // The second range must run to the end of the file, so the signature covers everything
            // except its own contents.
            Assert.Equal(bytes.Length, r[2] + r[3]);
            // With r = [0, 1000, 19000, 500], the hex string runs from 1001 for 17998 characters,
            // between the '<' at 1000 and the '>' at 18999.
            var contents = Convert.FromHexString(text.Substring(r[1] + 1, r[2] - r[1] - 2));
            // The contents are zero-padded. The outer TLV length, tag and length octets included,
            // trims the padding off.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out int length);
            var signed = bytes[r[0]..r[1]].Concat(bytes[r[2]..]).ToArray();
            // A document time stamp holds a bare RFC 3161 token. An ordinary signature fails this
            // decode and falls through to the detached CMS check.
            if (Rfc3161TimestampToken.TryDecode(contents[..length], out var stamp, out _))
            {
                Assert.True(stamp.VerifySignatureForData(signed, out var tsa));
                return tsa;
            }
            var cms = new SignedCms(new ContentInfo(signed), true);
            cms.Decode(contents[..length]);
            // Verifies the signature only and builds no chain.
            cms.CheckSignature(true);
            // The CA certificate has to be embedded alongside the signer's.
            Assert.Contains(cms.Certificates.Cast<X509Certificate2>(), c => c.Subject == "CN=Test CA");
            return cms.SignerInfos[0].Certificate;
        }

        [Fact]
        public void SignPkcs11SignsWithTheTokensKeyAndCertificate()
        {
            var output = Path.Combine(dir, "out.pdf");
            var (code, _, err) = Cli.Run(Input(), "sign-pkcs11", Module, "", "1234", "Cert 1", output);
            Assert.True(code == 0, err);
            Assert.Equal(token.Certificate, LastSigner(output));
        }

        [Fact]
        public void CertifyPkcs11SetsThePermissions()
        {
            var output = Path.Combine(dir, "out.pdf");
            var (code, _, err) = Cli.Run(Input(), "certify-pkcs11", Module, "", "1234", "Cert 1", "-pm", "Annotate", output);
            Assert.True(code == 0, err);
            Assert.Equal(token.Certificate, LastSigner(output));
            Assert.Matches(@"/DocMDP", File.ReadAllText(output, Encoding.Latin1));
        }

        [Fact]
        public void TimestampPkcs11StampsFromTheSessionsAuthority()
        {
            var output = Path.Combine(dir, "out.pdf");
            var (code, _, err) = Cli.Run(Input(), "timestamp-pkcs11", Module, "", "1234", sign.Tsa.Url.ToString(), output);
            Assert.True(code == 0, err);
            Assert.Equal(sign.Tsa.Certificate, LastSigner(output));
        }

        [Fact]
        public void FullParallelizationSignsEveryInput()
        {
            var inputs = Enumerable.Range(1, 4).Select(i => Input($"in{i}.pdf"));
            // With several inputs, the output name gets the input's index: out1.pdf to out4.pdf.
            var (code, _, err) = Cli.Run(inputs.Concat(new[] { "sign-pkcs11", Module, "", "1234", "-fp", "Cert 1", Path.Combine(dir, "out.pdf") }).ToArray());
            Assert.True(code == 0, err);
            for (int i = 1; i <= 4; i++)
                Assert.Equal(token.Certificate, LastSigner(Path.Combine(dir, $"out{i}.pdf")));
        }

        [Fact]
        public void ProcessSignaturesWithPkcs11AddsValidationInformation()
        {
            var signed = Path.Combine(dir, "s.pdf");
            Assert.Equal(0, Cli.Run(Input(), "sign-pkcs11", Module, "", "1234", "Cert 1", signed).Code);
            var output = Path.Combine(dir, "out.pdf");
            var (code, _, err) = Cli.Run(signed, "process-signatures", "-pkcs11", Module, "", "1234", "-avi", "Latest", output);
            Assert.True(code == 0, err);
            // Validation information is appended, so the signed file must remain a byte-for-byte
            // prefix of the output.
            Assert.Equal(File.ReadAllBytes(signed), File.ReadAllBytes(output)[..(int)new FileInfo(signed).Length]);
            Assert.Contains("/DSS", File.ReadAllText(output, Encoding.Latin1));

            // The signature of a PKCS#12 without the CA: the token's CA certificate completes its chain.
            Assert.Equal(0, Cli.Run(Input(), "sign-builtin", Path.Combine(token.Dir, "signer.p12"), "secret", signed).Code);
            Assert.Equal(0, Cli.Run(signed, "process-signatures", "-pkcs11", Module, "", "1234", "-avi", "All", output).Code);
            (code, var text, _) = Cli.Run(output, "validate-signatures", "-cs", "EmbedInDocument", "-tc", Path.Combine(token.Dir, "ca.pem"));
            // signer.p12 lacks the CA, so the chain is complete only if the CA certificate was
            // taken from the token.
            Assert.Contains("Chain     : complete chain", text);
        }

        [Fact]
        public void WrongPinAndUnknownNameEndWithTheirCodes()
        {
            var (code, _, err) = Cli.Run(Input(), "sign-pkcs11", Module, "", "9999", "Cert 1", Path.Combine(dir, "out.pdf"));
            Assert.Equal(5, code);
            Assert.Contains("password", err);
            (code, _, err) = Cli.Run(Input(), "sign-pkcs11", Module, "", "1234", "Cert 2", Path.Combine(dir, "out.pdf"));
            Assert.Equal(6, code);
            Assert.Contains("no certificate named \"Cert 2\"", err);
            (code, _, err) = Cli.Run(Input(), "sign-pkcs11", "/etc/hostname", "", "1234", "Cert 1", Path.Combine(dir, "out.pdf"));
            Assert.Equal(6, code);
            Assert.Contains("could not be loaded", err);
        }

        [Fact]
        public void PrivateKeyNeverLeavesTheToken()
        {
            var output = Path.Combine(dir, "out.pdf");
            Assert.Equal(0, Cli.Run(Input(), "sign-pkcs11", Module, "", "1234", "Cert 1", output).Code);
            Assert.Equal(token.Certificate, LastSigner(output));

            token.With((session, f, _) =>
            {
                // Single holds because the fixture's CA and signer keys stay in software; only one
                // private key is on the token.
                var key = session.FindAllObjects(new List<IObjectAttribute> { f.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) }).Single();
                // CKA_NEVER_EXTRACTABLE true shows the key was never extractable in its lifetime,
                // not just now.
                var a = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_EXTRACTABLE, CKA.CKA_NEVER_EXTRACTABLE, CKA.CKA_SENSITIVE });
                Assert.False(a[0].GetValueAsBool());
                Assert.True(a[1].GetValueAsBool());
                Assert.True(a[2].GetValueAsBool());
            });
        }
    }
}
