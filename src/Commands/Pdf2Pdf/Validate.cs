/*
 * Implements the validate command: each input PDF is checked against a conformance level, and
 * results go to the console and optionally to a CSV log. The exit code reports whether all inputs
 * conform. Execute first checks that state allows validation, then parses -cl and -log, sets up
 * the input PDFs and validates them in parallel. Each iteration writes into its own StringWriter
 * and StringBuilder and adds them to concurrent bags. Only after the loop are the console reports
 * printed and the log file written, so output from different documents is never interleaved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Pdf;
using PdfTools.PdfA.Validation;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    class Validate : Pdf2PdfCommands, ICommand
    {
        public string Name
        {
            get { return "validate"; }
        }

        public string Description
        {
            get { return "Validate the conformance of a PDF document. Use the -verbose SDK option to provide additional validation details."; }
        }

        public string Options
        {
            get
            {
                var optionsHelp = new StringBuilder();
                optionsHelp.AppendLine("  Options:");
                optionsHelp.AppendLine("  -cl <conf>     Conformance level to be validated");
                optionsHelp.AppendLine("                 Values: \"PDF 1.x\" for x = 1,...,7 and \"PDF 2.0\"");
                optionsHelp.AppendLine("                         \"PDF/A-1b\", \"PDF/A-1a\", \"PDF/A-2b\", \"PDF/A-2u\",");
                optionsHelp.AppendLine("                         \"PDF/A-2a\", \"PDF/A-3b\", \"PDF/A-3u\" and \"PDF/A-3a\"");
                optionsHelp.AppendLine("                 Default: Claimed conformance of the input");
                optionsHelp.AppendLine("  -log <csv>     Csv log file for validation report");
                optionsHelp.AppendLine("                 Default: No log file is created");
                optionsHelp.AppendLine();
                return optionsHelp.ToString();
            }
        }

        public List<string> Usages
        {
            get
            {
                return new List<string>() { "[options]" };
            }
        }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // Checked before any argument is read, so an unsuitable state fails even when the
            // options are valid.
            if (!StateUpdater.IsValidatable(state))
            {
                throw new ArgumentException("Only non-preprocessed PDFs are allowed for validation.");
            }

            // Null means no -cl was given; each document then falls back to its own claimed
            // conformance.
            Conformance validateConformance = null;
            string logFilePath = null;
            while (args.TryPeek(out var arg))
            {
                switch (arg)
                {
                    case "-cl":
                        args.Dequeue();
                        if (!args.TryDequeue(out var conformanceString))
                        {
                            throw new ArgumentException("Required conformance level <conf> to be validated is missing.");
                        }
                        validateConformance = Conformance.Parse(conformanceString);
                        break;
                    case "-log":
                        args.Dequeue();
                        if (!args.TryDequeue(out var logPath))
                        {
                            throw new ArgumentException("Required log file <csv> is missing.");
                        }
                        logFilePath = logPath;
                        break;
                    default:
                        throw new ArgumentException("Invalid argument " + arg + ".");
                }
            }

            StateUpdater.SetInputPdfs(state);

            var areConforming = true;
            var csvReports = new ConcurrentBag<StringWriter>();
            var consoleReports = new ConcurrentBag<StringBuilder>();
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                // Item1 is the input path and Item2 collects this document's error text through
                // the handler below. The tuple is passed whole to Validator_PrintError.
                var csvReport = new Tuple<string, StringWriter, string>(state.InPathsPwd[i].Item1, new StringWriter(), "Validation");
                var consoleReport = new StringBuilder();

                if (state.IsVerbose)
                {
                    consoleReport.AppendLine($"Validating document {state.InPathsPwd[i].Item1}:");
                    var claimedConformance = state.InputPdfs[i]?.Document?.Conformance?.ToString() ?? "Unknown";
                    consoleReport.AppendLine($"  Claimed conformance   : {claimedConformance}");
                }

                // Takes -cl if given, else the document's claimed conformance. If both are null,
                // the throw happens inside the parallel loop, so it reaches the caller wrapped in
                // an AggregateException.
                var validateOptions = new ValidationOptions
                {
                    Conformance = validateConformance ?? state.InputPdfs[i]?.Document?.Conformance ?? throw new Exception("Validation conformance for '" + state.InPathsPwd[i].Item1 + "' is undefined.")
                };

                var validator = new Validator();

                if (state.IsVerbose)
                {
                    consoleReport.AppendLine($"  Validate conformance: {validateOptions.Conformance}");
                }
                // The error handler is attached only when its text will be used: copied to the
                // console in verbose mode, or written to the log.
                if (state.IsVerbose || logFilePath != null)
                {
                    validator.Error += (s, e) =>
                    {
                        Validator_PrintError(csvReport, e);
                    };
                }

                var result = validator.Validate(state.InputPdfs[i].Document, validateOptions);

                if (state.IsVerbose)
                {
                    consoleReport.Append(csvReport.Item2.ToString());
                }

                var conforming = result.IsConforming ? "conforms" : "does not conform";
                var resultString = $"Document {conforming} to {result.Conformance}.";
                consoleReport.AppendLine(resultString);

                consoleReports.Add(consoleReport);

                if (logFilePath != null)
                {
                    // The result line follows the error text in the same writer, so each
                    // document's log block ends with its verdict.
                    csvReport.Item2.WriteLine(resultString);
                    csvReports.Add(csvReport.Item2);
                }

                if (!result.IsConforming)
                {
                    // Only ever set to false, so concurrent writes from several iterations all
                    // agree.
                    areConforming = false;
                }
            });

            // ConcurrentBag keeps no insertion order, so reports may print in an order other than
            // that of the inputs.
            foreach (var consoleReport in consoleReports)
            {
                Console.Write(consoleReport.ToString());
            }

            if (logFilePath != null)
            {
                // StreamWriter with a path replaces any existing file. Blocks are written in bag
                // order, not input order.
                using var csvReport = new StreamWriter(logFilePath);
                foreach (var errorString in csvReports)
                {
                    csvReport.Write(errorString.ToString());
                }
            }

            // Any non-conforming document makes the command return 7 instead of Success.
            if (!areConforming)
            {
                return 7;
            }

            return (int)ReturnCode.Success;
        }
    }
}
