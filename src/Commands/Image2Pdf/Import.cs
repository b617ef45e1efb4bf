/*
 * Implements the "import" command, which reads command-line tokens into a Default image-to-PDF
 * profile and then converts every input image into one output PDF. Execute walks the argument
 * queue and handles an optional conformance that must not be PDF/A. It also handles a page
 * mapping, whose parsing is delegated to the ImportCommands base class. Because a mapping parser
 * consumes the rest of the queue, at most one mapping is ever applied. After parsing, StateUpdater
 * fills in the input images and creates exactly one output PDF in the shared State, and
 * Converter.ConvertMultiple writes all images into that output's stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PdfTools.Image2Pdf;
using PdfTools.Image2Pdf.Profiles;
using PdfTools.Pdf;

using Default = PdfTools.Image2Pdf.Profiles.Default;

namespace PdfTools.Shell.Commands.Image2Pdf
{
    class Import : ImportCommands, ICommand
    {
        #region ICommand Members

        public string Name { get { return ("import"); } }

        public string Description { get { return ("Convert images (.jpg, .tiff, .png, .bmp or .gif) to a single PDF"); } }

        /// <summary>
        /// Help text: the -cl entry comes first, then the three mapping sections shared with
        /// import-archive through the base class, each separated by a blank line.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Options:");
                sb.AppendLine("  -cl <conf>               Conformance level of the output file");
                sb.AppendLine("                           Values: \"PDF 2.0\" and \"PDF 1.x\" for x = 1,...,7");
                sb.AppendLine("                           Default: \"PDF 1.7\"");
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
            Default profile = new();

            // Options must come before the mapping keyword: ParseFit, ParseAuto and ParsePage
            // dequeue every remaining token, so anything after fit, auto or page is read as a
            // mapping option or dropped, and this loop then ends.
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
                            // Conformance.Parse can yield PDF/A levels too, so they are refused
                            // here and only plain PDF levels get through.
                            if (profile.Conformance.IsPdfA)
                            {
                                throw new ArgumentException("Parameter <conf> must not define a PDF/A conformance.");
                            }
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

            // Exactly one output is created because all images go into a single document; the
            // OutputPdfs[0] access below relies on this.
            StateUpdater.CreateOutputPdfs(state, 1);

            Converter c = new Converter();
            state.OutputPdfs[0].Document = c.ConvertMultiple(state.InImages, state.OutputPdfs[0].Stream, profile, state.OutputOptions);
            return (int)ReturnCode.Success;
        }
        #endregion
    }
}
