/*
 * Implements "optimize-print", which reads command-line tokens into a Print optimization profile
 * and then optimizes every input PDF into its own output. Profile-specific flags are handled
 * inline. Tokens starting with -cs or -ncm are passed to ParseConversionStrategies from the
 * OptimizationCommands base, which also supplies the help section appended to Options. After
 * parsing, StateUpdater loads the input PDFs and creates one output per input. A single Optimizer
 * then processes the input/output pairs in parallel with the shared profile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Optimization;
using PdfTools.Optimization.Profiles;

using Print = PdfTools.Optimization.Profiles.Print;

namespace PdfTools.Shell.Commands.Optimization
{
    class OptimizePrint : OptimizationCommands, ICommand
    {
        #region ICommand Members

        public string Name { get { return ("optimize-print"); } }

        public string Description { get { return ("Optimize a PDF for printing"); } }

        /// <summary>
        /// The value lists for -as and -rsa are built from the CompressionAlgorithmSelection and
        /// RemovalStrategy enum names, so they follow those enums; the stated defaults are fixed
        /// text.
        /// </summary>
        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("  Image options:");
                sb.AppendLine("    -as <algo>        Selection of compression algorithm");
                sb.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CompressionAlgorithmSelection))));
                sb.AppendLine("                      Default: PreserveQuality");
                sb.AppendLine("    -q <qual>         Compression quality for lossy image compression algorithms");
                sb.AppendLine("                      Values: 0.0 to 1.0");
                sb.AppendLine("                      Default: 0.9");
                sb.AppendLine("    -drc              Disable color complexity reduction");
                sb.AppendLine();
                sb.AppendLine("  Font options:");
                sb.AppendLine("    -nmf              Not merge fonts and font programs");
                sb.AppendLine("    -rsf              Remove standard fonts");
                sb.AppendLine();
                sb.AppendLine("  Removal options:");
                sb.AppendLine("    -kai              Keep additional or alternative versions of images");
                sb.AppendLine("    -kat              Keep article sequential flows of articles");
                sb.AppendLine("    -rm               Remove metadata");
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
            Print profile = new Print();
            // The loop peeks rather than dequeues so that ParseConversionStrategies sees its own
            // leading token; every other case therefore dequeues the option itself first. A branch
            // that left the queue unchanged would make TryPeek return the same token forever.
            while (args.TryPeek(out string arg))
            {
                switch (arg)
                {
                    #region Profile specific command arguments

                    case "-as":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iAlgo))
                        {
                            throw new ArgumentException("Required compression algorithm parameter <algo> is missing.");
                        }

                        // Parsed case-insensitively, so any letter case of a
                        // CompressionAlgorithmSelection name is accepted; an unknown name makes
                        // Enum.Parse throw an ArgumentException.
                        profile.ImageRecompressionOptions.AlgorithmSelection = Enum.Parse<CompressionAlgorithmSelection>(iAlgo, true);
                        break;

                    case "-q":
                        args.Dequeue();
                        if (!args.TryDequeue(out string iQual))
                        {
                            throw new ArgumentException("Required compression quality parameter for lossy image compression algorithms <qual> is missing.");
                        }

                        // The invariant culture makes a dot the decimal separator, e.g. 0.75,
                        // whatever the system locale; the value is stored without a range check
                        // here.
                        profile.ImageRecompressionOptions.CompressionQuality = double.Parse(iQual, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    // These flags each flip one profile setting: -drc turns color reduction off,
                    // the keep flags below set their Remove option to false, and -rm and -roi set
                    // theirs to true.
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

                    case "-kai":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveAlternateImages = false;
                        break;

                    case "-kat":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveArticleThreads = false;
                        break;

                    case "-rm":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveMetadata = true;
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

                        // Case-insensitive RemovalStrategy name; an unknown name throws from
                        // Enum.Parse.
                        profile.RemovalOptions.RemoveSignatureAppearances = Enum.Parse<RemovalStrategy>(iStrat, true);
                        break;

                    #endregion

                    #region Group specific command arguments

                    // Matches any token with the -cs or -ncm prefix, not just exact names. The
                    // token is still at the front of the queue, so ParseConversionStrategies must
                    // dequeue it.
                    case string cs when (cs.StartsWith("-cs") || cs.StartsWith("-ncm")):
                        ParseConversionStrategies(args, profile);
                        break;

                    #endregion

                    default:
                        // An unknown token stops the command before any input is loaded or output
                        // created.
                        throw new ArgumentException("Invalid argument " + arg + ".");
                }
            }

            StateUpdater.SetInputPdfs(state);
            // One output per input, so index i pairs InputPdfs[i] with OutputPdfs[i] below.
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            Optimizer o = new Optimizer();
            // Iterations run concurrently and each writes only its own OutputPdfs slot, while all
            // of them share the Optimizer instance and the profile. An exception in any iteration
            // surfaces as an AggregateException from Parallel.For.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = o.OptimizeDocument(state.InputPdfs[i].Document, state.OutputPdfs[i].Stream, profile, state.OutputOptions);
            });

            return (int)ReturnCode.Success;
        }
        #endregion
    }
}
