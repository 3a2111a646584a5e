/*
 * Plays a decoded video as a sequence of frozen bitmaps in a WPF Image. SetVideo opens a
 * VideoStreamDecoder and raises MediaLoaded or MediaUnLoaded. Play then starts a BackgroundWorker
 * that keeps up to three converted frames in the frames queue. It also starts a background thread
 * that shows one frame per frame interval through the dispatcher. Stop sets isStop, which ends
 * decoding, while the draw thread runs on until the queue is empty. GetFrames instead writes the
 * frames of a time range to numbered JPEG files under tmp.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FFmpeg.AutoGen;
using Image = System.Windows.Controls.Image;
using Size = System.Drawing.Size;

namespace DRATARO.FFYTPlayer
{
    /// <summary>
    /// YTMediaView.xaml 的交互逻辑
    /// </summary>
    public partial class YTMediaView : UserControl
    {
        public event EventHandler MediaLoaded; // 媒体加载结束
        public event EventHandler MediaUnLoaded; // 媒体加载失败
        public event EventHandler MediaEnd; // 媒体播放结束
        BackgroundWorker DecodeThread;
        Thread PlayThread;
        VideoStreamDecoder VSD;

        public Size videoSize;
        public AVRational Fps;
        public long Duration;
        /// <summary>
        /// Shared between the decode worker, which enqueues, and the draw thread, which dequeues
        /// inside a dispatcher callback.
        /// </summary>
        Queue<BitmapImage> frames;
        bool isPlay;
        /// <summary>
        /// Set by Stop and read by both loops: decoding stops at once, drawing stops once the queue
        /// drains.
        /// </summary>
        bool isStop;
        Image DrawView;
        Dispatcher mainThread;

        public YTMediaView()
        {
            InitializeComponent();
            DrawView = Draw;

            mainThread = Dispatcher;
            frames = new Queue<BitmapImage>();
            isPlay = false;
            Fps = new AVRational();
            
        }

        /// <summary>
        /// Lets a host supply its own dispatcher and Image instead of this control's Draw element.
        /// </summary>
        public YTMediaView(Dispatcher dispatcher, Image view)
        {
            InitializeComponent();
            DrawView = view;

            mainThread = dispatcher;
            frames = new Queue<BitmapImage>();
            isPlay = false;
            Fps = new AVRational();

        }

        public void SetVideo(string url)
        {
            try
            {
                // If the constructor throws, the catch raises MediaUnLoaded and VSD keeps its
                // earlier value.
                VSD = new VideoStreamDecoder(url);
                videoSize = VSD.FrameSize;
                Fps = VSD.Fps;
                Duration = VSD.Duration;

                // The sender argument carries a code: 0 for loaded here, 1 for failed in the
                // catch.
                if (MediaLoaded != null) MediaLoaded(0, "");
            }
            catch (Exception e)
            {
                if (MediaUnLoaded != null) MediaUnLoaded(1, e.Message);
            }
        }

        /// <summary>
        /// Each call creates a new worker and thread; nothing here stops a pair started by an
        /// earlier call.
        /// </summary>
        public void Play()
        {
            isPlay = true;
            isStop = false;
            DecodeThread = new BackgroundWorker();
            DecodeThread.WorkerSupportsCancellation = true;
            DecodeThread.DoWork += Decode;

            PlayThread = new Thread(DrawBitmap);
            PlayThread.IsBackground = true;

            DecodeThread.RunWorkerAsync();

            PlayThread.Start();
        }

        public void Stop()
        {
            isStop = true;
            // Decode never reads CancellationPending, so its loop ends through isStop.
            DecodeThread.CancelAsync();
        }

        public bool Seek(int m)
        {
            return VSD.Seek(m);
        }

        public unsafe void GetFrames(int startTime, int endTime, int fps)
        {
            VSD.Seek(startTime);
            int index = 1;
            // Source frames per output frame: a 30/1 source sampled at fps 10 gives 3.
            double div = ((double)Fps.num / Fps.den) / fps;
            try
            {
                AVPixelFormat ffmpeg_src = VSD.PixelFormat;
                AVPixelFormat ffmpeg_dst = AVPixelFormat.AV_PIX_FMT_BGR24;

                VideoFrameConverter converter = new VideoFrameConverter(videoSize, ffmpeg_src, videoSize, ffmpeg_dst);
                while (true)
                {
                    bool ret = VSD.TryDecodeNextFrame(out AVFrame frame);
                    if (ret)
                    {
                        // Output frame startTime*fps+index maps to source position (that*div)
                        // rounded. With startTime 2, fps 10, div 3 and index 1 this gives 21*3+0.5
                        // = 63.5, truncated to 63, and only the frame whose frame number (VSD.Pts)
                        // equals it is saved.
                        if (VSD.Pts == (long)((startTime * fps + index) * div + 0.5))
                        {
                            AVFrame convert = converter.Convert(frame);
                            // Format24bppRgb stores bytes in blue, green, red order, which matches
                            // the BGR24 converter output.
                            var bitmap = new Bitmap(convert.width, convert.height, convert.linesize[0], System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)convert.data[0]);
                            // D8 pads the index to eight digits, so index 1 becomes
                            // frame_00000001.jpg in a tmp folder relative to the working
                            // directory.
                            bitmap.Save(string.Format("tmp/frame_{0:D8}.jpg", index), System.Drawing.Imaging.ImageFormat.Jpeg);
                            index++;
                        }
                        // Stops once the next index would pass endTime*fps; startTime 2, endTime 4
                        // and fps 10 allow indices 1 to 20.
                        if (startTime * fps + index > endTime * fps)
                            break;
                    }
                    else
                        break;

                    Thread.Sleep(0);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private unsafe void Decode(object sender, DoWorkEventArgs e)
        {
            try
            {
                AVPixelFormat ffmpeg_src = VSD.PixelFormat;
                AVPixelFormat ffmpeg_dst = AVPixelFormat.AV_PIX_FMT_BGR24;

                VideoFrameConverter converter = new VideoFrameConverter(videoSize, ffmpeg_src, videoSize, ffmpeg_dst);
                bool ret = true;
                while (ret && !isStop)
                {
                    // Decodes only while fewer than three frames wait, so decoding runs just a
                    // little ahead of drawing.
                    if (frames.Count < 3)
                    {
                        ret = VSD.TryDecodeNextFrame(out AVFrame frame);
                        if (!ret) break;
                        AVFrame convert = converter.Convert(frame);

                        var bitmap = new Bitmap(convert.width, convert.height, convert.linesize[0], System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)convert.data[0]);
                        // Copied into a frozen BitmapImage so the draw thread's dispatcher
                        // callback can use it.
                        lock (frames) frames.Enqueue(BitmapToBitmapImage(bitmap));
                        bitmap.Dispose();
                    }

                    Thread.Sleep(0);
                }

                // Sender 1 means stopped by Stop, 0 means the stream ran out; the event is raised
                // on the worker thread.
                if (MediaEnd != null) MediaEnd(isStop ? 1 : 0, "");
                // Lets the draw thread end once the queue drains, also at the stream's end.
                isStop = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void DrawBitmap()
        {
            try
            {
                if (Fps.den == 0) throw new InvalidOperationException("fps is null");
                // Frame delay in milliseconds, less 2: 25/1 fps gives 1000/25 - 2 = 38 ms. The
                // check above ends the draw thread through the catch when Fps was never set.
                int fr = Fps.den * 1000 / Fps.num - 2;
                while (isPlay)
                {
                    if (frames.Count > 0)
                    {
                        // Invoke blocks this thread until the dispatcher has dequeued the frame
                        // and shown it.
                        mainThread.Invoke(new Action(() =>
                        {
                            BitmapImage frm;
                            lock (frames) frm = frames.Dequeue();
                            DrawView.Source = frm;
                        }));
                    }

                    if (frames.Count < 1 && isStop)
                    {
                        isPlay = false;
                        break;
                    }

                    Thread.Sleep(fr);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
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
                // OnLoad reads the pixels during EndInit, so the image stays valid after the using
                // block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();                               //freeze转换到其他线程
            }
            return bitmapImage;
        }
    }
}
