using System;
using System.Collections.Generic;
using System.IO;
using PdfTools.Pdf;
using PdfTools.PdfA.Conversion;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    /// <summary>
    /// Describes a file to be embedded.
    /// </summary>
    class EmbeddedFile
    {
        /// <summary>
        /// Gets or sets the file path of the embedded file.
        /// </summary>
        public string FilePath { get; set; } = "";

        /// <summary>
        /// Gets or sets a value indicating whether the file path is a URI.
        /// </summary>
        public bool IsUri { get; set; }

        /// <summary>
        /// Null means no association was given. Negative means none, 0 means the document level,
        /// and a positive value is a page number.
        /// </summary>
        public int? Associate { get; set; }

        public AFRelationship? Relationship { get; set; }

        public string? MimeType { get; set; }

        public string Name { get; set; } = "";

        public string Description { get; set; } = "";

        /// <summary>
        /// Gets or sets the modification date of the file.
        /// </summary>
        public DateTimeOffset? ModificationDate { get; set; }
    }

    /// <summary>
    /// Class that handles embedded file operations.
    /// </summary>
    class EmbeddedFileHandler
    {
        public void AddFile(string filePath, string? efpOptions = null)
        {
            var embeddedFile = new EmbeddedFile
            {
                FilePath = filePath,
                IsUri = IsUri(filePath)
            };

            // Options are parsed before the name and date are set, so -efp cannot override the
            // name derived from the path.
            ParseOptions(embeddedFile, efpOptions);

            if (embeddedFile.IsUri)
            {
                // For a URL the name is taken from the last path segment, and no modification date
                // is known.
                embeddedFile.Name = Path.GetFileName(filePath);
            }
            else
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                {
                    throw new FileNotFoundException($"File not found: {filePath}");
                }
                embeddedFile.ModificationDate = new DateTimeOffset(fileInfo.LastWriteTime);
                embeddedFile.Name = fileInfo.Name;
            }

            // The MIME type is resolved after option parsing, so an explicit mime value is checked
            // together with the file extension.
            embeddedFile.MimeType = MimeUtility.ValidateMimeType(embeddedFile.MimeType, Path.GetExtension(filePath));

            _filesToEmbed.Add(embeddedFile);
        }

        private static bool IsUri(string path)
        {
            return path.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase);
        }

        private void ParseOptions(EmbeddedFile embeddedFile, string? options)
        {
            // Null, empty or whitespace options leave every property at its default.
            if (string.IsNullOrWhiteSpace(options)) return;

            foreach (var opt in options.Split(';'))
            {
                // Splitting only at the first '=' keeps any further '=' in the value, e.g.
                // "desc=a=b" gives the value "a=b".
                var parts = opt.Split('=', 2);
                if (parts.Length != 2)
                {
                    throw new ArgumentException($"Invalid option '{opt}' in -efp. Expected format: key=value.");
                }
                var key = parts[0].Trim().ToLower();
                var value = parts[1].Trim();
                switch (key)
                {
                    case "assoc":
                        // A non-numeric assoc or an unknown rel value is silently treated as unset
                        // rather than rejected.
                        embeddedFile.Associate = int.TryParse(value, out var assoc) ? assoc : null;
                        break;
                    case "rel":
                        embeddedFile.Relationship = Enum.TryParse<AFRelationship>(value, ignoreCase: true, out var rel)
                            ? rel
                            : null;
                        break;
                    case "mime":
                        embeddedFile.MimeType = value; // Already validated in AddFile
                        break;
                    case "desc":
                        embeddedFile.Description = value;
                        break;
                    default:
                        throw new ArgumentException($"Unknown key '{key}' in -efp.");
                }
            }
        }

        /// <summary>
        /// Adapt associate for to be valid and sorts the list of associated files by associate value.
        /// </summary>
        public void PrepareEmbeddedFiles(int complianceLevel, int pageCount)
        {
            foreach (var file in _filesToEmbed)
            {
                // Only PDF/A-3 is corrected. A null association compares as false here and
                // therefore stays null.
                if (complianceLevel == 3 && (file.Associate < 0 || file.Associate > pageCount))
                {
                    file.Associate = 0; // Default to 0 (document-level) if invalid for PDF/A-3
                }
            }

            // Unset associations sort last. The list is sorted in place and is shared by all
            // documents in the parallel loop.
            _filesToEmbed.Sort((a, b) => (a.Associate ?? int.MaxValue).CompareTo(b.Associate ?? int.MaxValue));
        }

        /// <summary>
        /// Embeds the given files into the provided Converter.
        /// </summary>
        public void EmbedFiles(Converter converter, EmbeddedFileManager manager)
        {
            foreach (var file in _filesToEmbed)
            {
                manager.EmbedFile(converter, file);
            }
        }

        private readonly List<EmbeddedFile> _filesToEmbed = new();
    }
}
