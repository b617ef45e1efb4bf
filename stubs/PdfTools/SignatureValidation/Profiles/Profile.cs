// Replacement for the SDK's signature validation profiles: validation options and trust constraints.
namespace PdfTools.SignatureValidation.Profiles
{
    /// <summary>
    /// What a validation takes into account and which certificates it trusts.
    /// </summary>
    public abstract class Profile
    {
        public ValidationOptions ValidationOptions { get; } = new();
        public TrustConstraints SigningCertTrustConstraints { get; } = new();
        public TrustConstraints TimeStampTrustConstraints { get; } = new();
        /// <summary>Certificates the user names; null for none.</summary>
        public CustomTrustList CustomTrustList { get; set; }
    }

    /// <summary>
    /// Trusts the custom trust list only and checks revocation where the information is at hand.
    /// </summary>
    public class Default : Profile
    {
    }

    public class ValidationOptions
    {
        public TimeSource TimeSource { get; set; } = TimeSource.ProofOfExistence | TimeSource.ExpiredTimeStamp;
        public DataSource CertificateSources { get; set; } =
            DataSource.EmbedInSignature | DataSource.EmbedInDocument | DataSource.Download | DataSource.System | DataSource.CustomTrustList;
        public DataSource RevocationInformationSources { get; set; } =
            DataSource.EmbedInSignature | DataSource.EmbedInDocument | DataSource.Download;
    }

    public class TrustConstraints
    {
        /// <summary>A chain is trusted when it ends in a certificate from one of these sources.</summary>
        public DataSource TrustSources { get; set; } = DataSource.CustomTrustList;
        public RevocationCheckPolicy RevocationCheckPolicy { get; set; } = RevocationCheckPolicy.Optional;
    }
}
