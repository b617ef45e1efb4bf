using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PdfTools.Pdf;

namespace PdfTools.Shell.ArgsParser
{
    /// <summary>
    /// Parses SDK options and initialises the SDK; producer and proxy are taken from the command
    /// line, and the licence key from -lk, a file or an environment variable.
    /// </summary>
    public class Sdk
    {
        public static void Parse(Queue<string> args, bool isVerbose)
        {
            string? key = null;
            var assembly = Assembly.GetEntryAssembly();
            
            if (assembly == null)
                throw new Exception("Could not find the process executable.");
            
            var attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
            // The default producer is the entry assembly's product name followed by this
            // assembly's version and a dot; a later -pr replaces it entirely.
            var producer = $"{attribute?.Product} {Assembly.GetExecutingAssembly().GetName().Version}.";

            if (isVerbose)
            {
                Console.WriteLine("Parsing SDK arguments... ");
                Console.Write("  ");
            }

            bool isFinished = false;

            // Stops at the first unrecognised token without dequeuing it, so the next parser sees
            // that token.
            while (args.TryPeek(out var token) && !isFinished)
            {
                switch (token)
                {
                    case "-lk":
                        args.Dequeue();
                        if (args.TryDequeue(out var k))
                        {
                            key = k;
                        }
                        else
                        {
                            throw new ArgumentException("Required parameter <key> is missing.");
                        }

                        if (isVerbose)
                        {
                            // The key is masked so verbose output never prints it.
                            Console.Write(token + " *** ");
                        }

                        break;
                    case "-pr":
                        args.Dequeue();
                        if (args.TryDequeue(out var p))
                        {
                            producer = p;
                        }
                        else
                        {
                            throw new ArgumentException("Required parameter <producer> is missing.");
                        }

                        if (isVerbose)
                        {
                            Console.Write(token + " " + producer + " ");
                        }

                        break;
                    case "-proxy":
                        args.Dequeue();
                        if (args.TryDequeue(out var proxy))
                        {
                            try
                            {
                                // The proxy is set on the SDK at once, before Initialize runs, and
                                // before later arguments are checked.
                                PdfTools.Sdk.Proxy = new Uri(proxy);
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException("Required parameter <url> is invalid.", ex);
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Required parameter <url> is missing.");
                        }

                        if (isVerbose)
                        {
                            Console.Write(token + " " + proxy + " ");
                        }

                        break;
                    case "-verbose":
                        // This is written even when isVerbose is false, because -verbose is only
                        // consumed here and isVerbose was fixed by the caller.
                        Console.Write(token + " ");
                        args.Dequeue();
                        break;
                    default:
                        isFinished = true;
                        break;
                }
            }

            // The -lk argument takes precedence; the file and the environment variable are
            // consulted only when it was not given.
            if (key == null)
            {
                key = LoadLicenseKeyFromFileOrEnvironment(isVerbose);
            }

            if (isVerbose)
            {
                Console.WriteLine();
                Console.WriteLine("Successful.");
            }
            
            // With no key from any source, Initialize is not called at all, and the producer and
            // proxy values are not applied through it.
            if (key != null)
            {
                PdfTools.Sdk.Initialize(key, producer);
            }
        }

        private const string PdfToolsSdkLicenseEnvVar = "PDFTOOLS_SDK_LICENSE";
        private const string PdfToolsSdkLicenseFileName = ".pdftools-sdk-license";

        /// <summary>
        /// The file in the current directory takes precedence over the environment variable; null
        /// is returned when neither exists.
        /// </summary>
        private static string? LoadLicenseKeyFromFileOrEnvironment(bool isVerbose)
        {
            string? key = null;
            var path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), PdfToolsSdkLicenseFileName);

            if (System.IO.File.Exists(path))
            {
                // Trimming drops surrounding whitespace and newlines; an existing file that is
                // empty yields an empty string rather than null, so the environment variable is
                // not consulted.
                key = System.IO.File.ReadAllText(path).Trim();
                if (isVerbose)
                    Console.WriteLine("License key loaded from " + path);
            }

            if (key == null)
            {
                key = System.Environment.GetEnvironmentVariable(PdfToolsSdkLicenseEnvVar);
                if (key != null && isVerbose)
                    Console.WriteLine($"License key loaded from environment variable {PdfToolsSdkLicenseEnvVar}.");
            }

            return key;
        }

        public static string Description
        {
            get { return "SDK options"; }
        }

        public static string Usage
        {
            get { return "[sdk_options]"; }
        }

        public static string Options
        {
            get
            {
                var sb = new StringBuilder();

                Utility.AppendWrapText(sb, "SDK Options:", 100, 27);
                Utility.AppendWrapText(sb, "  -lk <key>                License key", 100, 27);
                Utility.AppendWrapText(sb, "                           Alternatively, this option can be omitted and the license key can be loaded from:", 100, 27);
                Utility.AppendWrapText(sb, "                             - A file named .pdftools-sdk-license in the current directory containing only the license.", 100, 27);
                Utility.AppendWrapText(sb, "                             - The environment variable PDFTOOLS_SDK_LICENSE containing the whole license string.", 100, 27);
                Utility.AppendWrapText(sb, "  -pr <producer>           Producer suffix", 100, 27);
                Utility.AppendWrapText(sb, "  -proxy <url>             Proxy URL", 100, 27);
                Utility.AppendWrapText(sb, "  -verbose                 Set verbose mode", 100, 27);
                return sb.ToString();
            }
        }
    }
}
