/*
 * Adds a document timestamp to every input PDF through a PKCS#11 module, with the timestamp URL
 * and configuration bound to a session opened on that module. Execute consumes arguments in the
 * order of the usage string. It dequeues and loads the module path, lets CreatePkcs11Session read
 * the session arguments that follow, and then ParseOptions takes <tsa> and everything after it.
 * The module and session stay open for the whole stamping run and are disposed in reverse order
 * when Execute returns. Parallelism across documents follows the module's
 * EnableFullParallelization setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using PdfTools.Crypto.Providers.Pkcs11;
using PdfTools.Pdf;
using PdfTools.Sign;

namespace PdfTools.Shell.Commands.Security
{
    class TimestampPkcs11 : SecurityCommands, ICommand
    {
        #region ICommand

        public string Name => "timestamp-pkcs11";

        public string Description => "Add a timestamp to a PDF document using a PKCS#11 provider";

        public string Options
        {
            get
            {
                var options = new System.Text.StringBuilder();
                options.AppendLine("  Example: in.pdf timestamp-pkcs11 /path/module.dll \"12\" asdf \"http://tsa.swisssign.net\" \\");
                options.AppendLine("           -h Sha256 ./path/app_config.xml -tv \"company=Nebula Networks\" -p 1 out.pdf");
                options.AppendLine("           in.pdf timestamp-pkcs11 /path/module.dll \"\" asdf \"http://tsa.swisssign.net\" -fn MyField out.pdf");
                options.AppendLine();
                options.Append(Pkcs11ProviderConfiguration);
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

        public List<string> Usages => new List<string> { "<path-to-module> <slot> <pwd> [-fp] <tsa> [options] [<app> [options]] [copy_options]" };

        /// <summary>
        /// Parsing works as in the built-in variant, except that the URL is set on the PKCS#11
        /// session and the configuration is created from it. The loop consumes the queue to its
        /// end, and any token it does not recognize throws.
        /// </summary>
        private (PdfTools.Crypto.Providers.Pkcs11.TimestampConfiguration, PdfTools.Sign.OutputOptions) ParseOptions(Session session, Queue<string> args)
        {
            if (!args.TryDequeue(out string tsa))
                throw new ArgumentException("Required parameter <tsa> for the timestamp url is missing.");

            // <tsa> must directly follow the session arguments. A token that is not an absolute
            // URI makes new Uri throw UriFormatException.
            session.TimestampUrl = new Uri(tsa);

            // Config
            var stampConfiguration = session.CreateTimestamp();
            var outputOptions = new PdfTools.Sign.OutputOptions();

            // The token is peeked so that the default branch can pass it, still queued, to the
            // appearance and copy-option parsers together with the queue.
            while (args.TryPeek(out string arg))
            {
                switch (arg)
                {
                    case "-h":
                        args.Dequeue();
                        if (!args.TryDequeue(out string hashAlgo))
                            throw new ArgumentException("Required parameter <algo> for the hash algorithm is missing.");

                        // The parse ignores case, and an unknown algorithm name throws
                        // ArgumentException.
                        stampConfiguration.HashAlgorithm = Enum.Parse<PdfTools.Crypto.HashAlgorithm>(hashAlgo, true);
                        break;
                    case "-fn":
                        args.Dequeue();
                        if (!args.TryDequeue(out string fieldName))
                            throw new ArgumentException("Required parameter <name> for the name of the unsigned signature field is missing.");

                        stampConfiguration.FieldName = fieldName;
                        break;
                    default:
                        // Appearance options take precedence over copy options; a token accepted
                        // by neither is rejected.
                        Appearance appearance = ParseAppearanceConfigurations(args, arg);
                        if (appearance != null)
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
            // The module path must be the first token after the command name. Per Usages, the
            // slot, password and optional -fp follow it, and the queue is handed on to
            // CreatePkcs11Session positioned at those tokens.
            if(!args.TryDequeue(out string modulePath))
            {
                throw new ArgumentException("Required parameter <module> is missing.");
            }

            using Module module = Module.Load(modulePath);
            // These messages are written only after Load and CreatePkcs11Session have returned, so
            // each one confirms that its step completed.
            if (state.IsVerbose)
            {
                Console.WriteLine("Successfully initialized module \"" + modulePath + "\".");
            }

            using Session session = CreatePkcs11Session(args, module);
            if (state.IsVerbose)
            {
                Console.WriteLine("Successfully created PKCS#11 session.");
            }

            // Options are parsed only after the session exists, because ParseOptions writes the
            // timestamp URL into that session and creates the configuration from it.
            var (stampConfiguration, outputOptions) = ParseOptions(session, args);

            // Read input
            StateUpdater.SetInputPdfs(state);
            // Creates one output slot per input, so index i of the inputs pairs with index i of
            // the outputs in the loop below.
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // State output options?
            if (state.OutputOptions is not null)
            {
                // When the state carries output options, its encryption and metadata settings
                // replace those from the copy options, and they are copied even when null.
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            // The handler is attached before stamping, so warnings raised during AddTimestamp are
            // reported.
            signer.Warning += SignerWarningHandler;

            // Documents are stamped in parallel with the same signer and session-bound
            // configuration only when -fp allows it; each index writes only its own output slot.
            Parallel.For(0, state.InputPdfs.Count, new ParallelOptions { MaxDegreeOfParallelism = module.EnableFullParallelization ? -1 : 1 }, i =>
            {
                state.OutputPdfs[i].Document = signer.AddTimestamp(state.InputPdfs[i].Document, stampConfiguration, state.OutputPdfs[i].Stream, outputOptions);
            });

            return (int)ReturnCode.Success;
        }

        #endregion
    }
}
