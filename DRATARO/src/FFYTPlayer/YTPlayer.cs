/*
 * Loops a decoded video in a WPF Image and exports frame ranges for devices. Play starts a
 * BackgroundWorker that decodes into playFrames, tagging each image with a running frame number
 * pPts. A background thread shows one frame per interval on the Image's dispatcher. Replay hands a
 * start and end second to the decode loop, which seeks there and jumps back whenever pPts reaches
 * the end. Stop ends both loops; Close also clears the queue and suppresses MediaEnd. GetFrames
 * writes numbered JPEGs for a time range at a chosen fps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using FFmpeg.AutoGen;
using DRATARO.Utils;
using System.Drawing.Imaging;
using Image = System.Windows.Controls.Image;
using Size = System.Drawing.Size;

namespace DRATARO.FFYTPlayer
{
    public class YTPlayer
    {
        public event EventHandler MediaEnd; // 媒体播放结束
        BackgroundWorker DecodeThread;
        Thread PlayThread;
        VideoStreamDecoder VSD;

        public Size videoSize;
        public AVRational Fps;
        public int Duration;
        /// <summary>
        /// Shared by the decode worker, which enqueues up to ten frames, and the draw thread, which
        /// dequeues them on the dispatcher.
        /// </summary>
        Queue<avFrame> playFrames;
        bool isPlay;
        bool isStop;
        /// <summary>
        /// Set by Close; makes the draw thread empty the queue and keeps Decode from raising
        /// MediaEnd.
        /// </summary>
        bool isClose;
        /// <summary>
        /// True while a Replay range loops; Decode seeks back to startTime whenever pPts reaches
        /// cyclePts.
        /// </summary>
        private bool isCycle;
        private int startTime;
        /// <summary>
        /// End of the loop range as a frame number, set by Replay.
        /// </summary>
        private int cyclePts;
        /// <summary>
        /// Set by Replay and cleared by Decode after it seeks, so each Replay call causes one seek.
        /// </summary>
        private bool isLock;
        public bool containsAudio;
        Image DrawView;
        private WriteableBitmap _writeBMP;
        /// <summary>
        /// Frame number the next decoded frame will carry.
        /// </summary>
        public int pPts;
        /// <summary>
        /// Frame number of the image last put on screen.
        /// </summary>
        public int currentPts;
        private bool _isCancelGetFrames = false;

        public YTPlayer(Image view)
        {
            DrawView = view;
            playFrames = new Queue<avFrame>();
            isPlay = false;
            Fps = new AVRational();
        }

        public bool SetVideo(string url)
        {
            try
            {
                VSD = new VideoStreamDecoder(url);
                videoSize = VSD.FrameSize;
                // Rounds the width up to a multiple of four, so 1918 becomes 1920; every converter
                // in this class outputs this padded size.
                if (videoSize.Width % 4 != 0)
                    videoSize.Width = ((videoSize.Width / 4) + 1) * 4;
                Fps = VSD.Fps;
                Duration = (int)VSD.Duration;
                containsAudio = VSD.isContainsAudio;
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Write("ffmpeg err:" + e.Message);
                return false;
            }
        }

        public void Play()
        {
            isPlay = true;
            isStop = false;
            isCycle = false;
            isClose = false;
            DecodeThread = new BackgroundWorker();
            DecodeThread.WorkerSupportsCancellation = true;
            DecodeThread.DoWork += Decode;
            PlayThread = new Thread(DrawBitmap);
            PlayThread.IsBackground = true;

            DecodeThread.RunWorkerAsync();
            // Gives the decoder a head start so the queue holds frames when the draw thread
            // begins.
            Thread.Sleep(100);
            PlayThread.Start();
        }

        public void Replay(int start, int end)
        {
            startTime = start;
            // start and end are in seconds: end 6 at 25/1 fps gives 150, and at 30000/1001 integer
            // math gives 179.
            cyclePts = end*Fps.num/Fps.den;
            isLock = true;
        }

        public void Stop()
        {
            isStop = true;
            isCycle = false;
            isLock = false;
            DecodeThread.CancelAsync();
            // Abort ends the draw thread at once, so frames still queued are not shown.
            PlayThread.Abort();
        }

        public void Close()
        {
            // Set before Stop so that Decode, finishing after the stop, sees it and skips
            // MediaEnd.
            isClose = true;
            Stop();
            isPlay = false;
            isCycle = false;
            isLock = false;
        }

        public bool Seek(int m)
        {
            return VSD.Seek(m);
        }

        public void CancelGetFrames()
        {
            _isCancelGetFrames = true;
        }
        public bool getIsCancelGetFrames()
        {
            return _isCancelGetFrames;
        }
        /// <summary>
        /// Returns false without touching the decoder when no audio stream was found; otherwise
        /// returns true whatever extractAudio does.
        /// </summary>
        public bool cutOutAudio(string path, int start, int duration)
        {
            if (!containsAudio)
                return false;
            VSD.extractAudio(path, start, duration);
            return true;
        }

        /// <summary>
        /// Linear search over the installed GDI+ encoders for an exact MIME type match; returns
        /// null if none matches.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        public unsafe void GetFrames(int startTime, int endTime, int fps ,string path, List<Entity.DeviceCircle> devices, int fileWidth, int fileHeight)
        {
            // Reset here so a cancel left over from an earlier export does not stop this one.
            _isCancelGetFrames = false;
            VSD.Seek(startTime);
            int index = 1;
            // Source frames per output frame: a 30/1 source at fps 10 gives 3, a 25/1 source at
            // fps 50 gives 0.5.
            double div = ((double)Fps.num / Fps.den) / fps;

            try
            {
                AVPixelFormat ffmpeg_src = VSD.PixelFormat;
                AVPixelFormat ffmpeg_dst = AVPixelFormat.AV_PIX_FMT_BGR24;

                VideoFrameConverter converter = new VideoFrameConverter(videoSize, ffmpeg_src, videoSize, ffmpeg_dst);

                
                // Counts decoded frames from the start frame onward instead of reading each
                // frame's own pts.
                int _pts = startTime*Fps.num /Fps.den;
                AVFrame frame = new AVFrame();
                
                ImageCodecInfo _info = GetEncoderInfo("image/jpeg");
                // Quality 100 applies to every JPEG saved in the loop; the fallback save below
                // uses default encoder settings.
                EncoderParameter _eParam = new EncoderParameter(Encoder.Quality, 100L);
                EncoderParameters encoderParameters = new EncoderParameters();
                encoderParameters.Param[0] = _eParam;


                while (VSD.TryDecodeNextFrame(out frame))
                {
                    // Output index maps to source frame (startTime*fps+index)*div rounded. With
                    // startTime 0 and div 3, index 1 needs frame 3, so decoded frames 0 to 2 are
                    // skipped.
                    if (_pts == (long)((startTime * fps + index) * div + 0.5))
                    {

                        var convert = converter.Convert(frame);
                        var bitmap = new Bitmap(convert.width, convert.height, convert.linesize[0], System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)convert.data[0]);

                        // When the source is slower than the output, several indices share one
                        // source frame: with div 0.5, indices 1 and 2 both map to frame 1 and get
                        // the same image.
                        for (; _pts == (long)((startTime * fps + index) * div + 0.5);index++)
                        {
                            bitmap.Save(string.Format("{0}{1}.jpg",path, index), _info, encoderParameters);
                        }
                        bitmap.Dispose();
                    }
                    _pts++;
                    // Stops once the next index passes the range end; startTime 0, endTime 2 and
                    // fps 10 allow indices 1 to 20.
                    if (startTime * fps + index > endTime * fps || _isCancelGetFrames)
                        break;

                    Thread.Sleep(0);
                }

                // If no frame matched and the export was not cancelled, the frame left by the last
                // decode call is saved as index 1, giving the fill step below a file to copy.
                if(index == 1 && !_isCancelGetFrames)
                {
                    var convert = converter.Convert(frame);
                    var bitmap = new Bitmap(convert.width, convert.height, convert.linesize[0], System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)convert.data[0]);
                    bitmap.Save(string.Format("{0}{1}.jpg", path, index), System.Drawing.Imaging.ImageFormat.Jpeg);
                    index++;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("抽帧 err：" + e.Message);
            }

            // Pads the range with copies of the last saved image, overwriting old files. If
            // decoding ended after 15.jpg in a range of 20, files 16 to 20 become copies of
            // 15.jpg. This also runs after an exception in the export loop.
            int _lastIndex = index - 1;
            //补帧
            for (; startTime * fps + index <= endTime * fps && !_isCancelGetFrames; index++)
            {
                System.IO.File.Copy(string.Format("{0}{1}.jpg", path, _lastIndex), string.Format("{0}{1}.jpg", path, index), true);
            }
        }

        private unsafe void Decode(object sender, DoWorkEventArgs e)
        {
            try
            {
                AVPixelFormat ffmpeg_src = VSD.PixelFormat;
                AVPixelFormat ffmpeg_dst = AVPixelFormat.AV_PIX_FMT_BGR24;
                Size _size = new Size(videoSize.Width, videoSize.Height);
                // Source and target sizes are equal, so the converter only changes the pixel
                // format to BGR24.
                VideoFrameConverter converter = new VideoFrameConverter(videoSize, ffmpeg_src, _size, ffmpeg_dst);
                bool ret = true;
                pPts = startTime * Fps.num / Fps.den;

                BitmapImage blackBmp = new BitmapImage();
                while (ret && !isStop)
                {
                    // Decodes only while fewer than ten frames wait, which bounds how far decoding
                    // runs ahead of display.
                    if (playFrames.Count < 10)
                    {
                        // A pending Replay: restart numbering at the start frame, seek there and
                        // switch looping on.
                        if (isLock)
                        {
                            pPts = startTime * Fps.num / Fps.den;
                            Seek(startTime);
                            isLock = false;
                            isCycle = true;
                        }
                        // Any exception while decoding or converting this frame is ignored and the
                        // loop tries again; ret then keeps its last value.
                        try
                        {
                            ret = VSD.TryDecodeNextFrame(out AVFrame frame);
                            if (!ret) break;
                            AVFrame convert = converter.Convert(frame);
                            var bitmap = new Bitmap(convert.width, convert.height, convert.linesize[0], System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)convert.data[0]);

                            avFrame _af = new avFrame();
                            _af.pts = pPts;

                            // blackBmp keeps the latest image, which the padding after the loop
                            // reuses.
                            blackBmp = BitmapToBitmapImage(bitmap);
                            bitmap.Dispose();
                            _af.image = blackBmp;


                            lock (playFrames) playFrames.Enqueue(_af);
                            pPts++;
                        }
                        catch (Exception) { }
                        if (isCycle)
                        {
                            // Loops the range [start, end): start 2 and end 6 at 25 fps play
                            // frames 50 to 149, then seek back to 50.
                            if (cyclePts <= pPts)
                            {
                                pPts = startTime * Fps.num / Fps.den;
                                Seek(startTime);
                            }
                        }
                    }

                    Thread.Sleep(0); ////0ms 则放弃所有当前可执行的时间片，重新分配(如果没有优先级更高的进程则由本进程继续执行)
                }

                // If decoding ended inside a loop range, the queue is padded with the last image
                // up to cyclePts so the range keeps its length.
                if (isCycle)
                {
                    while (cyclePts > pPts)
                    {
                        avFrame _af = new avFrame();
                        _af.pts = pPts;
                        _af.image = blackBmp;
                        lock (playFrames) playFrames.Enqueue(_af);
                        pPts++;
                    }
                }

                if (MediaEnd != null && isClose == false)
                {
                    Console.WriteLine("media end");
                    // Waits about as long as the queued frames take to show: 10 frames at 25/1 fps
                    // is 400 ms. Sender 1 means stopped, 0 means the video ran out.
                    Thread.Sleep(playFrames.Count * Fps.den *1000/ Fps.num);
                    MediaEnd(isStop ? 1 : 0, "");
                }
                // Lets the draw thread end once the queue drains, also at the video's end.
                isStop = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("decode ex:"+ex.Message);
            }
        }

        private void DrawBitmap()
        {
            try
            {
                if (Fps.den == 0) throw new InvalidOperationException("fps is null");
                // Frame delay in milliseconds, less 2: 25/1 fps gives 38 ms.
                int fr = Fps.den * 1000 / Fps.num-2;
                while (isPlay)
                {
                    if (playFrames.Count > 0)
                    {
                        // isClose is tested again inside the dispatcher callback because Close can
                        // run between this test and the callback.
                        if (isClose)
                        {
                            lock (playFrames) playFrames.Clear();
                            break;
                        }
                        else
                        {
                            DrawView.Dispatcher.Invoke(new Action(() =>
                            {
                                if (isClose)
                                {
                                    lock (playFrames) playFrames.Clear();
                                }
                                else
                                {
                                    avFrame _af;
                                    lock (playFrames) _af = playFrames.Dequeue();
                                    currentPts = _af.pts;
                                    DrawView.Source = _af.image;
                                    
                                }
                            }));
                        }
                    }
                    
                    if (playFrames.Count < 1 && isStop)
                    {
                        isPlay = false;
                        break; 
                    }
                    Thread.Sleep(fr);
                }
            }
            catch (Exception e)
            {
               Console.WriteLine("DrawBitmap:"+ e.Message);
            }
        }

        private BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad reads the pixels during EndInit, so the image outlives the disposed
                // stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();                               //freeze转换到其他线程
            }
            return bitmapImage;
        }

        /// <summary>
        /// Copies a 24-bit Bitmap into a WriteableBitmap's back buffer as one block of w*h*3 bytes.
        /// That block lines up row for row only when both strides are w*3, as with a 24-bit
        /// destination whose width is a multiple of four.
        /// </summary>
        unsafe void DrawBitmap(System.Windows.Media.Imaging.WriteableBitmap dst, System.Drawing.Bitmap src)
        {
            Console.WriteLine("draw");
            var w = src.Width;
            var h = src.Height;
            var channels = 3;
            var len = w * h * channels;

            var data = src.LockBits(new System.Drawing.Rectangle(0, 0, w, h)
                , System.Drawing.Imaging.ImageLockMode.ReadOnly
                , System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            dst.Lock();
            Buffer.MemoryCopy(data.Scan0.ToPointer()
                , dst.BackBuffer.ToPointer()
                , len
                , len);
            // Marks the whole area as changed before Unlock so WPF redraws it.
            dst.AddDirtyRect(new System.Windows.Int32Rect(0, 0, w, h));
            src.UnlockBits(data);
            dst.Unlock();
        }
    }
}
