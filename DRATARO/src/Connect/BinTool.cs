/*
 * Turns a bitmap into the fan's bit-plane byte stream. setConfigure copies the fan settings into
 * fields. takeMold then works out which pixel of a width-by-height image each LED on each angular
 * row sits on. toBin reads those pixels, scales them, writes them in the configured colour order
 * and passes the bytes to toPov to regroup by bit. The calls must come in that order, and toBin's
 * bitmap must have the size given to takeMold, because molds holds flat pixel indexes for that
 * size.
 */
using System;


namespace DRATARO.Connect
{
    /// <summary>
    /// 形成BIN文件
    /// </summary>
    public class BinTool
    {
        private int led_count;
        private int row_count;
        private int orientation;
        /// <summary>
        /// Flat pixel index per LED, grouped by row and then by LED from the outer edge inward.
        /// </summary>
        private int[] molds;
        private int color;
        /// <summary>
        /// Lookup table indexed by a raw colour byte, so it needs an entry for every value from 0
        /// to 255.
        /// </summary>
        private byte[] adjust;
        private double[] lights;
        private int bar_count;
        /// <summary>
        /// Number of equal segments each row's bytes are split into and interleaved by toPov.
        /// </summary>
        private int subsection;
        /// <summary>
        /// How many top bits of each colour byte toPov keeps, starting from the 128 bit.
        /// </summary>
        private int bit;
        /// <summary>
        /// Bars per output channel; a configured zero puts all bars in one channel.
        /// </summary>
        private int per_bar;

        /// <summary>
        /// 设置风扇的配置参数
        /// </summary>
        /// <param name="binConfigure"></param>
        public void setConfigure(Entity.BinConfigure binConfigure)
        {
            this.led_count = binConfigure.led_num;
            this.row_count = binConfigure.rows;
            this.orientation = binConfigure.orientation;
            this.color = binConfigure.color;
            this.adjust = binConfigure.adjust;
            this.lights = binConfigure.light;
            this.subsection = binConfigure.subsection;
            this.bit = binConfigure.bit;
            this.bar_count = binConfigure.lamps;
            this.per_bar = binConfigure.per_bar == 0 ? this.bar_count : binConfigure.per_bar;
        }

        public void takeMold(int width, int height)
        {
            // width / 2 is integer division, so widths 240 and 241 both give 121.5; a 240 by 240
            // image gets radius 117.
            double centerX = width / 2 + 1.5;
            double centerY = height / 2 + 1.5;
            double radius = System.Math.Min(width,height) / 2.0 - 3;
            takeMold(centerX,centerY,width,height,radius);
        }

        /// <summary>
        /// 取灯条中的每一颗像素对应图片中的位置
        /// </summary>
        /// <param name="centerX">圆心X</param>
        /// <param name="centerY">圆心Y</param>
        /// <param name="width">图片宽度</param>
        /// <param name="height">图片高度</param>
        /// <param name="radius">半径</param>
        private void takeMold(double centerX, double centerY, double width, double height, double radius)
        {
            molds = new int[led_count*row_count];
            double PI = System.Math.PI;

            // With row_count 200 each row is 1.8 degrees from the last; an orientation other than
            // 0 makes the step negative.
            double jiaodu = 360.0 / row_count;
            jiaodu = orientation == 0 ? jiaodu : -jiaodu;
            // The first LED sits at the full radius and the last one dradius from the centre, not
            // on it.
            double dradius = radius/ led_count;
            double sinus, cosin;
            double jiaodu2 = 0;
            int m, n;
            int l_tmp = 0;
            for (int i = 0; i < row_count; i++)
            {
                double radius_tmp = radius;
                sinus = System.Math.Sin(jiaodu2 * PI / 180);
                cosin = System.Math.Cos(jiaodu2 * PI / 180);

                for (int j = 0; j < led_count; j++)
                {
                    // Row 0 sits at angle 0, so with centre 121.5 and radius 117 its first LED
                    // gets m 238 and n 121. m and n are 1-based, so for a 240-wide image the index
                    // is 120 * 240 + 237 = 29037.
                    m = (int)(radius_tmp * cosin + centerX);
                    n = (int)(centerY - radius_tmp * sinus);
                    molds[l_tmp] = (n - 1) * (int) width+ (m - 1);
                    radius_tmp -= dradius;
                    l_tmp++;
                }
                jiaodu2 += jiaodu;
            }
        }


        /// <summary>
        /// 计算BIN的核心函数
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public byte[] toBin(System.Drawing.Bitmap bitmap)
        {
            byte[] ret = null;
            // color must be 0 to 5; any other value leaves ret null, which toPov cannot read.
            switch (color)
            {
                case 0:
                    ret = toMoldsBRG(bitmap);
                    break;
                case 1:
                    ret = toMoldsBGR(bitmap);
                    break;
                case 2:
                    ret = toMoldsGRB(bitmap);
                    break;
                case 3:
                    ret = toMoldsGBR(bitmap);
                    break;
                case 4:
                    ret = toMoldsRGB(bitmap);
                    break;
                case 5:
                    ret = toMoldsRBG(bitmap);
                    break;
            }
            ret = toPov(ret);
            return ret;
        }

