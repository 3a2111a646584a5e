/*
 * Maps a picture onto the fan's radial LED grid and turns it into a corrected colour frame.
 * TakeMould walks 896 angular lines of 168 LEDs each and stores in the shared moulds list the
 * 1-based pixel that each on-picture LED samples. Contrast fills rgbTable and ColorMatch fills the
 * per-LED gain arrays, and both must run before TakeArgbData. TakeArgbData reads a 32-bit BGRA
 * buffer through moulds, applies the table, a per-pixel green and blue scale and the gains, and
 * writes 3 bytes per LED.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRATARO.Utils
{
    class Mould
    {
        /// <summary>
        /// MAX is the number of radial lines, and TakeMould advances the angle 360/896 degrees per
        /// line, so the lines cover one full circle; C_HANG_LED is the LED count per line.
        /// </summary>
        private static int MAX = 896;
        private static int C_HANG_LED = 168;
        private static int C_ZHEN_XS_MAX = 896 * 168;        /* 896 * 168  */

        private static double RED = 1;                  /* RED 色彩系数 */
        private static double GREEN = 0.78;             /* GREEN 色彩系数 */
        private static double BLUE = 0.78;              /* BLUE 色彩系数 */

        /// <summary>
        /// Filled by TakeMould and read by TakeArgbData; TakeMould only appends to it.
        /// </summary>
        private static List<PixelPoint> moulds = new List<PixelPoint>();

        public static void TakeMould(double orx, double ory, int picw, int pich, double qmdia)
        {
            C_ZHEN_XS_MAX = MAX * C_HANG_LED;
            double m_stepm;
            int m_stepj;
            double step_m;
            double pi = Math.PI;
            double r, g, angledu = 232;                /* 夹角*/
            int ledx = 0;
            int picx = 0;
            int picy = 0;
            PixelPoint pp;
            r = 0.0; g = 0.0;

            // Adding 1 makes coordinates 1-based, matching the >0 and <=picw test and the -1
            // offsets in TakeArgbData; the 0.5 makes the later (int) cast round positive values to
            // the nearest integer.
            orx += 1 + 0.5;                                   /*  4=1mm 原点 */
            ory += 1 + 0.5;
            qmdia = qmdia - 6;

            // Example: qmdia 366 gives radius 180 and step 180/168 ≈ 1.071, so LED 0 sits at
            // radius 180 and LED 167 at about 1.07, and higher LED numbers lie nearer the centre.
            step_m = (qmdia / 2) / C_HANG_LED;

            for (int j = 0; j < MAX; j++)
            {   //896

                m_stepm = (qmdia / 2);                            /* m 步进值 */
                // The angle starts at 232 degrees and stays the same for every LED on this line; x
                // uses the cosine and y the sine.
                r = Math.Sin((angledu * pi) / 180);                                       /* r = sin(x) */
                g = Math.Cos((angledu * pi) / 180);                                       /* g = cos(x) */

                for (int m = 0; m < C_HANG_LED; m++)
                {   //168
                    m_stepj = (int)(m_stepm * g + orx);
                    picy = (int)(m_stepm * r + ory);
                    m_stepm -= step_m;
                    if (m_stepj > 0 && m_stepj <= picw &&                     /* x < w */
                        picy > 0 && picy <= pich)                      /* y < h */
                    {

                        pp = new PixelPoint(ledx, m_stepj, picy);
                        moulds.Add(pp);                                    /* pic index */
                    }
                    // ledx counts every LED, drawn or not, so an index is always j*168 + m; LEDs
                    // outside the picture get no point and stay zero in TakeArgbData.
                    ledx++;
                }
                angledu = angledu + ((double)360 / 896);
            }
        }

        /* 脉冲黑影形成 */
        public static int[] rgbTable = new int[256];
        /// <summary>
        /// Expects bmpbytes as 4 bytes per pixel in B,G,R,A order, with rows of exactly width*4
        /// bytes and width equal to the picw used by TakeMould. rgbTable starts as zeros, which
        /// turns every channel black, and the gain arrays start null, so Contrast and ColorMatch
        /// must run first.
        /// </summary>
        public static byte[] TakeArgbData(byte[] bmpbytes, int width, int height)
        {
            byte[] ARGB = new byte[C_ZHEN_XS_MAX * 3];
            byte r, g, b;
            int index_t;
            int labeli = 0;
            double red, green, blue;

            for (int i = 0; i < moulds.Count; i++)
            {
                // Converts 1-based (x, y) to a byte offset: x=1, y=2 on a 100-wide picture gives
                // (1 + 100 - 1) * 4 = 400, the first pixel of the second row.
                index_t = (moulds[i].x + (moulds[i].y - 1) * width - 1) * 4;
                b = bmpbytes[index_t];
                g = bmpbytes[index_t + 1];
                r = bmpbytes[index_t + 2];

                labeli = moulds[i].index;

                r = (byte)rgbTable[r];     /* for coontrast */
                g = (byte)rgbTable[g];
                b = (byte)rgbTable[b];

                // Recovers the LED's position along its line as labeli % 168: labeli 170 gives 171
                // % 168 = 3, so gain slot 2; labeli 335 gives 0, which is mapped to 168, so slot
                // 167.
                index_t = ((labeli + 1) % C_HANG_LED);
                if (index_t == 0)
                {
                    index_t = C_HANG_LED;
                }

                // r, g and b are promoted to int here, so differences can be negative. Example
                // r=200, g=150, b=190: r-g=50 picks GREEN 0.48, while r-b=10 and r-g≤100 keep BLUE
                // at 0.78. These static fields are rewritten for every pixel.
                if (r - g > 10 || (r - b) > 100)
                {
                    GREEN = 0.48;
                }
                else
                {
                    GREEN = 0.68;
                }

                if (r - b > 10 || (r - g) > 100)
                {
                    BLUE = 0.58;
                }
                else
                {
                    BLUE = 0.78;
                }

                // Each LED owns the three bytes at labeli*3, written green, red, blue;
                // ColorMatch's gains are all at most 1.0, so every product stays within 0–255
                // before truncation.
                labeli = labeli * 3;
                /* AARRGGBB */
                ARGB[labeli + 1] = (byte)(int)(r * arr_r[index_t - 1]);
                ARGB[labeli + 0] = (byte)(int)(g * arr_g[index_t - 1] * GREEN);
                ARGB[labeli + 2] = (byte)(int)(b * arr_b[index_t - 1] * BLUE);
            }
            return ARGB;
        }

        static double[] arr_r;
        static double[] arr_g;
        static double[] arr_b;
        /// <summary>
        /// Builds gains indexed by position along a line, where 0 is outermost. Example for red at
        /// LED 167: 1 + 0.0 + 0.175 − 0.2 − 142×0.0058 ≈ 0.151, while LEDs 0–24 keep 1.0.
        /// </summary>
        public static void ColorMatch()
        {
            arr_r = Enumerable.Repeat(1.0, C_HANG_LED).ToArray();
            arr_g = Enumerable.Repeat(1.0, C_HANG_LED).ToArray();
            arr_b = Enumerable.Repeat(1.0, C_HANG_LED).ToArray();

            double d1 = 0.03;
            double d2 = 0.025;
            double d3 = 0.03;

            // Adds a ramp to the innermost 16 LEDs (152–167) that starts at +0.03/+0.025/+0.03 and
            // shrinks by 0.002 per LED.
            for (int i = C_HANG_LED - 16; i < C_HANG_LED; i++)
            {
                arr_r[i] += d1;
                arr_g[i] += d2;
                arr_b[i] += d3;

                d1 -= 0.002;
                d2 -= 0.002;
                d3 -= 0.002;
            }

            arr_b[C_HANG_LED - 6] = arr_b[C_HANG_LED - 6] + 0.15;

            d1 = 0.175;
            d2 = 0.085;
            d3 = 0.075;
            // LEDs 163–167 get a flat boost; after that, LEDs 165, 166 and 167 are cut by 0.1,
            // 0.15 and 0.2.
            for (int i = C_HANG_LED - 5; i < C_HANG_LED; i++)
            {
                arr_r[i] += d1;
                arr_g[i] += d2;
                arr_b[i] += d3;
            }

            arr_r[C_HANG_LED - 1] -= 0.2;
            arr_g[C_HANG_LED - 1] -= 0.2;
            arr_b[C_HANG_LED - 1] -= 0.2;
            arr_r[C_HANG_LED - 2] -= 0.15;
            arr_g[C_HANG_LED - 2] -= 0.15;
            arr_b[C_HANG_LED - 2] -= 0.15;
            arr_r[C_HANG_LED - 3] -= 0.1;
            arr_g[C_HANG_LED - 3] -= 0.1;
            arr_b[C_HANG_LED - 3] -= 0.1;

            d1 = 0.0;
            // Linear fall-off toward the centre: LED 25 loses 0 and each further LED 0.0058 more,
            // so LED 167 loses 0.8236. It runs last, so it applies on top of the earlier boosts.
            for (int i = 25; i < C_HANG_LED; i++)
            {
                arr_r[i] = arr_r[i] - d1;
                arr_g[i] = arr_g[i] - d1;
                arr_b[i] = arr_b[i] - d1;

                d1 += 0.0058;
            }


        }

        public static void Contrast()
        {
            int contrast = 20;
            int color_t;
            for (int i = 0; i < 256; i++)
            {
                // Values up to 120 drop by 20% of their distance below 120, using integer division
                // toward zero, and are clamped at 0; values above 120 pass unchanged. Examples: 60
                // becomes 48, 21 becomes 2, and 0–20 all become 0.
                color_t = i + ((i - 120) * contrast) / 100;
                if (i > 120)
                {
                    color_t = i;
                }
                else if (color_t < 0)
                {
                    color_t = 0;
                }
                rgbTable[i] = color_t;
            }
        }
    }
}
