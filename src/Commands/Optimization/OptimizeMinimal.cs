/*
 * Implements optimize-minimal: a MinimalFileSize profile is adjusted from command-line flags, then
 * every input PDF is optimized into its paired output. Unlike the archive command, most removal
 * and font flags here are "keep" flags that set a removal property to false, and -dr and -dt set
 * the image resolution properties. Execute peeks each token, consumes the flag and any value, and
 * writes the profile; tokens starting with "-cs" or "-ncm" go to the base class parser. After
 * parsing, inputs and outputs are set up in state and documents are optimized in parallel with one
 * shared Optimizer and profile.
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
    class OptimizeMinimal : OptimizationCommands, ICommand
    {
        public string Name => "optimize-minimal";

        public string Description => "Optimize a PDF for minimal file size";

        /// <summary>
        /// Help text is built on each read, with values from Enum.GetNames and the shared
        /// conversion section appended at the end. The defaults listed are text only; Execute does
        /// not apply them.
        /// </summary>
        public string Options
        {
            get
            {
                var optionsHelp = new StringBuilder();
                optionsHelp.AppendLine("  Image options:");
                optionsHelp.AppendLine("    -dr <res>         Target resolution value for images in dpi");
                optionsHelp.AppendLine("                      Default: 130");
                optionsHelp.AppendLine("    -dt <res>         Threshold resolution value for images in dpi");
                optionsHelp.AppendLine("                      Default: 1.4 times the target resolution");
                optionsHelp.AppendLine("    -as <algo>        Selection of compression algorithm");
                optionsHelp.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(CompressionAlgorithmSelection))));
                optionsHelp.AppendLine("                      Default: Balanced");
                optionsHelp.AppendLine("    -q <qual>         Compression quality for lossy image compression algorithms");
                optionsHelp.AppendLine("                      Values: 0.0 to 1.0");
                optionsHelp.AppendLine("                      Default: 0.75");
                optionsHelp.AppendLine("    -drc              Disable color complexity reduction");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Font options:");
                optionsHelp.AppendLine("    -nmf              Not merge fonts and font programs");
                optionsHelp.AppendLine("    -ksf              Keep standard fonts");
                optionsHelp.AppendLine();
                optionsHelp.AppendLine("  Removal options:");
                optionsHelp.AppendLine("    -rai              Remove additional or alternative versions of images");
                optionsHelp.AppendLine("    -kat              Keep article sequential flows of articles");
                optionsHelp.AppendLine("    -km               Keep metadata");
                optionsHelp.AppendLine("    -koi              Keep output intent");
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
        /// Reads args until the queue is empty, so every remaining token must be a known flag or
        /// ArgumentException is thrown. A repeated flag overwrites the earlier value. A missing
        /// value after -dr, -dt, -as, -q or -rsa throws before any PDF is set up in state.
        /// </summary>
        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var profile = new MinimalFileSize();
            while (args.TryPeek(out var arg))
            {
                switch (arg)
                {
                    // -dr and -dt parse with Double.Parse and no culture argument, so the current
                    // culture's decimal separator applies, whereas -q uses the invariant culture.
                    case "-dr":
                        args.Dequeue();
                        if (!args.TryDequeue(out var resolutionDpi))
                        {
                            throw new ArgumentException("Required target resolution parameter <res> is missing.");
                        }
                        profile.ResolutionDPI = Double.Parse(resolutionDpi);
                        break;
                    case "-dt":
                        args.Dequeue();
                        if (!args.TryDequeue(out var thresholdDpi))
                        {
                            throw new ArgumentException("Required threshold resolution parameter <res> is missing.");
                        }
                        // Set independently of -dr: "-dr 100 -dt 150" stores 100 and 150 as given,
                        // and nothing here relates the threshold to the target.
                        profile.ThresholdDPI = Double.Parse(thresholdDpi);
                        break;
                    case "-as":
                        args.Dequeue();
                        if (!args.TryDequeue(out var compressionAlgorithm))
                        {
                            throw new ArgumentException("Required compression algorithm parameter <algo> is missing.");
                        }
                        // Case-insensitive parse; an unknown algorithm name throws from
                        // Enum.Parse.
                        profile.ImageRecompressionOptions.AlgorithmSelection = Enum.Parse<CompressionAlgorithmSelection>(compressionAlgorithm, true);
                        break;
                    case "-q":
                        args.Dequeue();
                        if (!args.TryDequeue(out var compressionQuality))
                        {
                            throw new ArgumentException("Required compression quality parameter for lossy image compression algorithms <qual> is missing.");
                        }
                        // The invariant culture means "0.75" uses a dot in every locale; the 0.0
                        // to 1.0 range is not enforced here.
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
                    // -ksf and the -k removal flags below it set a property to false; -rai is the
                    // one removal flag here that sets one to true.
                    case "-ksf":
                        args.Dequeue();
                        profile.FontOptions.RemoveStandardFonts = false;
                        break;
                    case "-rai":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveAlternateImages = true;
                        break;
                    case "-kat":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveArticleThreads = false;
                        break;
                    case "-km":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveMetadata = false;
                        break;
                    case "-koi":
                        args.Dequeue();
                        profile.RemovalOptions.RemoveOutputIntents = false;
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
                        // Case-insensitive parse into RemovalStrategy; an unknown name throws.
                        profile.RemovalOptions.RemoveSignatureAppearances = Enum.Parse<RemovalStrategy>(removeSigAppearances, true);
                        break;
                    default:
                        // A prefix match routes any "-cs..." or "-ncm..." token on with the flag
                        // still queued; ParseConversionStrategies dequeues it and throws on names
                        // it does not support.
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

            // Inputs are set up only after all flags have parsed. Outputs are then created one per
            // input, so OutputPdfs[i] pairs with InputPdfs[i].
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            var optimizer = new Optimizer();
            // Iterations run concurrently and each assigns only its own output slot. Parallel.For
            // returns after all of them finish, and an exception thrown in any iteration surfaces
            // as an AggregateException.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = optimizer.OptimizeDocument(state.InputPdfs[i].Document, state.OutputPdfs[i].Stream, profile, state.OutputOptions);
            });

            // Reached only if no iteration threw.
            return (int)ReturnCode.Success;
        }
    }
}
