/*
 * Turns the negative error codes that FFmpeg calls return into exceptions that carry FFmpeg's own
 * description of the error.
 */
using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace VelraZo.Utils
{
    public static class FFmpegHelper
    {
        // Returns the result unchanged when it is zero or positive.
        public static unsafe int ThrowExceptionIfError(int error)
        {
            if (error >= 0) return error;
            const int bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            ffmpeg.av_strerror(error, buffer, bufferSize);
            throw new ApplicationException(Marshal.PtrToStringAnsi((IntPtr)buffer));
        }
    }
}
