/*
 * Wraps a few user32 calls. One finds a process's first visible, unowned top-level window by
 * enumerating all windows. It passes the process id through EnumWindows's lParam and writes the
 * match into a captured local. The other calls SetWindowPos on a WPF window's native handle, and
 * the private Win32 class holds the declarations and constants both use.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DRATARO.Utils
{
    public static class ProcessHelper
    {

        /// <summary>
        /// Returns IntPtr.Zero when no window matches. The callback returns false on the first
        /// match, which stops EnumWindows, and true otherwise to keep looking.
        /// </summary>
        public static IntPtr GetProcessHandle(int processId)
        {
            IntPtr processPtr = IntPtr.Zero;

            Win32.EnumWindows((hWnd, lParam) =>
            {
                IntPtr wProcID;
                Win32.GetWindowThreadProcessId(hWnd, out wProcID);
                if (wProcID == lParam && Win32.IsWindowVisible(hWnd))
                {
                    // GetWindow with GwOwner (4) returns zero only for windows that have no owner,
                    // so owned windows are skipped.
                    if (Win32.GetWindow(hWnd, Win32.GwOwner) == IntPtr.Zero)
                    {
                        processPtr = hWnd;
                        return false;
                    }
                }
                return true;
            }, new IntPtr(processId));

            return processPtr;
        }

        private static class Win32
        {
            internal const uint GwOwner = 4;
            public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
            public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
            public static readonly IntPtr HWND_TOP = new IntPtr(0);
            public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
            public const int SWP_SHOWWINDOW = 0x0040;
            public const int SWP_NOSIZE = 0x0001;
            public const int SWP_NOMOVE = 0x0002;
            public const int SWP_NOZORDER = 0x0004;
            public const int SWP_NOREDRAW = 0x0008;

            [DllImport("User32.dll", CharSet = CharSet.Auto)]
            internal static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

            [DllImport("User32.dll", CharSet = CharSet.Auto)]
            internal static extern int GetWindowThreadProcessId(IntPtr hWnd, out IntPtr lpdwProcessId);

            [DllImport("User32.dll", CharSet = CharSet.Auto)]
            internal static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

            [DllImport("User32.dll", CharSet = CharSet.Auto)]
            internal static extern bool IsWindowVisible(IntPtr hWnd);

            internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X,
               int Y, int cx, int cy, int uFlags);
        }

        /// <summary>
        /// WindowInteropHelper.Handle is zero until the window has a native handle, so call this
        /// once the window has been shown. The flag sum is SWP_NOSIZE, SWP_NOMOVE, SWP_NOREDRAW and
        /// SWP_SHOWWINDOW, so the zero position and size arguments are ignored and HWND_TOP raises it.
        /// </summary>
        public static void toTopWindow(Window window) {
            WindowInteropHelper wih = new WindowInteropHelper(window);
            Win32.SetWindowPos(wih.Handle, Win32.HWND_TOP, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0008 | 0x0040);
        }
    }
}
