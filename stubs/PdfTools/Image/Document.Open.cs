// Replacement for the SDK's image documents: reading JPEG, PNG, BMP, GIF and TIFF pages, over LibTiff.Net.
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace PdfTools.Image
{
    /// <summary>
    /// One raster picture to be placed on a page: a JPEG kept as it is, or decoded pixels.
    /// </summary>
    internal sealed class RasterFrame
    {
        internal int Width, Height;
        internal double DpiX = 72, DpiY = 72;
        /// <summary>
        /// The JPEG data to embed unchanged (DCT), with its 1 (gray) or 3 (colour) components; else null.
        /// </summary>
        internal byte[] Jpeg;
        internal int JpegComponents;
        /// <summary>
        /// Unpremultiplied RGBA pixels, rows top to bottom, when there is no JPEG data.
        /// </summary>
        internal byte[] Rgba;
    }

    public partial class Document
    {
        /// <summary>
        /// The pictures of an opened image file: one, or every frame of a TIFF.
        /// </summary>
        internal List<RasterFrame> RasterFrames { get; private set; }

        /// <summary>
        /// Opens a jpg, png, bmp or gif (its first frame) through SkiaSharp, or a TIFF with all its
        /// frames through LibTiff; a file that is no image throws CorruptException.
        /// </summary>
        public static Document Open(Stream stream)
        {
            var buffer = new MemoryStream();
            if (stream.CanSeek)
                stream.Position = 0;
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();
            bool tiff = bytes.Length > 4 && ((bytes[0] == 'I' && bytes[1] == 'I' && bytes[2] == 42) || (bytes[0] == 'M' && bytes[1] == 'M' && bytes[3] == 42));
            return new Document { RasterFrames = tiff ? ReadTiff(bytes) : new List<RasterFrame> { ReadOther(bytes) } };
        }

        static RasterFrame ReadOther(byte[] bytes)
        {
            using var codec = SKCodec.Create(new MemoryStream(bytes)) ?? throw new CorruptException("The file is not a supported image.");
            var frame = new RasterFrame { Width = codec.Info.Width, Height = codec.Info.Height };
            if (codec.EncodedFormat == SKEncodedImageFormat.Jpeg)
                ReadJpegHeader(bytes, frame);
            else if (codec.EncodedFormat == SKEncodedImageFormat.Png)
                ReadPngResolution(bytes, frame);
            else if (codec.EncodedFormat == SKEncodedImageFormat.Bmp && bytes.Length > 46 && BitConverter.ToInt32(bytes, 14) >= 40)
                SetDpi(frame, BitConverter.ToInt32(bytes, 38) * 0.0254, BitConverter.ToInt32(bytes, 42) * 0.0254);
            if (frame.Jpeg == null)
            {
                using var bitmap = SKBitmap.Decode(codec, new SKImageInfo(frame.Width, frame.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul))
                    ?? throw new CorruptException("The image cannot be decoded.");
                frame.Rgba = bitmap.Bytes;
            }
            return frame;
        }

        static void SetDpi(RasterFrame frame, double x, double y)
        {
            if (x > 0 && y > 0)
                (frame.DpiX, frame.DpiY) = (Math.Round(x, 1), Math.Round(y, 1));
        }

        static int BigEndian(byte[] b, int i, int n) => n == 2 ? b[i] << 8 | b[i + 1] : b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        /// <summary>
        /// Reads the JFIF density and the component count of a baseline or progressive JPEG,
        /// whose data is then embedded unchanged.
        /// </summary>
        static void ReadJpegHeader(byte[] b, RasterFrame frame)
        {
            for (int i = 2; i + 9 < b.Length && b[i] == 0xFF;)
            {
                int marker = b[i + 1];
                if (marker == 0xE0 && i + 16 < b.Length && b[i + 4] == 'J' && b[i + 5] == 'F' && b[i + 6] == 'I' && b[i + 7] == 'F' && b[i + 11] is 1 or 2)
                {
                    double perInch = b[i + 11] == 1 ? 1 : 2.54;
                    SetDpi(frame, BigEndian(b, i + 12, 2) * perInch, BigEndian(b, i + 14, 2) * perInch);
                }
                else if (marker is 0xC0 or 0xC1 or 0xC2 && b[i + 9] is 1 or 3)
                {
                    (frame.Jpeg, frame.JpegComponents) = (b, b[i + 9]);
                }
                else if (marker == 0xDA)
                {
                    break;
                }
                i += 2 + BigEndian(b, i + 2, 2);
            }
        }

        static void ReadPngResolution(byte[] b, RasterFrame frame)
        {
            for (int i = 8; i + 8 <= b.Length;)
            {
                int length = BigEndian(b, i, 4);
                var type = System.Text.Encoding.ASCII.GetString(b, i + 4, 4);
                if (type == "pHYs" && i + 17 <= b.Length && b[i + 16] == 1)
                    SetDpi(frame, BigEndian(b, i + 8, 4) * 0.0254, BigEndian(b, i + 12, 4) * 0.0254);
                if (type == "IDAT" || length < 0)
                    break;
                i += 12 + length;
            }
        }

        static List<RasterFrame> ReadTiff(byte[] bytes)
        {
            var frames = new List<RasterFrame>();
            using var tiff = Tiff.ClientOpen("image", "r", new MemoryStream(bytes), new TiffStream())
                ?? throw new CorruptException("The TIFF file cannot be read.");
            do
            {
                var frame = new RasterFrame { Width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), Height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt() };
                var raster = new int[frame.Width * frame.Height];
                if (!tiff.ReadRGBAImageOriented(frame.Width, frame.Height, raster, Orientation.TOPLEFT))
                    throw new CorruptException($"TIFF frame {frames.Count + 1} cannot be decoded.");
                // Each pixel is packed as A B G R from the high byte, so its bytes are R, G, B, A.
                frame.Rgba = new byte[raster.Length * 4];
                Buffer.BlockCopy(raster, 0, frame.Rgba, 0, frame.Rgba.Length);
                var x = tiff.GetField(TiffTag.XRESOLUTION);
                var y = tiff.GetField(TiffTag.YRESOLUTION);
                int unit = tiff.GetField(TiffTag.RESOLUTIONUNIT)?[0].ToInt() ?? 2;
                if (x != null && y != null && unit is 2 or 3)
                    SetDpi(frame, x[0].ToDouble() * (unit == 3 ? 2.54 : 1), y[0].ToDouble() * (unit == 3 ? 2.54 : 1));
                frames.Add(frame);
            }
            while (tiff.ReadDirectory());
            return frames;
        }
    }
}
