/*
 * Implements optimize-mrc: an Mrc profile for documents with mixed raster content is adjusted from
 * command-line flags, then every input PDF is optimized into its paired output. Besides the shared
 * image, font and removal flags, -lr and -lq set the resolution and quality of the foreground and
 * background layers, and -rp turns on picture recognition. Execute peeks each token, consumes the
 * flag and any value, and writes the profile; tokens starting with "-cs" or "-ncm" are handed,
 * still queued, to the base class parser. After parsing, inputs and outputs are set up in state
 * and documents are optimized in parallel with a shared Optimizer and profile.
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
    class OptimizeMrc : OptimizationCommands, ICommand
    {
        public string Name => "optimize-mrc";

        public string Description => "Optimize a PDF containing Mixed Raster Content";

        /// <summary>
        /// Help is rebuilt on each read with enum names from Enum.GetNames. The listed ranges and
        /// defaults are text only and are not applied by Execute.
        /// </summary>
        public string Options
        {
            get
            {
                var optionsHelp = new StringBuilder();
                optionsHelp.AppendLine("  Image options:");
                optionsHelp.AppendLine("    -as <algo>        Selection of compression algorithm");
                optionsHelp.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(CompressionAlgorithmSelection))));
                optionsHelp.AppendLine("                      Default: Balanced");
                optionsHelp.AppendLine("    -lr <res>         The target resolution in DPI (dots per inch) for downsampling MRC foreground and background layers");
                optionsHelp.AppendLine("                      Values: 1.0 to 10000.0");
                optionsHelp.AppendLine("                      Default: 70");
                optionsHelp.AppendLine("    -lq <qual>        The image quality for MRC foreground and background layers");
                optionsHelp.AppendLine("                      Values: 0.0 to 1.0");
                optionsHelp.AppendLine("                      Default: 0.25");
                optionsHelp.AppendLine("    -rp               The option to recognize photographic regions when doing MRC");
                optionsHelp.AppendLine("    -rc               Enable color complexity reduction");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Font options:");
                optionsHelp.AppendLine("    -nmf              Not merge fonts and font programs");
                optionsHelp.AppendLine("    -rsf              Remove standard fonts");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Removal options:");
                optionsHelp.AppendLine("    -rai              Remove additional or alternative versions of images");
                optionsHelp.AppendLine("    -kat              Keep article sequential flows of articles");
                optionsHelp.AppendLine("    -roi              Remove output intent");
                optionsHelp.AppendLine("    -kpi              Keep piece-info dictionary");
                optionsHelp.AppendLine("    -kst              Keep the data describing the logical structure of a PDF");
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

        public List<string> Usages
        {
            get
            {
                return new List<string>() { "[profile_options]" };
            }
        }

        /// <summary>
        /// Reads until args is empty, so any token that is not a known flag throws
        /// ArgumentException, and a repeated flag keeps its last value. Each case dequeues the flag
        /// it peeked, and the cases that take a value dequeue one more, so no token is consumed
        /// twice.
        /// </summary>
        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var profile = new Mrc();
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
                        // Enum.Parse with ignoreCase true; an unknown algorithm name throws.
                        profile.ImageRecompressionOptions.AlgorithmSelection = Enum.Parse<CompressionAlgorithmSelection>(compressionAlgorithm, true);
                        break;
                    case "-lr":
                        args.Dequeue();
                        if (!args.TryDequeue(out var layerResolutionDPI))
                        {
                            throw new ArgumentException("Required layer resolution parameter <res> is missing.");
                        }
                        // Invariant culture, as for "-lq", keeps "70.5" locale independent. The
                        // 1.0 to 10000.0 range in the help text is not checked here.
                        profile.LayerResolutionDPI = Double.Parse(layerResolutionDPI, CultureInfo.InvariantCulture);
                        break;
                    case "-lq":
                        args.Dequeue();
                        if (!args.TryDequeue(out var layerCompressionQuality))
                        {
                            throw new ArgumentException("Required layer compression quality parameter for MRC foreground and background layers <qual> is missing.");
                        }
                        // A value such as "0.25" is stored as given; nothing here clamps it into
                        // the 0.0 to 1.0 range the help lists.
                        profile.LayerCompressionQuality = Double.Parse(layerCompressionQuality, CultureInfo.InvariantCulture);
                        break;
                    case "-rp":
                        args.Dequeue();
                        profile.RecognizePictures = true;
                        break;
                    // Unlike the other optimize commands, whose -drc turns color complexity
                    // reduction off, -rc here turns it on.
                    case "-rc":
                        args.Dequeue();
                        profile.ImageRecompressionOptions.ReduceColorComplexity = true;
                        break;
                    case "-nmf":
                        args.Dequeue();
                        profile.FontOptions.Merge = false;
                        break;
                    case "-rsf":
                        args.Dequeue();
                        profile.FontOptions.RemoveStandardFonts = true;
                        break;
                    case "-rai":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveAlternateImages = true;
                        break;
                    // This profile mixes both kinds of removal flag: -rsf, -rai and -roi set a
                    // property to true, while -kat, -kpi, -kst and -kt set one to false.
                    case "-kat":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveArticleThreads = false;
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
                        if (!args.TryDequeue(out var removeSigAppearances))
                        {
                            throw new ArgumentException("Required signature appearance removal strategy parameter <strat> is missing.");
                        }
                        // Case-insensitive parse into RemovalStrategy; an unknown name throws from
                        // Enum.Parse.
                        profile.RemovalOptions.RemoveSignatureAppearances = Enum.Parse<RemovalStrategy>(removeSigAppearances, true);
                        break;
                    default:
                        // A prefix test routes tokens such as "-csa" on with the flag still at the
                        // head of the queue, since ParseConversionStrategies dequeues it itself.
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

            // State inputs are set up only after every flag has parsed. Outputs are created one
            // per input, so index i pairs them in the loop below.
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            var optimizer = new Optimizer();
            // Iterations share the Optimizer, the profile and state.OutputOptions, and each writes
            // only OutputPdfs[i]. An exception in any iteration surfaces from Parallel.For as an
            // AggregateException, so Success is returned only when all documents were optimized.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = optimizer.OptimizeDocument(state.InputPdfs[i].Document, state.OutputPdfs[i].Stream, profile, state.OutputOptions);
            });

            return (int)ReturnCode.Success;
        }
    }
}
