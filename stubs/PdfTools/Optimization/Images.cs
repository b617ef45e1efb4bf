// Replacement for the SDK's optimizer: downsampling and recompressing images.
using System.Buffers.Binary;
using System.Numerics;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfTools.Optimization.Profiles;
using SkiaSharp;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PdfTools.Optimization
{
    /// <summary>
    /// Image recompression: an image drawn above the threshold resolution is downsampled to the
    /// target resolution, images whose pixels are all gray become DeviceGray, and each image is
    /// re-encoded as the algorithm selection says when that makes it smaller.
    /// </summary>
    internal static class Images
    {
        /// <summary>
        /// The largest size in points at which an image is drawn and the largest share of a page it covers.
        /// </summary>
        internal class Usage
        {
            public double Width, Height, Coverage;
        }

        internal static void Apply(PdfSharpDocument pdf, Profile profile)
        {
            var usage = new Dictionary<PdfDictionary, Usage>();
            foreach (var page in pdf.Pages)
            {
                var area = Math.Abs(page.MediaBox.Width * page.MediaBox.Height);
                try
                {
                    Walk(ContentReader.ReadContent(page), page.Elements.GetDictionary("/Resources"), Matrix3x2.Identity, area, usage, 0);
                }
                catch (ContentReaderException)
                {
                }
            }

            var images = Optimizer.Objects(pdf).Where(d => d.Stream != null && d.Elements.GetName("/Subtype") == "/Image").ToList();
            var masks = images.SelectMany(i => new[] { i.Elements.GetDictionary("/SMask"), i.Elements.GetObject("/Mask") as PdfDictionary }).ToHashSet();
            foreach (var image in images.Where(i => !masks.Contains(i)))
                Recompress(image, usage.GetValueOrDefault(image), profile);
        }

        /// <summary>
        /// Follows the current transformation matrix through a content stream and its forms and
        /// records where each image is drawn.
        /// </summary>
        static void Walk(CSequence content, PdfDictionary resources, Matrix3x2 ctm, double area, Dictionary<PdfDictionary, Usage> usage, int depth)
        {
            var saved = new Stack<Matrix3x2>();
            foreach (var op in content.OfType<COperator>())
            {
                switch (op.Name)
                {
                    case "q":
                        saved.Push(ctm);
                        break;
                    case "Q":
                        if (saved.Count > 0)
                            ctm = saved.Pop();
                        break;
                    case "cm" when op.Operands.Count == 6:
                        ctm = Matrix(i => Number(op.Operands[i])) * ctm;
                        break;
                    case "Do" when op.Operands.Count == 1 && op.Operands[0] is CName name:
                        var xobject = resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(name.Name);
                        if (xobject?.Elements.GetName("/Subtype") == "/Image")
                        {
                            var use = usage.TryGetValue(xobject, out var u) ? u : usage[xobject] = new Usage();
                            use.Width = Math.Max(use.Width, new Vector2(ctm.M11, ctm.M12).Length());
                            use.Height = Math.Max(use.Height, new Vector2(ctm.M21, ctm.M22).Length());
                            use.Coverage = Math.Max(use.Coverage, Math.Abs(ctm.GetDeterminant()) / area);
                        }
                        else if (xobject?.Elements.GetName("/Subtype") == "/Form" && xobject.Stream != null && depth < 12)
                        {
                            var m = xobject.Elements.GetArray("/Matrix") is { Elements.Count: 6 } a ? Matrix(i => Annotations.Number(a, i)) : Matrix3x2.Identity;
                            Walk(ContentReader.ReadContent(xobject.Stream.UnfilteredValue), xobject.Elements.GetDictionary("/Resources") ?? resources, m * ctm, area, usage, depth + 1);
                        }
                        break;
                }
            }
        }

        static Matrix3x2 Matrix(Func<int, double> value) =>
            new Matrix3x2((float)value(0), (float)value(1), (float)value(2), (float)value(3), (float)value(4), (float)value(5));

        static double Number(CObject operand) => operand switch
        {
            CInteger i => i.Value,
            CReal r => r.Value,
            _ => 0,
        };

        static void Recompress(PdfDictionary image, Usage use, Profile profile)
        {
            var e = image.Elements;
            var filters = Optimizer.Filters(image);
            var lossy = filters.SequenceEqual(new[] { "/DCTDecode" });
            var components = Components(PdfTools.Pdf.Writer.Resolve(e["/ColorSpace"]));
            if (e.GetBoolean("/ImageMask") || e.ContainsKey("/Decode") || e.ContainsKey("/Mask") || e.GetInteger("/BitsPerComponent") != 8
                || components == 0 || !lossy && filters.Any(f => f == "/DCTDecode" || !Optimizer.GeneralFilters.Contains(f)))
                return;
            using var decoded = Decode(image, components, lossy);
            if (decoded == null)
                return;

            var pixels = decoded;
            var changed = false;
            if (profile is Profiles.Mrc mrc && use?.Coverage >= 0.5 && !e.ContainsKey("/SMask") && MrcLayers.Layer(image, decoded, use, mrc))
                return;
            if (profile.Resolution > 0 && use != null && use.Width > 0 && use.Height > 0)
            {
                var dpi = Math.Min(pixels.Width * 72 / use.Width, pixels.Height * 72 / use.Height);
                if (dpi > profile.EffectiveThreshold)
                {
                    pixels = Resize(pixels, profile.Resolution / dpi);
                    changed = true;
                }
            }
            var options = profile.ImageRecompressionOptions;
            var gray = components == 1;
            if (!gray && options.ReduceColorComplexity && IsGray(pixels))
            {
                var grayed = ToGray(pixels);
                if (pixels != decoded)
                    pixels.Dispose();
                pixels = grayed;
                gray = changed = true;
            }
            if (!changed && lossy && options.AlgorithmSelection == CompressionAlgorithmSelection.PreserveQuality)
                return;

            var quality = options.CompressionQuality;
            var choices = new List<(byte[] Data, string Filter, PdfDictionary Parms)>();
            switch (options.AlgorithmSelection)
            {
                case CompressionAlgorithmSelection.PreserveQuality:
                    choices.Add(lossy ? (Jpeg(pixels, quality), "/DCTDecode", null) : Flate(pixels, gray, image.Owner));
                    break;
                case CompressionAlgorithmSelection.Balanced:
                    if (!lossy)
                        choices.Add(Flate(pixels, gray, image.Owner));
                    choices.Add((Jpeg(pixels, quality), "/DCTDecode", null));
                    break;
            }
            var best = choices.MinBy(c => c.Data.Length);
            (int width, int height) = (pixels.Width, pixels.Height);
            if (pixels != decoded)
                pixels.Dispose();
            if (best.Data.Length >= image.Stream.Value.Length)
                return;

            image.Stream.Value = best.Data;
            e.SetName("/Filter", best.Filter);
            e.Remove("/DecodeParms");
            if (best.Parms != null)
                e["/DecodeParms"] = best.Parms;
            e.SetInteger("/Width", width);
            e.SetInteger("/Height", height);
            if (gray && components == 3)
                e.SetName("/ColorSpace", "/DeviceGray");
        }

        /// <summary>
        /// Color components of a gray or RGB color space, else 0.
        /// </summary>
        static int Components(PdfItem colorSpace)
        {
            if (colorSpace is PdfArray { Elements.Count: 2 } array && array.Elements[0].ToString() == "/ICCBased")
                return (array.Elements.GetDictionary(1)?.Elements.GetInteger("/N") ?? 0) is var n && (n == 1 || n == 3) ? n : 0;
            return colorSpace?.ToString() switch
            {
                "/DeviceGray" => 1,
                "/DeviceRGB" => 3,
                _ => 0,
            };
        }

        /// <summary>
        /// The image's pixels as Gray8 or opaque Rgba8888, or null when they can't be read.
        /// </summary>
        static SKBitmap Decode(PdfDictionary image, int components, bool lossy)
        {
            int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
            var info = new SKImageInfo(width, height, components == 1 ? SKColorType.Gray8 : SKColorType.Rgba8888, SKAlphaType.Opaque);
            if (lossy)
            {
                var jpeg = SKBitmap.Decode(image.Stream.Value, info);
                return jpeg?.Width == width && jpeg.Height == height ? jpeg : null;
            }
            var data = image.Stream.UnfilteredValue;
            if (width <= 0 || height <= 0 || data.Length < (long)width * height * components)
                return null;
            var bitmap = new SKBitmap(info);
            var pixels = bitmap.GetPixelSpan();
            for (int y = 0, i = 0; y < height; y++)
            {
                var row = pixels.Slice(y * bitmap.RowBytes);
                for (var x = 0; x < width; x++)
                {
                    if (components == 1)
                        row[x] = data[i++];
                    else
                    {
                        row[4 * x] = data[i++];
                        row[4 * x + 1] = data[i++];
                        row[4 * x + 2] = data[i++];
                        row[4 * x + 3] = 255;
                    }
                }
            }
            return bitmap;
        }

        internal static SKBitmap Resize(SKBitmap pixels, double scale)
        {
            var info = pixels.Info.WithSize(Math.Max(1, (int)Math.Round(pixels.Width * scale)), Math.Max(1, (int)Math.Round(pixels.Height * scale)));
            return pixels.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }

        internal static bool IsGray(SKBitmap pixels)
        {
            if (pixels.ColorType == SKColorType.Gray8)
                return true;
            var span = pixels.GetPixelSpan();
            for (var y = 0; y < pixels.Height; y++)
                for (int x = 0, i = y * pixels.RowBytes; x < pixels.Width; x++, i += 4)
                    if (Math.Abs(span[i] - span[i + 1]) > 3 || Math.Abs(span[i + 1] - span[i + 2]) > 3)
                        return false;
            return true;
        }

        internal static SKBitmap ToGray(SKBitmap pixels)
        {
            var gray = new SKBitmap(pixels.Info.WithColorType(SKColorType.Gray8));
            var source = pixels.GetPixelSpan();
            var target = gray.GetPixelSpan();
            for (var y = 0; y < pixels.Height; y++)
                for (int x = 0, i = y * pixels.RowBytes; x < pixels.Width; x++, i += 4)
                    target[y * gray.RowBytes + x] = (byte)((source[i] + source[i + 1] + source[i + 2] + 1) / 3);
            return gray;
        }

        internal static byte[] Jpeg(SKBitmap pixels, double quality)
        {
            using var data = pixels.Encode(SKEncodedImageFormat.Jpeg, (int)Math.Round(Math.Clamp(quality, 0, 1) * 100));
            return data.ToArray();
        }

        /// <summary>
        /// Flate with PNG predictors: the IDAT data of a PNG is a Flate stream with predictor 15.
        /// </summary>
        static (byte[] Data, string Filter, PdfDictionary Parms) Flate(SKBitmap pixels, bool gray, PdfSharpDocument owner)
        {
            using var data = pixels.PeekPixels().Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 9));
            var png = data.ToArray();
            var idat = new MemoryStream();
            var header = false;
            for (var at = 8; at + 8 <= png.Length;)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
                var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
                if (type == "IHDR")
                    header = png[at + 16] == 8 && png[at + 17] == (gray ? 0 : 2) && png[at + 20] == 0;
                else if (type == "IDAT")
                    idat.Write(png, at + 8, length);
                at += length + 12;
            }
            if (!header)
                return (Optimizer.Deflate(Samples(pixels, gray)), "/FlateDecode", null);
            var parms = new PdfDictionary(owner);
            parms.Elements.SetInteger("/Predictor", 15);
            parms.Elements.SetInteger("/Colors", gray ? 1 : 3);
            parms.Elements.SetInteger("/BitsPerComponent", 8);
            parms.Elements.SetInteger("/Columns", pixels.Width);
            return (idat.ToArray(), "/FlateDecode", parms);
        }

        /// <summary>
        /// The samples as PDF stores them: one byte per gray pixel or three per RGB pixel.
        /// </summary>
        internal static byte[] Samples(SKBitmap pixels, bool gray)
        {
            var span = pixels.GetPixelSpan();
            var samples = new byte[pixels.Width * pixels.Height * (gray ? 1 : 3)];
            for (int y = 0, o = 0; y < pixels.Height; y++)
                for (int x = 0, i = y * pixels.RowBytes; x < pixels.Width; x++, i += gray ? 1 : 4)
                {
                    samples[o++] = span[i];
                    if (!gray)
                    {
                        samples[o++] = span[i + 1];
                        samples[o++] = span[i + 2];
                    }
                }
            return samples;
        }
    }
}
