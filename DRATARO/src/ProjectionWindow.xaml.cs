/*
 * Mirrors the computer screen to one connected device using two BackgroundWorkers that share
 * `imageQueue`. The capture worker grabs the screen, scales it to an `imageWidth` square and keeps
 * at most two frames queued. The send worker dequeues frames, encodes them either as device bin
 * data through `JpgBinTool` or as JPEG, and sends them with ProjectionSend. Both loops run while
 * `isProjection` is true, which Button_Click, Destroy and the disconnect check switch on and off.
 * The device list is built from connected servers at construction, and changing the selection
 * rebuilds the encoder for the new device.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DRATARO.Connect;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using DRATARO.Utils;
using DRATARO.Widget.MultiComboBox;
using DRATARO.Entity;

namespace DRATARO
{
    /// <summary>
    /// ProjectionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProjectionWindow : Window
    {

        private ScreenUtil screenUtil = new ScreenUtil();

        /// <summary>
        /// Side length of the square frame. Every captured frame is resized to 672×672 without
        /// keeping the screen's aspect ratio.
        /// </summary>
        private int imageWidth = 672;

        private int showStyle = 0;
        private bool isProjection = false;

        private TcpServer device;//目标设备
        /// <summary>
        /// Only built for devices with `content_type` 3 and transcoding data; when it is null,
        /// frames are sent as JPEG instead.
        /// </summary>
        private JpgBinTool jpgBinTool;

        private Queue<Bitmap> imageQueue = new Queue<Bitmap>();

        private BackgroundWorker projectionWorker = new BackgroundWorker();
        private BackgroundWorker sendWorker = new BackgroundWorker();

        private ObservableCollection<MultiCbxBaseData> comboboxData = new ObservableCollection<MultiCbxBaseData>();

        public ProjectionWindow()
        {
            InitializeComponent();

            projectionWorker.DoWork += ProjectionDoWork;
            projectionWorker.WorkerSupportsCancellation = true;
            projectionWorker.RunWorkerCompleted += (sender, e) =>
            {
                Console.WriteLine("录屏结束");
            };

            sendWorker.DoWork += SendDoWork;
            sendWorker.WorkerSupportsCancellation = true;
            sendWorker.RunWorkerCompleted += (sender, e) =>
            {
                Console.WriteLine("发送结束");
            };

            //创建设备列表
            int i = 0;
            // Only servers that are connected when the window opens are listed, with IDs counting
            // from 1 in the map's enumeration order.
            foreach (TcpServer tcp in UdpServer.TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    i++;
                    MultiCbxBaseData comboboxItem = new MultiCbxBaseData();
                    comboboxItem.ID = i;
                    comboboxItem.ViewName = tcp.Info.device_name;
                    comboboxItem.Entity = tcp;
                    comboboxData.Add(comboboxItem);
                }
            }

            ComboBox_Device.ItemsSource = comboboxData;
            ComboBox_Device.SelectedValuePath = "ID";
            ComboBox_Device.DisplayMemberPath = "ViewName";
            if (comboboxData.Count > 0)
            {
                ComboBox_Device.SelectedIndex = 0;
                this.device = comboboxData.ToList()[0].Entity as TcpServer;
            }

            //创建转码处理器
            Transcoding transcoding = device?.transcoding;
            if (device != null && device.Info.content_type==3 && transcoding!=null)
            {
                imageWidth = 672;

                // The colour setting comes from `binConfigure` when present and falls back to 0
                // otherwise. `takeMold` is given `imageWidth` for both sides to match the captured
                // frame size.
                int rev = device.binConfigure == null ? 0 : device.binConfigure.color;
                jpgBinTool = new JpgBinTool(device.deviceType, transcoding.ledNum, transcoding.rows,
                                            transcoding.direction, rev, transcoding.adjustData, transcoding.ratioData,
                                            transcoding.deliveryTimes, transcoding.lightBarNum,transcoding.quality);
                jpgBinTool.takeMold(imageWidth, imageWidth);

            }
            else
            {
                jpgBinTool = null;
            }
        }

        private void ProjectionDoWork(object sender, DoWorkEventArgs e)
        {
            while (isProjection)
            {
                  
                // Keeps the queue at two frames or fewer: when sending falls behind, the oldest
                // frame is dropped and disposed, so the device shows at most about two frames of
                // lag.
                if (imageQueue.Count >= 2)
                {
                    Console.WriteLine("destroy");
                    lock (imageQueue) imageQueue.Dequeue().Dispose();
                    Thread.Sleep(20);
                }
                else
                {
                    Bitmap screen = screenUtil.getScreen();
                    Bitmap img = new Bitmap(screen, imageWidth, imageWidth);
                    screen.Dispose();
                    
                    lock (imageQueue) imageQueue.Enqueue(img);
                    Thread.Sleep(10);

                }
            }
        }

        private void SendDoWork(object sender, DoWorkEventArgs e)
        {
            // The half-second pause before clearing `buttonLock` keeps the start/stop button
            // ignored while both workers start up.
            Thread.Sleep(500);
            buttonLock = false;
            while (isProjection)
            {
                //等待设备开启窗口
                if (device!=null &&!device.IsConnect)
                {
                    this.Dispatcher.Invoke(new Action(()=> {
                        isProjection = false;
                        Button_Start.Content =
                       Application.Current.FindResource("Projection_Button_Start");
                        ComboBox_Shade.Visibility = Visibility.Hidden;
                        device.CancelProjection();
                        TipBox.Message = string.Format($"{ Application.Current.FindResource("Projection_Projection_DeviceClose")}");
                        TipBox.InvoClear();
                        TipBox.Show();
                    }));

                }

                if (imageQueue.Count > 0)
                {
                    Console.WriteLine("send img");
                    Bitmap img;
                    lock (imageQueue) img = imageQueue.Dequeue();
                    // Frames are only sent while the device reports its projection state as
                    // active; otherwise the frame is dropped, but it is still disposed below.
                    if (device != null && device.getProjectionState() && img != null)
                    {
                        byte[] data;
                        if (device.Info.content_type == 3 && jpgBinTool != null)
                        {
                            data = jpgBinTool.toBin(img);
                        }
                        else
                        {
                            data = TurboLibjpeg.BitmapToJpeg(img);
                        }
                        // Logs the encoded frame size in KB (integer division by 1024).
                        Console.WriteLine(data.Length/1024);
                        device.ProjectionSend(data);
                    }


                    img.Dispose();
                    img = null;
                }
                Thread.Sleep(10);
            }
        }

        private bool buttonLock = false;

        /// <summary>
        /// `buttonLock` blocks re-entry. The stop path and the early returns release it here, while
        /// the start path leaves it set until SendDoWork releases it after its startup delay.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (buttonLock) return;
            buttonLock = true;

            if (device == null)
            {
                buttonLock = false;
                return;
            }

            // While projecting to a device that has disconnected, the click only shows a tip and
            // leaves the state unchanged.
            if (!device.IsConnect && isProjection)
            {
                TipBox.Message = string.Format($"{ Application.Current.FindResource("Projection_Device_Close")}");
                TipBox.InvoClear();
                TipBox.Show();

                buttonLock = false;
                return;
            }

            if (isProjection)
            {
                isProjection = false;
                device.CancelProjection();
                Button_Start.Content =
                    Application.Current.FindResource("Projection_Button_Start");
                buttonLock = false;

                ComboBox_Shade.Visibility = Visibility.Hidden;

            }
            else
            {
                // A click while the workers of the last session are still ending is ignored.
                if (projectionWorker.IsBusy || sendWorker.IsBusy)
                {
                    buttonLock = false;
                    return;
                }
                // Stale frames from an earlier session are dropped. `isProjection` must be true
                // before either worker starts, or their loops would exit at once.
                lock (imageQueue) imageQueue.Clear();
                
                isProjection = true;
                projectionWorker.RunWorkerAsync();

                device.StartProjection();
                sendWorker.RunWorkerAsync();

                Button_Start.Content =
                    Application.Current.FindResource("Projection_Button_End");
                ComboBox_Shade.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        private void Destroy()
        {
            // CancelProjection is only sent to the device when a session is active. Clearing
            // `isProjection` is what ends both worker loops.
            if (isProjection)
            {
                device.CancelProjection();
            }

            isProjection = false;
            projectionWorker.CancelAsync();
            sendWorker.CancelAsync();
        }

        /// <summary>
        /// 裁剪图片
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private Bitmap clipImage(Bitmap bitmap)
        {
            Bitmap black = new Bitmap(imageWidth, imageWidth);
            int imgX;
            int imgY;
            int imgWidth;
            int imgHeight;
            if (showStyle == 0)
            {
                int square = (int)Math.Sqrt((bitmap.Width * bitmap.Width + bitmap.Height * bitmap.Height));
                double rate = (double)imageWidth / square;
                imgWidth = (int)(bitmap.Width * rate);
                imgHeight = (int)(bitmap.Height * rate);
            }
            else
            {
                if (bitmap.Width > bitmap.Height)
                {
                    imgHeight = imageWidth;
                    imgWidth = imgHeight * bitmap.Width / bitmap.Height;
                }
                else
                {
                    imgWidth = imageWidth;
                    imgHeight = imgWidth * bitmap.Height / bitmap.Width;
                }
            }

            imgX = (imageWidth - imgWidth) / 2;
            imgY = (imageWidth - imgHeight) / 2;

            //居中效果
            Graphics graphics = Graphics.FromImage(black);
            graphics.DrawImage(bitmap, imgX, imgY, imgWidth, imgHeight);
            graphics.Dispose();

            return black;
        }

        //关闭窗口
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            // While projecting, closing asks for confirmation first; confirming runs Destroy and
            // then Close through Button_Close_Ok.
            if (isProjection)
            {
                TipBox.Message = string.Format($"{Application.Current.FindResource("Projection_TipBox_Close")}");
                TipBox.InvoClear();
                TipBox.OkClick += Button_Close_Ok;
                TipBox.Show();
            }
            else
            {
                Destroy();
                Close();
            }
        }

        private void Button_Close_Ok(object sender, EventArgs e)
        {
            Destroy();
            Close();
        }
        //转换成bitmapImage
        private BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
            }
            return bitmapImage;
        }

        private void Device_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Start_Shade is shown when the selected device has `projection_disable` set to 1.
            // Selecting the current device again only updates this shade.
            var tcp = (e.AddedItems[0] as MultiCbxBaseData).Entity as TcpServer;

            if (tcp.Info.projection_disable == 1)
            {
                Start_Shade.Visibility = Visibility.Visible;
            }
            else
            {
                Start_Shade.Visibility = Visibility.Hidden;
            }

            if (device == tcp)
            {
                return;
            }
            device = tcp;

            // Rebuilds or clears `jpgBinTool` using the same rules as the constructor, so the
            // encoder always matches `device`.
            Transcoding transcoding = device.transcoding;
            
            if (device.Info.content_type == 3 && transcoding != null)
            {
                imageWidth = 672;

                int rev = device.binConfigure == null ? 0 : device.binConfigure.color;
                jpgBinTool = new JpgBinTool(device.deviceType, transcoding.ledNum, transcoding.rows,
                                            transcoding.direction, rev, transcoding.adjustData, transcoding.ratioData,
                                            transcoding.deliveryTimes, transcoding.lightBarNum, transcoding.quality);
                jpgBinTool.takeMold(imageWidth, imageWidth);

            }
            else
            {
                jpgBinTool = null;
            }
        }


        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            // Minimizes the owner window rather than this one, so Owner must be set before this
            // handler runs.
            this.Owner.WindowState = WindowState.Minimized;
        }
    }
}
