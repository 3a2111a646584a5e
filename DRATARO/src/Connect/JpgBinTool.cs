/*
 * Converts frames for devices whose content type is 3, which take each frame as a JPEG of its LED
 * rows rather than as BinTool's bit planes. takeMold works out, as BinTool does, which pixel of a
 * width-by-height image each LED of each angular row sits on. toBin reads those pixels, maps them
 * through the adjust table and the per-LED ratio, writes them in the configured colour order as an
 * image of one line per row and one column per LED, and encodes that image as a JPEG at the
 * transcoding quality. bitmapSaveToJpg stores a cut frame for the send workers and returns its
 * brightness: the brightest LED value and the mean LED value, both after the adjust table. The
 * delivery times and light bar count that the callers pass shape nothing in this format.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DRATARO.Utils;

namespace DRATARO.Connect
{
    public class JpgBinTool
    {
        public int deviceType;
        private readonly int ledNum;
        private readonly int rows;
        private readonly int direction;
        private readonly int color;
        private readonly byte[] adjustData;
        private readonly byte[] ratioData;
        private readonly int quality;
        /// <summary>
        /// Flat pixel index per LED, row by row and from the outer edge inward, for an image of
        /// moldWidth by moldHeight.
        /// </summary>
        private int[] molds;
        private int moldWidth, moldHeight;

        public JpgBinTool(int deviceType, int ledNum, int rows, int direction, int color, byte[] adjustData,
            byte[] ratioData, int deliveryTimes, int lightBarNum, int quality)
        {
            this.deviceType = deviceType;
            this.ledNum = ledNum;
            this.rows = rows;
            this.direction = direction;
            this.color = color;
            this.adjustData = adjustData;
            this.ratioData = ratioData ?? new byte[0];
            this.quality = quality;
        }

        public void takeMold(int width, int height)
        {
            // The same centre and radius as BinTool.takeMold.
            double centerX = width / 2 + 1.5;
            double centerY = height / 2 + 1.5;
            double radius = Math.Min(width, height) / 2.0 - 3;
            double step = (direction == 0 ? 360.0 : -360.0) / rows;
            double dradius = radius / ledNum;
            molds = new int[ledNum * rows];
            for (int i = 0; i < rows; i++)
            {
                double sinus = Math.Sin(step * i * Math.PI / 180), cosin = Math.Cos(step * i * Math.PI / 180);
                for (int j = 0; j < ledNum; j++)
                {
                    double r = radius - j * dradius;
                    int m = Math.Max(1, Math.Min(width, (int)(r * cosin + centerX)));
                    int n = Math.Max(1, Math.Min(height, (int)(centerY - r * sinus)));
                    molds[i * ledNum + j] = (n - 1) * width + (m - 1);
                }
            }
            moldWidth = width;
            moldHeight = height;
        }

        public byte[] toBin(Bitmap bitmap)
        {
            byte[] leds = Sample(bitmap);
            using (var lines = new Bitmap(ledNum, rows, PixelFormat.Format24bppRgb))
            {
                var data = lines.LockBits(new Rectangle(0, 0, ledNum, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var line = new byte[ledNum * 3];
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < ledNum * 3; j += 3) Order(leds, (i * ledNum) * 3 + j, line, j);
                    Marshal.Copy(line, 0, data.Scan0 + i * data.Stride, line.Length);
                }
                lines.UnlockBits(data);
                return TurboLibjpeg.BitmapToJpeg(lines, quality);
            }
        }

        public int[] bitmapSaveToJpg(Bitmap bitmap, string path)
        {
            TurboLibjpeg.BitmapSaveToJpeg(bitmap, path, quality);
            byte[] leds = Sample(bitmap);
            int max = 0;
            long sum = 0;
            foreach (byte value in leds)
            {
                max = Math.Max(max, value);
                sum += value;
            }
            return new[] { max, leds.Length == 0 ? 0 : (int)(sum / leds.Length) };
        }

        /// <summary>
        /// Blue, green, red per LED after the adjust table and the LED's ratio (a percentage;
        /// without ratio data every LED keeps its full value). The mold follows the bitmap's size
        /// when takeMold was given another one or none.
        /// </summary>
        private byte[] Sample(Bitmap bitmap)
        {
            if (molds == null || moldWidth != bitmap.Width || moldHeight != bitmap.Height) takeMold(bitmap.Width, bitmap.Height);
            byte[] pixels = BitmapPixels(bitmap);
            var leds = new byte[molds.Length * 3];
            for (int i = 0; i < molds.Length; i++)
            {
                double ratio = ratioData.Length > i % ledNum ? ratioData[i % ledNum] / 100.0 : 1;
                for (int c = 0; c < 3; c++)
                    leds[i * 3 + c] = (byte)Math.Min(255, adjustData[pixels[molds[i] * 3 + c]] * ratio);
            }
            return leds;
        }

        /// <summary>
        /// Writes one LED's blue, green, red in the colour order that BinTool's color values name:
        /// 0 BRG, 1 BGR, 2 GRB, 3 GBR, 4 RGB, 5 RBG, first colour in the first byte.
        /// </summary>
        private void Order(byte[] leds, int from, byte[] line, int to)
        {
            byte b = leds[from], g = leds[from + 1], r = leds[from + 2];
            byte[] order;
            switch (color)
            {
                case 0: order = new[] { b, r, g }; break;
                case 2: order = new[] { g, r, b }; break;
                case 3: order = new[] { g, b, r }; break;
                case 4: order = new[] { r, g, b }; break;
                case 5: order = new[] { r, b, g }; break;
                default: order = new[] { b, g, r }; break;
            }
            Array.Copy(order, 0, line, to, 3);
        }

        /// <summary>
        /// The bitmap's pixels as blue, green, red, top row first, with no row padding.
        /// </summary>
        private static byte[] BitmapPixels(Bitmap bitmap)
        {
            using (var copy = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb))
            {
                var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var pixels = new byte[copy.Width * copy.Height * 3];
                for (int y = 0; y < copy.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * copy.Width * 3, copy.Width * 3);
                copy.UnlockBits(data);
                return pixels;
            }
        }
    }
}
