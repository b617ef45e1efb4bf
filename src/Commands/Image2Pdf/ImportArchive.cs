/*
 * Implements "import-archive", which converts all input images into one PDF/A document. Execute
 * fills an Archive profile from the argument queue: a conformance that must be a PDF/A level,
 * alternate texts, a document language and one page mapping. The mapping's parsing comes from the
 * shared ImportCommands base. StateUpdater then registers the input images and creates one output
 * PDF in the State. Converter.ConvertMultiple writes the images into that output's stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PdfTools.Image2Pdf;
using PdfTools.Image2Pdf.Profiles;
using PdfTools.Pdf;

using Archive = PdfTools.Image2Pdf.Profiles.Archive;

namespace PdfTools.Shell.Commands.Image2Pdf
{
    class ImportArchive : ImportCommands, ICommand
    {
        #region ICommand Members

        public string Name { get { return ("import-archive"); } }

        public string Description { get { return ("Convert images (.jpg, .tiff, .png, .bmp or .gif) to a single PDF/A for archiving"); } }

        /// <summary>
        /// Same layout as the import help, with the PDF/A conformance values plus -at and -l placed
        /// ahead of the shared mapping sections.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Options:");
                sb.AppendLine("  -cl <conf>                Conformance level of the output file");
                sb.AppendLine("                            Values: \"PDF/A-1b\", \"PDF/A-1a\", \"PDF/A-2b\", \"PDF/A-2u\",");
                sb.AppendLine("                                    \"PDF/A-2a\", \"PDF/A-3b\", \"PDF/A-3u\" and \"PDF/A-3a\"");
                sb.AppendLine("                            Default: \"PDF/A-2b\"");
                sb.AppendLine("  -at \"<text1>\" [\"<text2>\"... [\"<textn>\"]]");
                sb.AppendLine("                            Alternate texts describing the imported images 1 to n");
                sb.AppendLine("                            Only relevant for PDF/A level a");
                sb.AppendLine("                            Default: No description");
                sb.AppendLine("  -l <lang>                 Language of the output PDF");
                sb.AppendLine("                            Values: Defined in \"BCP 47\" and \"ISO 3166:2013\"");
                sb.AppendLine("                            Default: Not set");
                sb.AppendLine("                            Examples: \"en\", \"en-US\", \"de\", \"de-CH\", etc");
                sb.AppendLine();
                sb.Append(FitOptions);
                sb.AppendLine();
                sb.Append(AutoOptions);
                sb.AppendLine();
                sb.Append(PageOptions);
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages { get { return (new List<string>(new string[] { "[options] [<mapping> [mapping_options]]" })); } }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            Archive profile = new();

            // Order matters: a mapping keyword hands the rest of the queue to its parser, which
            // consumes it all, so -cl, -at and -l are only seen when they come before fit, auto or
            // page.
            while (args.TryDequeue(out string arg))
            {
                switch (arg)
                {
                    case "-cl":
                        {
                            if (!args.TryDequeue(out string conf))
                            {
                                throw new ArgumentException("Required conformance parameter <conf> is missing.");
                            }

                            profile.Conformance = Conformance.Parse(conf);
                            // The inverse of the check in import: here any level that is not PDF/A
                            // is refused.
                            if (!profile.Conformance.IsPdfA)
                            {
                                throw new ArgumentException("Parameter <conf> must define PDF/A conformance.");
                            }
                        }
                        break;

                    case "-at":
                        {
                            // Peek rather than dequeue, because the first text is taken by the
                            // loop below. If the next token is already one of the stop keywords,
                            // this check passes but no text is added.
                            if (!args.TryPeek(out string _))
                            {
                                throw new ArgumentException("Required alternate text parameter <text> is missing.");
                            }

                            // Texts are gathered until the queue ends or a token equals one of the
                            // five listed keywords; any other token, including other dash-prefixed
                            // ones, becomes a text. Example: -at "front" "back" -l en adds "front"
                            // and "back", then stops at -l, which the outer loop handles next.
                            while (args.TryPeek(out string txt) && (txt != "fit" && txt != "auto" && txt != "page" && txt != "-cl" && txt != "-l"))
                            {
                                profile.AlternateText.Add(args.Dequeue());
                            }
                        }
                        break;

                    case "-l":
                        {
                            if (!args.TryDequeue(out string lng))
                            {
                                throw new ArgumentException("Required language parameter <lang> is missing.");
                            }

                            // The language string is stored exactly as given; no format check
                            // happens here.
                            profile.Language = lng;
                        }
                        break;

                    case "fit":
                        profile.ImageOptions.Mapping = ParseFit(args);
                        break;

                    case "auto":
                        profile.ImageOptions.Mapping = ParseAuto(args);
                        break;

                    case "page":
                        profile.ImageOptions.Mapping = ParsePage(args);
                        break;

                    default:
                        throw new ArgumentException("Invalid argument " + arg + ".");
                }
            }

            StateUpdater.SetInputImages(state);

            // One output only; the conversion below writes into OutputPdfs[0].
            StateUpdater.CreateOutputPdfs(state, 1);

            Converter c = new Converter();
            state.OutputPdfs[0].Document = c.ConvertMultiple(state.InImages, state.OutputPdfs[0].Stream, profile, state.OutputOptions);
            return (int)ReturnCode.Success;
        }
        #endregion
    }
}
