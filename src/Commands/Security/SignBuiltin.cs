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
    /// <summary>
    /// Signs every input document with a PKCS#12 certificate file through the built-in provider.
    /// </summary>
    class SignBuiltin : SecurityCommands, ICommand
    {
        public string Name { get { return "sign-builtin"; } }
        public string Description { get { return "Sign a PDF document using a built-in provider"; } }

        public string Options
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Example: in.pdf sign-builtin cert.pfx abcd -h Sha256 \\");
                sb.AppendLine("           ./resources/app_config.xml -tv \"company=Nebula Networks\" -p 1 out.pdf");
                sb.AppendLine("           in.pdf sign-builtin cert.p12 abcd -fn MyField -sci Peter -ts http://127.0.0.1:8080/ out.pdf");
                sb.AppendLine();
                sb.AppendLine("  Provider configuration:");
                sb.AppendLine("    <cert>                   Path to the signing certificate in PKCS#12 format (.p12, .pfx)");
                sb.AppendLine("    <pwd>                    Password to decrypt the private key of the certificate");
                sb.AppendLine();
                sb.AppendLine("  Signature configuration:");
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
            // The provider is disposed only after all documents are signed, because the
            // signature configuration made from it is used inside the parallel loop.
            using var provider = new Provider();

            // Options are read until the queue is empty. An argument that no parser takes throws
            // ArgumentException before any document is opened.
            var (signature, outputOptions) = ParseOptions(provider, args);

            StateUpdater.SetInputPdfs(state);
            // One output is created per input, and index i pairs them in the loop below.
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // Only encryption and metadata settings come from the shared state. The copy options
            // stay as given on this command line.
            if (state.OutputOptions != null)
            {
                outputOptions.Encryption = state.OutputOptions.Encryption;
                outputOptions.MetadataSettings = state.OutputOptions.MetadataSettings;
            }

            var signer = new Signer();
            signer.Warning += SignerWarningHandler;

            // Every iteration writes only its own output index, while the signer, the signature
            // and the output options are shared by all iterations.
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                state.OutputPdfs[i].Document = signer.Sign(
                    state.InputPdfs[i].Document,
                    signature,
                    state.OutputPdfs[i].Stream,
                    outputOptions);
            });

            return (int)ReturnCode.Success;
        }

        private (Crypto.Providers.BuiltIn.SignatureConfiguration, OutputOptions)
            ParseOptions(Crypto.Providers.BuiltIn.Provider provider, Queue<string> args)
        {
            var signature = CreateSignature(provider, args);

            var outputOptions = new OutputOptions();
            // Setting the URL on the provider rather than on the signature gives every document of
            // the run the same time-stamp server.
            var timestampServer = "";
            while (args.TryPeek(out var arg))
            {
                if (ParseCopyOptions(args, arg, outputOptions))
                    continue;

                if (ParseBuiltinSignatureOptions(args, arg, signature, ref timestampServer))
                    continue;

                throw new ArgumentException($"Invalid argument {arg}.");
            }

            // new Uri throws UriFormatException for a relative or malformed URL, and that happens
            // before any document is signed.
            if (!String.IsNullOrEmpty(timestampServer))
                provider.TimestampUrl = new Uri(timestampServer);

            return (signature, outputOptions);
        }
    }
}
