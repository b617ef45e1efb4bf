namespace PdfTools.Shell.ArgsParser
{
	/// <summary>
	/// Splits the command line into command names and the arguments that remain.
	/// </summary>
	public class CommandFinder
	{
		/// <summary>
		/// Recursively parse commands, i.e. returns commands, commands of commands, ... and remaining arguments
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public static (List<Queue<string>> commandLists, Queue<string> cmdArgs) Parse(Queue<string> args)
		{
			// Create nested queue by splitting at ":" as ":" indicates a command of a command
			var nestedQueueArgs = args.Aggregate(new List<Queue<string>>() { new Queue<string>() }, (list, value) =>
			{
				// A lone ":" starts a new queue, so "a : b c" becomes [a] and [b c].
				if (value == ":")
					list.Add(new Queue<string>());
				else
					list.Last().Enqueue(value);
				return list;
			});

			var lastList = nestedQueueArgs.Last();
			var actualCmdArgs = new Queue<string>();
			var remainingCmdArgs = new Queue<string>();

			//Find the number of command names, e.g: merge
			int commandNameCount = lastList.Count;
			for (int i = 0; i < lastList.Count; ++i)
			{
				var s = lastList.ElementAt(i);
				// The first or later token that looks like a file path ends the command names: it
				// needs an extension that is not all digits (so "1.5" is not a path) and is not
				// one of the listed data or certificate files. Because the loop keeps going, the
				// last such match decides the count.
				if (Path.HasExtension(s) &&
					!Path.GetExtension(s).TrimStart('.').All(char.IsDigit) &&
					!new[] { ".csv", ".txt", ".cer", ".pem", ".p12", ".pfx", ".der", ".crt" }.Contains(
						Path.GetExtension(s), StringComparer.OrdinalIgnoreCase))
					commandNameCount = i;
			}

			//Create actual command args
			for (int i = 0; i < commandNameCount; ++i)
				actualCmdArgs.Enqueue(lastList.Dequeue());

			//Put the remaining args back to the outer queue, except last empty one
			while (lastList.Count > 0)
				remainingCmdArgs.Enqueue(lastList.Dequeue());

			// The last queue is replaced by only its command names; the tokens from the path
			// onward are returned separately.
			nestedQueueArgs.RemoveAt(nestedQueueArgs.Count - 1);
			nestedQueueArgs.Add(actualCmdArgs);

			return (nestedQueueArgs, remainingCmdArgs);
		}
	}
}
