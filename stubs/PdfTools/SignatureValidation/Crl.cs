// Replacement for the SDK's signature validation: reading certificate revocation lists.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfTools.SignatureValidation
{
    /// <summary>
    /// A certificate revocation list (RFC 5280), read far enough to check its signature and find
    /// the revoked serial numbers.
    /// </summary>
    sealed class Crl
    {
        internal X500DistinguishedName Issuer { get; private init; }
        internal List<(byte[] Serial, DateTimeOffset Date)> Revoked { get; } = new();
        byte[] tbs, signature;
        string algorithm;

        /// <summary>
        /// Null when the bytes are no CRL.
        /// </summary>
        internal static Crl Parse(byte[] der)
        {
            try
            {
                var outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
                var tbsBytes = outer.PeekEncodedValue().ToArray();
                var tbs = outer.ReadSequence();
                var algorithm = outer.ReadSequence().ReadObjectIdentifier();
                var signature = outer.ReadBitString(out _);
                if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
                    tbs.ReadInteger();
                tbs.ReadSequence();
                var crl = new Crl { Issuer = new X500DistinguishedName(tbs.ReadEncodedValue().Span), tbs = tbsBytes, signature = signature, algorithm = algorithm };
                ReadTime(tbs);
                if (tbs.HasData && !tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence) && tbs.PeekTag().TagClass == TagClass.Universal)
                    ReadTime(tbs);
                if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    for (var entries = tbs.ReadSequence(); entries.HasData;)
                    {
                        var entry = entries.ReadSequence();
                        crl.Revoked.Add((entry.ReadIntegerBytes().ToArray(), ReadTime(entry)));
                    }
                }
                return crl;
            }
            catch (AsnContentException)
            {
                return null;
            }
        }

        static DateTimeOffset ReadTime(AsnReader reader) =>
            reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime) ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();

        internal bool IsSignedBy(X509Certificate2 issuer)
        {
            var hash = algorithm switch
            {
                "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
                "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
                "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
                "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
                _ => default,
            };
            if (hash == default)
                return false;
            using var rsa = issuer.GetRSAPublicKey();
            if (rsa != null)
                return algorithm.StartsWith("1.2.840.113549") && rsa.VerifyData(tbs, signature, hash, RSASignaturePadding.Pkcs1);
            using var ecdsa = issuer.GetECDsaPublicKey();
            return ecdsa != null && ecdsa.VerifyData(tbs, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
