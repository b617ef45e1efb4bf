/*
 * Declares the contract each shell command implements: identifying text, usage lines, and an
 * int-returning Execute.
 */
using System.Collections.Generic;

namespace PdfTools.Shell
{
    public interface ICommand
    {
        int Execute(string cmdName, Queue<string> args, State state);

        string Name { get; }

        string Description { get; }

        string Options { get; }
        
        List<string> Usages { get; }
    }
}
