/*
 * Runs the signer's document-level processing on every input PDF without adding a signature and
 * writes each result to its matching output. The option loop collects copy options. With -pkcs11,
 * it also loads a module and opens a session that is handed to the signer, and -fp requests full
 * parallelization on that module. When a module and session exist, they are disposed after
 * processing and the degree of parallelism follows the module's flag. Without them, every document
 * is processed in parallel with a null session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Sign;

namespace PdfTools.Shell.Commands.Security
{
    class ProcessSignatures : SecurityCommands, ICommand
    {
        public string Name { get { return "process-signatures"; } }
        public string Description { get { return "Apply document-level processing options without any signature operation using a built-in or a PKCS#11 provider"; } }

        public string Options
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Example: in.pdf process-signatures -rs Signed -avi Latest out.pdf");
                sb.AppendLine("           in.pdf process-signatures -m /path/module.dll -s \"12\" -pwd asdf -avi All out.pdf");
                sb.AppendLine();
                sb.Append(CopyOptions);
                sb.AppendLine();
                sb.AppendLine("  PKCS#11 Provider Options:");
                sb.AppendLine("    Only needed in case validation information shall be added by a PKCS#11 module");
                sb.AppendLine("    -pkcs11 <module> <slot> <pwd>");
                sb.AppendLine("        <module>             Path to PKCS#11 module library");
                sb.AppendLine("        <slot>               Slot number or \"\" for first available slot");
                sb.AppendLine("        <pwd>                Password for cryptographic device");
                sb.AppendLine("    -fp                      Enable full parallelization (Only set, when PKCS#11 module is thread safe)");
                return sb.ToString();
            }
        }

        public List<string> Usages => new() { "[options]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var outputOptions = new OutputOptions();

            // Both stay null unless -pkcs11 is given, and the module path is used for processing
            // only when both are set.
            PdfTools.Crypto.Providers.Pkcs11.Module? module = null;
            Crypto.Providers.Pkcs11.Session? session = null;
            bool enableFullParallelization = false;
            while (args.TryPeek(out var arg))
            {
                if (arg == "-pkcs11")
                {
                    args.Dequeue();

                    if (!args.TryDequeue(out string? modulePath))
                        throw new ArgumentException("Required parameter <module> is missing.");

                    // The module path is the argument right after -pkcs11; CreatePkcs11Session
                    // then reads the session arguments that follow it from the same queue.
                    module = PdfTools.Crypto.Providers.Pkcs11.Module.Load(modulePath);

                    if (state.IsVerbose)
                        Console.WriteLine($"Successfully initialized module \"{modulePath}\".");

                    session = CreatePkcs11Session(args, module);

                    if (state.IsVerbose)
                        Console.WriteLine("Successfully created PKCS#11 session.");

                    continue;
                }

                if (arg == "-fp")
                {
                    if (!args.TryPeek(out string? _))
                        continue;

                    args.Dequeue();
                    enableFullParallelization = true;
                    continue;
                }

                if (ParseCopyOptions(args, arg, outputOptions))
                    continue;

                // Any argument that none of the branches above accept ends parsing with an error.
                throw new ArgumentException($"Invalid argument {arg}.");
            }

            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // Only encryption and metadata settings come from the state; other copy options parsed
            // above are kept.
            if (state.OutputOptions != null)
            {
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            signer.Warning += SignerWarningHandler;

            if (module != null && session != null)
            {
                // This is the only place the flag is set, and only to true; without the request,
                // the module keeps whatever value it already has.
                if (enableFullParallelization)
                    module.EnableFullParallelization = enableFullParallelization;

                // Disposal runs in reverse order, session first and then module, after every
                // document has been processed.
                using (module)
                using (session)
                { 
                    // This loop runs in parallel only when -fp set the module property.
                    Parallel.For(0, state.InputPdfs.Count, new ParallelOptions { MaxDegreeOfParallelism = module.EnableFullParallelization ? -1 : 1 }, i =>
                    {
                        state.OutputPdfs[i].Document = signer.Process(
                            state.InputPdfs[i].Document,
                            state.OutputPdfs[i].Stream,
                            outputOptions,
                            session);
                    });
                }
            }
            else
            {
                // Without a PKCS#11 session, documents are always processed in parallel and the
                // signer receives null for the session.
                Parallel.For(0, state.InputPdfs.Count, i =>
                {
                    state.OutputPdfs[i].Document = signer.Process(
                        state.InputPdfs[i].Document,
                        state.OutputPdfs[i].Stream,
                        outputOptions,
                        null);
                });
            }

            return (int)ReturnCode.Success;
        }
    }
}
