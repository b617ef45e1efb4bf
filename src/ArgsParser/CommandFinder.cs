using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfTools.Shell.ArgsParser
{
    public static class CommandFinder
    {
        public static (List<Queue<string>> CommandSequence, Queue<string> CommandArgs) Parse(Queue<string> args)
        {
            // Skips the leading input paths and passwords. Command grouping starts at the first
            // command name or at the first bare argument that is not an option.
            var commandArgs = new Queue<string>(args.SkipWhile(x => !ArgsParser.IsCommand(x) && !ArgsParser.IsOutput(x)));

            if (commandArgs.Any())
            {
                // Command is available
                var commandSeq = new List<Queue<string>>();
                var commandQueue = new Queue<string>();

                while (commandArgs.Any())
                {    
                    // Dequeue parameters until ":" is reached, to group them
                    string commandArg = commandArgs.Dequeue();

                    // A ":" followed by a bare non-command argument is treated as the end of the
                    // chain. Peek throws when ":" is the final argument.
                    if (commandArg == ":" && !ArgsParser.IsOutput(commandArgs.Peek()))
                    {
                        commandSeq.Add(commandQueue);
                        commandQueue = new Queue<string>();
                    }
                    else if (!ArgsParser.IsOutput(commandArg))
                    {
                        commandQueue.Enqueue(commandArg);
                    }
                    else
                    {
                        break;
                    }
                }
                commandSeq.Add(commandQueue);
                // The original queue is returned unchanged; it still contains the inputs and
                // options that Output.Parse reads later.
                return (commandSeq, args);
            }

            throw new ArgumentException("Missing command.");
        }
    }
}
