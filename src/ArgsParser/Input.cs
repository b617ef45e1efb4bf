using System.Text;

namespace PdfTools.Shell.ArgsParser;

/// <summary>
/// Reads input file paths, each optionally followed by "-pw &lt;pwd&gt;", until a token that is
/// neither.
/// </summary>
public class Input
{
	//input [<options>]
	public static void Parse(Queue<string> args, State state, bool isVerbose)
	{
		if (isVerbose)
		{
			Console.WriteLine("Parsing input option arguments...");
			Console.WriteLine("  ");
		}

		string path = null;
		// A pending path keeps the loop going once the arguments run out, so the else branch adds it.
		while (args.TryPeek(out string currentArg) || !string.IsNullOrEmpty(path))
		{
			// A token with an extension counts as an input path.
			if (Path.HasExtension(currentArg))
			{
				//Input startet, i.e., file name
				//Previous path may has a password, so I need to set it now before dequeuing the next path
				if (!string.IsNullOrEmpty(path))
					state.InPathsPwd.Add(new Tuple<string, string>(path, null));
				path = args.Dequeue();

				//For wildcards, add all found paths to list
				if (path.Contains("*"))
				{
					var fullPath = Path.GetDirectoryName(Path.GetFullPath(path));
					if (fullPath == null)
						throw new ArgumentException($"Invalid output path {state.OutputPdfs}.");

					foreach (var p in Directory.GetFiles(fullPath, Path.GetFileName(path)))
						state.InPathsPwd.Add(new Tuple<string, string>(Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(p)), null));

					// Only the first wildcard pattern is recorded; later ones keep the earlier
					// value.
					if (string.IsNullOrEmpty(state.Pattern))
						state.Pattern = path;

					//Set path to empty because it can't have a password and it was already added to list
					path = null;
				}
				if (isVerbose)
					Console.Write(currentArg + " ");
			}
			else if (currentArg == "-pw")
			{
				args.Dequeue();
				if (!args.TryDequeue(out string pwd))
					throw new ArgumentException("Required parameter <pwd> is missing.");

				if (string.IsNullOrEmpty(path))
					throw new ArgumentException("No input PDF for password " + pwd + " given.");

				// Passwords are accepted only right after a single .pdf path, not after a wildcard
				// or another kind of file.
				if (string.Compare(Path.GetExtension(path), ".pdf", true) != 0)
					throw new ArgumentException("Passwords can only be provided for PDFs.");

				state.InPathsPwd.Add(new Tuple<string, string>(path, pwd));
				path = null;
				if (isVerbose)
					Console.Write(currentArg + " " + pwd + " ");
			}
			else
			{
				// If last file has no password, then input isnt set yet
				if (!string.IsNullOrEmpty(path))
					state.InPathsPwd.Add(new Tuple<string, string>(path, null));
				break;
			}
		}

		// At least one input is required; a wildcard that matches no file also ends here.
		if (state.InPathsPwd.Count == 0)
			throw new ArgumentException("Required parameter <input.ext> is missing.");

		if (isVerbose)
		{
			Console.WriteLine();
			Console.WriteLine("Successful.");
		}
	}

	public static string Usage => "<input> [input_options]";
	public static string Options
	{
		get
		{
			var builder = new StringBuilder();
			Utility.AppendWrapText(builder, "Input Document:", 100, 27);
			Utility.AppendWrapText(builder, "  input1.ext...inputn.ext  List of input file paths with extensions .pdf, .jpg, .tiff, .png, .bmp or .gif", 100, 27);
			Utility.AppendWrapText(builder, "                           Wildcards * are allowed, e.g. *_bob.pdf", 100, 27);
			Utility.AppendWrapText(builder, "Input Options:", 100, 27);
			Utility.AppendWrapText(builder, "  -pw <pwd>                Provide user or owner password for every input PDF file separately", 100, 27);
			Utility.AppendWrapText(builder, "                           Example: input1.pdf -pw pwd1 input2.pdf -pw pw2 input3.pdf", 100, 27);
			return builder.ToString();
		}
	}
}
