/*
 * Captures a centred square from the first entry of Screen.AllScreens. The square takes the
 * shorter screen side, capped at 1024 pixels. The constructor fixes the source corner and size
 * once. getScreen copies through GDI+ CopyFromScreen, and getScreenGDI makes the same copy with
 * raw GDI BitBlt into a memory bitmap. Both return a new Bitmap that the caller owns and should
 * dispose.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DRATARO.Utils {
    public class ScreenUtil {
        [DllImport("gdi32.dll")]
        public static extern bool SetBrushOrgEx(IntPtr hdc, int nXOrg, int nYOrg, out POINTAPI lppt);
        [DllImport("gdi32.dll")]
        public static extern int SetStretchBltMode(IntPtr hdc, int iStretchMode);
        [DllImport("gdi32.dll")]
        public static extern bool StretchBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, int dwRop);
        [DllImport("gdi32.dll")]
        public static extern int BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, int lpInitData);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        public static extern int DeleteDC(IntPtr hdc);
        [DllImport("user32.dll")]
        public static extern bool ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hdc);
        /// <summary>
        /// Modes for SetStretchBltMode; SRCCOPY below copies source pixels unchanged.
        /// </summary>
        public const int STRETCH_ANDSCANS = 0x00000001;
        public const int STRETCH_ORSCANS = 0x00000002;
        public const int STRETCH_DELETESCANS = 0x00000003;
        public const int STRETCH_HALFTONE = 0x00000004;
        public struct POINTAPI {
            public int x;
            public int y;
        };

        public const int SRCCOPY = 0x00CC0020;

        int screenWidth;
        int screenHeight;
        Point upperSrc;
        Point upperDst;
        Size size;
        public ScreenUtil() {
            screenWidth = Screen.AllScreens[0].Bounds.Width;
            screenHeight = Screen.AllScreens[0].Bounds.Height;
            Console.WriteLine(string.Format("width:{0},height:{1}", screenWidth, screenHeight));
            // Example: 1920x1080 gives width 1080, corner (420, 0) and a 1080x1080 square;
            // 2560x1440 is capped to 1024 with corner (768, 208).
            int width = screenWidth > screenHeight ? screenHeight : screenWidth;
            Console.WriteLine(width);
            width = width > 1024 ? 1024 : width;
            upperSrc = new Point((screenWidth - width) / 2, (screenHeight - width) / 2);
            upperDst = new Point(0, 0);
            size = new Size(width, width);
        }

        public Bitmap getScreen() {
            // Only the Graphics object is disposed here, and the bitmap passes to the caller.
            Bitmap bitmap = new Bitmap(size.Width, size.Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(upperSrc, upperDst, size);
            graphics.Dispose();
            return bitmap;
        }

        public Bitmap getScreenGDI() {
            // The display DC covers the whole desktop; the memory DC and the compatible bitmap
            // take on its pixel format.
            IntPtr hDesk = CreateDC("DISPLAY", null, null, 0);
            IntPtr hSrc = CreateCompatibleDC(hDesk);
            IntPtr hDst = CreateCompatibleBitmap(hDesk, size.Width, size.Height);
            IntPtr hOld = SelectObject(hSrc, hDst);
            // Copies the square at upperSrc on the display into the top-left of the memory bitmap.
            BitBlt(hSrc, 0, 0, size.Width, size.Height, hDesk, upperSrc.X, upperSrc.Y, SRCCOPY);
            // Selecting hOld back takes the captured bitmap out of the memory DC and returns its
            // handle. FromHbitmap copies that handle into a managed Bitmap.
            Bitmap bitmap = Image.FromHbitmap(SelectObject(hSrc, hOld));
            ReleaseDC(hDst, hDesk);
            DeleteDC(hDesk);
            DeleteDC(hSrc);
            DeleteDC(hOld);
            // The GDI bitmap can be deleted because the managed Bitmap holds its own copy of the
            // pixels.
            DeleteObject(hDst);
            return bitmap;
        }
    }
}
