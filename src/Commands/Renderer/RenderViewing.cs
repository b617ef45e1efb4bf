/*
 * Renders every page of each input PDF to its own PNG or JPEG image with the Viewing profile. An
 * optional leading image-type token picks the format and its image options. General options then
 * set annotation handling and how a page maps to pixels. Only after parsing are inputs loaded and
 * output streams created in state; documents are converted in parallel and the pages of one
 * document in order.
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
    internal class RenderViewing : RendererCommands, ICommand
    {
        public string Name => "render-viewing";

        public string Description => "Render a PDF to JPEG or PNG images for viewing";

        /// <summary>
        /// This is help text whose lists are read from the enum names at run time. "Blend" is added
        /// by hand to the JPEG list only, matching the parsing below.
        /// </summary>
        public string Options
        {
            get
            {
                var sb = new StringBuilder();

                sb.AppendLine("  Png Image Type (Default):");
                sb.AppendLine($"    Usage: png [<img_options>]");
                sb.AppendLine($"      -bg <type>   Background type to combine with image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(BackgroundType)))}");
                sb.AppendLine($"                   Default: White");
                sb.AppendLine($"      -cs <cs>     Colorspace of the output image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(PngColorSpace)))}");
                sb.AppendLine($"                   Default: Rgb");

                sb.AppendLine();
                sb.AppendLine("  Jpeg Image Type:");
                sb.AppendLine($"    Usage: jpg [<img_options>]");
                sb.AppendLine($"      -q <qual>    JPEG compression quality");
                sb.AppendLine($"                   Values: 1 to 100");
                sb.AppendLine($"                   Default: 85");
                sb.AppendLine($"      -cs <cs>     Colorspace of the output image");
                sb.AppendLine($"                   Values: {string.Join(", ", System.Enum.GetNames(typeof(JpegColorSpace)))}, Blend");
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
                sb.AppendLine($"    -max <w> <h>   Maximum size of the image in pixels (only effective if -dr is not set)");
                sb.AppendLine($"                   Values: <w>: Maximum width of the image");
                sb.AppendLine($"                           <h>: Maximum height of the image");
                sb.AppendLine($"                   Example: -max 400 600");
                sb.AppendLine();

                return sb.ToString();
            }
        }

        public List<string> Usages => new() {$"[<img_type> [<img_options>]] [<gen_options>]" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            var profile = new Viewing();
            // The format stays PNG unless the first token is jpg. It decides which kind of output
            // CreateOutputImages makes.
            var type = ImageType.PNG;

            if (args.TryPeek(out var peek))
            {
                // Marks the first token that is not an image option. That token is left in the
                // queue for the general-option loop, so image options must come before general
                // ones.
                var isOption = false;

                // jpg is the only token that switches the format. It is consumed, and the JPEG
                // options -q and -cs may follow it.
                if (peek == "jpg")
                {
                    type = ImageType.JPEG;
                    args.Dequeue();
                    var imgOptions = new JpegImageOptions();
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
                                // Blend, in any letter case, becomes a null color space. Other
                                // names go through case-insensitive Enum.Parse, which throws for
                                // an unknown name.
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
                else
                {
                    // Any other first token falls into the PNG branch, and only png itself is
                    // consumed. With "-max 400 600" first, the loop stops at once and the profile
                    // still gets new default PngImageOptions.
                    if (peek == "png")
                    {
                        args.Dequeue();
                    }

                    var imgOptions = new PngImageOptions();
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
                                // Unlike the JPEG branch, Blend gets no special handling here; the
                                // name goes straight to Enum.Parse<PngColorSpace>.
                                imgOptions.ColorSpace = System.Enum.Parse<PngColorSpace>(colorSpace, true);
                                break;
                            default:
                                isOption = true;
                                break;
                        }
                    }

                    profile.ImageOptions = imgOptions;
                }
            }

            // This loop runs even when no image type was given and takes the rest of the queue. An
            // unknown token, including an image option placed after a general one, throws.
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
                            throw new System.ArgumentException($"Required horizontal resolution parameter <x> is missing.");
                        if (!args.TryDequeue(out var vertical))
                            throw new System.ArgumentException($"Required vertical resolution parameter <y> is missing.");
                        // -dr and -max each replace the whole section mapping, so whichever comes
                        // last wins. For example, "-dr 150 150 -max 400 600" ends with the
                        // maximum-size mapping and drops the resolution.
                        profile.ImageSectionMapping = new RenderPageAtResolution(new Resolution(double.Parse(horizontal), double.Parse(vertical)));
                        break;
                    case "-max":
                        if (!args.TryDequeue(out var width))
                            throw new System.ArgumentException($"Required max width in pixels parameter <w> is missing.");
                        if (!args.TryDequeue(out var height))
                            throw new System.ArgumentException($"Required max height in pixels parameter <h> is missing.");
                        // Width and height go through int.Parse, so decimals or other non-integer
                        // text throw FormatException.
                        profile.ImageSectionMapping = new RenderPageToMaxImageSize(new Geometry.Integer.Size { Width = int.Parse(width), Height = int.Parse(height) });
                        break;
                    default:
                        throw new System.ArgumentException($"Invalid argument {arg}.");
                }
            }

            StateUpdater.SetInputPdfs(state);
            // The streams are created after parsing succeeds, in the format picked above. The
            // number of streams made for each input sets how many of its pages are rendered.
            StateUpdater.CreateOutputImages(state, type);
            var renderer = new Pdf2Image.Converter();
            // Documents run in parallel and share one converter and the profile. Within a
            // document, stream p receives page p + 1, so three streams for one input get pages 1,
            // 2 and 3 in that order.
            System.Threading.Tasks.Parallel.For(0, state.OutputImages.Count,
                i =>
                {
                    for (int p = 0; p < state.OutputImages[i].Count; p++)
                    {
                        renderer.ConvertPage(state.InputPdfs[i].Document, state.OutputImages[i][p].Stream, profile, p + 1);
                    }
                });
            // This is reached only after Parallel.For has finished every iteration. A failure
            // inside any iteration is thrown as an AggregateException instead.
            return (int)ReturnCode.Success;
        }
    }
}
