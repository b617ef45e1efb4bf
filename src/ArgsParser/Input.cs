using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfTools.Shell.ArgsParser
{
    public static partial class Input
    {
        public static void Parse(Queue<string> args, State state, bool isVerbose = false)
        {
            if (isVerbose)
            {
                Console.WriteLine("Parsing input paths (and passwords)... ");
            }

            ArgsParser.EnsureNextParameterIsNoCommand(args);

            var isWildcard = false;
            var paths = new List<string>();
            // Make sure the first parameter is a file, because <input> is mandatory
            if (File.Exists(args.Peek()))
            {
                while (args.Any())
                {
                    if (args.Peek().Contains("*"))
                    {
                        isWildcard = true;
                        AddFilesFromPattern(args.Dequeue(), paths);
                    }
                    else if (File.Exists(args.Peek()))
                    {
                        var path = args.Dequeue();
                        // Duplicate paths are dropped. Only explicitly named files are recorded in
                        // InPathsPwd, while wildcard matches go into paths only.
                        if (!paths.Contains(path))
                        {
                            paths.Add(path);
                            // Add to output without password in case input path = output path! 
                            state.InPathsPwd.Add(new Tuple<string, string>(path, null));
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                throw new FileNotFoundException("Missing input path!");
            }

            // Paths are passed without commands afterwards, otherwise "-password" is considered as path
            if (!ArgsParser.IsCommand(args.Peek()))
            {
                // Loop through args to get all passwords (input is always before command)
                var pwds = new List<string>();
                while (args.Any())
                {
                    var pwd = args.Peek();
                    if (!pwd.StartsWith("-"))
                    {
                        pwds.Add(pwd);
                        args.Dequeue();  // Pop for continue
                    }
                    else break;
                }

                if (pwds.Any())
                {
                    // Each path is tried with the passwords in order, and the first one that opens
                    // it is kept. Any error other than a password error stops the search for that
                    // path.
                    foreach (var inPathPwd in state.InPathsPwd.ToList())
                    {
                        var pwdsForPath = new List<string>();
                        foreach (var pwd in pwds)
                        {
                            // Test if document is openable with password
                            try
                            {
                                using var doc = Pdf.Document.Open(inPathPwd.Item1, pwd);
                                if (doc != null)
                                {
                                    pwdsForPath.Add(pwd);
                                    break;
                                }
                            }
                            catch (PdfTools.Pdf.PasswordException) { }
                            catch (Exception)
                            {
                                break;
                            }
                        }

                        // Only a user or owner password will be needed by the SDK
                        if (pwdsForPath.Any())
                        {
                            var newPath = new Tuple<string, string>(inPathPwd.Item1, pwdsForPath[0]);
                            // Replacing the entry moves it to the end of the list, which changes
                            // the input order.
                            state.InPathsPwd.Remove(inPathPwd);
                            state.InPathsPwd.Add(newPath);
                        }
                        else
                        {
                            throw new ArgumentException("The file named " + inPathPwd.Item1 + " cannot be decrypted with the given password.");
                        }
                        if (isVerbose)
                        {
                            foreach (var path in state.InPathsPwd)
                            {
                                Console.WriteLine("  " + path.Item1 + " " + ((path.Item2 != null) ? path.Item2 : "(without password)"));
                            }
                        }
                    }
                }
            }

            if (isVerbose)
            {
                Console.WriteLine("Successful.");
            }

            // Patterns need to be hardcoded in Linux/Mac, so use this for all systems...
            if (isWildcard)
            {
                // The first matched path, not the literal pattern, becomes the pattern used for
                // output names.
                state.Pattern = paths[0];
            }
        }

        private static void AddFilesFromPattern(string pattern, List<string> paths)
        {
            if (Path.IsPathRooted(pattern))
            {
                var dir = Path.GetDirectoryName(pattern);
                var name = Path.GetFileName(pattern);
                // Matching is recursive into subdirectories, and the results are sorted to give a
                // stable order.
                var filePaths = Directory.EnumerateFiles(dir, name, SearchOption.AllDirectories).ToList();
                filePaths.Sort();
                foreach (var path in filePaths)
                { 
                    if (!paths.Contains(path))
                    {
                        paths.Add(path);
                    }
                }
            }
            else
            {
                var baseDir = Directory.GetCurrentDirectory();
                var dir = Path.GetDirectoryName(pattern);
                var name = Path.GetFileName(pattern);
                var filePaths = Directory.EnumerateFiles(Path.Combine(baseDir, dir), name, SearchOption.AllDirectories).ToList();
                filePaths.Sort();
                // Relative patterns give paths relative to the current directory; the +1 removes
                // the separator.
                foreach (var path in filePaths.Select(x => x.Substring(baseDir.Length + 1)))
                {
                    if (!paths.Contains(path))
                    {
                        paths.Add(path);
                    }
                }
            }
        }
    }
}
