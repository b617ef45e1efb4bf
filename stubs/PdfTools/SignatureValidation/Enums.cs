// Replacement for the SDK's signature validation: selectors, time and data sources, and indications.
namespace PdfTools.SignatureValidation
{
    public enum SignatureSelector
    {
        /// <summary>Every signature of the document.</summary>
        All,
        /// <summary>Only the signature of the latest signed revision.</summary>
        Latest,
    }

    /// <summary>
    /// Where the time that certificates are checked against comes from; without any, it is now.
    /// </summary>
    [Flags]
    public enum TimeSource
    {
        /// <summary>The time of validation.</summary>
        CurrentTime = 0,
        /// <summary>The date of a valid time-stamp of the signature, which proves it existed then.</summary>
        ProofOfExistence = 1,
        /// <summary>A time-stamp whose certificate has expired since is checked at its own date.</summary>
        ExpiredTimeStamp = 2,
        /// <summary>The signing time that the signer claims.</summary>
        SignatureTime = 4,
    }

    [Flags]
    public enum DataSource
    {
        EmbedInSignature = 1,
        EmbedInDocument = 2,
        Download = 4,
        System = 8,
        CustomTrustList = 16,
    }

    public enum RevocationCheckPolicy
    {
        /// <summary>Revocation information must be at hand for every certificate.</summary>
        Required,
        /// <summary>Required for the certificates that name where to find it.</summary>
        Supported,
        /// <summary>Checked when at hand.</summary>
        Optional,
        NoCheck,
    }

    public enum Indication
    {
        Valid,
        Invalid,
        Indeterminate,
    }

    /// <summary>
    /// Sub-indications as ETSI EN 319 102-1 names them.
    /// </summary>
    public enum SubIndication
    {
        None,
        FormatFailure,
        HashFailure,
        SigCryptoFailure,
        Revoked,
        NotYetValid,
        OutOfBoundsNoPoe,
        NoSignerCertificateFound,
        NoCertificateChainFound,
        TryLater,
    }
}
