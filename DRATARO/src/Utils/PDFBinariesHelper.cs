/*
 * Copies the libmupdf build that matches the running process, 32- or 64-bit, from the libmupdf
 * subfolder of the working directory to libmupdf.dll beside it, overwriting any earlier copy. That
 * way the native library always has one fixed name.
 */
using System;
using System.IO;

namespace DRATARO.Utils {
    public class PDFBinariesHelper {
        internal static void RegisterBinariesPDF() {
            // get the directory where we may find the sharpmupdf binaries
            string assemblypath = Environment.CurrentDirectory;

            // create target path
            string libmupdffilename = Path.Combine(assemblypath, @"libmupdf.dll");
            // check for 32 or 64 bit
            if (Environment.Is64BitProcess) {
                // This has to run before libmupdf.dll is loaded, because Windows does not allow a
                // loaded library file to be overwritten.
                File.Copy(Path.Combine(assemblypath, @"libmupdf", @"libmupdf64.dll"),
                    libmupdffilename,
                    true);
            } else {
                File.Copy(Path.Combine(assemblypath, @"libmupdf", @"libmupdf32.dll"),
                    libmupdffilename,
                    true);
            }
        }
    }
}
