// Replacement for the SDK's PKCS#11 sessions: logging in, and the token's certificates and signing keys.
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace PdfTools.Crypto.Providers.Pkcs11
{
    /// <summary>
    /// A logged-in session on a token: signing keys and certificates come from the token, and the
    /// keys sign there (they never leave it).
    /// </summary>
    public sealed class Session : Provider
    {
        private readonly Module module;
        private readonly ISlot slot;
        private readonly ISession session;

        internal Session(Module module, ISlot slot, string password)
        {
            this.module = module;
            this.slot = slot;
            session = slot.OpenSession(SessionType.ReadOnly);
            try
            {
                session.Login(CKU.CKU_USER, password ?? "");
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
            {
            }
            catch (Pkcs11Exception e) when (e.RV is CKR.CKR_PIN_INCORRECT or CKR.CKR_PIN_LEN_RANGE
                or CKR.CKR_PIN_INVALID or CKR.CKR_PIN_LOCKED or CKR.CKR_ARGUMENTS_BAD)
            {
                session.Dispose();
                throw new Pdf.PasswordException(e.RV == CKR.CKR_PIN_LOCKED
                    ? "The PKCS#11 token is locked (too many wrong passwords)."
                    : "The password for the PKCS#11 token is wrong.", e);
            }
        }

        /// <summary>
        /// A signature with the certificate labelled <paramref name="name"/> (CKA_LABEL) and the
        /// private key that has the same CKA_ID.
        /// </summary>
        public SignatureConfiguration CreateSignatureFromName(string name)
        {
            var certificates = Certificates;
            var (handle, _, certificate) = certificates.FirstOrDefault(c => c.Label == name);
            if (certificate == null)
                throw new ProcessingException($"There is no certificate named \"{name}\" on the token. Certificates on the token: "
                    + string.Join(", ", certificates.Select(c => "\"" + c.Label + "\"")) + ".");

            var id = Attribute(handle, CKA.CKA_ID).GetValueAsByteArray();
            var f = module.Factories.ObjectAttributeFactory;
            var key = Find(f.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), f.Create(CKA.CKA_ID, id)).FirstOrDefault()
                ?? throw new ProcessingException($"There is no private key for the certificate \"{name}\" on the token (no key with its CKA_ID).");

            var keyType = (CKK)Attribute(key, CKA.CKA_KEY_TYPE).GetValueAsUlong();
            var privateKey = keyType switch
            {
                CKK.CKK_RSA => (System.Security.Cryptography.AsymmetricAlgorithm)new TokenRsa(this, key, certificate),
                CKK.CKK_EC => new TokenECDsa(this, key, certificate),
                _ => throw new ProcessingException($"The key of certificate \"{name}\" is of type {keyType}; only RSA and EC keys can sign."),
            };

            // The chain up from the signing certificate, as far as the token holds it.
            var issuers = new List<X509Certificate2>();
            for (var current = certificate; !current.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData);)
            {
                current = certificates.Select(c => c.Certificate).FirstOrDefault(c => !issuers.Contains(c) && c != certificate
                    && c.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData));
                if (current == null)
                    break;
                issuers.Add(current);
            }

            return new SignatureConfiguration
            {
                Certificate = certificate,
                Issuers = issuers,
                PrivateKey = privateKey,
                Provider = this,
            };
        }

        /// <summary>
        /// A document time-stamp from <see cref="Provider.TimestampUrl"/>.
        /// </summary>
        public TimestampConfiguration CreateTimestamp()
        {
            return new TimestampConfiguration { Provider = this };
        }

        /// <summary>
        /// The X.509 certificates on the token.
        /// </summary>
        private List<(IObjectHandle Handle, string Label, X509Certificate2 Certificate)> Certificates =>
            Find(module.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    module.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509))
                .Select(h => (h, Attribute(h, CKA.CKA_LABEL).GetValueAsString(),
                    X509CertificateLoader.LoadCertificate(Attribute(h, CKA.CKA_VALUE).GetValueAsByteArray())))
                .ToList();

        internal override IEnumerable<X509Certificate2> HeldCertificates => Certificates.Select(c => c.Certificate);

        /// <summary>
        /// Signs on the token. With full parallelization each call has its own session (the login
        /// holds for all sessions of the application); otherwise calls take turns on this one.
        /// </summary>
        internal byte[] Sign(IObjectHandle key, CKM mechanism, byte[] data)
        {
            var m = module.Factories.MechanismFactory.Create(mechanism);
            if (module.EnableFullParallelization)
            {
                using var own = slot.OpenSession(SessionType.ReadOnly);
                return own.Sign(m, key, data);
            }
            lock (session)
                return session.Sign(m, key, data);
        }

        private IObjectAttribute Attribute(IObjectHandle handle, CKA type)
        {
            lock (session)
                return session.GetAttributeValue(handle, new List<CKA> { type })[0];
        }

        private List<IObjectHandle> Find(params IObjectAttribute[] template)
        {
            lock (session)
                return session.FindAllObjects(template.ToList());
        }

        public override void Dispose()
        {
            try
            {
                session.Logout();
            }
            catch (Pkcs11Exception)
            {
            }
            session.Dispose();
        }
    }

    /// <summary>
    /// A signature made with a key on the token; <see cref="Session.CreateSignatureFromName"/>
    /// sets its certificate, issuers and key.
    /// </summary>
    public class SignatureConfiguration : Sign.SignatureConfiguration
    {
        internal SignatureConfiguration()
        {
        }
    }

    /// <summary>
    /// A document time-stamp requested from the session's time-stamp authority.
    /// </summary>
    public class TimestampConfiguration : Sign.TimestampConfiguration
    {
        internal TimestampConfiguration()
        {
        }
    }
}
