// Replacement for the SDK's PDF output options: encryption, permissions and document information.
namespace PdfTools.Pdf
{
    /// <summary>
    /// Settings applied to every PDF that the SDK writes: encryption and document information.
    /// </summary>
    public class OutputOptions
    {
        public Encryption Encryption { get; set; }
        public MetadataSettings MetadataSettings { get; set; }
    }

    public class Encryption
    {
        public Encryption(string userPassword, string ownerPassword, Permission permissions)
        {
            UserPassword = userPassword;
            OwnerPassword = ownerPassword;
            Permissions = permissions;
        }

        public string UserPassword { get; set; }
        public string OwnerPassword { get; set; }
        public Permission Permissions { get; set; }
    }

    /// <summary>
    /// Permission flags, valued as the PDF permission bits.
    /// </summary>
    [Flags]
    public enum Permission
    {
        None = 0,
        Print = 4,
        Modify = 8,
        Copy = 16,
        Annotate = 32,
        FillForms = 256,
        SupportDisabilities = 512,
        Assemble = 1024,
        DigitalPrint = 2048,
        All = Print | Modify | Copy | Annotate | FillForms | SupportDisabilities | Assemble | DigitalPrint,
    }

    /// <summary>
    /// Document information to set; null members keep the input's values.
    /// </summary>
    public class MetadataSettings
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Subject { get; set; }
        public string Keywords { get; set; }
        public string Creator { get; set; }
        public string Producer { get; set; }
        public DateTimeOffset? CreationDate { get; set; }
        public DateTimeOffset? ModificationDate { get; set; }
    }
}
