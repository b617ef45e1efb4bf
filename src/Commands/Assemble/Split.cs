/*
 * Splits one input PDF into several output PDFs. With -pg followed by ranges, each
 * semicolon-separated group of ranges becomes one output. With -pg n+, the pages are cut into
 * consecutive chunks of n pages, and without -pg there is one page per output. After parsing,
 * explicit groups are used if any were given, and the chunk size is used otherwise. Each output
 * has its own DocumentAssembler writing to the output stream at the same index. The document-level
 * copy flags all start on, and each remove flag switches one off.
 */
using System.Text;
using PdfTools.DocumentAssembly;
using PdfTools.Pdf;

namespace PdfTools.Shell.Commands.Assemble
{
	class Split : AssembleCommands, ICommand
	{
		/// <summary>
		/// Holds the document copy flags during parsing, because a new DocumentCopyOptions is built
		/// for every output. The constructor sets all four flags to true, so each part is copied
		/// unless a remove flag clears it.
		/// </summary>
		private struct DocumentCopyOptionsTemp
		{
			public bool CopyMetadata { get; set; }
			public bool CopyOutputIntent { get; set; }
			public bool CopyViewerSettings { get; set; }
			public bool CopyEmbeddedFiles { get; set; }

			public DocumentCopyOptionsTemp()
			{
				CopyMetadata = true;
				CopyOutputIntent = true;
				CopyViewerSettings = true;
				CopyEmbeddedFiles = true;
			}
		}

		public string Name => "split";
		public string Description => "Split multipage PDF into smaller PDFs";
		public string Options
		{
			get
			{
				var builder = new StringBuilder();
				builder.AppendLine("General options:");
				builder.AppendLine("  -cl <conf>          Conformance level of the output file");
				builder.AppendLine("                      Values: \"PDF 2.0\" and \"PDF 1.x\" for x = 1,...,7,");
				builder.AppendLine("                              \"PDF/A-1b\", \"PDF/A-1a\", \"PDF/A-2b\", \"PDF/A-2u\",");
				builder.AppendLine("                              \"PDF/A-2a\", \"PDF/A-3b\", \"PDF/A-3u\" and \"PDF/A-3a\"");
				builder.AppendLine("                      Default: Determined automatically from input file");
				builder.AppendLine("  -pg [<range>|<n>+]  Semicolon separated group of page ranges that each is assembled to a PDF");
				builder.AppendLine("                      Values: range1;range2;range3;...");
				builder.AppendLine("                      Value of a range: p1,p2-p3,p4... ");
				builder.AppendLine("                      Default: All pages are splitted into single-paged PDFs");
				builder.AppendLine("                      Example: 1,3,6-9;2,4,5,10-12;13,14");
				builder.AppendLine("                      Alternatively separate PDF in chunks of equal sized PDFs");
				builder.AppendLine("                      Value: n+, where n is the chunk size");
				builder.AppendLine("                      Example: 5+, PDF is separated in chunks of PDFs with 5 pages each");
				builder.AppendLine();
				builder.AppendLine("Document copy options:");
				builder.AppendLine("  -rm                 Remove metadata");
				builder.AppendLine("  -roi                Remove output intent");
				builder.AppendLine("  -rvs                Remove viewer settings");
				builder.AppendLine("  -ref                Remove embedded files");
				builder.AppendLine();
				builder.Append(PageCopyOptions);
				builder.AppendLine();

				return builder.ToString();
			}

		}
		public List<string> Usages => new() { "[<gen_options>] [<doc_copy_options>] [<page_copy_options>]" };

