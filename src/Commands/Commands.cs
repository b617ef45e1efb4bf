using PdfTools.Shell.ArgsParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfTools.Shell.Commands
{
    public class CommandGroup : List<ICommand>
    {
        public CommandGroup(string title)
        {
            Title = title;
        }
        public string Title { get; }
    }

    public class Commands : List<CommandGroup>, ICommand
    {
        private readonly CommandGroup helpCommandGroup;

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Options
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Examples: pdf input.jpg import out.pdf");
                sb.AppendLine("          pdf *.jpg import -cl \"1.7\" : optimize-minimal out_*.pdf");
                sb.AppendLine("          pdf input.pdf split -pg 2+ out.pdf");
                sb.AppendLine("          pdf dir/subdir/*.pdf merge : optimize-web out.pdf -upw \"asdf\"");
                sb.AppendLine("          pdf -verbose input.pdf convert -cl \"PDF/A-2b\" out.pdf");
                sb.AppendLine();
                sb.Append(ArgsParser.Sdk.Options);
                sb.AppendLine();
                sb.Append(Input.Options);
                sb.AppendLine();

                const int subCmdCharsBeforeDescription = 23;
                sb.AppendLine("The tool offers a versatile set of commands that may be chained together with ':'");
                foreach (var commandGroup in this)
                {
                    sb.AppendLine($"  {commandGroup.Title}:");
                    foreach (var command in commandGroup)
                    {
                        sb.AppendLine($"    {command.Name.PadRight(subCmdCharsBeforeDescription)}{command.Description.Replace("\n", "\n" + new string(' ', subCmdCharsBeforeDescription + 5))}");
                    }
                    sb.AppendLine();
                }

                sb.Append(Output.Options);
                sb.AppendLine();
                sb.AppendLine("Return codes:");
                sb.AppendLine("  0:  Success");
                sb.AppendLine("  1:  Warning");
                sb.AppendLine("  2:  Error opening input file");
                sb.AppendLine("  3:  Error writing output file");
                sb.AppendLine("  4:  Parameter error");
                sb.AppendLine("  5:  Password error");
                sb.AppendLine("  6:  Processing error");
                sb.AppendLine("  7:  Validation error");
                sb.AppendLine("  8:  Warnings occured during PDF/A conversion");
                sb.AppendLine("  9:  Cannot convert file to PDF/A");
                sb.AppendLine("  10: Invalid license");
                sb.AppendLine("  11: At least one signature is considered invalid according to the validation profile");
                sb.AppendLine();
                return sb.ToString();
            }
        }

        public List<string> Usages
        {
            get
            {
                return new List<string> {
$"{ArgsParser.Sdk.Usage} {Input.Usage} <command> [: <command>] {Output.Usage}",
"help <command>"
};
            }
        }

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // An empty command line, or "help" alone, prints the general usage and returns
            // ArgsError rather than Success.
            if (!args.Any()
                || (args.Count == 1 && string.Equals(args.Peek(), "help", StringComparison.OrdinalIgnoreCase)))
            {
                Console.Error.Write(Help.GetUsage(this));
                return (int)ReturnCode.ArgsError;
            }
            else if (args.TryPeek(out string arg) && (string.Equals(arg, "help", StringComparison.OrdinalIgnoreCase) || args.Count == 1))
            {
                if (args.Count == 1)
                {
                    WriteCommandUsage(args.Dequeue(), args, state);
                }
                else if (args.Count == 2)
                {
                    // Special case for 'pdf help <command>'
                    args.Dequeue();
                    WriteCommandUsage(args.Dequeue(), args, state);
                }
                else
                {
                    Console.Error.WriteLine("Only one '<command>' allowed for 'pdf help <command>'.");
                    Console.Error.Write(Help.GetUsage(this));
                    return (int)ReturnCode.ArgsError;
                }
                return (int)ReturnCode.Success;
            }

            // "-verbose" is only detected here; the token stays in the queue.
            if(args.Contains("-verbose"))
            {
                state.IsVerbose = true;
                Console.WriteLine("Verbose mode set.");
            }
            
            // Sdk
            ArgsParser.Sdk.Parse(args, state.IsVerbose);

            // Input
            Input.Parse(args, state, state.IsVerbose);

            // Commands
            if (state.IsVerbose)
            {
                Console.WriteLine("Parsing commands into sub-commands... ");
            }
            (var cmdSeq, var cmdArgs) = CommandFinder.Parse(args);
            if (state.IsVerbose)
            {
                foreach (var cmd in cmdSeq)
                {
                    Console.WriteLine("  " + string.Join(" ", cmd));
                }
            }

            if (state.IsVerbose)
            {
                Console.WriteLine("Successful.");
            }

            for (int i = 0; i < cmdSeq.Count; i++)
            {
                // The output path is set before the last command runs, so only that command writes
                // to the user's path and earlier steps stay in memory.
                if (i == cmdSeq.Count - 1)
                {
                    // Parse output path at the last sub command
                    Output.Parse(cmdArgs, state, state.IsVerbose);
                }

                var cmd = Utility.GetCommandFromName(this, cmdSeq[i].Dequeue(), AllCommandsFlatten);
                if (state.IsVerbose)
                {
                    Console.WriteLine("Execute " + cmd.Name + " command... "); 
                }

                // The command name has already been dequeued, so the command receives only its own
                // options.
                var result = cmd.Execute(cmd.Name, cmdSeq[i], state);
                // The first failing step stops the chain and its code becomes the exit code.
                if (result != (int)ReturnCode.Success)
                {
                    return result;
                }

                if (state.IsVerbose)
                {
                    Console.WriteLine("Successful");
                }
            }

            Console.WriteLine("Processing successful.");
            if (state.IsVerbose && state.OutPath != null)
            {
                Console.WriteLine("Output file written to " + state.OutPath);
            }
            return (int)ReturnCode.Success;
        }

        public IEnumerable<ICommand> AllCommandsFlatten
        {
            get
            {
                return this.SelectMany(x => x);
            }
        }

        public Commands(string name, string description)
        {
            Name = name;
            Description = description;
            // Help is always the first group, so "help" resolves through the same lookup as every
            // other command.
            helpCommandGroup = new CommandGroup("Help Command"){ new Help(this) };
            Add(helpCommandGroup);
        }

        private void WriteCommandUsage(string commandName, Queue<string> args, State state)
        {
            try
            {
                Utility.GetCommandFromName(this, "help", AllCommandsFlatten).Execute(commandName, args, state);
            }
            catch
            {
                throw new ArgumentException("Command " + commandName + " is not supported.");
            }
        }        
    }

    class Help : ICommand
    {
        private readonly Commands commands;

        public string Name => "help";

        public string Description => "Get help on a specific command";

        public string Options => "";

        public List<string> Usages => new List<string> { "<command>"};

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            Console.Write(GetUsage(Utility.GetCommandFromName(this, cmdName, commands.AllCommandsFlatten)));
            return (int)ReturnCode.Success;
        }

        public static string GetUsage(ICommand command)
        {
            var sb = new StringBuilder();
            sb.AppendLine();

            sb.AppendLine(command.Description);
            sb.AppendLine();

            for (int i = 0; i < command.Usages.Count; i++)
            {
                if (i == 0)
                {
                    sb.AppendLine($"Usage: {command.Name} {command.Usages[i]}");
                }
                else
                {
                    sb.AppendLine($"       {command.Name} {command.Usages[i]}");
                }
            }
            sb.AppendLine();
            sb.Append(command.Options);

            return sb.ToString();
        }

        public Help(Commands commands)
        {
            this.commands = commands;
        }
    }
}
