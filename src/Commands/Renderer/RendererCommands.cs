/*
 * Groups the rendering commands under the "Rendering Commands" heading passed to CommandGroup.
 */
using PdfTools.Pdf;
using PdfTools.Pdf2Image;

namespace PdfTools.Shell.Commands.Renderer
{
    internal class RendererCommands : CommandGroup
    {
        public RendererCommands() : base("Rendering Commands") { }
    }
}