		public int Execute(string cmdName, Queue<string> args, State state)
		{
			var pageCopyOptions = new PageCopyOptions();
			Conformance conformance = null;
			// Each inner list is one output; each tuple is an inclusive first/last page pair,
			// 1-based.
			List<List<Tuple<int, int>>> chunks = new List<List<Tuple<int, int>>>();
			// Used only when no explicit groups were parsed; the default of 1 gives one output per
			// page.
			int chunkSize = 1;
			var docCopyOptionsTemp = new DocumentCopyOptionsTemp();

			while (args.TryDequeue(out string currentArg))
			{
				switch (currentArg)
				{
					case "-cl":
						if (!args.TryDequeue(out string conf))
							throw new ArgumentException("Required conformace parameter <conf> is missing.");
						conformance = Conformance.Parse(conf);
						break;
					case "-pg":
						if (!args.TryDequeue(out string pg))
							throw new ArgumentException("Required page range parameter <range> is missing.");
						// "5+" sets chunkSize to 5. Any other value is parsed as groups, and a
						// repeated -pg adds more groups to the list.
						if (pg.EndsWith("+"))
							chunkSize = int.Parse(pg.Remove(pg.Length - 1));
						else
							ParseChunks(pg, chunks);
						break;
					case "-rm":
						docCopyOptionsTemp.CopyMetadata = false;
						break;
					case "-roi":
						docCopyOptionsTemp.CopyOutputIntent = false;
						break;
					case "-rvs":
						docCopyOptionsTemp.CopyViewerSettings = false;
						break;
					case "-ref":
						docCopyOptionsTemp.CopyEmbeddedFiles = false;
						break;
					default:
						if (ParsePageCopyOptions(args, currentArg, pageCopyOptions))
							continue;
						throw new ArgumentException($"Invalid argument {currentArg}.");
				}
			}

			StateUpdater.SetInputPdfs(state);
			// Only one input is accepted, because every output below reads InputPdfs[0].
			if (state.InputPdfs.Count > 1)
				throw new ArgumentException("For splitting, only a single PDF is allowed as input.");

			if (chunks.Count > 0)
			{
				StateUpdater.CreateOutputPdfs(state, chunks.Count);
				// Read once and used to check the upper bound of every range before it is
				// appended.
				int pageCount = state.InputPdfs[0].Document.PageCount;
				for (int i = 0; i < chunks.Count; ++i)
				{
					using (var assembler = new DocumentAssembler(state.OutputPdfs[i].Stream, state.OutputOptions, conformance))
					{
						// Rebuilt for each output from the parsed flags, because the j == 1 step
						// below clears them while this output is assembled.
						var docCopyOptions = new DocumentCopyOptions()
						{
							CopyEmbeddedFiles = docCopyOptionsTemp.CopyEmbeddedFiles,
							CopyMetadata = docCopyOptionsTemp.CopyMetadata,
							CopyOutputIntent = docCopyOptionsTemp.CopyOutputIntent,
							CopyViewerSettings = docCopyOptionsTemp.CopyViewerSettings,
						};

						for (int j = 0; j < chunks[i].Count; ++j)
						{
							// ParseChunks already ensures start <= end, so this checks the page
							// count: "3-12" on a 10-page document throws.
							if (chunks[i][j].Item1 > pageCount || chunks[i][j].Item2 > pageCount)
								throw new ArgumentException($"In option \"-pg\" page range [{chunks[i][j].Item1},{chunks[i][j].Item2}] can't be bigger than page count {pageCount}.");

							// Only the first range of an output brings in metadata, output intent,
							// viewer settings and embedded files. From the second range on, all
							// four are off, and they stay off for every later range of this
							// output. For the group "1,3,6-9", page 1 is appended with the parsed
							// flags, and 3 and 6-9 are appended without them.
							if (j == 1)
							{
								docCopyOptions.CopyMetadata = false;
								docCopyOptions.CopyOutputIntent = false;
								docCopyOptions.CopyViewerSettings = false;
								docCopyOptions.CopyEmbeddedFiles = false;
							}
							// The same pageCopyOptions object is used for every append of every
							// output.
							assembler.Append(state.InputPdfs[0].Document, chunks[i][j].Item1, chunks[i][j].Item2, docCopyOptions, pageCopyOptions);
						}
						state.OutputPdfs[i].Document = assembler.Assemble();
					}
				}
			}
			else
			{
				// Integer ceiling of page count / chunk size: 12 pages with chunk size 5 gives 11
				// / 5 + 1 = 3 outputs.
				int chunkCount = (state.InputPdfs[0].Document.PageCount - 1) / chunkSize + 1;
				StateUpdater.CreateOutputPdfs(state, chunkCount);

				for (int i = 0; i < chunkCount; ++i)
				{
					using (var assembler = new DocumentAssembler(state.OutputPdfs[i].Stream, state.OutputOptions, conformance))
					{
						var docCopyOptions = new DocumentCopyOptions()
						{
							CopyEmbeddedFiles = docCopyOptionsTemp.CopyEmbeddedFiles,
							CopyMetadata = docCopyOptionsTemp.CopyMetadata,
							CopyOutputIntent = docCopyOptionsTemp.CopyOutputIntent,
							CopyViewerSettings = docCopyOptionsTemp.CopyViewerSettings,
						};

						int pageStart = i * chunkSize + 1;
						// The last chunk is cut at the page count: with 12 pages and size 5, the
						// outputs hold 1-5, 6-10 and 11-12.
						int pageEnd = Math.Min(pageStart + chunkSize - 1, state.InputPdfs[0].Document.PageCount);

						assembler.Append(state.InputPdfs[0].Document, pageStart, pageEnd, docCopyOptions, pageCopyOptions);
						state.OutputPdfs[i].Document = assembler.Assemble();
					}
				}
			}

			return (int)ReturnCode.Success;
		}

		/// <summary>
		/// Splits the input on ';' into groups, one per output, and each group on ',' into entries.
		/// An entry "a-b" becomes (a, b) and a single page p becomes (p, p). An empty segment, as
		/// from a trailing ';' or ',', reaches int.Parse as an empty string and throws. A reversed
		/// range such as "9-6" throws ArgumentException.
		/// </summary>
		private static void ParseChunks(string input, List<List<Tuple<int, int>>> chunks)
		{
			foreach (var chunkInput in input.Split(';'))
			{
				List<Tuple<int, int>> chunk = new List<Tuple<int, int>>();
				foreach (var pageInput in chunkInput.Split(','))
				{
					if (pageInput.Contains('-'))
					{
						// "6-9" gives [6, 9], stored as the pair (6, 9).
						var se = pageInput.Split('-').Select(int.Parse).ToArray();
						if (se[0] > se[1])
							throw new ArgumentException($"Invalid page range {se[0]}-{se[1]}.");

						chunk.Add(Tuple.Create(se[0], se[1]));
					}
					else
					{
						int pageNumber = int.Parse(pageInput);
						chunk.Add(Tuple.Create(pageNumber, pageNumber));
					}
				}
				chunks.Add(chunk);
			}
		}
	}
}
