/*
 * Certifies every input PDF through a PKCS#11 module and writes each certified document to its
 * matching output. Arguments are consumed strictly in order: the module path first, then whatever
 * CreatePkcs11Session reads for the session, then the certificate name and options in
 * ParseOptions. The module and session stay open for the whole run and are disposed after all
 * documents are done. Certification runs in parallel only when the module reports
 * EnableFullParallelization; otherwise documents are certified one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Crypto.Providers.Pkcs11;
using PdfTools.Pdf;
using PdfTools.Sign;
using OutputOptions = PdfTools.Sign.OutputOptions;

namespace PdfTools.Shell.Commands.Security
{
    class CertifyPkcs11 : SecurityCommands, ICommand
    {
        public string Name { get { return "certify-pkcs11"; } }
        public string Description { get { return "Certify a PDF document using a PKCS#11 provider"; } }

        public string Options
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Example: in.pdf certify-pkcs11 /path/module.dll \"12\" asdf \"Cert 1\" -pm Annotate -h Sha256 \\");
                sb.AppendLine("                                 ./path/app_config.xml -tv \"company=Nebula Networks\" -p 1 out.pdf");
                sb.AppendLine("           in.pdf certify-pkcs11 /path/module.dll \"\" asdf \"Cert 1\" -fn MyField -sci Peter out.pdf");
                sb.AppendLine();
                sb.Append(Pkcs11ProviderConfiguration);
                sb.AppendLine();
                sb.AppendLine("  Signature configuration:");
                sb.AppendLine("    <name>                   Name of the signing certificate");
                sb.AppendLine("    -pm <perms>              Certify permissions.");
                sb.AppendLine("                             Values: "+string.Join(", ", Enum.GetNames(typeof(MdpPermissions))));
                sb.AppendLine("                             Default: NoChanges");
                sb.Append(Pkcs11SignatureOptions);
                sb.Append(BaseSignatureOptions);
                sb.AppendLine();
                sb.Append(AppearanceOptions);
                sb.AppendLine();
                sb.Append(CopyOptions);
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages => new() { "<path-to-module> <slot> <pwd> [-fp] <name> [options] [<app> [options]] [copy_options]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // The module path must come first; if it is missing, this throws before any module is
            // loaded.
            if (!args.TryDequeue(out string? modulePath))
                throw new ArgumentException("Required parameter <module> is missing.");

            // The nested using blocks dispose the session before the module. They still run when
            // Certify throws or when Execute returns from inside them.
            using (var module = PdfTools.Crypto.Providers.Pkcs11.Module.Load(modulePath))
            {
                if (state.IsVerbose)
                    Console.WriteLine($"Successfully initialized module \"{modulePath}\".");

                // According to the usage text, the slot and password arguments (and an optional
                // -fp) follow the module path in the queue that CreatePkcs11Session reads.
                using (var session = CreatePkcs11Session(args, module)) 
                {
                    if (state.IsVerbose)
                        Console.WriteLine("Successfully created PKCS#11 session.");

                    // Options are parsed only after the session exists, because the signature
                    // configuration is created from that session.
                    var (signature, outputOptions, mdpPerms) = ParseOptions(session, args);

                    StateUpdater.SetInputPdfs(state);
                    StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

                    if (state.OutputOptions != null)
                    {
                        outputOptions.Encryption = state.OutputOptions.Encryption;
                        outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
                    }

                    var signer = new Signer();
                    signer.Warning += SignerWarningHandler;

                    // All calls share one session, so they run in parallel only when the module
                    // has full parallelization enabled; otherwise the loop below certifies the
                    // documents one at a time in input order.
                    if (module.EnableFullParallelization)
                    {
                        Parallel.For(0, state.InputPdfs.Count, i =>
                        {
                            state.OutputPdfs[i].Document = signer.Certify(
                                state.InputPdfs[i].Document,
                                signature,
                                state.OutputPdfs[i].Stream,
                                mdpPerms,
                                outputOptions);
                        });
                    }
                    else
                    {
                        for (int i = 0; i < state.InputPdfs.Count; i++)
                        { 
                            state.OutputPdfs[i].Document = signer.Certify(
                                state.InputPdfs[i].Document,
                                signature,
                                state.OutputPdfs[i].Stream,
                                mdpPerms,
                                outputOptions);
                        }
                    }

                    return (int)ReturnCode.Success;
                }
            }
        }

        private (Crypto.Providers.Pkcs11.SignatureConfiguration signature, OutputOptions, MdpPermissionOptions)
            ParseOptions(Session session, Queue<string> args)
        {
            // The certificate name is the first argument after the session arguments; in the help
            // example it is "Cert 1".
            if (!args.TryDequeue(out string? certName))
                throw new ArgumentException("Required parameter <name> for the name of certificate is missing.");

            // The configuration is looked up by certificate name in the session, and every
            // document is certified with this same configuration.
            var signature = session.CreateSignatureFromName(certName);

            var outputOptions = new OutputOptions();
            MdpPermissionOptions? mdpPerms = null;
            var timestampServer = "";
            while (args.TryPeek(out var arg))
            {
                if (arg == "-pm")
                {
                    args.Dequeue();
                    if (!args.TryDequeue(out string? perms))
                        throw new ArgumentException("Required parameter <perms> for certify permissions is missing.");
                    // Case is ignored; an unknown permission name makes Enum.Parse throw.
                    mdpPerms = new MdpPermissionOptions(Enum.Parse<MdpPermissions>(perms, true));
                    continue;
                }

                // Copy options are checked before PKCS#11 signature options, so they take any
                // argument that both would accept.
                if (ParseCopyOptions(args, arg, outputOptions))
                    continue;

                if (ParsePkcs11SignatureOptions(args, arg, signature, ref timestampServer))
                    continue;

                throw new ArgumentException($"Invalid argument {arg}.");
            }

            // Applied to the session once all arguments are read. An empty value leaves the
            // session's timestamp URL unchanged, and a malformed URL makes the Uri constructor
            // throw.
            if (!String.IsNullOrEmpty(timestampServer))
                session.TimestampUrl = new Uri(timestampServer);

            return (signature, outputOptions, mdpPerms);
        }
    }
}
