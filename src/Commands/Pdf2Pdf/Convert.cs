/*
 * Implements the convert command, which parses its options from the argument queue and then
 * processes each input PDF in parallel. For each PDF, a Validator analyzes it against a target
 * conformance, and the result decides whether a Converter produces a new PDF/A, the input is
 * copied unchanged, or a failure is reported. Before conversion, any invoice XML and any files
 * gathered by EmbeddedFileHandler are attached to the converter, and an EmbeddedFileManager keeps
 * their streams open until that document's conversion ends. Per-document console text and CSV
 * records are collected in concurrent bags and written only after every document finishes. The
 * exit code comes from error and warning flags shared by all iterations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using PdfTools.Pdf;
using PdfTools.PdfA.Conversion;
using PdfTools.PdfA.Validation;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    /*
     * convert command
     */
    class Convert : Pdf2PdfCommands, ICommand
    {
        public string Name { get { return "convert"; } }

        public string Description
        {
            get { return "Convert a PDF document to PDF/A. Use the -verbose SDK option to provide additional analysis details."; }
        }

        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("  Examples: in.pdf convert -cl \"PDF/A-3a\" -rm out.pdf");
                sb.AppendLine("            in.pdf convert -cl \"PDF/A-3a\" -ef file1.xml -efp assoc=0;rel=Data;mime=application/xml;desc=\"Invoice file\" \\");
                sb.AppendLine("                     -ef file2.pdf -efp desc=\"Source file\" -ef file3.jpg out.pdf");
                sb.AppendLine();
                sb.AppendLine("  Options:");
                sb.AppendLine("  -cl <conf>    Target conformance");
                sb.AppendLine("                Values: \"PDF/A-1b\", \"PDF/A-1a\", \"PDF/A-2b\", \"PDF/A-2u\",");
                sb.AppendLine("                        \"PDF/A-2a\", \"PDF/A-3b\", \"PDF/A-3u\" and \"PDF/A-3a\"");
                sb.AppendLine("                Default: The optimal conformance is determined in a pre-analysis step");
                sb.AppendLine("  -fc           Force conversion although the pre-analysis step does not recommend the conversion");
                sb.AppendLine("  -xml <file>   The invoice XML file");
                sb.AppendLine("  -ixt <type>   The invoice XML type (ZUGFeRD or Factur-X)");
                // The names are read from the enum at run time, so the help always lists the
                // current InvoiceType members, and -ixt parses them without regard to case.
                sb.AppendLine("                Values: " + String.Join(", ", Enum.GetNames(typeof(InvoiceType))));
                sb.AppendLine("                Default: Zugferd");
                sb.AppendLine("  -af <value>   Set AFRelationship which determines the relation of the invoice file to the PDF.");
                sb.AppendLine("                Values: " + String.Join(", ", Enum.GetNames(typeof(AFRelationship))));
                sb.AppendLine("                Default: A value chosen based on the invoice type and version");
                sb.AppendLine("  -lm           Lenient mode, disable additional, strict validation");
                sb.AppendLine("                This prevents the conversion recommendation for certain PDF/A ISO standard edge cases");
                sb.AppendLine("  -rm           Remove XMP metadata and the document information dictionary");
                sb.AppendLine("  -q <qual>     Set image quality for images that must be recompressed");
                sb.AppendLine("                Values: 0.01 to 1.0");
                sb.AppendLine("                Default: 0.8");
                sb.AppendLine("  -ef <file>    This option can be specified multiple times to add multiple files or URLs");
                sb.AppendLine();
                sb.AppendLine("                Restrictions:");
                sb.AppendLine("                 * PDF/A-1: Embedding of files is not allowed");
                sb.AppendLine("                 * PDF/A-2: Only files that conform to PDF/A standards can be embedded");
                sb.AppendLine("                 * PDF/A-3: Files can be embedded without restrictions, but adding non-conforming files may result in a conformance error");
                sb.AppendLine("  -efp <key1>=<value1>[;<key2>=<value2>]...");
                sb.AppendLine("                Additional properties for the '-ef' option");
                sb.AppendLine();
                sb.AppendLine("                Supported keys:");
                sb.AppendLine("                 assoc:  Object associated with the embedded file");
                sb.AppendLine("                         -1: No association.");
                sb.AppendLine("                         0: Document-level association");
                sb.AppendLine("                         >0: Page number for association");
                sb.AppendLine("                         Default: 0 for PDF/A-3 else -1");
                sb.AppendLine("                 rel:    Relationship of the embedded file to the associated object (PDF/A-3 only)");
                sb.AppendLine("                         Allowed values: \"Source\", \"Data\", \"Alternative\", \"Supplement\", \"Unspecified\"");
                sb.AppendLine("                         Default: \"Unspecified\"");
                sb.AppendLine("                 mime:   MIME type of the embedded file");
                sb.AppendLine("                         Default: Auto-detects from the file extension. Falls back to 'application/octet-stream' if detection fails");
                sb.AppendLine("                         Common examples: application/pdf, application/xml, application/msword");
                sb.AppendLine("                 desc:   Description of the embedded file");
                sb.AppendLine("                         Displayed to the user in the embedded files list");
                sb.AppendLine("  -ll <level>   Set log level for the conversion related logs in the csv log file (see -log option)");
                sb.AppendLine("                Values: info, warning and error");
                sb.AppendLine("                Default: warning");
                sb.AppendLine("  -log <csv>    Csv log file for analysis and conversion report");
                sb.AppendLine("                Default: No log file is created");
                return sb.ToString();
            }
        }

        public List<string> Usages => new List<string> { "[options]" };

        /// <summary>
        /// Events are filtered by comparing these numbers with the integer value of the event
        /// severity, so the order INFO &lt; WARNING &lt; ERROR decides what reaches the CSV log;
        /// -ll parses the names without regard to case.
        /// </summary>
        enum LogLevel
        {
            INFO = 1,
            WARNING = 2,
            ERROR = 3
        }

        /// <summary>
        /// The option loop runs until the queue is empty, and any unknown token throws, so every
        /// argument left in args must be one of the options below. The return value is 9 if any
        /// document failed, otherwise 8 if any conversion raised a warning, otherwise Success.
        /// </summary>
        public int Execute(string cmdName, Queue<string> args, State state)
        {
            ConversionOptions options = new ConversionOptions();
            Conformance? targetConformance = null;
            string? logFilePath = null;
            string? invoiceFilePath = null;
            var invoiceType = InvoiceType.Zugferd;
            AFRelationship? invoiceAFRelationship = null;
            var forceConversion = false;
            // Strict validation is on unless -lm is given.
            var hasStrictMode = true;
            var logLevel = LogLevel.WARNING;
            // The handler is created on the first -ef only, so null later means no files were
            // requested and the embedding step is skipped.
            EmbeddedFileHandler? embeddedFileHandler = null;

            string arg;
            // Peeking instead of dequeuing lets each case consume its own tokens: one for a flag,
            // two for an option with a value, and up to four for -ef followed by -efp.
            while (args.TryPeek(out arg!))
            {
                switch (arg)
                {
                    case "-cl":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? cl)) throw new ArgumentException("Required conformance level <conf> for output is missing.");
                        targetConformance = Conformance.Parse(cl);
                        break;
                    case "-fc":
                        args.Dequeue();
                        forceConversion = true;
                        break;
                    case "-xml":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? xmlFile)) throw new ArgumentException("Required invoice XML file <file> is missing.");
                        invoiceFilePath = xmlFile;
                        break;
                    case "-ixt":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? ixt)) throw new ArgumentException("Required invoice XML type <type> is missing.");
                        invoiceType = Enum.Parse<InvoiceType>(ixt, ignoreCase: true);
                        break;
                    case "-af":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? af)) throw new ArgumentException("Required AFRelationship <value> is missing.");
                        invoiceAFRelationship = Enum.Parse<AFRelationship>(af, ignoreCase: true);
                        break;
                    case "-lm":
                        args.Dequeue();
                        hasStrictMode = false;
                        break;
                    case "-rm":
                        args.Dequeue();
                        options.CopyMetadata = false;
                        break;
                    case "-q":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? q)) throw new ArgumentException("Required image quality <qual> is missing.");
                        // InvariantCulture makes "0.5" parse the same way whatever the system
                        // locale's decimal separator is.
                        options.ImageQuality = double.Parse(q, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "-ll":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? ll)) throw new ArgumentException("Required log level <level> is missing.");
                        logLevel = Enum.Parse<LogLevel>(ll, ignoreCase: true);
                        break;
                    case "-ef":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? fp)) throw new ArgumentException("Required parameter <file_path> is missing.");
                        string? efpOptions = null;
                        // -efp is recognised only directly after an -ef path. AddFile parses its
                        // key=value list and throws if a local path does not exist, so bad
                        // embedded files stop the command before any document is processed.
                        if (args.TryPeek(out string? opt) && opt == "-efp")
                        {
                            args.Dequeue(); // Consume -efp
                            if (!args.TryDequeue(out efpOptions))
                            {
                                throw new ArgumentException("Options are required after -efp.");
                            }
                        }
                        embeddedFileHandler ??= new EmbeddedFileHandler();
                        embeddedFileHandler.AddFile(fp!, efpOptions);
                        break;
                    case "-efp":
                        // Reaching -efp here means it did not directly follow an -ef path, because
                        // the -ef case consumes an -efp that follows it.
                        throw new ArgumentException("-efp must follow a valid -ef option with a file path.");
                    case "-log":
                        args.Dequeue();
                        if (!args.TryDequeue(out string? logFile)) throw new ArgumentException("Required log file <file> is missing.");
                        logFilePath = logFile;
                        break;
                    default:
                        throw new ArgumentException($"Invalid argument {arg}.");
                }
            }

            StateUpdater.SetInputPdfs(state);
            // One output is created per input, so index i addresses matching entries in InputPdfs,
            // InPathsPwd and OutputPdfs inside the parallel loop.
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // The bags are filled from parallel iterations. ConcurrentBag makes Add safe across
            // threads but keeps no order, so printed reports and log records need not follow input
            // order.
            ConcurrentBag<StringWriter> csvReports = new ConcurrentBag<StringWriter>();
            ConcurrentBag<StringBuilder> consoleReports = new ConcurrentBag<StringBuilder>();
            bool errorOccurred = false;
            bool warningsOccurred = false;
            // Result is zero for success or non zero for failure
            System.Threading.Tasks.Parallel.For(0, state.InputPdfs.Count, i =>
            {
                // Each iteration handles one document index independently, but all iterations
                // share the parsed options, the embedded file handler and the error and warning
                // flags.
                var pdf = state.InputPdfs[i]?.Document!;
                var filename = state.InPathsPwd[i].Item1;

                // -cl wins if given; otherwise the document's claimed conformance is used if it is
                // PDF/A; otherwise PDF/A-2b is used. For example, a plain PDF without -cl is
                // analyzed against PDF/A-2b, while a file claiming PDF/A-1a is checked as
                // PDF/A-1a.
                var analysisOptions = new AnalysisOptions
                {
                    Conformance = targetConformance ?? ((pdf?.Conformance?.IsPdfA ?? false) ? pdf?.Conformance! : new Conformance(2, Conformance.PdfALevel.B)),
                    StrictMode = hasStrictMode
                };
                // Item1 is the file name used when an event has no data part, Item2 buffers this
                // document's CSV records, and Item3 is the phase label written in the second
                // column of validator records.
                var csvReport = new Tuple<string, StringWriter, string>(filename, new StringWriter(), "Analysis");
                var outputBuilder = new StringBuilder();
                if (state.IsVerbose)
                {
                    outputBuilder.AppendLine($"Analyzing document {filename}:");
                    string claimedConf = pdf?.Conformance?.ToString() ?? "Unknown";
                    outputBuilder.AppendLine($"  Claimed conformance  : {claimedConf}");
                }
                if (state.IsVerbose) { outputBuilder.AppendLine($"  Validate conformance : {analysisOptions.Conformance}"); }

                Validator validator = new Validator();

                // Validator errors are recorded only when they will be shown in verbose output or
                // written to the log; otherwise the buffer stays empty.
                if (state.IsVerbose || logFilePath != null)
                {
                    validator.Error += (s, e) =>
                    {
                        Validator_PrintError(csvReport, e);
                    };
                }

                AnalysisResult analysisResult = validator.Analyze(pdf!, analysisOptions);
                // Conversion runs when the analysis recommends it or -fc forces it. A file that
                // already conforms is passed through unchanged, and any other file is reported as
                // a failure.
                if (analysisResult.IsConversionRecommended || forceConversion)
                {
                    bool hasConversionWarnings = false;
                    Converter converter = new Converter();
                    // This handler always runs and only sets flags: the per-document flag adds the
                    // " with warnings" suffix, and the shared flags choose the exit code.
                    converter.ConversionEvent += (s, e) =>
                    {
                        switch (e.Severity)
                        {
                            case EventSeverity.Warning:
                                hasConversionWarnings = true;
                                warningsOccurred = true;
                                break;
                            case EventSeverity.Error:
                                errorOccurred = true;
                                break;
                        }
                    };
                    if (state.IsVerbose || logFilePath != null)
                    {
                        converter.ConversionEvent += (s, e) =>
                        {
                            // In verbose mode every event is written regardless of -ll; otherwise
                            // only events at or above the chosen level are. With the default
                            // WARNING (2), info events are dropped.
                            if (state.IsVerbose || (int)e.Severity >= (int)logLevel)
                            {
                                using (CsvHelper.CsvWriter csv = new CsvHelper.CsvWriter(csvReport.Item2, CsvConfig, leaveOpen: true))
                                {
                                    // The severity's first letter is uppercased (for example
                                    // Warning becomes W), in line with the "E" that validator
                                    // records use.
                                    csv.WriteField(e.Severity.ToString().Substring(0, 1).ToUpper());
                                    csv.WriteField("Conversion");
                                    csv.WriteField(e.DataPart ?? csvReport.Item1);
                                    csv.WriteField(e.Message, shouldQuote: true);
                                    csv.WriteField(e.Category);
                                    string? context = e.Context;
                                    // The page number is added in readable form: an empty context
                                    // becomes "page 3", a context of "on page" becomes "on page
                                    // 3", and "font" becomes "font on page 3". Unlike validator
                                    // records, object numbers are not added here.
                                    if (e.PageNo > 0)
                                    {
                                        if (String.IsNullOrEmpty(e.Context))
                                        {
                                            context = $"page {e.PageNo}";
                                        }
                                        else if (e.Context.EndsWith(" page") || e.Context == "page")
                                        {
                                            context += $" {e.PageNo}";
                                        }
                                        else
                                        {
                                            context += $" on page {e.PageNo}";
                                        }
                                    }
                                    csv.WriteField(context);
                                    csv.NextRecord();
                                }
                            }
                        };
                    }
                    Stream? invoiceStream = null;
                    if (invoiceFilePath != null)
                    {
                        // A separate stream is opened for every document converted, because each
                        // converter receives its own invoice stream.
                        invoiceStream = File.OpenRead(invoiceFilePath);
                        converter.AddInvoiceXml(invoiceType, invoiceStream, invoiceAFRelationship);
                    }
                    // Add associated files
                    EmbeddedFileManager? embeddedFileManager = null;
                    if (embeddedFileHandler != null)
                    {
                        // The part number and page count let PrepareEmbeddedFiles reset
                        // out-of-range PDF/A-3 associations to 0 and sort files by association.
                        // For example, assoc=7 on a 5-page PDF/A-3 document becomes document
                        // level.
                        if (pdf != null && analysisOptions.Conformance?.PdfA != null)
                        {
                            embeddedFileHandler.PrepareEmbeddedFiles(analysisOptions.Conformance.PdfA.Value.Item1, pdf.PageCount);
                        }
                        // A new manager per document holds the streams opened for embedding. It is
                        // disposed in the finally block, so the streams stay open while Convert
                        // reads them.
                        embeddedFileManager = new EmbeddedFileManager(new StreamProvider());
                        embeddedFileHandler?.EmbedFiles(converter, embeddedFileManager);
                    }
                    // Convert
                    options.Conformance = targetConformance!;
                    try
                    {
                        // The converter writes into the output stream prepared for this index, and
                        // the returned document is kept so its actual conformance can be printed
                        // below.
                        state.OutputPdfs[i].Document = converter.Convert(analysisResult,
                            input: pdf!, output: state.OutputPdfs[i].Stream, options);

                        invoiceStream?.Dispose();
                        var hasConversionWarningsMsg = hasConversionWarnings ? " with warnings" : "";
                        if (state.IsVerbose) { outputBuilder.Append(csvReport.Item2.ToString()); }
                        outputBuilder.AppendLine($"Converted file {filename}{hasConversionWarningsMsg} to a {state.OutputPdfs[i].Document?.Conformance} conforming PDF.");
                    }
                    catch
                    {
                        // Any exception from Convert marks the run as failed and is reported, so
                        // the remaining documents are still processed.
                        errorOccurred = true;
                        if (state.IsVerbose) { outputBuilder.Append(csvReport.Item2.ToString()); }
                        outputBuilder.AppendLine($"Not possible to convert document {filename} to PDF/A.");
                    }
                    finally
                    {
                        embeddedFileManager?.Dispose();
                    }
                }
                else if (analysisResult.IsConforming)
                {
                    if (state.IsVerbose) { outputBuilder.Append(csvReport.Item2.ToString()); }
                    outputBuilder.AppendLine($"Input document {filename} already conforms to {analysisResult.Conformance} and no further conversion is required.");
                    // Set output stream of external API to the input stream in this case
                    state.OutputPdfs[i].Document = pdf;
                    // The input document object now also serves as the output document, and
                    // KeepAlive is set on the input entry accordingly.
                    state.InputPdfs[i].KeepAlive = true;
                    // The stream is rewound so CopyTo starts at the first byte, whatever position
                    // earlier reads left it at.
                    state.InputPdfs[i].Stream.Position = 0;
                    state.InputPdfs[i].Stream.CopyTo(state.OutputPdfs[i].Stream); // Copy input to output stream
                }
                else
                {
                    if (state.IsVerbose) { outputBuilder.Append(csvReport.Item2.ToString()); }
                    outputBuilder.AppendLine($"Not possible to convert document {filename} to {analysisResult.Conformance}.");
                    // The document neither conforms nor can be converted, and no output is written
                    // for it.
                    errorOccurred = true;
                }
                consoleReports.Add(outputBuilder);
                if (logFilePath != null)
                {
                    // CSV text is kept only when a log file was requested; verbose console output
                    // has already reused the same buffer above.
                    csvReports.Add(csvReport.Item2);
                }
            });

            // Console output is written only after all iterations finish, so parallel documents
            // never interleave their lines.
            foreach (StringBuilder report in consoleReports)
            {
                Console.Write(report.ToString());
            }

            if (logFilePath != null)
            {
                // StreamWriter creates or overwrites the log file. Records from all documents are
                // concatenated, and no header line is written.
                using (StreamWriter streamWriter = new StreamWriter(logFilePath))
                {
                    foreach (StringWriter csvReport in csvReports)
                    {
                        streamWriter.Write(csvReport.ToString());
                    }
                }
            }

            // Errors take precedence, so a run with both failures and warnings returns 9.
            if (errorOccurred)
                return 9;

            if (warningsOccurred)
                return 8;

            return (int)ReturnCode.Success;
        }
    }
}
