// Replacement for the SDK's PKCS#11 keys: RSA and ECDSA keys that sign on the token.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace PdfTools.Crypto.Providers.Pkcs11
{
    /// <summary>
    /// An RSA private key on the token: SignHash calls C_Sign (CKM_RSA_PKCS over the DigestInfo),
    /// the public half comes from the certificate, and the private half can't be exported.
    /// </summary>
    internal sealed class TokenRsa : RSA
    {
        private readonly Session session;
        private readonly IObjectHandle key;
        private readonly RSA publicKey;

        internal TokenRsa(Session session, IObjectHandle key, X509Certificate2 certificate)
        {
            this.session = session;
            this.key = key;
            publicKey = certificate.GetRSAPublicKey();
            KeySizeValue = publicKey.KeySize;
            LegalKeySizesValue = new[] { new KeySizes(KeySizeValue, KeySizeValue, 0) };
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (padding != RSASignaturePadding.Pkcs1)
                throw new CryptographicException("The token signs with PKCS#1 v1.5 padding only.");
            var digestInfo = new AsnWriter(AsnEncodingRules.DER);
            using (digestInfo.PushSequence())
            {
                using (digestInfo.PushSequence())
                {
                    digestInfo.WriteObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm.Name));
                    digestInfo.WriteNull();
                }
                digestInfo.WriteOctetString(hash);
            }
            return session.Sign(key, CKM.CKM_RSA_PKCS, digestInfo.Encode());
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            => publicKey.VerifyHash(hash, signature, hashAlgorithm, padding);

        public override RSAParameters ExportParameters(bool includePrivateParameters)
            => includePrivateParameters ? throw new CryptographicException("The private key stays on the token.")
                : publicKey.ExportParameters(false);

        public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
    }

    /// <summary>
    /// An EC private key on the token: SignHash calls C_Sign with CKM_ECDSA, which gives r|s as
    /// .NET expects.
    /// </summary>
    internal sealed class TokenECDsa : ECDsa
    {
        private readonly Session session;
        private readonly IObjectHandle key;
        private readonly ECDsa publicKey;

        internal TokenECDsa(Session session, IObjectHandle key, X509Certificate2 certificate)
        {
            this.session = session;
            this.key = key;
            publicKey = certificate.GetECDsaPublicKey();
            KeySizeValue = publicKey.KeySize;
            LegalKeySizesValue = new[] { new KeySizes(KeySizeValue, KeySizeValue, 0) };
        }

        public override byte[] SignHash(byte[] hash) => session.Sign(key, CKM.CKM_ECDSA, hash);

        public override bool VerifyHash(byte[] hash, byte[] signature) => publicKey.VerifyHash(hash, signature);

        public override ECParameters ExportParameters(bool includePrivateParameters)
            => includePrivateParameters ? throw new CryptographicException("The private key stays on the token.")
                : publicKey.ExportParameters(false);
    }
}
