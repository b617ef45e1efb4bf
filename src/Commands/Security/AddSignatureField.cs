/*
 * Adds an empty signature field to every input PDF and writes each result to its matching output.
 * ParseOptions turns the width and height arguments into a field bounding box, then reads the
 * field name, copy options and appearance options. Execute prepares inputs and outputs and merges
 * the state's encryption and metadata settings into the parsed output options. It then uses one
 * shared Signer to process all documents in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Crypto.Providers.BuiltIn;
using PdfTools.Sign;

namespace PdfTools.Shell.Commands.Security
{
    class AddSignatureField : SecurityCommands, ICommand
    {
        public string Name { get { return "add-signature-field"; } }
        public string Description { get { return "Add a signature field to a PDF document"; } }

        public string Options
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Example: in.pdf add-signature-field 12pt 45mm -p 1 -rm 9pt -bm 11pt out.pdf");
                sb.AppendLine();
                sb.AppendLine("  Bounding Box Configuration:");
                sb.AppendLine("    Set the dimensions of the signature field's bounding box using the following options:");
                sb.AppendLine("    <width>                  Width of the bounding box (e.g., 12pt)");
                sb.AppendLine("    <height>                 Height of the bounding box (e.g., 45mm)");
                sb.AppendLine("    Allowed units: pt, in, mm, cm, m");
                sb.AppendLine();
                sb.Append(MarginOptions);
                sb.AppendLine();
                sb.AppendLine("  Signature configuration:");
                sb.AppendLine("    -fn <name>               The name of the new signature field");
                sb.AppendLine("                             Default: A unique field name is created");
                sb.AppendLine("    -p <page>                The page number where the field is positioned");
                sb.AppendLine("                             Default: Last page");
                sb.AppendLine();
                sb.Append(CopyOptions);
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages => new() { "<width> <height> [options]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // Arguments are parsed before inputs and outputs are set up, so a bad or missing
            // argument throws before any output PDF is created.
            var (fieldOptions, outputOptions) = ParseOptions(args);

            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // Only encryption and metadata come from the state; any other setting filled in while
            // parsing copy options is kept.
            if (state.OutputOptions != null)
            {
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            signer.Warning += SignerWarningHandler;

            // Index i pairs input i with output i, because CreateOutputPdfs sized the outputs to
            // the input count; each iteration writes only its own output slot.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = signer.AddSignatureField(
                    state.InputPdfs[i].Document,
                    fieldOptions,
                    state.OutputPdfs[i].Stream,
                    outputOptions);
            });

            return (int)ReturnCode.Success;
        }

        private (SignatureFieldOptions, OutputOptions) ParseOptions(Queue<string> args)
        {
            if (!args.TryDequeue(out string? width))
                throw new ArgumentException("Required parameter <width> is missing.");

            if (!args.TryDequeue(out string? height))
                throw new ArgumentException("Required parameter <height> is missing.");

            // Width and height are joined with a space, so 12pt and 45mm are parsed as the single
            // size string "12pt 45mm" before any option is read.
            var appearance = Appearance.CreateFieldBoundingBox(Geometry.Units.Size.Parse($"{width} {height}"));
            var outputOptions = new OutputOptions();
            // Stays null unless -fn is given; a later -fn replaces an earlier one.
            string? fieldName = null;

            // The loop runs until the queue is empty, so every branch that accepts an argument
            // must dequeue it; an argument that no branch accepts throws.
            while (args.TryPeek(out var arg))
            {
                if (arg == "-fn")
                {
                    args.Dequeue();
                    if (!args.TryDequeue(out string? name))
                        throw new ArgumentException("Required parameter <name> for the name of the unsigned signature field is missing.");
                    fieldName = name;
                    continue;
                }

                // Copy options are tried first; appearance options are tried only when
                // ParseCopyOptions returns false.
                if (!ParseCopyOptions(args, arg, outputOptions) &&
                    !ParseAppearanceOptions(args, arg, appearance))
                    throw new ArgumentException($"Invalid argument {arg}.");
            }

            return (new SignatureFieldOptions(appearance) { FieldName = fieldName }, outputOptions);
        }
    }
}
