// Plain stand-in for the SDK's PDF/A validator: it checks the handful of rules in Rules.cs on the
// PDF object model and reports each broken one through the Error event. It is no full validator.
using PdfTools.Pdf;

namespace PdfTools.PdfA.Validation
{
    public class ValidationOptions
    {
        public Conformance Conformance { get; set; }
    }

    public class ValidationResult
    {
        internal ValidationResult(Conformance conformance, bool isConforming)
        {
            Conformance = conformance;
            IsConforming = isConforming;
        }

        public Conformance Conformance { get; }
        public bool IsConforming { get; }
    }

    public class AnalysisOptions
    {
        /// <summary>
        /// The PDF/A conformance that a conversion would aim at.
        /// </summary>
        public Conformance Conformance { get; set; }

        /// <summary>
        /// Adds the checks that only the strict reading of the standard asks for, so that edge cases
        /// recommend a conversion.
        /// </summary>
        public bool StrictMode { get; set; } = true;
    }

    public class AnalysisResult
    {
        internal AnalysisResult(Conformance conformance, bool isConforming)
        {
            Conformance = conformance;
            IsConforming = isConforming;
        }

        public Conformance Conformance { get; }
        public bool IsConforming { get; }

        /// <summary>
        /// A conversion is recommended whenever a checked rule is broken; the converter then mends
        /// what it can and reports the rest as errors.
        /// </summary>
        public bool IsConversionRecommended => !IsConforming;
    }

    public enum ErrorCategory
    {
        Format,
        Encryption,
        Metadata,
        OutputIntent,
        Font,
        Unicode,
        Action,
        Transparency,
        EmbeddedFile,
        Structure,
    }

    public class ValidatorErrorEventArgs : EventArgs
    {
        internal ValidatorErrorEventArgs(Finding finding)
        {
            Message = finding.Message;
            Category = finding.Category;
            Context = finding.Context;
            PageNo = finding.PageNo;
            ObjectNo = finding.ObjectNo;
        }

        /// <summary>
        /// The embedded part of the file the error is in; null for the document itself.
        /// </summary>
        public string DataPart { get; }
        public string Message { get; }
        public ErrorCategory Category { get; }
        public string Context { get; }
        public int PageNo { get; }
        public int ObjectNo { get; }
    }

    public class Validator
    {
        public event EventHandler<ValidatorErrorEventArgs> Error;

        public ValidationResult Validate(Document document, ValidationOptions options)
        {
            return new ValidationResult(options.Conformance, Report(document, options.Conformance, false));
        }

        public AnalysisResult Analyze(Document document, AnalysisOptions options)
        {
            if (options.Conformance?.IsPdfA != true)
                throw new ArgumentException($"The conformance of an analysis must be PDF/A, not {options.Conformance}.");
            return new AnalysisResult(options.Conformance, Report(document, options.Conformance, options.StrictMode));
        }

        /// <summary>
        /// Raises an Error event for each broken rule; true when none is broken.
        /// </summary>
        private bool Report(Document document, Conformance conformance, bool strict)
        {
            var findings = Rules.Check(document.Pdf, conformance, strict, Rules.HeaderVersion(document.Bytes));
            foreach (var finding in findings)
                Error?.Invoke(this, new ValidatorErrorEventArgs(finding));
            return findings.Count == 0;
        }
    }
}
