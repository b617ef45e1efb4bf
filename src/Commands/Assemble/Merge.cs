/*
 * Merges all input PDFs, in order, into one output PDF through a single DocumentAssembler.
 * Arguments are parsed first: the document options (-cm, -coi, -cvs, -cef) are stored as 1-based
 * input positions, and page options are collected into one PageCopyOptions shared by every input.
 * Only then does StateUpdater load the inputs and create exactly one output. The append loop turns
 * the stored positions into a separate DocumentCopyOptions for each input.
 */
using System.Text;
using PdfTools.DocumentAssembly;
using PdfTools.Pdf;

namespace PdfTools.Shell.Commands.Assemble
{
	class Merge : AssembleCommands, ICommand
	{
		public string Name => "merge";
		public string Description => "Merge multiple PDFs into a single PDF";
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
				builder.AppendLine();
				builder.AppendLine("Document copy options:");
				builder.AppendLine("  -cm <n>             Copy metadata from n-th PDF");
				builder.AppendLine("                      Default: No metadata is copied");
				builder.AppendLine("  -coi <n>            Copy output intent from n-th PDF");
				builder.AppendLine("                      Default: No output intent is copied");
				builder.AppendLine("  -cvs <n>            Copy viewer settings from n-th PDF");
				builder.AppendLine("                      Default: No viewer settings are copied");
				builder.AppendLine("  -cef <n1>,...,<nk>  Copy embedded files from PDFs n1 to nk");
				builder.AppendLine("                      Value \"-cef 0\" means no files are copied");
				builder.AppendLine("                      Default: Copy embedded files from all PDFs");
				builder.AppendLine();
				// Adds the page copy help from the base, then the merge-only -rcf option.
				builder.Append(PageCopyOptions);
				builder.AppendLine("  -rcf <res>          Resolution of conflicting form field names");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(NameConflictResolution))));
				builder.AppendLine("                      Default: Merge");
				builder.AppendLine();
				return builder.ToString();
			}

		}
		public List<string> Usages => new() { "[<gen_options>] [<doc_copy_options>] [<page_copy_options>]" };

		public int Execute(string cmdName, Queue<string> args, State state)
		{
			var pageCopyOptions = new PageCopyOptions();
			Conformance conformance = null;

			// Null means the option was not given, so no position in the loop equals it and
			// nothing of that kind is copied. A number outside 1..input count matches no input and
			// is silently ignored.
			int? copyMetadataIndex = null;
			int? copyOutputIntentIndex = null;
			int? copyViewerSettingsIndex = null;
			// Null means embedded files are copied from every input; "-cef 0" yields {0}, which
			// matches no 1-based position, so none are copied.
			int[] copyEmbeddedFilePositions = null;

			while (args.TryDequeue(out string currentArg))
			{
				switch (currentArg)
				{
					case "-cl":
						if (!args.TryDequeue(out string conf))
							throw new ArgumentException("Required conformance parameter <conf> is missing.");
						conformance = Conformance.Parse(conf);
						break;
					case "-cm":
						if (!args.TryDequeue(out string cMeta))
							throw new ArgumentException("Required parameter <n> from -cm option is missing.");
						copyMetadataIndex = int.Parse(cMeta);
						break;
					case "-coi":
						if (!args.TryDequeue(out string cOI))
							throw new ArgumentException("Required parameter <n> from -coi option is missing.");
						copyOutputIntentIndex = int.Parse(cOI);
						break;
					case "-cvs":
						if (!args.TryDequeue(out string cVS))
							throw new ArgumentException("Required parameter <n> from -cvs option is missing.");
						copyViewerSettingsIndex = int.Parse(cVS);
						break;
					case "-cef":
						if (!args.TryDequeue(out string cEF))
							throw new ArgumentException("Required parameter <n1>...<nk> from -cef option is missing.");
						// "1,3" gives [1, 3]; an empty or non-numeric entry, as in "1,,3", makes
						// int.Parse throw.
						copyEmbeddedFilePositions = cEF.Split(',').Select(x => int.Parse(x)).ToArray();
						break;
					case "-rcf":
						if (!args.TryDequeue(out string conflRes))
							throw new ArgumentException("Required parameter <res> for resolution of conflicting form fields names is missing.");
						// Handled here and not in the shared parser, so only merge accepts -rcf.
						pageCopyOptions.FormFieldConflictResolution = Enum.Parse<NameConflictResolution>(conflRes, true);
						break;
					default:
						// Any flag the shared parser also rejects ends the command with an
						// ArgumentException.
						if (ParsePageCopyOptions(args, currentArg, pageCopyOptions))
							continue;
						throw new ArgumentException($"Invalid argument {currentArg}.");
				}
			}

			// Must run after parsing, because the loop below reads state.InputPdfs and
			// state.OutputPdfs[0].
			StateUpdater.SetInputPdfs(state);
			StateUpdater.CreateOutputPdfs(state, 1);
			using (var assembler = new DocumentAssembler(state.OutputPdfs[0].Stream, state.OutputOptions, conformance))
			{
				// i is 1-based to match the option positions; the input itself is at i - 1.
				for (int i = 1; i <= state.InputPdfs.Count; ++i)
				{
					// Rebuilt for each input so that a flag set for one input does not carry over.
					// With "-cm 2" and three inputs, only the second append copies metadata.
					var docCopyOptions = new DocumentCopyOptions();
					if (copyMetadataIndex == i)
						docCopyOptions.CopyMetadata = true;
					if (copyOutputIntentIndex == i)
						docCopyOptions.CopyOutputIntent = true;
					if (copyViewerSettingsIndex == i)
						docCopyOptions.CopyViewerSettings = true;
					if (copyEmbeddedFilePositions == null)
						docCopyOptions.CopyEmbeddedFiles = true;
					else if (copyEmbeddedFilePositions.Contains(i))
						docCopyOptions.CopyEmbeddedFiles = true;

					assembler.Append(state.InputPdfs[i - 1].Document, null, null, docCopyOptions, pageCopyOptions);
				}

				// Assemble runs once, after every input has been appended, and its result becomes
				// the single output document before the assembler is disposed.
				state.OutputPdfs[0].Document = assembler.Assemble();
			}
			return (int)ReturnCode.Success;
		}
	}
}
