/*
 * Certifies every input PDF with a signature made by the built-in crypto provider and writes each
 * certified document to its matching output. Execute owns the provider for the whole run.
 * ParseOptions builds the signature configuration from the provider, reads permissions, copy
 * options and signature options, and applies any timestamp server to the provider before signing
 * starts. One shared Signer then certifies the documents in parallel, using the same signature,
 * permissions and output options for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Crypto.Providers.BuiltIn;
using PdfTools.Pdf;
using PdfTools.Sign;
using OutputOptions = PdfTools.Sign.OutputOptions;

namespace PdfTools.Shell.Commands.Security
{
    class CertifyBuiltin : SecurityCommands, ICommand
    {
        public string Name { get { return "certify-builtin"; } }
        public string Description { get { return "Certify a PDF document using a built-in provider"; } }

        public string Options
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Example: in.pdf certify-builtin cert.pfx abcd -h Sha256 -pm Annotate \\");
                sb.AppendLine("           ./resources/app_config.xml -tv \"company=Nebula Networks\" -p 1 out.pdf");
                sb.AppendLine("           in.pdf certify-builtin cert.p12 abcd -fn MyField -sci Peter out.pdf");
                sb.AppendLine();
                sb.AppendLine("  Provider configuration:");
                sb.AppendLine("    <cert>                   Path to the signing certificate in PKCS#12 format (.p12, .pfx)");
                sb.AppendLine("    <pwd>                    Password to decrypt the private key of the certificate");
                sb.AppendLine();
                sb.AppendLine("  Signature configuration:");
                sb.AppendLine("    -pm <perms>              Certify permissions.");
                sb.AppendLine("                             Values: "+string.Join(", ", Enum.GetNames(typeof(MdpPermissions))));
                sb.AppendLine("                             Default: NoChanges");
                sb.Append(BuiltinSignatureOptions);
                sb.Append(BaseSignatureOptions);
                sb.AppendLine();
                sb.Append(AppearanceOptions);
                sb.AppendLine();
                sb.Append(CopyOptions);
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages => new() { "<cert> <pwd> [options] [<app> [options]] [copy_options]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // The provider is disposed when Execute returns, after the parallel loop has finished,
            // so it stays alive for every Certify call.
            using var provider = new Provider();

            // Parsing happens before inputs and outputs are set up, so argument errors surface
            // before any output is created.
            var (signature, outputOptions, mdpPerms) = ParseOptions(provider, args);

            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // For these two settings only, the state's values override what the parsed copy
            // options hold.
            if (state.OutputOptions != null)
            {
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            signer.Warning += SignerWarningHandler;

            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = signer.Certify(
                    state.InputPdfs[i].Document,
                    signature,
                    state.OutputPdfs[i].Stream,
                    mdpPerms,
                    outputOptions);
            });

            return (int)ReturnCode.Success;
        }


        private (Crypto.Providers.BuiltIn.SignatureConfiguration, OutputOptions, MdpPermissionOptions)
            ParseOptions(Crypto.Providers.BuiltIn.Provider provider, Queue<string> args)
        {
            // CreateSignature reads from the same queue before the option loop runs, and the loop
            // sees only what CreateSignature leaves behind.
            var signature = CreateSignature(provider, args);

            var outputOptions = new OutputOptions();
            // Stays null when -pm is absent, and Certify then receives that null.
            MdpPermissionOptions? mdpPerms = null;
            // Empty means no timestamp server; ParseBuiltinSignatureOptions may set it through the
            // ref parameter.
            var timestampServer = "";
            while (args.TryPeek(out var arg))
            {
                if (arg == "-pm")
                {
                    args.Dequeue();
                    if (!args.TryDequeue(out string? perms))
                        throw new ArgumentException("Required parameter <perms> for certify permissions is missing.");
                    // Matching ignores case, so annotate and Annotate both parse; a name that is
                    // not an MdpPermissions member makes Enum.Parse throw.
                    mdpPerms = new MdpPermissionOptions(Enum.Parse<MdpPermissions>(perms, true));
                    continue;
                }

                // Copy options are tried before signature options, so they take any argument that
                // both would accept.
                if (ParseCopyOptions(args, arg, outputOptions))
                    continue;

                if (ParseBuiltinSignatureOptions(args, arg, signature, ref timestampServer))
                    continue;

                throw new ArgumentException($"Invalid argument {arg}.");
            }

            // The URL is applied once, after all arguments are read, so the final value the option
            // parser stored is the one used; a malformed URL makes the Uri constructor throw.
            if (!String.IsNullOrEmpty(timestampServer))
                provider.TimestampUrl = new Uri(timestampServer);

            return (signature, outputOptions, mdpPerms);
        }
    }
}
