// Replacement for the SDK's signing options: signature removal, validation information and certification permissions.
namespace PdfTools.Sign
{
    /// <summary>
    /// Output options of the signer: besides encryption and document information, which
    /// signatures to remove and which validation information to add.
    /// </summary>
    public class OutputOptions : Pdf.OutputOptions
    {
        public SignatureRemoval RemoveSignatures { get; set; } = SignatureRemoval.None;
        public AddValidationInformation AddValidationInformation { get; set; } = AddValidationInformation.None;
    }

    public enum SignatureRemoval
    {
        /// <summary>Keep every signature field.</summary>
        None,
        /// <summary>Remove the signed signature fields, keep the unsigned ones.</summary>
        Signed,
        /// <summary>Remove every signature field, signed or not.</summary>
        All,
    }

    public enum AddValidationInformation
    {
        None,
        /// <summary>For the latest signature only.</summary>
        Latest,
        /// <summary>For every signature.</summary>
        All,
    }

    /// <summary>
    /// The changes a certification (DocMDP) signature allows, valued as the /P entry of its
    /// transform parameters.
    /// </summary>
    public enum MdpPermissions
    {
        NoChanges = 1,
        FormFilling = 2,
        Annotate = 3,
    }

    public class MdpPermissionOptions
    {
        public MdpPermissionOptions(MdpPermissions permissions)
        {
            Permissions = permissions;
        }

        public MdpPermissions Permissions { get; set; }
    }

    /// <summary>
    /// An empty signature field to add: its appearance gives the box, page and margins.
    /// </summary>
    public class SignatureFieldOptions
    {
        public SignatureFieldOptions(Appearance appearance)
        {
            Appearance = appearance;
        }

        public Appearance Appearance { get; }

        /// <summary>
        /// Null means a unique name is made.
        /// </summary>
        public string FieldName { get; set; }
    }

    public class WarningEventArgs : EventArgs
    {
        internal WarningEventArgs(string message, string context)
        {
            Message = message;
            Context = context;
        }

        public string Message { get; }

        /// <summary>
        /// What the warning is about, e.g. the signature field.
        /// </summary>
        public string Context { get; }
    }
}
