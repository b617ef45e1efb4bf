using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfTools.Shell.ArgsParser
{
    public static partial class Sdk
    {
        public static void Parse(Queue<string> args, bool isVerbose = false)
        {
            var queue = args;
            // The key is only read, and its tokens stay in the queue.
            if (queue.Contains("-license"))
            {
                var license = GetOptionValue(queue, "-license");
                if(isVerbose)
                {
                    Console.WriteLine("License key set.");
                }
                Pdf.Sdk.License = license;
            }
        }

        public static string Options = @"
<sdk> (0..1)

  -license <key> (0..1)
    Sets the PdfTools SDK feature license.
";
        public static string Usage = "[-license <key>]";
        public static string Version = $"v{Pdf.Sdk.Version}";
    }
}
