// Replacement for the SDK's errors: a missing or wrong password.
namespace PdfTools.Pdf
{
    /// <summary>
    /// A password is missing or wrong for an encrypted document or key store.
    /// </summary>
    public class PasswordException : Exception
    {
        public PasswordException(string message, Exception inner = null) : base(message, inner) { }
    }
}
