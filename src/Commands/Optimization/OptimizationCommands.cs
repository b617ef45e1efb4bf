/*
 * Supplies the help text and parser for the conversion-strategy and metadata options shared by the
 * optimize commands. Each subclass appends ConversionStrategiesOptions to its own help. When a
 * subclass's parser meets an argument starting with "-cs" or "-ncm", it hands that option, still
 * queued, to ParseConversionStrategies, which edits the profile the subclass built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PdfTools.Optimization;
using PdfTools.Optimization.Profiles;

namespace PdfTools.Shell.Commands.Optimization
{
    class OptimizationCommands : CommandGroup
    {
        /// <summary>
        /// Builds a new StringBuilder on each read. The value lists come from Enum.GetNames, so a
        /// member added to ConversionStrategy shows up in the help without edits here.
        /// </summary>
        public StringBuilder ConversionStrategiesOptions
        {
            get
            {
                var options = new StringBuilder();
                options.AppendLine("  Conversion strategies:");
                options.AppendLine("    -csa <strat>      Conversion strategy for annotations");
                options.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(ConversionStrategy))));
                options.AppendLine("                      Default: Copy");
                options.AppendLine("    -csf <strat>      Conversion strategy for form fields");
                options.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(ConversionStrategy))));
                options.AppendLine("                      Default: Copy");
                options.AppendLine("    -csl <strat>      Conversion strategy for links");
                options.AppendLine("                      Values: " + String.Join(", ", Enum.GetNames(typeof(ConversionStrategy))));
                options.AppendLine("                      Default: Copy");
                options.AppendLine();
                options.AppendLine("  Metadata options:");
                options.AppendLine("    -ncm              Not copy metadata");
                return options;
            }
        }

        /// <summary>
        /// Expects the option itself still at the head of args: it dequeues the option here, then
        /// the option's value if one is needed. Values parse case-insensitively, so a value that
        /// differs from a member name only in letter case still matches, and an unknown name makes
        /// Enum.Parse throw. Any other option, such as "-csx", throws ArgumentException.
        /// </summary>
        public void ParseConversionStrategies(Queue<string> args, Profile profile)
        {
            var option = args.Dequeue();
            switch (option)
            {
                case "-csa":
                    if (!args.TryDequeue(out var conversionStrategy))
                    {
                        throw new ArgumentException("Required conversion strategy parameter for annotations <strat> is missing.");
                    }
                    profile.RemovalOptions.Annotations = Enum.Parse<ConversionStrategy>(conversionStrategy, true);
                    break;
                case "-csf":
                    if (!args.TryDequeue(out var conversionStrategyFF))
                    {
                        throw new ArgumentException("Required conversion strategy parameter for form fields <strat> is missing.");
                    }
                    profile.RemovalOptions.FormFields = Enum.Parse<ConversionStrategy>(conversionStrategyFF, true);
                    break;
                case "-csl":
                    if (!args.TryDequeue(out var conversionStrategyL))
                    {
                        throw new ArgumentException("Required conversion strategy parameter for links <strat> is missing.");
                    }
                    profile.RemovalOptions.Links = Enum.Parse<ConversionStrategy>(conversionStrategyL, true);
                    break;
                // -ncm both stops metadata from being copied and turns on metadata removal, in one
                // step.
                case "-ncm":
                    profile.CopyMetadata = false;
                    profile.RemovalOptions.RemoveMetadata = true;
                    break;
                default:
                    throw new ArgumentException("Strategy option " + option + " not available.");
            }
        }

        public OptimizationCommands() : base("Optimization Commands") { }
    }
}
