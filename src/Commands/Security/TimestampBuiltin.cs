/*
 * Parses the arguments for adding a document timestamp through the built-in crypto provider, then
 * stamps every input PDF in the shell state. ParseOptions takes the timestamp URL from the front
 * of the queue and sets it on the provider. It then gets a timestamp configuration from that
 * provider and fills it and the output options from the remaining tokens. Execute creates the
 * provider, parses the arguments, prepares one output slot per input and merges output options
 * from the state. It then runs a single shared Signer over the inputs in parallel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using PdfTools.Crypto.Providers.BuiltIn;
using PdfTools.Pdf;
using PdfTools.Sign;

namespace PdfTools.Shell.Commands.Security
{
    /// <summary>
    /// Update, create and/or append a timestamp to a PDF document using the Built-In Provider.
    /// </summary>
    class TimestampBuiltin : SecurityCommands, ICommand
    {
        #region ICommand

        public string Name => "timestamp-builtin";

        public string Description => "Add a timestamp to a PDF document using a built-in provider";

        public string Options
        {
            get
            {
                var options = new System.Text.StringBuilder();
                options.AppendLine("  Example: in.pdf timestamp-builtin \"http://tsa.swisssign.net\" -h Sha256 \\");
                options.AppendLine("           ./path/app_config.xml -tv \"company=Nebula Networks\" -p 1 out.pdf");
                options.AppendLine("           in.pdf timestamp-builtin \"http://tsa.swisssign.net\" -fn MyField out.pdf");
                options.AppendLine();
                options.Append(TimestampConfiguration);
                options.AppendLine();
                options.Append(AppearanceOptions);
                options.AppendLine();
                options.Append(CopyOptions);
                options.AppendLine();
                return options.ToString();
            }
        }

        public List<string> Usages => new List<string> { "<tsa> [options] [<app> [options]] [copy_options]" };

        /// <summary>
        /// The URL must be the first remaining token. The loop then runs until the queue is empty
        /// or an exception is thrown, so every token after &lt;tsa&gt; is treated as an option of
        /// this command, and an unrecognized one aborts with an ArgumentException.
        /// </summary>
        private (PdfTools.Crypto.Providers.BuiltIn.TimestampConfiguration, PdfTools.Sign.OutputOptions) ParseOptions(Provider provider, Queue<string> args)
        {
            if (!args.TryDequeue(out string tsa))
                throw new ArgumentException("Required parameter <tsa> for the timestamp url is missing.");

            // new Uri throws UriFormatException when the token is not an absolute URI, so a host
            // name given without a scheme fails here.
            provider.TimestampUrl = new Uri(tsa);

            // Config
            var stampConfiguration = provider.CreateTimestamp();
            var outputOptions = new PdfTools.Sign.OutputOptions();

            // The token is peeked rather than dequeued so that the default branch can hand it,
            // still queued, to the appearance and copy-option parsers, which receive both the
            // queue and the token.
            while(args.TryPeek(out string arg))
            {
                switch(arg)
                {
                    case "-h":
                        args.Dequeue();
                        if (!args.TryDequeue(out string hashAlgo))
                            throw new ArgumentException("Required parameter <algo> for the hash algorithm is missing.");

                        // The parse ignores case, so "sha256" and "Sha256" both match; an unknown
                        // name makes Enum.Parse throw ArgumentException.
                        stampConfiguration.HashAlgorithm = Enum.Parse<PdfTools.Crypto.HashAlgorithm>(hashAlgo, true);
                        break;
                    case "-fn":
                        args.Dequeue();
                        if (!args.TryDequeue(out string fieldName))
                            throw new ArgumentException("Required parameter <name> for the name of the unsigned signature field is missing.");

                        stampConfiguration.FieldName = fieldName;
                        break;
                    default:
                        // A token is tried as an appearance option first, and only if that yields
                        // null is it tried as a copy option; if neither accepts it, the argument
                        // is rejected.
                        Appearance appearance = ParseAppearanceConfigurations(args, arg);
                        if(appearance != null)
                        {
                            stampConfiguration.Appearance = appearance;
                        }
                        else if (!ParseCopyOptions(args, arg, outputOptions))
                        {
                            throw new ArgumentException("Invalid argument " + arg + ".");
                        }
                        break;
                }
            }

            return (stampConfiguration, outputOptions);
        }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // The using declaration keeps the provider alive until Execute returns, which happens
            // only after Parallel.For has finished every document.
            using var provider = new Provider();
            var (stampConfiguration, outputOptions) = ParseOptions(provider, args);

            // Read input
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // State output options?
            if (state.OutputOptions is not null)
            {
                // When the state carries output options, these two values replace whatever the
                // copy options set, and they are copied even when null.
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            // The handler is attached before stamping, so warnings raised during AddTimestamp
            // reach it.
            signer.Warning += SignerWarningHandler;

            // All iterations share one Signer, configuration and OutputOptions object, and index i
            // writes only output slot i, which CreateOutputPdfs sized to the input count. An
            // exception in any iteration surfaces as an AggregateException.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = signer.AddTimestamp(state.InputPdfs[i].Document, stampConfiguration, state.OutputPdfs[i].Stream, outputOptions);
            });
            return (int)ReturnCode.Success;
        }

        #endregion
    }
}
