/*
 * Points FFmpeg.AutoGen at the FFmpeg libraries shipped in the program folder: the x64 subfolder in
 * a 64-bit process and the x86 subfolder in a 32-bit one, as the installer lays them out. Must run
 * before the first ffmpeg call.
 */
using System;
using System.IO;
using FFmpeg.AutoGen;

namespace DRATARO.Utils
{
    public class FFmpegBinariesHelper
    {
        internal static void RegisterFFmpegBinaries()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86");
            // Without that folder FFmpeg.AutoGen keeps looking on the system's library path.
            if (Directory.Exists(folder)) ffmpeg.RootPath = folder;
        }
    }
}