        /// <summary>
        /// 按位平面重排灯条数据
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private byte[] toPov(byte[] bytes)
        {
            // Each input byte gives bit bits, so for 32 LEDs, 200 rows and bit 4 the output is
            // 19200 * 4 / 8 = 9600 bytes.
            byte[] res = new byte[bytes.Length * bit / 8];

            //一个灯条需要的字节数
            int c_byteCount = bytes.Length / bar_count;
            //每个灯条对应的行数
            int c_barCount = row_count / bar_count;
            //一行需要的字节数
            int lengthPerLight = led_count * 3;
            //分段问题
            int subsectionLight = lengthPerLight / subsection;
            //通道数
            int daPerCount = bar_count / per_bar;
            //一个通道需要的字节数
            int c_byteCount2 = bytes.Length / daPerCount;

            // The divisions above must be exact, or the leftover bytes are never read. Bar s
            // starts at s * c_byteCount, so each bar takes row_count / bar_count consecutive rows
            // and each channel covers per_bar consecutive bars.
            byte val = 128;
            // val and pos form one write cursor that is never reset, so bits are packed from the
            // top bit down with no gap between rows or planes.
            int pos = 0;
            for (int daPer = 0; daPer < daPerCount; daPer++)
            {
                for (int c_barL = 0; c_barL < c_barCount; c_barL++)
                {
                    byte mask = 128;
                    for (int b = 0; b < bit; b++)
                    {
                        for (int c = 0; c < subsectionLight; c++)
                        {
                            // With led_count 4 (12 bytes per row), subsection 2 and per_bar 1, c 0
                            // reads bytes 0 and 6 and c 1 reads 1 and 7, so the row's two halves
                            // alternate.
                            int k = daPer * c_byteCount2 + c_barL * lengthPerLight + c;
                            for (int s = 0; s < bar_count / daPerCount; s++)
                            {
                                int m = k + s * c_byteCount;
                                for(int su = 0; su < subsection; su++)
                                {
                                    if ((bytes[m] & mask) > 0)
                                    {
                                        // res starts zeroed, so a clear bit needs only the cursor
                                        // to advance.
                                        res[pos] |= val;
                                    }
                                    val >>= 1;//右移一位

                                    if (val == 0)
                                    {
                                        val = 128;
                                        pos++;
                                    }

                                    m += subsectionLight;
                                }
                            }
                        }
                        mask >>= 1;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[R,G,B] BGR序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsBGR(System.Drawing.Bitmap bitmap)
        {
            // Bitmap2Byte gives each pixel as blue, green, red, so this keeps that order; the
            // other variants differ only in the output slot each colour lands in.
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // i % led_count is the LED's place along its row, which picks the lights factor.
                // The byte cast truncates without clamping, so adjust times lights has to stay
                // within 0 to 255.
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[R,B,G] BRG序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsBRG(System.Drawing.Bitmap bitmap)
        {
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // Blue goes to slot 0, red to slot 1 and green to slot 2.
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[G,B,R] GBR序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsGBR(System.Drawing.Bitmap bitmap)
        {
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // Green goes to slot 0, blue to slot 1 and red to slot 2.
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[G,R,B] GRB序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsGRB(System.Drawing.Bitmap bitmap)
        {
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // Green goes to slot 0, red to slot 1 and blue to slot 2.
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[R,G,B] RGB序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsRGB(System.Drawing.Bitmap bitmap)
        {
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // Red goes to slot 0, green to slot 1 and blue to slot 2.
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }

        /// <summary>
        /// INDEX为：[R,G,B] RBG序
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        byte[] toMoldsRBG(System.Drawing.Bitmap bitmap)
        {
            byte[] res = new byte[molds.Length * 3];
            byte[] bitArr = Bitmap2Byte(bitmap);
            for (int i = 0; i < molds.Length; i++)
            {
                // Red goes to slot 0, blue to slot 1 and green to slot 2.
                res[i * 3 + 1] = (byte)(adjust[bitArr[molds[i] * 3]] * lights[i % led_count]);
                res[i * 3 + 2] = (byte)(adjust[bitArr[molds[i] * 3 + 1]] * lights[i % led_count]);
                res[i * 3] = (byte)(adjust[bitArr[molds[i] * 3 + 2]] * lights[i % led_count]);
            }
            return res;
        }


        /// <summary>
        /// 将bitmap转换成byte数组，去掉图像头
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static byte[] Bitmap2Byte(System.Drawing.Bitmap bitmap)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // written image, so only the pixel bytes are copied out.
            byte[] img = stream.GetBuffer();
            stream.Close();
            byte[] res = new byte[bitmap.Width * bitmap.Height * 3];
            // 54 bytes is the BMP file header plus its standard info header. Copying width *
            // height * 3 bytes assumes 24-bit pixels and unpadded rows, so width * 3 must be a
            // multiple of 4.
            Array.Copy(img, 54, res, 0, bitmap.Width * bitmap.Height * 3);
            return res;
        }

    }
}
