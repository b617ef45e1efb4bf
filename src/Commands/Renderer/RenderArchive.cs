/*
 * Reads the command line for rendering each input PDF into a single archival TIFF, then runs the
 * conversions in parallel. Arguments are read in two phases. First comes an optional image-type
 * token with its image options, which replace the Archive profile's image options. Then come
 * general options that set annotation handling and resolution on the same profile. After parsing,
 * StateUpdater fills the inputs and creates TIFF outputs in state, and one Converter writes each
 * document into the first stream of its matching output.
 */
using System.Text;

using System.Threading.Tasks;

using PdfTools.Geometry.Integer;
using PdfTools.Geometry.Units;
using PdfTools.Pdf;
using PdfTools.Pdf2Image;
using PdfTools.Pdf2Image.Profiles;

namespace PdfTools.Shell.Commands.Renderer
{
    internal class RenderArchive : RendererCommands, ICommand
    {
        public string Name => "render-archive";

        public string Description => "Render a PDF to TIFF for archiving";

        /// <summary>
        /// This is help text only. The value lists come from Enum.GetNames, so a new enum member
        /// changes the text. "Blend" is appended by hand because Execute maps it to a null color
        /// space rather than parsing it as an enum value.
        /// </summary>
        public string Options
        {
            get
            {
                var sb = new StringBuilder();

                sb.AppendLine("  TiffLzw Image Type (Default):");
                sb.AppendLine($"    Usage: tifflzw [<img_options>]");
                sb.AppendLine($"      -bg <type>   Background type to combine with image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(BackgroundType)))}");
                sb.AppendLine($"                   Default: White");
                sb.AppendLine($"      -cs <cs>     Colorspace of the output image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(ColorSpace)))}, Blend");
                sb.AppendLine($"                   Default: Rgb");

                sb.AppendLine();
                sb.AppendLine("  TiffJpeg Image Type:");
                sb.AppendLine($"    Usage: tiffjpg [<img_options>]");
                sb.AppendLine($"      -q <qual>    JPEG compression quality");
                sb.AppendLine($"                   Values: 1 to 100");
                sb.AppendLine($"                   Default: 85");
                sb.AppendLine($"      -cs <cs>     Colorspace of the output image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(JpegColorSpace)))}, Blend");
                sb.AppendLine($"                   Default: Rgb");

                sb.AppendLine();
                sb.AppendLine("  TiffFlate Image Type:");
                sb.AppendLine($"    Usage: tiffflate [<img_options>]");
                sb.AppendLine($"      -bg <type>   Background type to combine with image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(BackgroundType)))}");
                sb.AppendLine($"                   Default: White");
                sb.AppendLine($"      -cs <cs>     Colorspace of the output image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(ColorSpace)))}, Blend");
                sb.AppendLine($"                   Default: Rgb");

                sb.AppendLine();
                sb.AppendLine("  General Options:");
                sb.AppendLine($"    -ao <strat>    Strategy how to render annotations");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(AnnotationOptions)))}");
                sb.AppendLine($"                   Default: ShowAnnotations");
                sb.AppendLine($"    -dr <x> <y>    Resolution of the output image in dpi");
                sb.AppendLine($"                   Default: 300 (if -max is not set)");
                sb.AppendLine($"                   Values: <x>: Horizontal resolution");
                sb.AppendLine($"                           <y>: Vertical resolution");
                sb.AppendLine($"                           Range between 0.0 and 10000.0");
                sb.AppendLine();

