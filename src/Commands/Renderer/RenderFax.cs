/*
 * Renders each input PDF to a fax TIFF with the Fax profile, after reading flag-and-value pairs
 * from the queue into that profile. Unlike the other render commands there is no image-type token,
 * so every argument must be one of the three flags followed by its value. Conversion then runs in
 * parallel, one whole document per output.
 */
using System.Text;

using System.Threading.Tasks;

using PdfTools.Pdf2Image;
using PdfTools.Pdf2Image.Profiles;

namespace PdfTools.Shell.Commands.Renderer
{
    internal class RenderFax : RendererCommands, ICommand
    {
        public string Name => "render-fax";

        public string Description => "Render a PDF to TIFF-F conforming rasterized image for facsimile transmission";

        /// <summary>
        /// This help text builds its value lists from the enum names at run time, so it follows the
        /// enums as they change.
        /// </summary>
        public string Options
        {
            get
            {
                var sb = new StringBuilder();

                sb.AppendLine("  Image Options:");
                sb.AppendLine($"    -vr <res>      Vertical image resolution");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(FaxVerticalResolution)))}");
                sb.AppendLine($"                   Default: Standard");
                sb.AppendLine($"    -c <comp>      Compression type");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(TiffBitonalCompressionType)))}");
                sb.AppendLine($"                   Default: G3");

                sb.AppendLine();
                sb.AppendLine("  General Options:");
                sb.AppendLine($"    -ao <strat>    Strategy how to render annotations");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(AnnotationOptions)))}");
                sb.AppendLine($"                   Default: ShowAnnotations");
                sb.AppendLine();

                return sb.ToString();
            }
        }

        public List<string> Usages => new() { $"[<img_options>] [<gen_options>]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var profile = new Fax();

            // Each flag is taken together with its value. A flag with nothing after it, or any
            // other token, throws, and a repeated flag overwrites the earlier value. Enum names
            // are matched case-insensitively, and an unknown name makes Enum.Parse throw.
            while (args.TryDequeue(out var arg))
            {
                switch (arg)
                {
                    case "-vr":
                        if (!args.TryDequeue(out var verticalResolution))
                            throw new System.ArgumentException($"Required vertical resolution parameter <res> is missing.");
                        profile.ImageOptions.VerticalResolution = System.Enum.Parse<FaxVerticalResolution>(verticalResolution, true);
                        break;
                    case "-c":
                        if (!args.TryDequeue(out var compression))
                            throw new System.ArgumentException($"Required compression parameter <comp> is missing.");
                        profile.ImageOptions.Compression = System.Enum.Parse<TiffBitonalCompressionType>(compression, true);
                        break;
                    case "-ao":
                        if (!args.TryDequeue(out var annotations))
                            throw new System.ArgumentException($"Required annotation rendering strategy parameter <strat> is missing.");
                        profile.ContentOptions.Annotations = System.Enum.Parse<AnnotationOptions>(annotations, true);
                        break;
                    default:
                        throw new System.ArgumentException($"Invalid argument {arg}.");
                }
            }

            // Setup runs only after parsing succeeds. Outputs are always TIFF, and the resolution
            // and compression choices live only in the profile.
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputImages(state, ImageType.TIFF);
            var renderer = new Pdf2Image.Converter();
            // Output i receives the whole of input i in its first stream. The converter and
            // profile are shared across the parallel iterations, and a failure comes out of
            // Parallel.For as an AggregateException.
            System.Threading.Tasks.Parallel.For(0, state.OutputImages.Count,
                i => renderer.ConvertDocument(state.InputPdfs[i].Document, state.OutputImages[i][0].Stream, profile));

            return (int)ReturnCode.Success;
        }
    }
}
