namespace PdfTools.Shell
{
    /// <summary>
    /// Exit codes of the tool, as listed in the help text.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        InputError = 2,
        ArgsError = 4,
        PasswordError = 5,
        ProcessingError = 6,
        LicenseError = 10,
    }
}
