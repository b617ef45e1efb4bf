/*
 * Validates the signatures in each input PDF and prints a text report per document. It returns 11
 * when a signature, its signing or issuer certificate, or its time-stamp has an Invalid
 * indication. ParseOptions starts from the Default validation profile and the All selector and
 * adjusts them from the remaining tokens, including building a custom trust list from certificate
 * and PKCS#12 files. Execute checks that the state allows validation, parses the options, loads
 * the inputs, and validates the documents in parallel with one Validator and one StringBuilder per
 * document. ContentPrinter walks each signature's content, writing indented lines and reporting
 * whether an Invalid indication was found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text;

using PdfTools.Pdf;
using PdfTools.SignatureValidation;
using PdfTools.SignatureValidation.Profiles;

namespace PdfTools.Shell.Commands.Security
{
    /// <summary>
    /// Validation of signatures in a PDF document.
    /// </summary>
    class ValidateSignatures : SecurityCommands, ICommand
    {
        #region ICommand

        public string Name => "validate-signatures";

        public string Description => "Validate signatures of a PDF document";

        public string Options
        {
            get
            {
                var options = new StringBuilder();
                options.AppendLine("  Example: input.pdf validate-signatures -se Latest -tc custom_trust1.pem -tc custom_trust2.der");
                options.AppendLine();

                options.AppendLine("  Selector:");
                options.AppendLine("    -se <selector>           Specify which signatures to validate in the PDF document");
                // The value lists for -se, -tsu and -rcp are built from the enum names at run
                // time, while those for -cs, -ris and -ts are fixed text.
                options.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(SignatureSelector))));
                options.AppendLine("                             Default: All");
                options.AppendLine();

                options.AppendLine("  Validation Options:");
                options.AppendLine("    -tsu <source>            Specify the sources for time validation as a comma-separated list");
                options.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(TimeSource))));
                options.AppendLine("                             Default: \"ProofOfExistence, ExpiredTimeStamp\"");
                options.AppendLine("    -cs <source>             Specify the sources for certificate validation as a comma-separated list");
                options.AppendLine("                             Values: EmbedInSignature, EmbedInDocument, Download, System, CustomTrustList");
                options.AppendLine("                             Default: \"EmbedInSignature, EmbedInDocument, Download, System, CustomTrustList\"");
                options.AppendLine("    -ris <source>            Specify the sources for revocation information as a comma-separated list");
                options.AppendLine("                             Values: EmbedInSignature, EmbedInDocument, Download, System, CustomTrustList");
                options.AppendLine("                             Default: \"EmbedInSignature, EmbedInDocument, Download\"");
                options.AppendLine();

                options.AppendLine("  Trust Constraints:");
                options.AppendLine("    -ts <source>             Specify the sources for trust validation as a comma-separated list");
                options.AppendLine("                             Values: EmbedInSignature, EmbedInDocument, Download, System, CustomTrustList");
                options.AppendLine("                             Default: CustomTrustList");
                options.AppendLine("    -rcp <policy>            Specify the policy for revocation checks");
                options.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(RevocationCheckPolicy))));
                options.AppendLine("                             Default: Optional");
                options.AppendLine();

                options.AppendLine("  Custom Trust List:");
                options.AppendLine("    -tc <file>               Add a trusted certificate file (PEM or DER) to the custom trust list");
                options.AppendLine("                             Can be applied multiple times");
                options.AppendLine("                             Value: Path to certificate file");
                options.AppendLine("    -tp12 <file> <password>  Addd a trusted PKCS#12 file (PFX or P12) to the custom trust list");
                options.AppendLine("                             Can be applied multiple times");
                options.AppendLine("                             Value: Path to trusted PKCS#12 file with password");
                return options.ToString();
            }
        }

        public List<string> Usages => new List<string> { "[options]" };

        /// <summary>
        /// Every remaining token must be an option, because the default branch throws; the loop
        /// ends only with an empty queue or an exception. Options may repeat: later -se, -tsu, -cs,
        /// -ris, -ts and -rcp values replace earlier ones, while -tc and -tp12 accumulate.
        /// </summary>
        private (Profile, SignatureSelector) ParseOptions(Queue<string> args)
        {
            SignatureSelector selector = SignatureSelector.All;
            // This is the starting profile, and only the settings for options actually given are
            // overwritten.
            Profile profile = new PdfTools.SignatureValidation.Profiles.Default();
            while(args.TryPeek(out string arg))
            {
                switch (arg)
                {
                    case "-se":
                        args.Dequeue();
                        if(!args.TryDequeue(out string selStr))
                        {
                            throw new ArgumentException("Required parameter <selector> for the selection of signatures to validate is missing.");
                        }
                        // Enum.Parse is called without ignoreCase here, so names must match case
                        // exactly, unlike -h in the timestamp commands; an unknown name throws
                        // ArgumentException.
                        selector = Enum.Parse<SignatureSelector>(selStr);
                        break;
                    case "-tsu":
                        args.Dequeue();
                        if(!args.TryDequeue(out string timeSrc))
                        {
                            throw new ArgumentException("Required parameter <source> for the time source is missing.");
                        }
                        // A comma-separated value such as "ProofOfExistence, ExpiredTimeStamp" is
                        // accepted because Enum.Parse combines the named values with bitwise OR.
                        // The whole list must therefore arrive as a single token, for example
                        // quoted.
                        profile.ValidationOptions.TimeSource = Enum.Parse<TimeSource>(timeSrc);
                        break;
                    case "-cs":
                        args.Dequeue();
                        if(!args.TryDequeue(out string certSrc))
                        {
                            throw new ArgumentException("Required parameter <source> for the certificate source is missing.");
                        }
                        // This replaces the whole certificate source set rather than adding to it;
                        // -cs Download, for example, leaves only Download.
                        profile.ValidationOptions.CertificateSources = Enum.Parse<DataSource>(certSrc);
                        break;
                    case "-ris":
                        args.Dequeue();
                        if(!args.TryDequeue(out string revSrc))
                        {
                            throw new ArgumentException("Required parameter <source> for the revocation information source is missing.");
                        }
                        profile.ValidationOptions.RevocationInformationSources = Enum.Parse<DataSource>(revSrc);
                        break;
                    case "-ts":
                        args.Dequeue();
                        if (!args.TryDequeue(out string trustSrc))
                        {
                            throw new ArgumentException("Required parameter <source> for the trust sources is missing.");
                        }
                        // The chained assignment gives the same parsed sources to both the
                        // signing-certificate and the time-stamp trust constraints.
                        profile.SigningCertTrustConstraints.TrustSources = profile.TimeStampTrustConstraints.TrustSources = Enum.Parse<DataSource>(trustSrc);
                        break;
                    case "-rcp":
                        args.Dequeue();
                        if (!args.TryDequeue(out string policyStr))
                        {
                            throw new ArgumentException("Required parameter <policy> for the revocation check policy is missing.");
                        }
                        // As with -ts, one policy applies to both signing-certificate and
                        // time-stamp checks.
                        profile.SigningCertTrustConstraints.RevocationCheckPolicy = profile.TimeStampTrustConstraints.RevocationCheckPolicy = Enum.Parse<RevocationCheckPolicy>(policyStr);
                        break;
                    case "-tc":
                        {
                            // The braces give this case its own scope, so trustList can be
                            // declared again under -tp12 and the certificate stream is disposed
                            // when break leaves the block.
                            args.Dequeue();
                            if (!args.TryDequeue(out string certFile))
                            {
                                throw new ArgumentException("Required parameter <file> for trusted certificate file is missing.");
                            }
                            // The custom trust list is created on the first -tc or -tp12 and
                            // reused by later ones, so several files add to a single list.
                            var trustList = profile.CustomTrustList ?? (profile.CustomTrustList = new CustomTrustList());
                            // File.OpenRead throws if the file cannot be opened, which aborts
                            // parsing before any document is read.
                            using var certStream = File.OpenRead(certFile);
                            trustList.AddCertificates(certStream);
                            break;
                        }
                    case "-tp12":
                        {
                            args.Dequeue();
                            if (!args.TryDequeue(out string fileName))
                            {
                                throw new ArgumentException("Required parameter <file> for the trusted PKCS#12 file is missing.");
                            }
                            // -tp12 takes two tokens, and the second is consumed as the password
                            // even if it looks like an option.
                            if (!args.TryDequeue(out string password))
                            {
                                throw new ArgumentException("Required parameter <password>  is missing.");
                            }
                            var trustList = profile.CustomTrustList ?? (profile.CustomTrustList = new CustomTrustList());
                            using Stream stream = File.OpenRead(fileName);
                            // The archive is read while its stream is open, and the stream is
                            // disposed when this block exits.
                            trustList.AddArchive(stream, password);
                            break;
                        }
                    default:
                        throw new ArgumentException("Invalid argument " + arg + ".");
                }
            }

            return (profile, selector);
        }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // The check runs before options are parsed, so an unsuitable state is reported even
            // when the options are also wrong.
            if(!StateUpdater.IsValidatable(state))
            {
                throw new ArgumentException("Only non-preprocessed PDFs are allowed for signature validation.");
            }
            var (profile, selector) = ParseOptions(args);

            // Read input
            StateUpdater.SetInputPdfs(state);

            // One StringBuilder per document keeps each report's lines together. ConcurrentBag
            // makes Add safe from parallel iterations but keeps no order, so reports need not
            // print in input order.
            var reports = new ConcurrentBag<StringBuilder>();
            // Several iterations share this flag, but they only ever set it to true, and it is
            // read only after Parallel.For has returned.
            var invalidSig = false;
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Validate signatures of '{state.InPathsPwd[i].Item1}'");
                // A separate Validator per document lets each Constraint handler capture that
                // document's own StringBuilder, so constraint messages land in the right report.
                var validator = new Validator();
                validator.Constraint += (s, e) => ValidatorConstraintHandler(s, e, sb);

                foreach (var result in validator.Validate(state.InputPdfs[i].Document, profile, selector))
                {
                    var sig = result.SignatureField;
                    // The header uses the runtime type name of the signature field object followed
                    // by its field name.
                    sb.AppendLine($"{sig.GetType().Name} of \"{sig.Name}\"");
                    var timing = sig.Revision.IsLatest ? "latest" : "intermediate";
                    sb.AppendLine($"  - Revision  : {timing}");
                    // The printer appends to the same builder, so its lines follow this
                    // signature's header.
                    var cp = new ContentPrinter(sb);
                    // A false result from any signature sets the shared flag, which later selects
                    // exit code 11.
                    bool valid = cp.PrintContent(result.SignatureContent);
                    if(!valid)
                    {
                        invalidSig = true;
                    }
                    sb.AppendLine();
                }
                reports.Add(sb);
            });

            foreach (var report in reports)
            {
                Console.Write(report.ToString());
            }

            if(invalidSig)
            {
                // Exit code 11 means at least one examined validity was Invalid; Indeterminate
                // results alone still return Success.
                return 11;
            }
            return (int)ReturnCode.Success;
        }

        void ValidatorConstraintHandler(object s, ValidatorConstraintEventArgs e, StringBuilder sb)
        {
            // Example: field "Sig1" with an empty DataPart gives "  - Sig1: " followed by the
            // constraint text; a non-empty DataPart is inserted after a slash.
            string msg = $"  - {e.Signature.Name}{(e.DataPart.Length > 0 ? "/" + e.DataPart : "")}: {ConstraintToString( e.Indication, e.SubIndication, e.Message)}";
            sb.AppendLine(msg);
        }

        /// <summary>
        /// Prints one signature's content into a caller-owned StringBuilder. Nested certificate and
        /// time-stamp details are indented by a level that the caller raises before each nested
        /// print and lowers after it.
        /// </summary>
        class ContentPrinter
        {
            /// <summary>
            /// This is the nesting depth, and each level adds four spaces before a line.
            /// </summary>
            private int indentation = 0;

            private StringBuilder sb;

            public ContentPrinter(StringBuilder sb)
            {
                this.sb = sb;
            }

            /// <summary>
            /// Returns false when the content's own validity, its signing certificate, any issuer
            /// certificate or, for CMS content, its time-stamp has Indication.Invalid. The value
            /// returned by the nested time-stamp print is not used; only ts.Validity counts.
            /// </summary>
            public bool PrintContent(SignatureContent content)
            {
                bool valid = true;
                if (IsInvalid(content.Validity))
                {
                    valid = false;
                }
                // The validity line is written for every content type, including unsupported and
                // unknown ones.
                WriteLine("  - Validity  : {0}", ConstraintToString(content.Validity));

                // signature content
                if (content is UnsupportedSignatureContent)
                {
                    // do not print
                }
                else if (content is CmsSignatureContent cms)
                {
                    // The "u" format writes the universal sortable pattern, which ends in Z.
                    WriteLine("  - Validation: {0} from {1}", cms.ValidationTime.ToString("u"), cms.ValidationTimeSource);
                    WriteLine("  - Hash      : {0}", cms.HashAlgorithm);
                    var sig = cms.SigningCertificate;
                    if (sig != null)
                    {
                        if (IsInvalid(sig.Validity))
                        {
                            valid = false;
                        }
                        WriteLine($"  - Signing Cert");
                        // The level is raised only around the nested print, so the certificate
                        // lines sit one level deeper, and the matching decrement restores it.
                        ++indentation;
                        PrintContent(sig);
                        --indentation;
                    }
                    var chain = cms.CertificateChain;
                    if (chain != null)
                    {
                        // Each certificate is paired with a 1-based position; a chain of two
                        // certificates prints "Issuer Cert 1" and then "Issuer Cert 2".
                        foreach (var t in chain.Select((c, i) => (c, i + 1)))
                        {
                            var (cert, idx) = t;
                            if (IsInvalid(cert.Validity))
                            {
                                valid = false;
                            }
                            WriteLine("  - Issuer Cert {0}", idx);
                            ++indentation;
                            PrintContent(cert);
                            --indentation;
                        }
                        // The complete or incomplete line is printed after all issuer certificates
                        // and does not affect the returned validity.
                        WriteLine("  - Chain     : {0} chain", chain.IsComplete ? "complete" : "incomplete");
                    }
                    var ts = cms.TimeStamp;
                    if (ts != null)
                    {
                        if (IsInvalid(ts.Validity))
                        {
                            valid = false;
                        }
                        WriteLine($"  - Time-Stamp");
                        ++indentation;
                        PrintContent(ts);
                        --indentation;
                    }
                }
                else if (content is TimeStampContent ts)
                {
                    WriteLine("  - Validation: {0} from {1}", ts.ValidationTime.ToString("u"), ts.ValidationTimeSource);
                    WriteLine("  - Hash      : {0}", ts.HashAlgorithm);
                    WriteLine("  - Time      : {0}", ts.Date.ToString("u"));
                    var sig = ts.SigningCertificate;
                    if (sig != null)
                    {
                        if (IsInvalid(sig.Validity))
                        {
                            valid = false;
                        }
                        WriteLine($"  - Signing Cert");
                        ++indentation;
                        PrintContent(sig);
                        --indentation;
                    }
                    var chain = ts.CertificateChain;
                    if (chain != null)
                    {
                        // This numbers issuer certificates from 1, the same as for CMS content.
                        foreach (var t in chain.Select((c, i) => (c, i + 1)))
                        {
                            var (cert, idx) = t;
                            if (IsInvalid(cert.Validity))
                            {
                                valid = false;
                            }
                            WriteLine("  - Issuer Cert {0}", idx);
                            ++indentation;
                            PrintContent(cert);
                            --indentation;
                        }
                        WriteLine("  - Chain     : {0} chain", chain.IsComplete ? "complete" : "incomplete");
                    }
                }
                else
                {
                    // Unknown content types are reported on standard error, not in the report, and
                    // valid still reflects the top-level validity checked above.
                    Console.Error.WriteLine($"Unsupported signature content type {content.GetType().Name}");
                }
                return valid;
            }

            /// <summary>
            /// This overload for certificates only prints fields and returns nothing; callers check
            /// cert.Validity themselves.
            /// </summary>
            void PrintContent(Certificate cert)
            {
                WriteLine("  - Subject    : {0}", cert.SubjectName);
                WriteLine("  - Issuer     : {0}", cert.IssuerName);
                WriteLine("  - Validity   : {0} - {1}", cert.NotBefore.ToString("u"), cert.NotAfter.ToString("u"));
                // The fingerprint is SHA-1 over the certificate's raw bytes, rendered by
                // BitConverter as dash-separated uppercase hex pairs.
                WriteLine("  - Fingerprint: {0}", BitConverter.ToString(SHA1.Create().ComputeHash(cert.RawData)));
                WriteLine("  - Source     : {0}", cert.Source);
                WriteLine("  - Validity   : {0}", ConstraintToString(cert.Validity));
            }

            void WriteLine(string format, params object[] arg)
            {
                // Example: indentation 1 writes four spaces before the format's own leading "  -
                // ".
                sb.Append(new string(' ', indentation * 4));
                string str = string.Format(format, arg);
                sb.AppendLine(str);
            }

            /// <summary>
            /// Only Indication.Invalid counts here; Indeterminate does not mark the content
            /// invalid.
            /// </summary>
            bool IsInvalid(ConstraintResult res)
            {
                return res.Indication == Indication.Invalid;
            }
        }

        static string ConstraintToString(ConstraintResult constraint)
        {
            // This overload unpacks a ConstraintResult so that content validities and constraint
            // events share one text format.
            return ConstraintToString(constraint.Indication, constraint.SubIndication, constraint.Message);
        }

        static string ConstraintToString(Indication indication, SubIndication subIndication, string message)
        {
            // Valid maps to ".", Indeterminate to "?" and every other indication to "!". For
            // example, an Invalid result with message "m" reads "! " followed by the subindication
            // name, ": m".
            var symbol = indication switch
            {
                Indication.Valid => ".",
                Indication.Indeterminate => "?",
                _ => "!",
            };
            return $"{symbol} {subIndication}: {message}";
        }

        #endregion
    }
}
