/*
 * Implements the optimize-archive command: it builds an Archive profile, lets command-line flags
 * adjust it, then optimizes every input PDF into a matching output. Execute peeks each argument,
 * consumes the flag and any value, and writes the setting onto the profile. Unknown flags that
 * start with "-cs" or "-ncm" go to the shared ParseConversionStrategies. Only after all arguments
 * are read are input and output PDFs set up in state; documents are then optimized in parallel
 * with one Optimizer and one profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Optimization;
using PdfTools.Optimization.Profiles;

namespace PdfTools.Shell.Commands.Optimization
{
    class OptimizeArchive : OptimizationCommands, ICommand
    {
        public string Name => "optimize-archive";

        public string Description => "Optimize a PDF for archiving";

        /// <summary>
        /// Help text is rebuilt on each read. The shared conversion and metadata section from the
        /// base class is appended last, so it always matches that class's list.
        /// </summary>
        public string Options
        {
            get
            {
                var optionsHelp = new StringBuilder();
                optionsHelp.AppendLine("  Image options:");
                optionsHelp.AppendLine("    -as <algo>        Selection of compression algorithm");
                optionsHelp.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(CompressionAlgorithmSelection))));
                optionsHelp.AppendLine("                      Default: PreserveQuality");
                optionsHelp.AppendLine("    -q <qual>         Compression quality for lossy image compression algorithms");
                optionsHelp.AppendLine("                      Values: 0.0 to 1.0");
                optionsHelp.AppendLine("                      Default: 0.9");
                optionsHelp.AppendLine("    -drc              Disable color complexity reduction");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Font options:");
                optionsHelp.AppendLine("    -nmf              Not merge fonts and font programs");
                optionsHelp.AppendLine("    -rsf              Remove standard fonts");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Removal options:");
                optionsHelp.AppendLine("    -rai              Remove additional or alternative versions of images");
                optionsHelp.AppendLine("    -rat              Remove article sequential flows of articles");
                optionsHelp.AppendLine("    -rm               Remove metadata");
                optionsHelp.AppendLine("    -roi              Remove output intent");
                optionsHelp.AppendLine("    -rpi              Remove piece-info dictionary");
                optionsHelp.AppendLine("    -rst              Remove the data describing the logical structure of a PDF");
                optionsHelp.AppendLine("    -kt               Keep thumbnails");
                optionsHelp.AppendLine("    -rsa <strat>      Remove signature appearance");
                optionsHelp.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(RemovalStrategy))));
                optionsHelp.AppendLine("                      Default: Flatten");
                optionsHelp.AppendLine();
                optionsHelp.Append(ConversionStrategiesOptions);
                optionsHelp.AppendLine();
                return optionsHelp.ToString();
            }
        }

        /// <summary>
        /// A single usage form: the command takes only profile options and no positional arguments.
        /// </summary>
        public List<string> Usages
        {
            get
            {
                return new List<string>() { "[profile_options]" };
            }
        }

        /// <summary>
        /// Consumes every argument left in args, and the loop stops only when the queue is empty.
        /// Any token that is not a known flag, including a stray file name, therefore throws
        /// ArgumentException. Flags may repeat and the last one wins: "-q 0.5 -q 0.8" leaves
        /// quality 0.8. Returns Success once every document is optimized; a failure inside the
        /// parallel loop surfaces as an exception rather than a return code.
        /// </summary>
        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var profile = new Archive();
            // Peeks rather than dequeues, so the default branch can leave the flag queued for
            // ParseConversionStrategies, which dequeues it itself.
            while (args.TryPeek(out var arg))
            {
                switch (arg)
                {
                    case "-as":
                        args.Dequeue();
                        if (!args.TryDequeue(out var compressionAlgorithm))
                        {
                            throw new ArgumentException("Required compression algorithm parameter <algo> is missing.");
                        }
                        // Case-insensitive parse; a name not in CompressionAlgorithmSelection
                        // makes Enum.Parse throw.
                        profile.ImageRecompressionOptions.AlgorithmSelection = Enum.Parse<CompressionAlgorithmSelection>(compressionAlgorithm, true);
                        break;
                    case "-q":
                        args.Dequeue();
                        if (!args.TryDequeue(out var compressionQuality))
                        {
                            throw new ArgumentException("Required compression quality parameter for lossy image compression algorithms <qual> is missing.");
                        }
                        // The invariant culture means "0.9" is read with a dot as the decimal
                        // separator in every locale. The 0.0 to 1.0 range stated in the help is
                        // not checked here.
                        profile.ImageRecompressionOptions.CompressionQuality = Double.Parse(compressionQuality, CultureInfo.InvariantCulture);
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
                    // In this profile the removal flags only ever switch a removal on; -kt is the
                    // one flag here that switches one off.
                    case "-rai":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveAlternateImages = true;
                        break;
                    case "-rat":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveArticleThreads = true;
                        break;
                    case "-rm":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveMetadata = true;
                        break;
                    case "-roi":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveOutputIntents = true;
                        break;
                    case "-rpi":
                        args.Dequeue();
                        profile.RemovalOptions.RemovePieceInfo = true;
                        break;
                    case "-rst":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveStructureTree = true;
                        break;
                    case "-kt":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveThumbnails = false;
                        break;
                    case "-rsa":
                        args.Dequeue();
                        if (!args.TryDequeue(out var removeSigAppearances))
                        {
                            throw new ArgumentException("Required signature appearance removal strategy parameter <strat> is missing.");
                        }
                        profile.RemovalOptions.RemoveSignatureAppearances = Enum.Parse<RemovalStrategy>(removeSigAppearances, true);
                        break;
                    default:
                        // A prefix test rather than an exact match, so any "-cs..." token is
                        // routed on; ParseConversionStrategies rejects the ones it does not know.
                        if (arg.StartsWith("-cs") || arg.StartsWith("-ncm"))
                        {
                            ParseConversionStrategies(args, profile);
                        }
                        else
                        {
                            throw new ArgumentException("Invalid argument " + arg + ".");
                        }
                        break;
                }
            }

            // Input PDFs are set up only after parsing, so a bad flag throws before SetInputPdfs
            // runs. Outputs are then created one per input, so index i pairs each input with its
            // output.
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            var optimizer = new Optimizer();
            // Each iteration writes only its own OutputPdfs[i] slot; the optimizer, the profile
            // and OutputOptions are shared by all iterations.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = optimizer.OptimizeDocument(state.InputPdfs[i].Document, state.OutputPdfs[i].Stream, profile, state.OutputOptions);
            });

            return (int)ReturnCode.Success;
        }
    }
}
