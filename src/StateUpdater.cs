using PdfTools.Image;
using PdfTools.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfTools.Shell
{
    public class StateUpdater
    {
        /// <summary>
        /// This is true only before any command has produced output, that is, when the inputs still
        /// come straight from disk.
        /// </summary>
        public static bool IsValidatable(State state)
        {
            return state.OutputPdfs.Count == 0
                    && state.OutputImages.Count == 0
                    && state.InPathsPwd.Count > 0;
        }

        public static void SetInputPdfs(State state)
        {
            // Inputs from the previous step are disposed first so that each chained step owns only
            // its own inputs.
            CleanInput(state);

            if (state.OutputImages.Any())
            {
                throw new ArgumentException("A PDF consuming command cannot be used after an image creating command.");
            }

            // Read files from disk if no previous command created PDFs
            if (state.OutputPdfs == null || state.OutputPdfs.Count == 0)
            {
                if (state.InPathsPwd?.Count >= 1)
                {

                    // Every input path is opened eagerly with its password. A wrong password or a
                    // missing file throws here, before any processing starts.
                    state.InputPdfs.AddRange(state.InPathsPwd.Select(x => State.PdfDocument.Open(x.Item1, x.Item2)));
                }
                else
                {
                    throw new ArgumentException("There needs to be at least one PDF as input.");
                }
            }
            else
            {
                // The outputs of the previous command become the inputs and a new empty output map
                // is started. Input order follows the enumeration order of the dictionary.
                state.InputPdfs = state.OutputPdfs.Select(x => x.Value).ToList();
                state.OutputPdfs = new ConcurrentDictionary<int, State.PdfDocument>();
            }
        }

        public static void SetInputImages(State state)
        {
            CleanInput(state);

            if (state.OutputPdfs.Any())
            {
                throw new ArgumentException("An image consuming command cannot be used after a PDF creating command.");
            }

            // Read files from disk if no previous command created images
            if (state.OutputImages == null || state.OutputImages.Count == 0)
            {
                if (state.InPathsPwd?.Count >= 1)
                {
                    state.InputImages.AddRange(state.InPathsPwd.Select(x => State.ImageDocument.Open(x.Item1)));
                }
                else
                {
                    throw new ArgumentException("There needs to be at least one image as input.");
                }   
            }
            else
            {
                // Output images from an earlier step cannot feed another image step, so only
                // images read from disk are accepted.
                throw new ArgumentException("Image to image conversion is not supported.");
            }
        }

        public static void CreateOutputPdfs(State state, int pdfCount = 1)
        {
            if (state.OutputPdfs == null)
            {
                state.OutputPdfs = new ConcurrentDictionary<int, State.PdfDocument>();
            }

            int index;
            // When no output path is given, results live in memory streams and are written or
            // discarded later.
            if (string.IsNullOrEmpty(state.OutPath))
            {
                // Only as memory stream. Correct file handling will be done at the end by executor.
                index = 0;
                while (pdfCount > 0)
                {
                    state.OutputPdfs.TryAdd(index, State.PdfDocument.CreateInMemory());
                    index++;
                    pdfCount--;
                }
            }
            else
            {
                // Path.GetDirectoryName returns null for a root path such as "C:\", which is
                // rejected here.
                var outDir = Path.GetDirectoryName(Path.GetFullPath(state.OutPath)) ??
                    throw new ArgumentException("Invalid output path " + state.OutPath + ".");

                // Wildcard output creates one file per input path that matches the input pattern,
                // so pdfCount is ignored in this case.
                if (state.OutPath.Contains("*")) // Use pattern for filenames
                {
                    index = 0;
                    foreach (var outPath in CreateFilePathsFromPattern(state))
                    {
                        state.OutputPdfs.TryAdd(index, State.PdfDocument.Create(outPath));
                        index++;
                    }
                }
                else
                {
                    // Add index for filename if more than one
                    for (int i = 0; i < pdfCount; i++)
                    {
                        var outPath = state.OutPath;
                        // A counter is added only when there are several outputs. For example,
                        // out.pdf with count 2 gives out1.pdf and out2.pdf in the same directory,
                        // and the name always ends in ".pdf".
                        if (pdfCount > 1)
                        {
                            // Insert counter into the file name
                            outPath = Path.Combine(outDir, $"{Path.GetFileNameWithoutExtension(outPath)}{i+1}.pdf");
                        }                     
                        state.OutputPdfs.TryAdd(i, State.PdfDocument.Create(outPath));
                    }
                    
                }
            }
        }

        public static void CreateOutputImages(State state, ImageType imageType = ImageType.TIFF)
        {
            if(state.OutputImages == null)
            {
                state.OutputImages = new ConcurrentDictionary<int, ConcurrentDictionary<int, State.ImageDocument>>();
            }

            // No in-memory output, images are written to disk
            if (string.IsNullOrEmpty(state.OutPath))
            {
                throw new ArgumentException("Missing image output path.");
            }
            else
            {
                var outDir = Path.GetDirectoryName(Path.GetFullPath(state.OutPath)) ??
                    throw new ArgumentException("Invalid output path " + state.OutPath + ".");

                // One image set is created per input PDF, so SetInputPdfs must already have run.
                var pdfCount = state.InputPdfs.Count;

                if (state.OutPath.Contains("*")) // Use pattern for filenames
                {
                    int index = 0;
                    foreach (var outPath in CreateFilePathsFromPattern(state))
                    {
                        if(imageType == ImageType.TIFF)
                        {
                            state.OutputImages.TryAdd(index, new ConcurrentDictionary<int, State.ImageDocument>() { [0] = State.ImageDocument.Create(outPath) } );
                            index++;
                        }
                        else
                        {
                            // Index must line up with InputPdfs. This holds only when every input
                            // path matched the pattern, in the same order.
                            var pageCount = state.InputPdfs[index].Document.PageCount;
                            var imgDocs = new ConcurrentDictionary<int, State.ImageDocument>();
                            for (int pageIndex = 1; pageIndex <= pageCount; pageIndex++)
                            {
                                var pageIndexString = "";
                                // The page number is added only for multi-page documents. For
                                // example, a.pdf with 3 pages and PNG output gives a1.png, a2.png
                                // and a3.png.
                                if (pageCount > 1)
                                {
                                    pageIndexString = $"{pageIndex}";
                                }
                                var curOutPath = Path.Combine(outDir, (Path.GetFileNameWithoutExtension(outPath) + pageIndexString + Path.GetExtension(outPath)));
                                imgDocs.TryAdd(pageIndex - 1, State.ImageDocument.Create(curOutPath));
                            }
                            state.OutputImages.TryAdd(index, imgDocs);
                            index++;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i <= pdfCount; i++)
                    {
                        // Add index for filename if more than one
                        var outPath = state.OutPath;

                        if (imageType == ImageType.TIFF)
                        {
                            // TIFF writes a single multi-page file per PDF, so only the PDF number
                            // is added, and only when there is more than one PDF.
                            if (pdfCount > 1)
                            {
                                outPath = Path.Combine(outDir, $"{Path.GetFileNameWithoutExtension(outPath)}{i}{Path.GetExtension(outPath)}");
                            }

                            state.OutputImages.TryAdd(i - 1, new ConcurrentDictionary<int, State.ImageDocument>() { [0] = State.ImageDocument.Create(outPath) });
                        }
                        else
                        {
                            var pageCount = state.InputPdfs[i - 1].Document.PageCount;
                            var imgDocs = new ConcurrentDictionary<int, State.ImageDocument>();
                            for (int pageIndex = 1; pageIndex <= pageCount; pageIndex++)
                            {
                                var pageIndexString = "";
                                // Naming rules: with one PDF, pages get only the page number; with
                                // several single-page PDFs, the PDF number; otherwise "pdf_page".
                                // For example, out.png from 2 PDFs of 3 pages each gives
                                // out1_1.png through out2_3.png.
                                if (pdfCount == 1)
                                {
                                    if (pageCount > 1)
                                    {
                                        pageIndexString = $"{pageIndex}";
                                    }
                                }
                                else if (pageCount == 1)
                                {
                                    pageIndexString = $"{i}";
                                }
                                else
                                {
                                    pageIndexString = $"{i}_{pageIndex}";
                                }
                                var curOutPath = Path.Combine(outDir, (Path.GetFileNameWithoutExtension(outPath) + pageIndexString + Path.GetExtension(outPath)));
                                imgDocs.TryAdd(pageIndex - 1, State.ImageDocument.Create(curOutPath));
                            }
                            state.OutputImages.TryAdd(i - 1, imgDocs);
                        }                        
                    }
                }
            }
        }

        private static void CleanInput(State state)
        {
            state.InputPdfs.ForEach(x => x?.Dispose());
            state.InputPdfs = new List<State.PdfDocument>();
            // Unlike InputPdfs, this assumes there are no null entries.
            state.InputImages.ForEach(x => x.Dispose());
            state.InputImages = new List<State.ImageDocument>();
        }

        private static IEnumerable<string> CreateFilePathsFromPattern(State state)
        {
            if (state.Pattern == null)
            {
                throw new ArgumentException("Wildcards for the output path " + state.OutPath + " can only be used when the input path contains wildcards too.");
            }
            // Each "*" in the input pattern becomes a capture group that cannot cross a backslash.
            // For example, pattern "in\*.pdf" matching "in\a.pdf" captures "a".
            var pattern = "^" + Regex.Escape(state.Pattern).Replace("\\*", @"([^\\]*)") + "$";
            var regex = new Regex(pattern);
            // Input paths that do not match produce no output path, so the result can be shorter
            // than InPathsPwd.
            foreach (var path in state.InPathsPwd.Select(x => x.Item1))
            {
                var match = regex.Match(path);
                if (match.Success)
                {
                    var destFile = state.OutPath;
                    // Captures are placed into the output "*"s left to right. Extra captures are
                    // dropped and extra "*"s stay literal.
                    for (int i = 1; i < match.Groups.Count; i++)
                    {
                        destFile = ReplaceFirst(destFile, "*", match.Groups[i].Value);
                    }

                    yield return destFile;
                }
            }
        }

        /// <summary>
        /// Only the first occurrence is replaced, and the text is returned unchanged when search is
        /// absent.
        /// </summary>
        private static string ReplaceFirst(string text, string search, string replace)
        {
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }
    }
}
