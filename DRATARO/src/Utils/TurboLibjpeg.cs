/*
 * Encodes bitmaps as JPEG files and bytes at a given quality, through the JPEG encoder of
 * System.Drawing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DRATARO.Utils
{
    public static class TurboLibjpeg
    {
        // The quality the projection frames are sent at.
        private const int DefaultQuality = 80;

        private static readonly ImageCodecInfo JpegCodec = DrawTool.GetEncoderInfo("image/jpeg");

        // The folder of path is created when it is missing.
        public static void BitmapSaveToJpeg(Bitmap bitmap, string path, int quality)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            using (var file = File.Create(path)) Encode(bitmap, file, quality);
        }

        public static byte[] BitmapToJpeg(Bitmap bitmap)
        {
            return BitmapToJpeg(bitmap, DefaultQuality);
        }

        public static byte[] BitmapToJpeg(Bitmap bitmap, int quality)
        {
            using (var stream = new MemoryStream())
            {
                Encode(bitmap, stream, quality);
                return stream.ToArray();
            }
        }

        private static void Encode(Bitmap bitmap, Stream output, int quality)
        {
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bitmap.Save(output, JpegCodec, parameters);
            }
        }
    }
}
