using System.Collections.Generic;
using System.Linq;

namespace PdfTools.Shell.ArgsParser
{
    public static partial class ArgsParser
    {
        public static bool IsCommand(string arg)
        {
            return
                   arg == "help"
                || arg == "validate"
                || arg == "claimed-conformance"
                || arg == "merge"
                || arg == "split"
                || arg == "import"
                || arg == "import-archive"
                || arg == "optimize-archive"
                || arg == "optimize-minimal"
                || arg == "optimize-print"
                || arg == "optimize-web"
                || arg == "optimize-mrc"
                || arg == "render-archive"
                || arg == "render-fax"
                || arg == "render-viewing"
                || arg == "build-signature-field"
                || arg == "convert"
                || arg == "add-signature-field"
                || arg == "validate-signatures"
                || arg == "list-signature-fields"
                || arg == "sign-builtin"
                || arg == "sign-pkcs11"
                || arg == "timestamp-builtin"
                || arg == "timestamp-pkcs11"
                || arg == "process-signatures"
                || arg == "certify-builtin"
                || arg == "certify-pkcs11";
        }

        public static bool IsOption(string arg)
        {
            return arg.StartsWith("-");
        }

        public static bool IsOutput(string arg)
        {
            // Only output path allowed at the end.
            return !arg.StartsWith("-") && !IsCommand(arg);
        }

        /// <summary>
        /// Consumes arguments until it finds item or an option. A following option or command
        /// counts as a flag: it is put back at the end of the queue and value becomes clear, or
        /// null when requiresValue is set. Returns whether item was seen.
        /// </summary>
        public static bool GetOrDefault(this Queue<string> args, string item, out string value, string clear = null, bool requiresValue = false)
        {
            bool found = false;
            value = null;
            while (args.Count > 0 && !ArgsParser.IsOption(args.Peek()))
            {
                var arg = args.Dequeue();
                if (arg == ":")
                {
                    continue;
                }

                if (arg == item)
                {
                    found = true;
                    if (args.Any())
                    {
                        value = args.Dequeue();
                        if (ArgsParser.IsOption(value) || IsCommand(value))
                        {
                            if (requiresValue)
                            {
                                args.Enqueue(value);
                                value = null;
                            }
                            else
                            {
                                // It is a flag
                                args.Enqueue(value);
                                value = clear;
                            } 
                        }
                        else
                        {
                            value = value ?? "";
                            break;
                        }
                    }
                    else
                    {
                        value = clear;
                        break;
                    }
                }
                else
                {
                    // A non-matching argument goes to the back of the queue, which changes
                    // argument order.
                    args.Enqueue(arg);
                    break;
                }
            }
            return found;
        }
    }
}
