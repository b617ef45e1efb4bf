/*
 * Prints the conformance that the single input PDF's document claims. It accepts no arguments of
 * its own and relies on StateUpdater.SetInputPdfs to fill state.InputPdfs first.
 */
using System.Collections;

using PdfTools.Geometry.Units;
using PdfTools.Pdf;
using PdfTools.Pdf2Image;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    internal class ClaimedConformance : Pdf2PdfCommands, ICommand
    {
        public string Name => "claimed-conformance";

        public string Description => "Get the claimed conformance of a PDF document";

        public string Options => "";

        public List<string> Usages => new() { $"" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            if (args.Any())
            {
                throw new System.ArgumentException($"No options available for command \"{Name}\".");
            }

            StateUpdater.SetInputPdfs(state);

            // The count is only known after SetInputPdfs has run. Two or more inputs end the
            // command with an exception instead of printing, and the print then reads entry 0.
            if (state.InputPdfs.Count > 1)
            {
                throw new System.ArgumentException("Only single files are allowed for getting the claimed conformance.");
            }

            System.Console.WriteLine($"Claimed conformance: {state.InputPdfs[0].Document.Conformance}.");

            return (int)ReturnCode.Success;
        }
    }
}
