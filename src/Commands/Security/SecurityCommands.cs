using System.Text;
using PdfTools.Crypto.Providers.Pkcs11;
using PdfTools.Sign;

namespace PdfTools.Shell.Commands.Security
{
    /// <summary>
    /// Shared base for the signature commands: the help blocks and the parsers of the provider,
    /// signature, appearance and copy options that several of them accept.
    /// </summary>
    class SecurityCommands : CommandGroup
    {
        /// <summary>
        /// The group title is fixed here; the commands that derive from this class inherit it
        /// together with the option parsers below.
        /// </summary>
        public SecurityCommands() : base("Security Commands") { }

        #region Option Definitions

        public StringBuilder BaseSignatureOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("    -h <algo>                Hash algorithm");
                // The value list is built from the enum names, so the help follows any change to
                // the hash algorithms. Parsing ignores case, so "sha256" is accepted as well.
                sb.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(Crypto.HashAlgorithm))));
                sb.AppendLine("                             Default: Sha256");
                sb.AppendLine("    -fn <name>               Name of the signature field: an unsigned field of that name is signed,");
                sb.AppendLine("                             else a new field is created");
                sb.AppendLine("                             Default: A unique field name is created");
                sb.AppendLine("    -sci <info>              Contact information of the signer");
                return sb;
            }
        }

        public StringBuilder BuiltinSignatureOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("    -ts <url>                URL of the time-stamp server; the signature gets a time-stamp");
                return sb;
            }
        }

        /// <summary>
        /// This block has the same text as BuiltinSignatureOptions. A change to the -ts help has to
        /// be made in both.
        /// </summary>
        public StringBuilder Pkcs11SignatureOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("    -ts <url>                URL of the time-stamp server; the signature gets a time-stamp");
                return sb;
            }
        }

        public StringBuilder Pkcs11ProviderConfiguration
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Provider configuration:");
                sb.AppendLine("    <path-to-module>         Path to the PKCS#11 module library");
                sb.AppendLine("    <slot>                   Slot number or \"\" for the first slot with a token");
                sb.AppendLine("    <pwd>                    Password (PIN) of the cryptographic device");
                sb.AppendLine("    -fp                      Enable full parallelization (only when the module is thread safe)");
                return sb;
            }
        }

        public StringBuilder TimestampConfiguration
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Timestamp configuration:");
                sb.AppendLine("    <tsa>                    URL of the time-stamp server");
                sb.AppendLine("    -h <algo>                Hash algorithm");
                sb.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(Crypto.HashAlgorithm))));
                sb.AppendLine("                             Default: Sha256");
                sb.AppendLine("    -fn <name>               Name of the signature field: an unsigned field of that name is used,");
                sb.AppendLine("                             else a new field is created");
                sb.AppendLine("                             Default: A unique field name is created");
                return sb;
            }
        }

        public StringBuilder AppearanceOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Appearance:");
                sb.AppendLine("    <app>                    Appearance file (.xml or .json); without one the signature is invisible");
                sb.AppendLine("    -tv <name=value>         Value of the custom text variable <name> of the appearance");
                sb.AppendLine("    -p <page>                The page number where the appearance is positioned");
                sb.AppendLine("                             Default: Last page");
                // Every appearance help block ends with the margin options. This matches
                // ParseAppearanceOptions, which takes the margins only after an appearance file.
                sb.Append(MarginOptions);
                return sb;
            }
        }

        public StringBuilder MarginOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Margins (distance of the bounding box from the page edges):");
                sb.AppendLine("    -lm <length>             Left margin");
                sb.AppendLine("    -rm <length>             Right margin");
                sb.AppendLine("    -tm <length>             Top margin");
                sb.AppendLine("    -bm <length>             Bottom margin");
                sb.AppendLine("                             Default: the box is placed in the lower right corner");
                sb.AppendLine("    Allowed units: pt, in, mm, cm, m");
                return sb;
            }
        }

        public StringBuilder CopyOptions
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("  Copy options:");
                sb.AppendLine("    -rs <removal>            Remove signatures");
                // The values come from the same enums that ParseCopyOptions parses, so the help
                // and the parser cannot list different names.
                sb.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(SignatureRemoval))));
                sb.AppendLine("                             Default: None");
                sb.AppendLine("    -avi <info>              Add validation information (certificates) of the signatures");
                sb.AppendLine("                             Values: " + string.Join(", ", Enum.GetNames(typeof(AddValidationInformation))));
                sb.AppendLine("                             Default: None");
                return sb;
            }
        }

        #endregion

        #region Parsers

        /// <summary>
        /// Reads &lt;cert&gt; and &lt;pwd&gt; from the front of the queue and creates the signature from
        /// that PKCS#12 file.
        /// </summary>
        public Crypto.Providers.BuiltIn.SignatureConfiguration CreateSignature(Crypto.Providers.BuiltIn.Provider provider, Queue<string> args)
        {
            // Both values are positional and are taken before any option is looked at. A missing
            // one throws ArgumentException before the file is opened.
            if (!args.TryDequeue(out string cert))
                throw new ArgumentException("Required parameter <cert> for the signing certificate is missing.");
            if (!args.TryDequeue(out string password))
                throw new ArgumentException("Required parameter <pwd> for the password of the certificate is missing.");
            // The stream is disposed when this method returns, so the certificate file is read
            // only during CreateSignatureFromCertificate. A path that does not exist throws from
            // File.OpenRead.
            using var stream = File.OpenRead(cert);
            return provider.CreateSignatureFromCertificate(stream, password);
        }

        /// <summary>
        /// Reads &lt;slot&gt;, &lt;pwd&gt; and an optional -fp, and opens a session on that slot's
        /// device; an empty slot means the first slot with a token.
        /// </summary>
        public Session CreatePkcs11Session(Queue<string> args, Module module)
        {
            if (!args.TryDequeue(out string slot))
                throw new ArgumentException("Required parameter <slot> is missing.");
            if (!args.TryDequeue(out string password))
                throw new ArgumentException("Required parameter <pwd> for the password of the device is missing.");
            // -fp is recognised only directly after <pwd>. It is peeked first, so any other
            // argument stays in the queue for the option parsers. It is set on the module before
            // the session is created.
            if (args.TryPeek(out string fp) && fp == "-fp")
            {
                args.Dequeue();
                module.EnableFullParallelization = true;
            }

            var devices = module.Devices;
            // An empty slot argument ("") picks the first device. Otherwise the slot must parse as
            // ulong, and text such as "-1" or "a" throws from ulong.Parse. That parse runs inside
            // the lambda, so it runs only when the module has devices. With no devices, a
            // malformed slot gives the "no token" ArgumentException instead.
            var device = string.IsNullOrEmpty(slot)
                ? devices.FirstOrDefault() ?? throw new ProcessingException("The module has no slot with a token.")
                : devices.FirstOrDefault(d => d.SlotId == ulong.Parse(slot)) ?? throw new ArgumentException($"There is no token in slot {slot}.");
            return device.CreateSession(password);
        }

        /// <summary>
        /// Both provider-specific configurations are passed to the same parser as
        /// Sign.SignatureConfiguration, so the two commands accept exactly the same signature
        /// options.
        /// </summary>
        public bool ParseBuiltinSignatureOptions(Queue<string> args, string arg, Crypto.Providers.BuiltIn.SignatureConfiguration signature, ref string timestampServer)
        {
            return ParseSignatureOptions(args, arg, signature, ref timestampServer);
        }

        public bool ParsePkcs11SignatureOptions(Queue<string> args, string arg, Crypto.Providers.Pkcs11.SignatureConfiguration signature, ref string timestampServer)
        {
            return ParseSignatureOptions(args, arg, signature, ref timestampServer);
        }

        /// <summary>
        /// Handles -ts, -h, -fn, -sci and an appearance file with its options; returns false when
        /// arg is none of them.
        /// </summary>
        bool ParseSignatureOptions(Queue<string> args, string arg, Sign.SignatureConfiguration signature, ref string timestampServer)
        {
            // On entry, arg is the peeked head of the queue and has not been removed yet. Each
            // case dequeues it first and then its value. Returning false leaves the queue
            // untouched, so the caller can offer arg to another parser.
            switch (arg)
            {
                case "-ts":
                    args.Dequeue();
                    // Only the URL is stored here. The caller applies it after all options are
                    // read, and an empty value ("") means no time-stamp.
                    if (!args.TryDequeue(out timestampServer))
                        throw new ArgumentException("Required parameter <url> for the time-stamp server is missing.");
                    return true;
                case "-h":
                    args.Dequeue();
                    if (!args.TryDequeue(out string hash))
                        throw new ArgumentException("Required parameter <algo> for the hash algorithm is missing.");
                    // The match ignores case, and a name that is not in the enum throws
                    // ArgumentException.
                    signature.HashAlgorithm = Enum.Parse<Crypto.HashAlgorithm>(hash, true);
                    return true;
                case "-fn":
                    args.Dequeue();
                    if (!args.TryDequeue(out string fieldName))
                        throw new ArgumentException("Required parameter <name> for the name of the signature field is missing.");
                    signature.FieldName = fieldName;
                    return true;
                case "-sci":
                    args.Dequeue();
                    if (!args.TryDequeue(out string contactInfo))
                        throw new ArgumentException("Required parameter <info> for the contact information is missing.");
                    signature.ContactInfo = contactInfo;
                    return true;
            }
            // Any other argument is tried as an appearance file. A second appearance file replaces
            // the first one, together with the options read after it.
            var appearance = ParseAppearanceConfigurations(args, arg);
            if (appearance == null)
                return false;
            signature.Appearance = appearance;
            return true;
        }

        /// <summary>
        /// When arg is an appearance file (.xml or .json), reads it and the appearance options that
        /// follow it; else returns null and leaves the queue as it is.
        /// </summary>
        public Appearance ParseAppearanceConfigurations(Queue<string> args, string arg)
        {
            // The check looks only at the extension. An option such as "-x" has none and yields
            // null, while a missing .xml or .json file throws from File.OpenRead.
            var extension = Path.GetExtension(arg).ToLowerInvariant();
            if (extension != ".xml" && extension != ".json")
                return null;
            args.Dequeue();
            Appearance appearance;
            using (var stream = File.OpenRead(arg))
                appearance = extension == ".xml" ? Appearance.CreateFromXml(stream) : Appearance.CreateFromJson(stream);
            // The loop body is empty because ParseAppearanceOptions dequeues what it uses. The
            // loop stops at the first argument that is not an appearance option and leaves it for
            // the caller.
            while (args.TryPeek(out string next) && ParseAppearanceOptions(args, next, appearance))
            {
            }
            return appearance;
        }

        /// <summary>
        /// Handles -tv, -p and the margins -lm, -rm, -tm, -bm; returns false when arg is none of them.
        /// </summary>
        public bool ParseAppearanceOptions(Queue<string> args, string arg, Appearance appearance)
        {
            // The check happens before anything is dequeued, so a false result leaves the queue as
            // it was.
            if (arg is not ("-tv" or "-p" or "-lm" or "-rm" or "-tm" or "-bm"))
                return false;
            args.Dequeue();
            if (!args.TryDequeue(out string value))
                throw new ArgumentException($"Required parameter for {arg} is missing.");
            switch (arg)
            {
                case "-tv":
                    var split = value.IndexOf('=');
                    // A value without '=' gives -1, and an empty name such as "=x" gives 0; both
                    // are rejected. The split is at the first '=', so "a=b=c" sets a to "b=c", and
                    // "a=" sets a to "". A repeated name overwrites the earlier value.
                    if (split <= 0)
                        throw new ArgumentException($"Invalid text variable \"{value}\": <name>=<value> is expected.");
                    appearance.CustomTextVariables[value.Substring(0, split)] = value.Substring(split + 1);
                    break;
                case "-p":
                    // int.Parse throws on text that is not a number. No range check against the
                    // page count is made here.
                    appearance.PageNumber = int.Parse(value);
                    break;
                case "-lm":
                    appearance.Left = Geometry.Units.Length.Parse(value);
                    break;
                case "-rm":
                    appearance.Right = Geometry.Units.Length.Parse(value);
                    break;
                case "-tm":
                    appearance.Top = Geometry.Units.Length.Parse(value);
                    break;
                case "-bm":
                    appearance.Bottom = Geometry.Units.Length.Parse(value);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Handles -rs and -avi; returns false when arg is neither.
        /// </summary>
        public bool ParseCopyOptions(Queue<string> args, string arg, Sign.OutputOptions options)
        {
            switch (arg)
            {
                case "-rs":
                    args.Dequeue();
                    if (!args.TryDequeue(out string removal))
                        throw new ArgumentException("Required parameter <removal> for the signature removal is missing.");
                    options.RemoveSignatures = Enum.Parse<SignatureRemoval>(removal, true);
                    return true;
                case "-avi":
                    args.Dequeue();
                    if (!args.TryDequeue(out string info))
                        throw new ArgumentException("Required parameter <info> for the validation information is missing.");
                    options.AddValidationInformation = Enum.Parse<AddValidationInformation>(info, true);
                    return true;
            }
            return false;
        }

        public void SignerWarningHandler(object sender, WarningEventArgs e)
        {
            // The context is left out when it is null or empty: "Warning: msg" instead of "Warning
            // (ctx): msg".
            Console.WriteLine($"Warning{(string.IsNullOrEmpty(e.Context) ? "" : $" ({e.Context})")}: {e.Message}");
        }

        #endregion
    }
}
