using System;
using System.Text.RegularExpressions;

namespace PdfTools.Shell
{
    /// <summary>
    /// MIME types of files to embed.
    /// </summary>
    static class MimeUtility
    {
        /// <summary>
        /// Returns the given MIME type, which must read type/subtype; without one, the type that the
        /// file extension (e.g. ".xml") gives, or application/octet-stream.
        /// </summary>
        public static string ValidateMimeType(string? mimeType, string? extension)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                return MimeTypes.GetMimeType("file" + extension);
            }
            if (!Regex.IsMatch(mimeType, @"^[\w.+-]+/[\w.+-]+$"))
            {
                throw new ArgumentException($"Invalid MIME type '{mimeType}'. Expected format: type/subtype.");
            }
            return mimeType;
        }
    }
}
