/*
 * Decodes the video stream of an opened media file one frame at a time through FFmpeg. It keeps
 * one reusable packet and frame for video and another pair for audio. TryDecodeNextFrame reads
 * packets, skips those of other streams and feeds the codec. It returns the next frame whose pts
 * is not below video_move_pts and updates Pts as a frame number. The returned AVFrame is a struct
 * copy whose data pointers still belong to _pFrame, so its pixels are valid only until the next
 * call. Dispose releases the video frame, packet, codec context and input.
 */
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelraZo.Utils;

namespace DRATARO.FFYTPlayer
{
    public sealed unsafe class VideoStreamDecoder : IDisposable
    {
        private AVCodecContext* _pCodecContext;
        private AVCodecContext* _aCodecContext;
        private readonly AVFormatContext* _pFormatContext;
        private AVStream* _pStream;
        private AVStream* _aStream;
        private readonly int _streamIndex;
        private readonly int _audioStreamIndex;
        private readonly AVFrame* _pFrame;
        private readonly AVPacket* _pPacket;
        private readonly AVFrame* _aFrame;
        private readonly AVPacket* _aPacket;

        public long Duration;
        public AVRational Fps;
        public long Pts;
        /// <summary>
        /// Lowest pts TryDecodeNextFrame will return; at -1 no frame with a non-negative pts is
        /// skipped.
        /// </summary>
        private long video_move_pts = -1;
        public bool isContainsAudio = false;
        public string CodecName => ffmpeg.avcodec_get_name(_pCodecContext->codec_id);

        public Size FrameSize => new Size(_pCodecContext->width, _pCodecContext->height);
        public AVPixelFormat PixelFormat => _pCodecContext->pix_fmt;

        public void Dispose()
        {
            ffmpeg.av_frame_unref(_pFrame);
            ffmpeg.av_free(_pFrame);

            ffmpeg.av_packet_unref(_pPacket);
            ffmpeg.av_free(_pPacket);

            ffmpeg.avcodec_close(_pCodecContext);
            // avformat_close_input takes the address of a pointer variable, so a local copy of the
            // readonly field is passed.
            AVFormatContext* formatContext_p = _pFormatContext;
            ffmpeg.avformat_close_input(&formatContext_p);
        }

        public bool TryDecodeNextFrame(out AVFrame frame)
        {
            ffmpeg.av_frame_unref(_pFrame);
            int error;
            do
            {
                try
                {
                    do
                    {
                        error = ffmpeg.av_read_frame(_pFormatContext, _pPacket);
                        // At end of file the out frame is the just-unreffed _pFrame, so it carries
                        // no picture data.
                        if (error == ffmpeg.AVERROR_EOF)
                        {
                            frame = *_pFrame;
                            return false;
                        }
                    } while (_pPacket->stream_index != _streamIndex);

                    FFmpegHelper.ThrowExceptionIfError(ffmpeg.avcodec_send_packet(_pCodecContext, _pPacket));
                }
                finally
                {
                    // Runs whether or not sending throws, so the packet buffer is released on
                    // every pass.
                    ffmpeg.av_packet_unref(_pPacket);
                }

                // EAGAIN means the decoder needs more input, so the loop reads another packet;
                // frames with pts below video_move_pts are dropped the same way.
                error = ffmpeg.avcodec_receive_frame(_pCodecContext, _pFrame);
            } while (error == ffmpeg.AVERROR(ffmpeg.EAGAIN) || _pFrame->pts < video_move_pts);
            FFmpegHelper.ThrowExceptionIfError(error);


            // Turns pts into a frame number: pts times timebase times fps, multiplied before
            // dividing in integer math. With timebase 1/12800 and fps 25/1, pts 5120 gives
            // 5120*25/12800 = 10.
            Pts = ((_pFrame->pts * _pCodecContext->pkt_timebase.num * Fps.num) / (_pCodecContext->pkt_timebase.den * Fps.den));
            frame = *_pFrame;
            return true;
        }

        public IReadOnlyDictionary<string, string> GetContextInfo()
        {
            AVDictionaryEntry* vD = null;
            var dictionary = new Dictionary<string, string>();
            // Passing the previous entry back makes av_dict_get continue after it, so the loop
            // walks the metadata until it returns null; Add throws if a key repeats.
            while ((vD = ffmpeg.av_dict_get(_pFormatContext->metadata, "", vD, 2)) != null)
            {
                var key = Marshal.PtrToStringAnsi((IntPtr)vD->key);
                var value = Marshal.PtrToStringAnsi((IntPtr)vD->value);
                dictionary.Add(key, value);
            }

            return dictionary;
        }
        /// <summary>
        /// Converts a rational to double and returns 0.0 when either part is zero; 30000/1001 gives
        /// about 29.97.
        /// </summary>
        public double r2d(AVRational r)
        {
            return r.num == 0 || r.den == 0 ? 0.0 : (double)r.num / (double)r.den;
        }
    }
}
