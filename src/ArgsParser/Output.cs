using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfTools.Pdf;

namespace PdfTools.Shell.ArgsParser
{
    public class Output
    {
        public static void Parse(Queue<string> args, State state, bool isVerbose)
        {
            if (isVerbose)
            {
                Console.WriteLine("Parsing output option arguments... ");
                Console.WriteLine("  " + String.Join(" ", args));
            }

            // A first token without an extension is not taken as the output path and stays in the
            // queue, so output options can still follow; an empty queue ends parsing without
            // touching the output options.
            if (args.TryPeek(out var outPath))
            {
                // Only the presence of an extension is checked here; whether it is ".pdf" is
                // enforced inside the option loop.
                if (Path.HasExtension(outPath))
                {
                    state.OutPath = outPath;
                    args.Dequeue();
                }
            }
            else
            {
                return;
            }

            // Output options are built only when tokens remain after the path, so with nothing
            // after the path state.OutputOptions is left as it was.
            if (args.Count > 0)
            {
                string? userPassword = null;
                string? ownerPassword = null;

                // Permissions default to All and change only when -opw supplies its second
                // argument.
                var permissions = Permission.All;

                var mss = new MetadataSettings();

                bool isFinished = false;

                // Parsing stops at the first unrecognised token and leaves it in the queue for the
                // next parser, so output options must come right after the output path.
                while (args.TryPeek(out var token) && !isFinished)
                {
                    // A password option after a non-PDF output path throws.
                    if ((token == "-opw" || token == "-upw") && state.OutPath != null &&
                        !String.Equals(Path.GetExtension(state.OutPath), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Passwords can only be set for PDFs.");
                    }

                    switch (token)
                    {
                        // -opw takes two values in fixed order, owner password then permissions; a
                        // missing second value throws even though the owner password was already
                        // read.
                        case "-opw":
                            args.Dequeue();
                            if (args.TryDequeue(out var o))
                            {
                                ownerPassword = o;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <own> is missing.");
                            }

                            if (args.TryDequeue(out var p))
                            {
                                // Enum.Parse accepts a comma-separated list for a flags enum, so
                                // "Print,Copy" combines values; an unknown name throws
                                // ArgumentException.
                                permissions = Enum.Parse<Permission>(p, ignoreCase: true);
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <perms> is missing.");
                            }
                            break;
                        case "-upw":
                            args.Dequeue();
                            if (args.TryDequeue(out var u))
                            {
                                userPassword = u;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <upw> is missing.");
                            }

                            break;
                        case "-t":
                            args.Dequeue();
                            if (args.TryDequeue(out var title))
                            {
                                mss.Title = title;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <title> is missing.");
                            }

                            break;
                        case "-a":
                            args.Dequeue();
                            if (args.TryDequeue(out var author))
                            {
                                mss.Author = author;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <author> is missing.");
                            }

                            break;
                        case "-s":
                            args.Dequeue();
                            if (args.TryDequeue(out var subject))
                            {
                                mss.Subject = subject;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <subject> is missing.");
                            }

                            break;
                        case "-k":
                            args.Dequeue();
                            if (args.TryDequeue(out var keywords))
                            {
                                mss.Keywords = keywords;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <keywords> is missing.");
                            }

                            break;
                        case "-c":
                            args.Dequeue();
                            if (args.TryDequeue(out var creator))
                            {
                                mss.Creator = creator;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <creator> is missing.");
                            }

                            break;
                        case "-p":
                            args.Dequeue();
                            if (args.TryDequeue(out var producer))
                            {
                                mss.Producer = producer;
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <producer> is missing.");
                            }

                            break;
                        case "-cd":
                            args.Dequeue();
                            if (args.TryDequeue(out var cd))
                            {
                                // DateTimeOffset.Parse uses the current culture and throws
                                // FormatException on an unparsable date; a value such as
                                // "2008-05-01T08:06:32+01:00" keeps its offset.
                                mss.CreationDate = DateTimeOffset.Parse(cd);
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <date> is missing.");
                            }

                            break;
                        case "-md":
                            args.Dequeue();
                            if (args.TryDequeue(out var md))
                            {
                                mss.ModificationDate = DateTimeOffset.Parse(md);
                            }
                            else
                            {
                                throw new ArgumentException("Required parameter <date> is missing.");
                            }

                            break;
                        // Tokens that are not output options end the loop here without being
                        // dequeued.
                        default:
                            isFinished = true;
                            break;
                    }
                }
                // A new OutputOptions replaces any earlier one, and its metadata settings are
                // assigned even when no metadata option was given.
                state.OutputOptions = new OutputOptions();
                state.OutputOptions.MetadataSettings = mss;
                
                // Encryption is created when either password is given, so a user password alone
                // still applies the default All permissions.
                state.OutputOptions.Encryption = (userPassword == null && ownerPassword == null) ? null : new Encryption(userPassword, ownerPassword, permissions);
            }

            if (isVerbose)
            {
                Console.WriteLine("Successful.");
            }
        }

        public static string Usage
        {
            get { return "[<output> [output_options]]"; }
        }

        public static string Options
        {
            get
            {
                var sb = new StringBuilder();

                // Every line wraps at 100 columns and continuation lines are indented by 27, which
                // matches the width of the option name column.
                Utility.AppendWrapText(sb, "Output Document:", 100, 27);
                Utility.AppendWrapText(sb, "  output.ext               Output file path. If the output involves multiple files, the files are named output1.ext, output2.ext ...",
                    100, 27);

                Utility.AppendWrapText(sb, "Output Options:", 100, 27);
                Utility.AppendWrapText(sb, "  -opw <opw> <perms>       Set owner password and permission flags", 100, 27);
                // The permission names are read from the enum itself, so the help text follows any
                // change to Permission.
                Utility.AppendWrapText(sb, "                           Permissions values: " + String.Join(", ", Enum.GetNames(typeof(Permission))), 100, 27);
                Utility.AppendWrapText(sb, "                           Permission values can be joined by ','", 100, 27);
                Utility.AppendWrapText(sb, "  -upw <upw>               Set user password", 100, 27);
                Utility.AppendWrapText(sb, "  -t <title>               Set title of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "  -a <author>              Set author of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "  -s <subject>             Set subject of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "  -k <keywords>            Set keywords of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "                           Keywords can be separated by ','  or ';'", 100, 27);
                Utility.AppendWrapText(sb, "  -c <creator>             Set creator of the PDF", 100, 27);

                Utility.AppendWrapText(sb, "  -cd <date>               Set creation date of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "                           Values: \"YYYY-MM-DDTHH:mm:ssZ\" defined by ISO 8601", 100, 27);
                Utility.AppendWrapText(sb, "                           Default: System time", 100, 27);
                Utility.AppendWrapText(sb, "                           Example: \"2008-05-01T08:06:32+01:00\"", 100, 27);
                Utility.AppendWrapText(sb, "  -md <date>               Set modification date of the PDF", 100, 27);
                Utility.AppendWrapText(sb, "                           Values: \"YYYY-MM-DDTHH:mm:ssZ\" defined by ISO 8601", 100, 27);
                Utility.AppendWrapText(sb, "                           Default: System time", 100, 27);
                Utility.AppendWrapText(sb, "                           Example: \"2008-05-01T08:06:32+01:00\"", 100, 27);

                return sb.ToString();
            }
        }
    }
}
