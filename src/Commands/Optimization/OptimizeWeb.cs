/*
 * Implements "optimize-web", where command-line tokens configure a Web optimization profile and
 * every input PDF is then optimized into a matching output. It follows the same flow as
 * optimize-print, with two extra resolution options. Its removal flags for alternate images and
 * metadata work in the opposite direction. Tokens with the -cs or -ncm prefix go to
 * ParseConversionStrategies from the OptimizationCommands base. StateUpdater loads the inputs and
 * creates one output per input before a single Optimizer runs over them in parallel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Optimization;
using PdfTools.Optimization.Profiles;

using Web = PdfTools.Optimization.Profiles.Web;

namespace PdfTools.Shell.Commands.Optimization
{
    class OptimizeWeb : OptimizationCommands, ICommand
    {
        #region ICommand Members

        public string Name { get { return ("optimize-web"); } }

        public string Description { get { return ("Optimize a PDF for web"); } }

        /// <summary>
        /// Help text; the listed defaults such as 150 dpi are fixed strings, not read from the
        /// profile, while the -as and -rsa value lists come from the enum names.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("  Image options:");
                sb.AppendLine("    -dr <res>         Target resolution value for images in dpi");
                sb.AppendLine("                      Default: 150");
                sb.AppendLine("    -dt <res>         Threshold resolution value for images in dpi");
                sb.AppendLine("                      Default: 1.4 times the target resolution");
                sb.AppendLine("    -as <algo>        Selection of compression algorithm");
                sb.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CompressionAlgorithmSelection))));
                sb.AppendLine("                      Default: Balanced");
                sb.AppendLine("    -q <qual>         Compression quality for lossy image compression algorithms");
                sb.AppendLine("                      Values: 0.0 to 1.0");
                sb.AppendLine("                      Default: 0.8");
                sb.AppendLine("    -drc              Disable color complexity reduction");
                sb.AppendLine();
                sb.AppendLine("  Font options:");
                sb.AppendLine("    -nmf              Not merge fonts and font programs");
                sb.AppendLine("    -rsf              Remove standard fonts");
                sb.AppendLine();
                sb.AppendLine("  Removal options:");
                sb.AppendLine("    -rai              Remove additional or alternative versions of images");
                sb.AppendLine("    -kat              Keep article sequential flows of articles");
                sb.AppendLine("    -km               Keep metadata");
                sb.AppendLine("    -roi              Remove output intent");
                sb.AppendLine("    -kpi              Keep piece-info dictionary");
                sb.AppendLine("    -kst              Keep the data describing the logical structure of a PDF");
                sb.AppendLine("    -kt               Keep thumbnails");
                sb.AppendLine("    -rsa <strat>      Remove signature appearance");
                sb.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(RemovalStrategy))));
                sb.AppendLine("                      Default: Flatten");
                sb.AppendLine();
                sb.Append(ConversionStrategiesOptions);
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages { get { return (new List<string>(new string[] { "[profile_options]" })); } }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            Web profile = new Web();
            // Peek first and dequeue inside each case, because the conversion-strategy branch
            // needs its leading token still queued. Every branch must remove at least one token,
            // or this loop would not end.
            while (args.TryPeek(out string arg))
            {
                switch (arg)
                {
                    #region Profile specific command arguments

                    case "-dr":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iRes))
                        {
                            throw new ArgumentException("Required target resolution parameter <res> is missing.");
                        }

                        // Parsed with the invariant culture, so 150 or 96.5 is read the same on
                        // every locale; the value is stored without further checks.
                        profile.ResolutionDPI = double.Parse(iRes, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "-dt":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iThres))
                        {
                            throw new ArgumentException("Required threshold resolution parameter <res> is missing.");
                        }

                        // ThresholdDPI is assigned only when -dt is given; otherwise the profile
                        // keeps whatever value it was created with.
                        profile.ThresholdDPI = double.Parse(iThres, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "-as":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iAlgo))
                        {
                            throw new ArgumentException("Required compression algorithm parameter <algo> is missing.");
                        }

                        // Case-insensitive enum name; an unknown name throws an ArgumentException
                        // from Enum.Parse.
                        profile.ImageRecompressionOptions.AlgorithmSelection = Enum.Parse<CompressionAlgorithmSelection>(iAlgo, true);
                        break;

                    case "-q":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iQual))
                        {
                            throw new ArgumentException("Required compression quality parameter for lossy image compression algorithms <qual> is missing.");
                        }

                        // Dot as decimal separator per the invariant culture, e.g. 0.8.
                        profile.ImageRecompressionOptions.CompressionQuality = double.Parse(iQual, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "-drc":
                        args.Dequeue();
                        profile.ImageRecompressionOptions.ReduceColorComplexity = false;
                        break;

                    case "-nmf":
                        args.Dequeue();
                        profile.FontOptions.Merge = false;
                        break;

                    case "-rsf":
                        args.Dequeue();
                        profile.FontOptions.RemoveStandardFonts = true;
                        break;

                    // Unlike optimize-print, the alternate-image flag here turns removal on, and
                    // -km below turns metadata removal off.
                    case "-rai":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveAlternateImages = true;
                        break;

                    // The keep flags -kat, -kpi, -kst and -kt each set their Remove option to
                    // false, and -roi sets output-intent removal to true.
                    case "-kat":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveArticleThreads = false;
                        break;

                    case "-km":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveMetadata = false;
                        break;

                    case "-roi":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveOutputIntents = true;
                        break;

                    case "-kpi":
                        args.Dequeue();
                        profile.RemovalOptions.RemovePieceInfo = false;
                        break;

                    case "-kst":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveStructureTree = false;
                        break;

                    case "-kt":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveThumbnails = false;
                        break;

                    case "-rsa":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iStrat))
                        {
                            throw new ArgumentException("Required signature appearance removal strategy parameter <strat> is missing.");
                        }

                        // Case-insensitive RemovalStrategy name; an unknown name throws.
                        profile.RemovalOptions.RemoveSignatureAppearances = Enum.Parse<RemovalStrategy>(iStrat, true);
                        break;

                    #endregion

                    #region Group specific command arguments

                    // Any token with the -cs or -ncm prefix. ParseConversionStrategies receives
                    // the queue with that token still at the front.
                    case string cs when (cs.StartsWith("-cs") || cs.StartsWith("-ncm")):
                        ParseConversionStrategies(args, profile);
                        break;

                    #endregion

                    default:
                        // Thrown before any input is read or output created.
                        throw new ArgumentException("Invalid argument " + arg + ".");
                }
            }

            StateUpdater.SetInputPdfs(state);
            // Input and output counts match, so index i pairs InputPdfs[i] with OutputPdfs[i].
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            Optimizer o = new Optimizer();
            // Runs the documents concurrently with one shared Optimizer and profile; each
            // iteration writes only OutputPdfs[i], and failures surface as an AggregateException.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = o.OptimizeDocument(state.InputPdfs[i].Document, state.OutputPdfs[i].Stream, profile, state.OutputOptions);
            });

            return (int)ReturnCode.Success;
        }
        #endregion
    }
}