                return sb.ToString();
            }
        }

        public List<string> Usages => new() { $"[<img_type> [<img_options>]] [<gen_options>]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // The parsing below fills this profile in place, and it is then passed to every
            // conversion. With no arguments at all it is used exactly as constructed.
            var profile = new Archive();

            // The first token is peeked, not taken, so that if it is not an image-type name it can
            // still be read as an option.
            if (args.TryPeek(out var peek))
            {
                // Set when the image-option loop meets a token it does not handle. That token
                // stays in the queue for the general-option loop, which is how the two phases
                // split without a separator. For "tiffjpg -q 70 -cs Blend -dr 200 200": tiffjpg is
                // consumed, quality becomes 70 and the color space null. Then -dr stops the image
                // loop and is read below as 200 by 200 dpi.
                var isOption = false;

                if (peek == "tiffjpg")
                {
                    args.Dequeue();
                    var imgOptions = new TiffJpegImageOptions();
                    // Each image option is peeked and removed only once it is recognised, then its
                    // value is taken. A flag at the end of the queue with no value throws before
                    // anything is set.
                    while (!isOption && args.TryPeek(out var img_option))
                    {
                        switch (img_option)
                        {
                            case "-q":
                                args.Dequeue();
                                if (!args.TryDequeue(out var quality))
                                    throw new System.ArgumentException($"Required JPEG compression quality parameter <qual> is missing.");
                                // int.Parse throws FormatException for non-numeric text, and the
                                // number is stored as given.
                                imgOptions.JpegQuality = int.Parse(quality);
                                break;
                            case "-cs":
                                args.Dequeue();
                                if (!args.TryDequeue(out var colorSpace))
                                    throw new System.ArgumentException($"Required colorspace parameter <cs> is missing.");
                                // Blend is matched in any letter case and stored as a null color
                                // space. Any other name goes through case-insensitive Enum.Parse,
                                // which throws ArgumentException for an unknown name.
                                if (string.Equals(colorSpace, "Blend", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    imgOptions.ColorSpace = null;
                                }
                                else
                                {
                                    imgOptions.ColorSpace = System.Enum.Parse<JpegColorSpace>(colorSpace, true);
                                }

                                break;
                            default:
                                isOption = true;
                                break;
                        }
                    }

                    profile.ImageOptions = imgOptions;
                }
                else if (peek == "tiffflate")
                {
                    args.Dequeue();
                    var imgOptions = new TiffFlateImageOptions();
                    while (!isOption && args.TryPeek(out var img_option))
                    {
                        switch (img_option)
                        {
                            case "-bg":
                                args.Dequeue();
                                if (!args.TryDequeue(out var background))
                                    throw new System.ArgumentException($"Required background parameter <type> is missing.");
                                imgOptions.Background = System.Enum.Parse<BackgroundType>(background, true);
                                break;
                            case "-cs":
                                args.Dequeue();
                                if (!args.TryDequeue(out var colorSpace))
                                    throw new System.ArgumentException($"Required colorspace parameter <cs> is missing.");
                                if (string.Equals(colorSpace, "Blend", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    imgOptions.ColorSpace = null;
                                }
                                else
                                {
                                    imgOptions.ColorSpace = System.Enum.Parse<ColorSpace>(colorSpace, true);
                                }

                                break;
                            default:
                                isOption = true;
                                break;
                        }
                    }

                    profile.ImageOptions = imgOptions;
                }
                else
                {
                    // Every first token other than tiffjpg or tiffflate lands here, and only
                    // tifflzw itself is consumed. So "-bg ..." with no type is parsed as an LZW
                    // option. If the first token is "-ao", it stops the loop at once, yet the
                    // profile still receives a fresh TiffLzwImageOptions with its defaults.
                    if (peek == "tifflzw")
                    {
                        args.Dequeue();
                    }

                    var imgOptions = new TiffLzwImageOptions();
                    while (!isOption && args.TryPeek(out var img_option))
                    {
                        switch (img_option)
                        {
                            case "-bg":
                                args.Dequeue();
                                if (!args.TryDequeue(out var background))
                                    throw new System.ArgumentException($"Required background parameter <type> is missing.");
                                imgOptions.Background = System.Enum.Parse<BackgroundType>(background, true);
                                break;
                            case "-cs":
                                args.Dequeue();
                                if (!args.TryDequeue(out var colorSpace))
                                    throw new System.ArgumentException($"Required colorspace parameter <cs> is missing.");
                                if (string.Equals(colorSpace, "Blend", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    imgOptions.ColorSpace = null;
                                }
                                else
                                {
                                    imgOptions.ColorSpace = System.Enum.Parse<ColorSpace>(colorSpace, true);
                                }

                                break;
                            default:
                                isOption = true;
                                break;
                        }
                    }

                    profile.ImageOptions = imgOptions;
                }

                // General options are taken until the queue is empty, and a repeated option
                // overwrites the earlier value. An image option placed after a general one, as in
                // "tiffjpg -dr 200 200 -q 50", reaches the default case and throws.
                while (args.TryDequeue(out var arg))
                {
                    switch (arg)
                    {
                        case "-ao":
                            if (!args.TryDequeue(out var annotations))
                                throw new System.ArgumentException($"Required annotation rendering strategy parameter <strat> is missing.");
                            profile.ContentOptions.Annotations = System.Enum.Parse<AnnotationOptions>(annotations, true);
                            break;
                        case "-dr":
                            if (!args.TryDequeue(out var horizontal))
                                throw new System.ArgumentException($"Required horizontal parameter <x> is missing.");
                            if (!args.TryDequeue(out var vertical))
                                throw new System.ArgumentException($"Required vertical parameter <y> is missing.");
                            // This sets Resolution on the profile's existing section mapping
                            // instead of replacing the mapping. double.Parse uses the current
                            // culture, so the decimal separator follows the system locale.
                            profile.ImageSectionMapping.Resolution = new Resolution(double.Parse(horizontal), double.Parse(vertical));
                            break;
                        default:
                            throw new System.ArgumentException($"Invalid argument {arg}.");
                    }
                }
            }

            // These calls run only after every argument has been parsed, so a parsing error throws
            // before they run. TIFF is requested whichever compression was chosen.
            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputImages(state, ImageType.TIFF);
            var renderer = new Pdf2Image.Converter();
            // There is one iteration per output, pairing OutputImages[i] with InputPdfs[i] by
            // index, so the two lists must line up. The whole document goes into stream 0 of that
            // output, and all iterations share the same converter and profile. Parallel.For
            // returns once every iteration is done, and exceptions thrown inside come back wrapped
            // in an AggregateException.
            System.Threading.Tasks.Parallel.For(0, state.OutputImages.Count,
                i => renderer.ConvertDocument(state.InputPdfs[i].Document, state.OutputImages[i][0].Stream, profile));

            return (int)ReturnCode.Success;
        }
    }
}
