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

        /// <summary>
        /// The sample format of the WAV that extractAudio writes: 16-bit mono at 22050 Hz, the
        /// 44100 bytes per second that the send workers take for each second of video.
        /// </summary>
        private const int AudioSampleRate = 22050;

        /// <summary>
        /// Opens the file, its best video stream and, when there is one, its best audio stream.
        /// Fps is the stream's frame rate and Duration the file's length in whole seconds.
        /// </summary>
        public VideoStreamDecoder(string url)
        {
            AVFormatContext* formatContext = ffmpeg.avformat_alloc_context();
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.avformat_open_input(&formatContext, url, null, null));
            _pFormatContext = formatContext;
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.avformat_find_stream_info(_pFormatContext, null));
            AVCodec* codec = null;
            _streamIndex = FFmpegHelper.ThrowExceptionIfError(ffmpeg.av_find_best_stream(_pFormatContext,
                AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0));
            _pStream = _pFormatContext->streams[_streamIndex];
            _pCodecContext = OpenCodec(codec, _pStream);
            Fps = ffmpeg.av_guess_frame_rate(_pFormatContext, _pStream, null);
            Duration = _pFormatContext->duration / ffmpeg.AV_TIME_BASE;
            _pFrame = ffmpeg.av_frame_alloc();
            _pPacket = ffmpeg.av_packet_alloc();

            AVCodec* audioCodec = null;
            _audioStreamIndex = ffmpeg.av_find_best_stream(_pFormatContext, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, _streamIndex, &audioCodec, 0);
            isContainsAudio = _audioStreamIndex >= 0;
            if (isContainsAudio)
            {
                _aStream = _pFormatContext->streams[_audioStreamIndex];
                _aCodecContext = OpenCodec(audioCodec, _aStream);
                _aFrame = ffmpeg.av_frame_alloc();
                _aPacket = ffmpeg.av_packet_alloc();
            }
        }

        private static AVCodecContext* OpenCodec(AVCodec* codec, AVStream* stream)
        {
            AVCodecContext* context = ffmpeg.avcodec_alloc_context3(codec);
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.avcodec_parameters_to_context(context, stream->codecpar));
            // TryDecodeNextFrame turns pts into frame numbers through this time base.
            context->pkt_timebase = stream->time_base;
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.avcodec_open2(context, codec, null));
            return context;
        }

        /// <summary>
        /// Moves to the key frame at or before the given second; TryDecodeNextFrame then skips the
        /// frames before that second. False when FFmpeg cannot seek there.
        /// </summary>
        public bool Seek(int seconds)
        {
            long target = ffmpeg.av_rescale_q(seconds * (long)ffmpeg.AV_TIME_BASE, ffmpeg.av_get_time_base_q(), _pStream->time_base);
            if (ffmpeg.av_seek_frame(_pFormatContext, _streamIndex, target, ffmpeg.AVSEEK_FLAG_BACKWARD) < 0) return false;
            ffmpeg.avcodec_flush_buffers(_pCodecContext);
            video_move_pts = target;
            return true;
        }

        /// <summary>
        /// Writes the audio from second start for duration seconds to path as a WAV file (PCM,
        /// 16-bit mono at AudioSampleRate), then seeks the video back to start.
        /// </summary>
        public void extractAudio(string path, int start, int duration)
        {
            if (!isContainsAudio) return;
            AVRational timeBase = _aStream->time_base;
            long from = ffmpeg.av_rescale_q(start * (long)ffmpeg.AV_TIME_BASE, ffmpeg.av_get_time_base_q(), timeBase);
            long to = ffmpeg.av_rescale_q((start + duration) * (long)ffmpeg.AV_TIME_BASE, ffmpeg.av_get_time_base_q(), timeBase);
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.av_seek_frame(_pFormatContext, _audioStreamIndex, from, ffmpeg.AVSEEK_FLAG_BACKWARD));
            ffmpeg.avcodec_flush_buffers(_aCodecContext);

            SwrContext* resampler = null;
            AVChannelLayout mono;
            ffmpeg.av_channel_layout_default(&mono, 1);
            FFmpegHelper.ThrowExceptionIfError(ffmpeg.swr_alloc_set_opts2(&resampler, &mono, AVSampleFormat.AV_SAMPLE_FMT_S16, AudioSampleRate,
                &_aCodecContext->ch_layout, _aCodecContext->sample_fmt, _aCodecContext->sample_rate, 0, null));
            var samples = new System.IO.MemoryStream();
            try
            {
                FFmpegHelper.ThrowExceptionIfError(ffmpeg.swr_init(resampler));
                bool done = false;
                while (!done && ffmpeg.av_read_frame(_pFormatContext, _aPacket) >= 0)
                {
                    try
                    {
                        if (_aPacket->stream_index != _audioStreamIndex) continue;
                        if (ffmpeg.avcodec_send_packet(_aCodecContext, _aPacket) < 0) continue;
                        while (ffmpeg.avcodec_receive_frame(_aCodecContext, _aFrame) >= 0)
                        {
                            long pts = _aFrame->best_effort_timestamp;
                            if (pts >= to) { done = true; break; }
                            if (pts < from) continue;
                            int count = ffmpeg.swr_get_out_samples(resampler, _aFrame->nb_samples);
                            var buffer = new byte[count * 2];
                            fixed (byte* output = buffer)
                            {
                                byte* outputs = output;
                                int converted = ffmpeg.swr_convert(resampler, &outputs, count, _aFrame->extended_data, _aFrame->nb_samples);
                                if (converted > 0) samples.Write(buffer, 0, converted * 2);
                            }
                        }
                    }
                    finally
                    {
                        ffmpeg.av_packet_unref(_aPacket);
                    }
                }
            }
            finally
            {
                ffmpeg.swr_free(&resampler);
            }

            var wav = new Utils.WAV();
            wav.setFormat(1, 1, AudioSampleRate, 16);
            wav.setDataSize((int)samples.Length);
            using (var file = System.IO.File.Create(path))
            {
                byte[] header = wav.getHeaderData();
                file.Write(header, 0, header.Length);
                samples.WriteTo(file);
            }
            Seek(start);
        }

        public void Dispose()
        {
            ffmpeg.av_frame_unref(_pFrame);
            ffmpeg.av_free(_pFrame);

            ffmpeg.av_packet_unref(_pPacket);
            ffmpeg.av_free(_pPacket);

            ffmpeg.avcodec_close(_pCodecContext);
            if (isContainsAudio)
            {
                ffmpeg.av_frame_unref(_aFrame);
                ffmpeg.av_free(_aFrame);
                ffmpeg.av_packet_unref(_aPacket);
                ffmpeg.av_free(_aPacket);
                ffmpeg.avcodec_close(_aCodecContext);
            }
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
                        FFmpegHelper.ThrowExceptionIfError(error);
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
                // decoded frames with a pts below video_move_pts are dropped the same way.
                error = ffmpeg.avcodec_receive_frame(_pCodecContext, _pFrame);
            } while (error == ffmpeg.AVERROR(ffmpeg.EAGAIN) || error == 0 && _pFrame->pts != ffmpeg.AV_NOPTS_VALUE && _pFrame->pts < video_move_pts);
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
            return r.num == 0 || r.den == 0 ? 0.0 : (double)r.num / r.den;
        }
    }
}
