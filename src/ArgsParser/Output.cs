using PdfTools.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfTools.Shell.ArgsParser
{
    public static class Output
    {
        public static void Parse(Queue<string> args, State state, bool isVerbose = false)
        {
            if (isVerbose)
            {
                Console.WriteLine("Parsing output paths... ");
            }

            string path = null;
            if (args.Any())
            {
                path = args.Dequeue();
                // The comparison ignores case and is done on the raw strings, so differently
                // spelled paths to the same file are not caught.
                if (state.InPathsPwd.Any(x => string.Equals(x.Item1, path, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new ArgumentException("Output path cannot be one of the input paths. No in-place writing supported!");
                }

                if (path.Contains("*")) // Use pattern for filenames
                {
                    path = Path.GetFullPath(path);
                    var outDir = Path.GetDirectoryName(path);
                    // A directory part of "*" falls back to the directory of the first input.
                    if(outDir == "*")
                    {
                        // Use input path if none is available
                        if(state.InPathsPwd.FirstOrDefault()?.Item1 != null)
                        {
                            outDir = Path.GetDirectoryName(state.InPathsPwd.First().Item1);
                        }
                        else
                        {
                            throw new ArgumentException("Working directory for output paths with wildcards is \"*\". No input path is provided as base for the output paths.");
                        }
                    }

                    path = Path.Combine(outDir, Path.GetFileName(path));

                    // A wildcard output path also overwrites Pattern, which
                    // CreateFilePathsFromPattern then matches against the input paths.
                    state.Pattern = path;
                }
            }

            state.OutPath = path;
        }

        public static string Options = @"
<output> (0..1)

Any kind of one-file output appends its results to the given output filename,
thus overwrites it if already existing. If no output file is provided, the
output is just discarded.

An output path, if provided by user, is always its last argument. By adding a '*' to
the output path, user can provide a filename pattern, that will be used to build
dynamic output paths and filenames for multiple input files. These dynamic filenames
are based on and (re-)generated from their input filename for all pattern '*'
matching the filesystem.

".TrimStart();

        public static string Usage = "[<output>]";
    }
}
