/*
 * Converts decoded frames to another size and pixel format with FFmpeg's swscale, into one buffer
 * that it owns. The frame that Convert returns points into that buffer, so it is valid until the
 * next call or Dispose.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using VelraZo.Utils;

namespace DRATARO.FFYTPlayer
{
    public sealed unsafe class VideoFrameConverter : IDisposable
    {
        private readonly SwsContext* _pConvertContext;
        private readonly IntPtr _convertedFrameBufferPtr;
        private readonly Size _destinationSize;
        private readonly byte_ptrArray4 _dstData;
        private readonly int_array4 _dstLinesize;

        public VideoFrameConverter(Size sourceSize, AVPixelFormat sourcePixelFormat, Size destinationSize, AVPixelFormat destinationPixelFormat)
        {
            _destinationSize = destinationSize;
            _pConvertContext = ffmpeg.sws_getContext(sourceSize.Width, sourceSize.Height, sourcePixelFormat,
                destinationSize.Width, destinationSize.Height, destinationPixelFormat,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (_pConvertContext == null) throw new ApplicationException("Could not initialize the conversion context.");
            // Rows are aligned to 1 byte, so a BGR24 row is exactly width * 3 bytes.
            int bufferSize = ffmpeg.av_image_get_buffer_size(destinationPixelFormat, destinationSize.Width, destinationSize.Height, 1);
            _convertedFrameBufferPtr = Marshal.AllocHGlobal(bufferSize);
            _dstData = new byte_ptrArray4();
            _dstLinesize = new int_array4();
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.av_image_fill_arrays(ref _dstData, ref _dstLinesize,
                (byte*)_convertedFrameBufferPtr, destinationPixelFormat, destinationSize.Width, destinationSize.Height, 1));
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_convertedFrameBufferPtr);
            ffmpeg.sws_freeContext(_pConvertContext);
        }

        public AVFrame Convert(AVFrame sourceFrame)
        {
            ffmpeg.sws_scale(_pConvertContext, sourceFrame.data, sourceFrame.linesize, 0, sourceFrame.height, _dstData, _dstLinesize);
            var data = new byte_ptrArray8();
            data.UpdateFrom(_dstData);
            var linesize = new int_array8();
            linesize.UpdateFrom(_dstLinesize);
            return new AVFrame { data = data, linesize = linesize, width = _destinationSize.Width, height = _destinationSize.Height };
        }
    }
}
