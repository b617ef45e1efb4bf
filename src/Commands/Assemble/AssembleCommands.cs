/*
 * Supplies the shared page copy options for the assemble commands: the help text that lists them
 * and a parser that applies one of them to a PageCopyOptions object. Derived commands append
 * PageCopyOptions to their own help and call ParsePageCopyOptions from the default branch of their
 * argument switch, so any flag they don't handle themselves is tried here. A false return means
 * the flag is not a page copy option, and the caller decides whether to reject it. The parser
 * takes a flag's value from the same queue, so each value must directly follow its flag.
 */
using System.Text;
using PdfTools.DocumentAssembly;
using PdfTools.Shell.ArgsParser;

namespace PdfTools.Shell.Commands.Assemble
{
	class AssembleCommands : CommandGroup
	{
		/// <summary>
		/// Builds a new builder on every get, so callers can append to the result without changing
		/// later reads. The value lists come from the enum names, so a new enum member appears in
		/// the help without editing this text.
		/// </summary>
		public StringBuilder PageCopyOptions
		{
			get
			{
				var builder = new StringBuilder();
				builder.AppendLine("Page copy options:");
				builder.AppendLine("  -csl <strat>        Copy strategy for links");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CopyStrategy))));
				builder.AppendLine("                      Default: Copy");
				builder.AppendLine("  -csf <strat>        Copy strategy for form fields");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CopyStrategy))));
				builder.AppendLine("                      Default: Copy");
				builder.AppendLine("  -rss <strat>        Removal strategy for signed signature fields");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(RemovalStrategy))));
				builder.AppendLine("                      Default: Remove");
				builder.AppendLine("  -csu <strat>        Copy strategy for unsigned signature fields");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CopyStrategy))));
				builder.AppendLine("                      Default: Copy");
				builder.AppendLine("  -csa <strat>        Copy strategy for annotations");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(CopyStrategy))));
				builder.AppendLine("                      Default: Copy");
				builder.AppendLine("  -rol                Remove outline items (bookmarks)");
				builder.AppendLine("  -raf                Remove associated files");
				builder.AppendLine("  -rls                Remove the logical structure and tagging information");
				builder.AppendLine("  -csn <strat>        Copy strategy for named destinations");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(NamedDestinationCopyStrategy))));
				builder.AppendLine("                      Default: Copy");
				builder.AppendLine("  -nm                 Not find and merge redundant resources");
				builder.AppendLine("  -rot <value>        Specify how page(s) should be rotated.");
				builder.AppendLine("                      Values: " + string.Join(", ", Enum.GetNames(typeof(PageRotation))));
				builder.AppendLine("                      Default:");

				return builder;
			}
		}

		/// <summary>
		/// Returns true once currentArg is recognised and applied, and false otherwise, leaving
		/// args and options untouched. Flags that take a value dequeue exactly one more item: if
		/// the queue is empty it throws ArgumentException, and Enum.Parse (case-insensitive here)
		/// throws on an unknown name. A flag given twice keeps its last value, so "-csl Copy -csl
		/// Remove" ends with Remove.
		/// </summary>
		public bool ParsePageCopyOptions(Queue<string> args, string currentArg, PageCopyOptions options)
		{
			switch (currentArg)
			{
				case "-csl":
					if (!args.TryDequeue(out string linkCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for links is missing.");
					// Case-insensitive, so "copy" and "Copy" give the same member.
					options.Links = Enum.Parse<CopyStrategy>(linkCopyStrategy, true);
					break;
				case "-csf":
					if (!args.TryDequeue(out string formFieldCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for form fields is missing.");
					options.FormFields = Enum.Parse<CopyStrategy>(formFieldCopyStrategy, true);
					break;
				case "-rss":
					if (!args.TryDequeue(out string signedSigCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for signed signature fields is missing.");
					options.SignedSignatures = Enum.Parse<RemovalStrategy>(signedSigCopyStrategy, true);
					break;
				case "-csu":
					if (!args.TryDequeue(out string unsignedSigCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for unsigned signature fields is missing.");
					options.UnsignedSignatures = Enum.Parse<CopyStrategy>(unsignedSigCopyStrategy, true);
					break;
				case "-csa":
					if (!args.TryDequeue(out string annotCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for annotations is missing.");
					options.Annotations = Enum.Parse<CopyStrategy>(annotCopyStrategy, true);
					break;
				case "-rot":
					if (!args.TryDequeue(out string pageRotation))
						throw new ArgumentException("Required parameter <value> for page rotation is missing.");
					options.PageRotation = Enum.Parse<PageRotation>(pageRotation, true);
					break;
				// The remove flags can only switch copying off; no option switches it back on.
				case "-rol":
					options.CopyOutlineItems = false;
					break;
				case "-raf":
					options.CopyAssociatedFiles = false;
					break;
				case "-rls":
					options.CopyLogicalStructure = false;
					break;
				case "-csn":
					if (!args.TryDequeue(out string namedDestinationCopyStrategy))
						throw new ArgumentException("Required parameter <strat> for copy strategy for named destinations is missing.");
					options.NamedDestinations = Enum.Parse<NamedDestinationCopyStrategy>(namedDestinationCopyStrategy, true);
					break;
				case "-nm":
					options.OptimizeResources = false;
					break;
				// No item is dequeued here, so the caller can still report currentArg as invalid.
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// The group name passed to the base is the only state this class sets up.
		/// </summary>
		public AssembleCommands() : base("Assemble Commands")
		{
		}
	}
}
