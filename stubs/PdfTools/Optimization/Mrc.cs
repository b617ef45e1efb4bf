// Plain stand-in for mixed raster content (MRC) compression. A page-sized scanned image is split
// into a full-resolution foreground mask of its dark pixels, painted black, and a background layer
// downsampled to LayerResolutionDPI and JPEG-encoded at LayerCompressionQuality. No real
// segmentation is done (no text colors, no separate picture regions); RecognizePictures tells a
// photograph from a scan only by its share of paper-white pixels.
using System.Text;
using PdfSharp.Pdf;
using SkiaSharp;

namespace PdfTools.Optimization
{
    internal static class MrcLayers
    {
        /// <summary>
        /// Replaces the image, in place, by a form that draws the two layers; false when the image
        /// is kept (a recognized picture, or the layers are not smaller).
        /// </summary>
        internal static bool Layer(PdfDictionary image, SKBitmap pixels, Images.Usage use, Profiles.Mrc profile)
        {
            if (profile.RecognizePictures && IsPicture(pixels))
                return false;
            var dpi = Math.Min(pixels.Width * 72 / use.Width, pixels.Height * 72 / use.Height);
            var gray = pixels.ColorType == SKColorType.Gray8 || profile.ImageRecompressionOptions.ReduceColorComplexity && Images.IsGray(pixels);
            using var scaled = Images.Resize(pixels, Math.Min(1, profile.LayerResolutionDPI / dpi));
            using var grayed = gray && scaled.ColorType != SKColorType.Gray8 ? Images.ToGray(scaled) : null;
            var background = Images.Jpeg(grayed ?? scaled, profile.LayerCompressionQuality);
            var mask = Optimizer.Deflate(Mask(pixels));
            if (background.Length + mask.Length >= image.Stream.Value.Length)
                return false;

            var pdf = image.Owner;
            var back = NewImage(pdf, scaled.Width, scaled.Height, background, "/DCTDecode");
            back.Elements.SetName("/ColorSpace", gray ? "/DeviceGray" : "/DeviceRGB");
            back.Elements.SetInteger("/BitsPerComponent", 8);
            var fore = NewImage(pdf, pixels.Width, pixels.Height, mask, "/FlateDecode");
            fore.Elements.SetBoolean("/ImageMask", true);
            fore.Elements.SetInteger("/BitsPerComponent", 1);

            var xobjects = new PdfDictionary(pdf);
            xobjects.Elements["/B"] = back.Reference;
            xobjects.Elements["/F"] = fore.Reference;
            var resources = new PdfDictionary(pdf);
            resources.Elements["/XObject"] = xobjects;
            image.Elements.Clear();
            image.Elements.SetName("/Type", "/XObject");
            image.Elements.SetName("/Subtype", "/Form");
            image.Elements["/BBox"] = new PdfRectangle(new PdfSharp.Drawing.XRect(0, 0, 1, 1));
            image.Elements["/Resources"] = resources;
            image.Stream.Value = Encoding.ASCII.GetBytes("/B Do 0 g /F Do");
            return true;
        }

        static PdfDictionary NewImage(PdfSharp.Pdf.PdfDocument pdf, int width, int height, byte[] data, string filter)
        {
            var image = new PdfDictionary(pdf);
            image.Elements.SetName("/Type", "/XObject");
            image.Elements.SetName("/Subtype", "/Image");
            image.Elements.SetInteger("/Width", width);
            image.Elements.SetInteger("/Height", height);
            image.Elements.SetName("/Filter", filter);
            image.CreateStream(data);
            pdf.Internals.AddObject(image);
            return image;
        }

        static int Luma(ReadOnlySpan<byte> span, int i, bool gray) =>
            gray ? span[i] : (span[i] * 299 + span[i + 1] * 587 + span[i + 2] * 114) / 1000;

        /// <summary>
        /// One bit a pixel, rows padded to bytes; 0 (painted) for a dark pixel.
        /// </summary>
        static byte[] Mask(SKBitmap pixels)
        {
            var gray = pixels.ColorType == SKColorType.Gray8;
            var span = pixels.GetPixelSpan();
            var stride = (pixels.Width + 7) / 8;
            var mask = new byte[stride * pixels.Height];
            Array.Fill(mask, (byte)0xFF);
            for (var y = 0; y < pixels.Height; y++)
                for (var x = 0; x < pixels.Width; x++)
                    if (Luma(span, y * pixels.RowBytes + x * (gray ? 1 : 4), gray) < 128)
                        mask[y * stride + x / 8] &= (byte)~(0x80 >> (x % 8));
            return mask;
        }

        /// <summary>
        /// A photograph has less than half of its pixels paper-white.
        /// </summary>
        static bool IsPicture(SKBitmap pixels)
        {
            var gray = pixels.ColorType == SKColorType.Gray8;
            var span = pixels.GetPixelSpan();
            int white = 0, all = 0;
            for (var y = 0; y < pixels.Height; y += 4)
                for (var x = 0; x < pixels.Width; x += 4, all++)
                    if (Luma(span, y * pixels.RowBytes + x * (gray ? 1 : 4), gray) > 200)
                        white++;
            return white * 2 < all;
        }
    }
}
