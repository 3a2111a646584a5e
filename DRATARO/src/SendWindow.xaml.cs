/*
 * Lets the user lay out one display circle per connected server on a 700x700 canvas, place an
 * image or video under them, pan, zoom and trim it, and hand per-device crop circles with file
 * details to the CallBack subscriber. The constructor builds the devices collection from each
 * server's info. InitDeviceLocation turns real layout coordinates into canvas positions through
 * scale, x0 and y0, and dragging or nudging turns canvas margins back into real coordinates
 * through RecalculateCoords. Image_Draw's margin and size, fileWidth and fileHeight, Index_Origin
 * and scale are shared by every handler. Send_File relies on that state to map each circle into
 * file pixels before it closes the window.
 */
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.FFYTPlayer;
using DRATARO.Utils;
using DRATARO.Widget;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DRATARO
{
    /// <summary>
    /// SendWindow.xaml 的交互逻辑
    /// </summary>
    /// 

    public partial class SendWindow : Window
    {
        /// <summary>
        /// Raised once, from Send_File, just before the window closes; exportPath is empty unless
        /// the Export button chose a folder first.
        /// </summary>
        public event SendWindowDelegate CallBack;

        /// <summary>
        /// Extent of the whole layout in real units; GenerateSingle instead sets both to the single
        /// circle's canvas size with scale 1, so the picture-fitting code can treat either mode the
        /// same way.
        /// </summary>
        private int dWidth;
        private int dHeight;
        /// <summary>
        /// Canvas pixels per real unit, chosen so the layout fits inside the canvas with 30 pixels
        /// spare on each side.
        /// </summary>
        private double scale = 1.0;
        /// <summary>
        /// Canvas size, matching Grid_Draw's 700x700; Click_Enlarge refreshes it from the grid's
        /// actual size.
        /// </summary>
        private int sWidth = 700;
        private int sHeight = 700;
        /// <summary>
        /// Canvas offset where the scaled layout box starts, centring it on the canvas.
        /// </summary>
        private float x0 = 30;
        private float y0 = 30;
        /// <summary>
        /// False until the first InitDeviceLocation pass has rebased the coordinates on an origin
        /// device; every later pass takes the display branch instead.
        /// </summary>
        private bool isOrigin = false;
        /// <summary>
        /// Index into devices of the device whose real position is 0,0; its circle is drawn orange
        /// and every other real position is measured from it.
        /// </summary>
        private int Index_Origin = 0;
        /// <summary>
        /// Circle image currently shown in red; its Name, "Device_" plus the device index, is
        /// parsed back into that index by the selection, nudge and drag code.
        /// </summary>
        private System.Windows.Controls.Image selectDevice;
        private int selectIndex = 0;
        /// <summary>
        /// Set by Mouse_Down on the canvas and cleared by Mouse_Up, which is attached only to the
        /// circle images.
        /// </summary>
        private bool isMouseDown = false;
        private System.Windows.Point lastPoint;

        private bool isDebug = false;
        private string filePath = "";
        private string fileName = "";
        private int fileType = 0;//0-图片  2-视频
        private int fileWidth = 0;
        private int fileHeight = 0;
        /// <summary>
        /// Drag state for panning the picture on the Shade_Draw overlay; kept apart from
        /// isMouseDown, which drags circles.
        /// </summary>
        private bool isFileMouseDown = false;
        private System.Windows.Point lastPosition;
        /// <summary>
        /// Renders video frames into Image_Draw; a new instance is created for each video and
        /// closed before the next file is loaded.
        /// </summary>
        private YTPlayer player;

        /// <summary>
        /// One-second debounce: Slider_Play_ValueChanged restarts it on every change, so Play_Reset
        /// replays the clip only once the thumbs have stopped moving.
        /// </summary>
        private DispatcherTimer SliderTimer = new DispatcherTimer();
        /// <summary>
        /// Ticks once a second to refresh the playback time label while a video is loaded.
        /// </summary>
        private DispatcherTimer pTimer = new DispatcherTimer();
        /// <summary>
        /// Clip range in whole seconds, taken from the slider thumbs; Send_File uses it to compute
        /// the frame count.
        /// </summary>
        private int startTime = 0;
        private int endTime = 0;
        /// <summary>
        /// Set when a new video is loaded, so that the first Play_Reset tick after loading is
        /// swallowed and does not replay the clip.
        /// </summary>
        private bool isSelectedFile = false;

        private bool isCoordChange = false;//判断坐标是否触发改变
        /// <summary>
        /// Bound to ListView_Device; the position of a device in this collection is the number in
        /// its circle's Name.
        /// </summary>
        private ObservableCollection<Device> devices = new ObservableCollection<Device>();
        /// <summary>
        /// Indices of devices whose server reported a stored position (isset) or none;
        /// InitDeviceLocation places these two groups differently and then puts every index into
        /// indexLoc.
        /// </summary>
        private List<int> indexLoc = new List<int>();
        private List<int> indexNotLoc = new List<int>();
        /// <summary>
        /// Names of files already held by any of the servers, without duplicates; CheckFileName
        /// uses them to avoid a name clash.
        /// </summary>
        private List<string> fileList = new List<string>();

        /// <summary>
        /// Defaults that stay in place when the first server reports 0 for max_fps or jpg_size.
        /// </summary>
        private int max_fps = 20;
        private int jpg_size = 672;

        public SendWindow(List<TcpServer> servers,string path)
        {
            InitializeComponent();

            // Debounce delay for slider changes, 1000 ms.
            SliderTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            SliderTimer.Tick += Play_Reset;

            // Joint mode is offered only when there is more than one server and each of them
            // reports a nonzero group_num.
            bool isJointGroup = true;
            if (servers.Count == 1)
            {
                isJointGroup = false;
            }
            filePath = path;

            int index = 0;
            foreach (TcpServer server in servers)
            {
                // Only the first server's info sets the frame rate cap, the JPEG size and the
                // clipping mode.
                if (index == 0)
                {
                    max_fps = server.Info.max_fps;
                    max_fps = max_fps == 0 ? 20 : max_fps;
                    jpg_size = server.Info.jpg_size;
                    jpg_size = jpg_size == 0 ? 672 : jpg_size;

                    // A content_type of 2 turns clipping off in DrawTool; any other value turns it
                    // on.
                    DrawTool.noClipping = server.Info.content_type == 2 ? true : false;
                }

                // Each server is reset before the new layout is built.
                server.ResetSend();
                Device device = new Device();
                device.Name = server.Info.device_name;
                // Two separate CirclePosition instances start from the server's stored coordinates
                // with diameter 556, so later writes to one never move the other.
                CirclePosition cc0 = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                CirclePosition cc1 = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                // coordinate_level 1 maps to tier 2, and any other value maps to tier 1.
                int Tier = server.Info.coordinate_level == 1 ? 2 : 1;
                device.DC = new DeviceCircle(server.Mac == null ? "" : server.Mac, cc0, cc1, Tier);

                devices.Add(device);
                // Devices with a stored position keep it in the layout; the rest are placed in a
                // grid by InitDeviceLocation.
                if (server.Info.isset)
                {
                    indexLoc.Add(index);
                }
                else
                {
                    indexNotLoc.Add(index);
                }
                index++;
                if (server.Info.group_num == 0)
                {
                    isJointGroup = false;
                }
                // Collects every file name found on any server, keeping each name once.
                foreach (DeviceFile file in server.Files)
                {
                    if (!fileList.Contains(file.name))
                    {
                        fileList.Add(file.name);
                    }
                }
            }

            ListView_Device.ItemsSource = devices;

            // The automatic grid layout is used only when not every server is in joint_model 1 and
            // every device name has the form "<int>-<int>"; it rebuilds the devices collection.
            if (CheckJointModel(servers) != 1 && CheckIntelligent(servers))
            {
                CreateIntelligent(servers);
            }

            // Setting IsChecked raises the Checked handler straight away, which lays out the
            // devices and draws their circles.
            if (isJointGroup)
            {
                CheckBox_Splicing.IsChecked = true;
            }
            else
            {
                // Setting true and then false runs the Checked handler and then the Unchecked one,
                // so the layout is computed once and the canvas is left showing the single circle;
                // the checkbox is then hidden.
                CheckBox_Splicing.IsChecked = true;
                CheckBox_Splicing.IsChecked = false;
                CheckBox_Splicing.Visibility = Visibility.Hidden;
            }

            // The test pattern is generated only when the file is absent, so later windows reuse
            // it.
            string path1 = System.AppDomain.CurrentDomain.BaseDirectory + "/testimg/test.jpg";

            FileTool.CreateDirectory("/testimg/");
            if (!File.Exists(path1))
            {
                DrawTool.DrawTestPic1(2000,200);
            }
            // Progress label refresh interval, one second.
            pTimer.Interval = new TimeSpan(0, 0, 1);
            pTimer.Tick += progressTimer;

            // Five blur choices, IDs 0 to 4, displayed as 0, 10, 20, 30 and 40.
            ObservableCollection<Widget.MultiComboBox.MultiCbxBaseData> lsjointModel = new ObservableCollection<Widget.MultiComboBox.MultiCbxBaseData>();
            for (int i = 0; i < 5; i++)
            {
                Widget.MultiComboBox.MultiCbxBaseData jointModel = new Widget.MultiComboBox.MultiCbxBaseData();
                jointModel.ID = i;
                jointModel.ViewName = String.Format("{0}", i * 10);
                lsjointModel.Add(jointModel);
            }
            ComboBox_Blur.ItemsSource = lsjointModel;
            ComboBox_Blur.SelectedValuePath = "ID";
            ComboBox_Blur.DisplayMemberPath = "ViewName";
            // The string "null" from SharedPreferences counts as no stored choice. Setting
            // SelectedIndex in either branch raises Blur_SelectionChanged, which stores the index
            // and sets IsBlur and R_Width again from it, so the values finally in effect follow
            // the selected index.
            string blurIndex = SharedPreferences.getInstance().get("blur_index");
            if (blurIndex == "null")
            {
                DrawTool.IsBlur = false;
                DrawTool.R_Width = 20;
                ComboBox_Blur.SelectedIndex = 2;
            }
            else
            {
                DrawTool.IsBlur = true;
                DrawTool.R_Width = int.Parse(blurIndex)*10;
                ComboBox_Blur.SelectedIndex = int.Parse(blurIndex);
            }

            // The Quality checkbox is enabled only for the first server's content_type.
            JpgQualityControl(servers[0].Info.content_type);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A lone device whose server already belongs to a group gets a notice first; the
            // lookup uses the device's Mac as the TcpHashMap key.
            if (devices.Count == 1 && UdpServer.TcpHashMap[devices[0].DC.Mac].Info.group_num > 0)
            {
                MessageBox.Show(String.Format("{0}", Application.Current.FindResource("Send_TipBox_Syn")));
            }

            // Previews the file path passed to the constructor.
            InitSource();

            // Temporary video, audio and image files and each device's own tmp folder are deleted
            // on a background thread, so the window opens without waiting for the disk.
            new System.Threading.Thread(() =>
            {
                //清除缓存
                FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/video/");
                FileTool.DeleteFiles(new string[] {
                    System.Windows.Forms.Application.StartupPath + "/tmp/audio.wav",
                    System.Windows.Forms.Application.StartupPath + "/tmp/image1.png",
                    System.Windows.Forms.Application.StartupPath + "/tmp/image2.png",
                    System.Windows.Forms.Application.StartupPath + "/tmp/temp.png",
                    System.Windows.Forms.Application.StartupPath + "/tmp/temp1.png",
                    System.Windows.Forms.Application.StartupPath + "/tmp/temp2.png"
                });
                foreach (Device device in devices)
                {
                    FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/" + device.DC.Mac + "/");
                }
            }).Start();
        }

        /// <summary>
        /// 显示JPG压缩质量控件
        /// </summary>
        private void JpgQualityControl(int contentType)
        {
            // The semi-transparent mask shares a Grid cell with the Quality checkbox and covers
            // it; hiding it for content type 3 is what lets the checkbox be clicked.
            if (contentType == 3)
            {
                Grid_Quality_Mark.Visibility = Visibility.Hidden;
            }
            else
            {
                Grid_Quality_Mark.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 扩展 调整设备位置
        /// </summary>
        private void InitDeviceLocation()
        {
            // Sets scale, x0 and y0 from the layout's bounding box, rebases real coordinates on
            // the origin device and fills in every device's canvas top-left corner and diameter.
            if(devices.Count == 0)
            {
                return;
            }

            int minX = 0;
            int maxX = 0;
            int minY = 0;
            int maxY = 0;

            // The box is built from circle edges, the centre plus or minus half the diameter; for
            // example a centre at x=400 with diameter 556 spans 122 to 678.
            if (indexLoc.Count > 0)
            {
                minX = (int)(devices[indexLoc[0]].DC.RealPosition.x - devices[0].DC.RealPosition.dia / 2.0);
                maxX = (int)(devices[indexLoc[0]].DC.RealPosition.x + devices[0].DC.RealPosition.dia / 2.0);
                minY = (int)(devices[indexLoc[0]].DC.RealPosition.y - devices[0].DC.RealPosition.dia / 2.0);
                maxY = (int)(devices[indexLoc[0]].DC.RealPosition.y + devices[0].DC.RealPosition.dia / 2.0);
                foreach (int i in indexLoc)
                {
                    Device device = devices[i];
                    if (device.DC.RealPosition.x - device.DC.RealPosition.dia / 2.0 < minX)
                    {
                        minX = (int)(device.DC.RealPosition.x - device.DC.RealPosition.dia / 2.0);
                    }
                    else if (device.DC.RealPosition.x + device.DC.RealPosition.dia / 2.0 > maxX)
                    {
                        maxX = (int)(device.DC.RealPosition.x + device.DC.RealPosition.dia / 2.0);
                    }

                    if (device.DC.RealPosition.y - device.DC.RealPosition.dia / 2.0 < minY)
                    {
                        minY = (int)(device.DC.RealPosition.y - device.DC.RealPosition.dia / 2.0);
                    }
                    else if (device.DC.RealPosition.y + device.DC.RealPosition.dia / 2.0 > maxY)
                    {
                        maxY = (int)(device.DC.RealPosition.y + device.DC.RealPosition.dia / 2.0);
                    }
                }
            }

            // Size of the block of devices that have stored positions; it is 0 when none do.
            int width1 = maxX - minX;
            int height1 = maxY - minY;

            // Devices without a position go in a grid of l columns, l = ceil(sqrt(count)); five
            // such devices with diameter 556 give l=3, width2=1668 and height2=2*556=1112.
            int l = (int)Math.Ceiling(Math.Sqrt(indexNotLoc.Count));
            int width2 = 0;
            int height2 = 0;
            if (l != 0)
            {
                width2 = (int)(l * devices[indexNotLoc[0]].DC.RealPosition.dia);
                height2 = (int)(Math.Ceiling(1.0 * indexNotLoc.Count / l) * devices[indexNotLoc[0]].DC.RealPosition.dia);
            }
            dWidth = width1 + width2;
            dHeight = height1 + height2;
            // Takes the smaller of the two fit ratios so that both dimensions fit in 640 pixels;
            // dWidth 1112 and dHeight 556 give 640/1112 ≈ 0.576 against 640/556 ≈ 1.151, so scale
            // ≈ 0.576.
            if ((sWidth - 60) / (dWidth * 1.0) < (sHeight - 60) / (dHeight * 1.0))
            {
                scale = (sWidth - 60) / (dWidth * 1.0);
            }
            else
            {
                scale = (sHeight - 60) / (dHeight * 1.0);
            }
            // Centres the scaled box: with the numbers above, x0 = (700-640)/2 = 30 and y0 =
            // (700-320)/2 = 190.
            x0 = (float)((sWidth - dWidth * scale) / 2.0);
            y0 = (float)((sHeight - dHeight * scale) / 2.0);
            if (!isOrigin)
            {
                CirclePosition circlePosition = new CirclePosition(0, 0, 0);
                // A located device replaces the current candidate when its centre is closer to the
                // box corner (minX, minY); the final winner's index goes into Index_Origin.
                if (indexLoc.Count > 0)
                {
                    //按照最左下的设备为原点
                    double distance = double.MaxValue;
                    circlePosition = new CirclePosition(devices[0].DC.RealPosition.x - minX, devices[0].DC.RealPosition.y - minY, devices[0].DC.RealPosition.dia);
                    foreach (int i in indexLoc)
                    {
                        Device device = devices[i];
                        double dis = Distance(minX, minY, device.DC.RealPosition);
                        if (dis < distance)
                        {
                            circlePosition = new CirclePosition(device.DC.RealPosition.x - minX, device.DC.RealPosition.y - minY, device.DC.RealPosition.dia);
                            distance = dis;
                            Index_Origin = i;
                        }
                    }

                    // Subtracting minX plus (origin.x - minX) is the same as subtracting origin.x,
                    // so the origin device ends at real 0,0. The canvas x is x0 plus (centre -
                    // minX - dia/2) * scale, the circle's top-left corner.
                    foreach (int i in indexLoc)
                    {
                        Device device = devices[i];
                        device.DC.RealPosition.x = device.DC.RealPosition.x - minX - circlePosition.x;
                        device.DC.RealPosition.y = device.DC.RealPosition.y - minY - circlePosition.y;

                        device.DC.RelativePosition.x = (float)(x0 + (device.DC.RealPosition.x - (device.DC.RealPosition.dia * 0.5) + circlePosition.x) * scale);
                        device.DC.RelativePosition.y = (float)(y0 + (device.DC.RealPosition.y - (device.DC.RealPosition.dia * 0.5) + circlePosition.y) * scale);
                        device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);
                    }
                }
                else if (indexNotLoc.Count > 0)
                {
                    //未设置的设备以第一台的尺寸为参考
                    Device device = devices[0];
                    // With no stored positions the reference circle comes from the first device's
                    // diameter.
                    circlePosition = new CirclePosition((device.DC.RealPosition.dia - minX) / 2.0, (device.DC.RealPosition.dia - minY) / 2.0, device.DC.RealPosition.dia);
                }
                isOrigin = true;

                // Devices without a position are placed left to right below the located block, l
                // per row; with diameter 556 the first one is centred at minX+278 and at
                // minY+height1+278.
                int count = 0;
                foreach (int i in indexNotLoc)
                {
                    Device device = devices[i];
                    float x = (float)(minX + device.DC.RealPosition.dia * (count + 0.5));
                    float y = (float)(minY + height1 + device.DC.RealPosition.dia * 0.5);
                    device.DC.RealPosition.x = (float)(x - minX - circlePosition.x);
                    device.DC.RealPosition.y = (float)(y - minY - circlePosition.y);

                    device.DC.RelativePosition.x = (float)((x - minX - device.DC.RealPosition.dia * 0.5) * scale) + x0;
                    device.DC.RelativePosition.y = (float)((y - minY - device.DC.RealPosition.dia * 0.5) * scale) + y0;
                    device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);

                    count++;
                    // After each full row height1 grows by one diameter, so the next row starts
                    // below it.
                    if (count == l)
                    {
                        count = 0;
                        height1 += (int)device.DC.RealPosition.dia;
                    }
                }
            }
            else
            {
                //显示
                CirclePosition circlePosition = new CirclePosition(devices[Index_Origin].DC.RealPosition.x - minX, devices[Index_Origin].DC.RealPosition.y - minY, devices[Index_Origin].DC.RealPosition.dia);
                // On later passes the subtraction is measured from the device at Index_Origin:
                // when it is already at 0,0 the real positions stay the same and only the canvas
                // positions change for the new scale; after Button_Click_Origin changes
                // Index_Origin, the new origin device is moved to 0,0.
                foreach (int i in indexLoc)
                {
                    Device device = devices[i];
                    device.DC.RealPosition.x = device.DC.RealPosition.x - minX - circlePosition.x;
                    device.DC.RealPosition.y = device.DC.RealPosition.y - minY - circlePosition.y;

                    device.DC.RelativePosition.x = (float)(x0 + (device.DC.RealPosition.x - (device.DC.RealPosition.dia * 0.5) + circlePosition.x) * scale);
                    device.DC.RelativePosition.y = (float)(y0 + (device.DC.RealPosition.y - (device.DC.RealPosition.dia * 0.5) + circlePosition.y) * scale);
                    device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);
                }
            }
            // From now on every device counts as located, so later passes take each one's real
            // bounds and the grid area is empty.
            indexLoc.Clear();
            indexNotLoc.Clear();
            for (int i = 0; i < devices.Count; i++)
            {
                indexLoc.Add(i);
            }
        }

        /// <summary>
        /// 在图层上生成控件
        /// </summary>
        private void GenerateCoords()
        {
            // Draws one dotted circle image per device in collection order; the name suffix ties
            // each image back to its index.
            int index = 0;
            foreach (Device device in devices)
            {
                System.Windows.Controls.Image newBorder = new System.Windows.Controls.Image()
                {
                    Name = "Device_" + index,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(device.DC.RelativePosition.x, device.DC.RelativePosition.y, 0, 0),
                    Width = device.DC.RelativePosition.dia,
                    Height = device.DC.RelativePosition.dia,
                    Source = index == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)(device.DC.RelativePosition.dia)) : DrawTool.DrawDottedCircle((int)(device.DC.RelativePosition.dia))
                };
                // A circle click selects the device and then bubbles to Grid_Draw's Mouse_Down, so
                // the same press also starts a drag.
                newBorder.MouseLeftButtonDown += SelectDevice;
                newBorder.MouseUp += Mouse_Up;
                Grid_Draw.Children.Add(newBorder);
                index++;
            }
        }

        /// <summary>
        /// 在图层上生成单屏
        /// </summary>
        private void GenerateSingle()
        {
            // One centred circle of min(sWidth, sHeight) - 60 = 640 pixels, with its top-left
            // corner at 30,30 on the 700 canvas.
            int w = (sWidth < sHeight ? sWidth : sHeight) - 60;
            {
                System.Windows.Controls.Image newBorder = new System.Windows.Controls.Image()
                {
                    Name = "Device_Single",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness((sWidth - w)/2,(sHeight-w)/2, 0, 0),
                    Width = w,
                    Height = w,
                    Source = DrawTool.DrawDottedCircle(w)
                };
                newBorder.MouseLeftButtonDown += SelectDevice;
                newBorder.MouseUp += Mouse_Up;
                Grid_Draw.Children.Add(newBorder);
            }

            // Layout units become canvas pixels with scale 1, so the picture-fitting code sizes
            // the picture against this circle.
            dWidth = w;
            dHeight = w;
            scale = 1;
        }

        /// <summary>
        /// 点击设置原点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Origin(object sender, RoutedEventArgs e)
        {
            // Makes the selected device the origin; the canvas is emptied and Image_Draw is added
            // back first so that the picture stays behind the circles that GenerateCoords adds.
            if (selectDevice == null)
            {
                return;
            }
            Index_Origin = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Grid_Draw.Children.Clear();
            Grid_Draw.Children.Add(Image_Draw);
            InitDeviceLocation();
            GenerateCoords();
            // The selection moves to the new circle that GenerateCoords drew for the origin.
            selectDevice = ControlUtils.GetChildObject<System.Windows.Controls.Image>(Grid_Draw, "Device_" + Index_Origin);
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            // Shows the selected device's real position after the rebase, rounded to whole units.
            Label_X.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x));
            Label_Y.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y));
        }

        /// <summary>
        /// 扩展
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Adaptive(object sender, RoutedEventArgs e)
        {
            // Recomputes scale and offsets from the current real positions, so the layout is
            // fitted to the canvas again after manual moves.
            Grid_Draw.Children.Clear();
            Grid_Draw.Children.Add(Image_Draw);
            InitDeviceLocation();
            GenerateCoords();
        }

        /// <summary>
        /// 减
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextButton_ClickEvent_Sub(object sender, MouseButtonEventArgs e)
        {
            // Moves the selected circle by scale canvas pixels, which is exactly one real unit;
            // with scale 0.576 the margin moves 0.576 pixels and the real coordinate moves by 1.
            if (selectDevice == null)
            {
                return;
            }
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Device device1 = devices[index];
            TextButton textButton = sender as TextButton;
            Thickness t = selectDevice.Margin;
            if (textButton.Name == "Sub_X")
            {
                t.Left = t.Left - scale;
                selectDevice.Margin = t;
                // This label step is provisional: RecalculateCoords rewrites both labels from the
                // rounded real position.
                Label_X.Content = String.Format("{0}", int.Parse(Label_X.Content.ToString()) - 1);
            }
            else
            {
                t.Top = t.Top - scale;
                selectDevice.Margin = t;
                Label_Y.Content = String.Format("{0}", int.Parse(Label_Y.Content.ToString()) - 1);
            }
            RecalculateCoords(selectDevice.Name, t.Left, t.Top);
        }

        /// <summary>
        /// 加
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextButton_ClickEvent_Add(object sender, MouseButtonEventArgs e)
        {
            // Same one-real-unit nudge as TextButton_ClickEvent_Sub, in the positive direction.
            if (selectDevice == null)
            {
                return;
            }
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Device device1 = devices[index];
            TextButton textButton = sender as TextButton;
            Thickness t = selectDevice.Margin;
            if (textButton.Name == "Add_X")
            {
                t.Left = t.Left + scale;
                selectDevice.Margin = t;
                Label_X.Content = String.Format("{0}", int.Parse(Label_X.Content.ToString()) + 1);
            }
            else
            {
                t.Top = t.Top + scale;
                selectDevice.Margin = t;
                Label_Y.Content = String.Format("{0}", int.Parse(Label_Y.Content.ToString()) + 1);
            }
            RecalculateCoords(selectDevice.Name, t.Left, t.Top);
        }

        private void Radio_Tier_1_Checked(object sender, RoutedEventArgs e)
        {
            // Selection handlers set these radio buttons; isCoordChange is set only when the tier
            // actually changes.
            if (selectDevice != null)
            {
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                Device device = devices[index];
                if (device.DC.Tier == 2)
                {
                    isCoordChange = true;
                }
                device.DC.Tier = 1;
            }
        }

        private void Radio_Tier_2_Checked(object sender, RoutedEventArgs e)
        {
            if (selectDevice != null)
            {
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                Device device = devices[index];
                if (device.DC.Tier == 1)
                {
                    isCoordChange = true;
                }
                device.DC.Tier = 2;
            }
        }

        private void ListView_Device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Puts the previous circle back to orange or dotted, then finds the listed device's
            // circle by name, turns it red and re-adds it last so it draws above the others.
            if (selectDevice != null)
            {
                selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
            }
            int index = ListView_Device.SelectedIndex;
            selectIndex = index;
            selectDevice = ControlUtils.GetChildObject<System.Windows.Controls.Image>(Grid_Draw, "Device_" + index);
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);

            Label_X.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x));
            Label_Y.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y));
            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
        }

        /// <summary>
        /// Selects a clicked circle the same way the list does; the list is then synced, and when
        /// the index differs this raises ListView_Device_SelectionChanged, which highlights the
        /// same circle again.
        /// </summary>
        private void SelectDevice(object sender, MouseButtonEventArgs args)
        {
            // The single centred circle stands for no listed device, so it is not selected.
            if ((sender as System.Windows.Controls.Image).Name == "Device_Single")
            {
                return;
            }
            if (selectDevice != null)
            {
                selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
            }
            selectDevice = sender as System.Windows.Controls.Image;
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            selectIndex = index;

            Label_X.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x));
            Label_Y.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y));
            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
            ListView_Device.SelectedIndex = index;
            ListView_Device.ScrollIntoView(ListView_Device.SelectedItem);
        }

        private void Mouse_Down(object sender, MouseButtonEventArgs args)
        {
            isMouseDown = true;
            lastPoint = args.GetPosition(Grid_Draw);
        }

        private void Mouse_Up(object sender, MouseButtonEventArgs args)
        {
            isMouseDown = false;
        }

        /// <summary>
        /// Moves the circle by the pointer's change since the last event and resets the reference
        /// point, so the movement does not build up errors.
        /// </summary>
        private void Mouse_Move(object sender, MouseEventArgs args)
        {
            if (selectDevice == null)
            {
                return;
            }
            // A release outside a circle leaves isMouseDown set, so the button itself is checked too.
            if (isMouseDown && args.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Point newPoint = args.GetPosition(Grid_Draw);
                double newX = selectDevice.Margin.Left + newPoint.X - lastPoint.X;
                double newY = selectDevice.Margin.Top + newPoint.Y - lastPoint.Y;
                selectDevice.Margin = new Thickness(newX, newY, 0, 0);
                lastPoint = newPoint;
                RecalculateCoords(selectDevice.Name, newX, newY);
            }
        }

        /// <summary>
        /// Turns a canvas top-left corner back into real units measured from the origin circle's
        /// corner; with the origin at 30, a device at 350 and scale 0.576, real x = 320/0.576 ≈
        /// 555.6.
        /// </summary>
        private void RecalculateCoords(string name, double x, double y)
        {
            isCoordChange = true;
            int index = int.Parse(name.Replace("Device_", ""));
            // Dragging the origin itself re-measures every device from its new spot, so it stays
            // at 0,0 and the others shift; any other drag changes only that device.
            if (index == Index_Origin)
            {
                Device dc = devices[index];
                dc.DC.RelativePosition.x = x;
                dc.DC.RelativePosition.y = y;
                foreach (Device d in devices)
                {
                    d.DC.RealPosition.x = (d.DC.RelativePosition.x - dc.DC.RelativePosition.x) / scale;
                    d.DC.RealPosition.y = (d.DC.RelativePosition.y - dc.DC.RelativePosition.y) / scale;
                }
            }
            else
            {
                Device dc = devices[index];
                dc.DC.RelativePosition.x = x;
                dc.DC.RelativePosition.y = y;
                Device origin = devices[Index_Origin];
                dc.DC.RealPosition.x = (dc.DC.RelativePosition.x - origin.DC.RelativePosition.x) / scale;
                dc.DC.RealPosition.y = (dc.DC.RelativePosition.y - origin.DC.RelativePosition.y) / scale;
            }
            Label_X.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x));
            Label_Y.Content = String.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y));
        }

        /// <summary>
        /// 打开调试文件弹窗
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked_Debug(object sender, RoutedEventArgs e)
        {
            // Debug mode removes the shade over the tier and position controls, hides the picture
            // pan overlay so clicks reach the circles, and stops video playback.
            if (Shade_Debug != null)
            {
                Shade_Debug.Visibility = Visibility.Hidden;
            }
            Shade_Draw.Visibility = Visibility.Hidden;
            if (player != null)
            {
                player.Close();
            }
            if (Grid_Slider.Visibility == Visibility.Visible)
            {
                Grid_Slider.Visibility = Visibility.Hidden;
            }
            isDebug = true;
        }

        private void CheckBox_Unchecked_Debug(object sender, RoutedEventArgs e)
        {
            // Clearing filePath makes Send and Export refuse until a file is chosen; unchecking
            // the test image raises its handler, which hides the picture.
            filePath = "";
            Shade_Draw.Visibility = Visibility.Visible;
            Shade_Debug.Visibility = Visibility.Visible;
            CheckBox_TestImg.IsChecked = false;
            isDebug = false;
        }

        /// <summary>
        /// 预览
        /// </summary>
        private void InitSource()
        {
            // Loads the constructor's path using the same fitting and player setup as
            // Button_SelectFile, so a change to one should be made in the other too.
            fileName = getFileName(filePath);
            string fileExtension = System.IO.Path.GetExtension(filePath);
            //初始化播放器
            Image_Draw.Visibility = Visibility.Visible;
            if (player != null)
            {
                player.Close();
            }
            // An extension that is not listed matches no case, so the picture state stays as it
            // was.
            switch (fileExtension.ToLower())
            {
                case ".jpeg":
                case ".jpg":
                case ".png":
                case ".bmp":
                    pTimer.Stop();
                    if (Grid_Slider.Visibility == Visibility.Visible)
                    {
                        Grid_Slider.Visibility = Visibility.Hidden;
                    }
                    Bitmap bitmap = new Bitmap(filePath);
                    fileWidth = bitmap.Width;
                    fileHeight = bitmap.Height;
                    double width = 0;
                    double height = 0;
                    // Fits the picture to cover the layout box: for a 1920x1080 file and a 640x640
                    // box, 3.0 > 1.6875, so the height becomes 640 and the width 1137.8; Grid_Draw
                    // clips the overflow and the picture is centred on the canvas.
                    if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
                    {
                        width = dWidth * scale;
                        height = fileHeight * (dWidth * scale / fileWidth);
                    }
                    else
                    {
                        height = dHeight * scale;
                        width = fileWidth * (dHeight * scale / fileHeight);
                    }
                    Image_Draw.Width = width;
                    Image_Draw.Height = height;
                    Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);
                    Image_Draw.Source = new BitmapImage(new Uri(filePath));
                    fileType = 0;
                    break;
                case ".mp4":
                case ".avi":
                case ".mov":
                case ".wmv":
                case ".mkv":
                case ".rm":
                case ".rmvb":
                case ".mpg":
                case ".mpeg":
                case ".flv":
                    pTimer.Stop();
                    // Lets Play_Reset skip its first tick for this new video.
                    isSelectedFile = true;
                    if (Grid_Slider.Visibility == Visibility.Hidden)
                    {
                        Grid_Slider.Visibility = Visibility.Visible;
                    }
                    player = new YTPlayer(Image_Draw);

                    // If SetVideo fails, the method returns here and the rest of the setup,
                    // including fileType, is skipped.
                    if (!player.SetVideo(filePath))
                    {
                        return;
                    }
                    // Slider values are seconds; the "c" format shows them as hh:mm:ss.
                    Label_Clip_Start.Content = TimeSpan.Zero.ToString("c");
                    Slider_Play.Minimum = 0;
                    Slider_Play.Maximum = player.Duration;
                    Slider_Play.StartValue = 0;
                    Slider_Play.EndValue = player.Duration;
                    TimeSpan timeSpan = TimeSpan.FromSeconds(player.Duration);
                    Label_Clip_End.Content = timeSpan.ToString("c");

                    fileWidth = player.videoSize.Width;
                    fileHeight = player.videoSize.Height;
                    width = 0;
                    height = 0;
                    if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
                    {
                        width = dWidth * scale;
                        height = fileHeight * (dWidth * scale / fileWidth);
                    }
                    else
                    {
                        height = dHeight * scale;
                        width = fileWidth * (dHeight * scale / fileHeight);
                    }
                    Image_Draw.Width = width;
                    Image_Draw.Height = height;
                    Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);

                    // The player draws its frames into Image_Draw, so the previous picture is
                    // cleared first.
                    Image_Draw.Source = null;
                    startTime = 0;
                    endTime = player.Duration;
                    // Each new player instance needs its own MediaEnd subscription so the clip
                    // loops.
                    player.MediaEnd += Media_End;
                    player.Play();
                    fileType = 2;
                    pTimer.Start();
                    break;
            }
        }

        /// <summary>
        /// 选择文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_SelectFile(object sender, RoutedEventArgs e)
        {
            // The full list of image and video extensions is offered; debug mode allows still
            // images only.
            string filter = Application.Current.FindResource("File") + "|*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv";

            if (isDebug)
            {
                filter = Application.Current.FindResource("File") + "|*.jpg;*.png;*.bmp";
            }
            System.Windows.Forms.OpenFileDialog filedialog = new System.Windows.Forms.OpenFileDialog();
            filedialog.Multiselect = false;
            filedialog.Title = Application.Current.FindResource("Send_Button_SelectFile") + "";
            filedialog.Filter = filter;
            if (filedialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filePath = filedialog.FileName;
                fileName = getFileName(filePath);
                string fileExtension = System.IO.Path.GetExtension(filePath);
                //初始化播放器
                Image_Draw.Visibility = Visibility.Visible;
                if (player != null)
                {
                    player.Close();
                }
                // Same per-type setup as InitSource for the chosen file.
                switch (fileExtension.ToLower())
                {
                    case ".jpeg":
                    case ".jpg":
                    case ".png":
                    case ".bmp":
                        pTimer.Stop();
                        if (Grid_Slider.Visibility == Visibility.Visible)
                        {
                            Grid_Slider.Visibility = Visibility.Hidden;
                        }
                        Bitmap bitmap = new Bitmap(filePath);
                        fileWidth = bitmap.Width;
                        fileHeight = bitmap.Height;
                        double width = 0;
                        double height = 0;
                        // Cover fit against the layout box, as worked out in InitSource.
                        if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
                        {
                            width = dWidth * scale;
                            height = fileHeight * (dWidth * scale / fileWidth);
                        }
                        else
                        {
                            height = dHeight * scale;
                            width = fileWidth * (dHeight * scale / fileHeight);
                        }
                        Image_Draw.Width = width;
                        Image_Draw.Height = height;
                        Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);
                        Image_Draw.Source = new BitmapImage(new Uri(filePath));
                        fileType = 0;
                        break;
                    case ".mp4":
                    case ".avi":
                    case ".mov":
                    case ".wmv":
                    case ".mkv":
                    case ".rm":
                    case ".rmvb":
                    case ".mpg":
                    case ".mpeg":
                    case ".flv":
                        pTimer.Stop();
                        isSelectedFile = true;
                        if (Grid_Slider.Visibility == Visibility.Hidden)
                        {
                            Grid_Slider.Visibility = Visibility.Visible;
                        }
                        player = new YTPlayer(Image_Draw);

                        // On failure the slider stays visible and fileType keeps its previous
                        // value.
                        if (!player.SetVideo(filePath))
                        {
                            return;
                        }
                        Label_Clip_Start.Content = TimeSpan.Zero.ToString("c");
                        Slider_Play.Minimum = 0;
                        Slider_Play.Maximum = player.Duration;
                        Slider_Play.StartValue = 0;
                        Slider_Play.EndValue = player.Duration;
                        TimeSpan timeSpan = TimeSpan.FromSeconds(player.Duration);
                        Label_Clip_End.Content = timeSpan.ToString("c");

                        fileWidth = player.videoSize.Width;
                        fileHeight = player.videoSize.Height;
                        width = 0;
                        height = 0;
                        if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
                        {
                            width = dWidth * scale;
                            height = fileHeight * (dWidth * scale / fileWidth);
                        }
                        else
                        {
                            height = dHeight * scale;
                            width = fileWidth * (dHeight * scale / fileHeight);
                        }
                        Image_Draw.Width = width;
                        Image_Draw.Height = height;
                        Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);

                        Image_Draw.Source = null;
                        startTime = 0;
                        endTime = player.Duration;
                        player.MediaEnd += Media_End;
                        player.Play();
                        fileType = 2;
                        pTimer.Start();
                        break;
                }
            }
        }

        /// <summary>
        /// 播放进度监听
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void progressTimer(object sender, EventArgs e)
        {
            // The timer is stopped during the update and restarted only while a video is loaded,
            // so ticks end once the player is gone or an image is shown.
            pTimer.Stop();
            if (player == null || fileType != 2)
            {
                return;
            }
            // Converts the current timestamp to seconds through the frame rate fraction:
            // currentPts 750 at Fps 25/1 gives 750*1/25 = 30, shown as "00:30".
            int ct = player.currentPts * player.Fps.den / player.Fps.num;
            string time = formatTime(ct);
            Label_Play_Progress.Content = String.Format("{0}{1}", Application.Current.FindResource("Send_Play_Progress"), time);
            pTimer.Start();
        }

        /// <summary>
        /// 播放完成
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msg"></param>
        private void Media_End(int code, string msg)
        {
            // Code 1 is ignored; any other end code restarts playback from the clip start, which
            // loops the trimmed range.
            if (code == 1)
            {
                return;
            }
            player.Close();
            player.Seek(startTime);
            player.Play();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the 40-pixel title row drag the window.
            DragMove();
        }

        /// <summary>
        /// Set after the window has closed, so the owner can tell that the dialog was dismissed.
        /// </summary>
        public bool IsClose = false;
        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            // Both timers and the player are stopped before closing, so no tick runs against a
            // closed player.
            SliderTimer.Stop();
            pTimer.Stop();
            if (player != null)
            {
                player.Close();
            }
            this.Close();
            IsClose = true;
            ProcessHelper.toTopWindow(this.Owner);
        }

        /// <summary>
        /// 最小化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// 放大
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            ImageButton btn = sender as ImageButton;
            if (this.WindowState == System.Windows.WindowState.Normal)
            {
                // On the primary screen the size is capped to the maximized work area; on another
                // screen the caps are removed and the window is sized to that screen's working
                // area.
                System.Windows.Forms.Screen currentScreen = GetCurrentScreen();
                if (currentScreen != null)
                {
                    if (currentScreen.Primary)
                    {
                        this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        this.MaxHeight = Double.PositiveInfinity;
                        this.MaxWidth = Double.PositiveInfinity;
                        this.Height = currentScreen.WorkingArea.Height;
                        this.Width = currentScreen.WorkingArea.Width;

                    }
                }
                else
                {
                    this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }
                WindowState = System.Windows.WindowState.Maximized;
                btn.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));
            }
            else
            {
                WindowState = System.Windows.WindowState.Normal;
                btn.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));
            }
            // After the state change the canvas size is re-read, then the layout and the picture
            // fit are rebuilt for it.
            sWidth = (int)Grid_Draw.ActualWidth;
            sHeight = (int)Grid_Draw.ActualHeight;
            Grid_Draw.Children.Clear();
            InitDeviceLocation();
            if (isDebug)
            {
                // In debug mode the picture becomes a square as wide as the larger layout side.
                double whm = dWidth > dHeight ? dWidth * scale : dHeight * scale;
                Image_Draw.Margin = new Thickness((sWidth - whm) / 2, (sHeight - whm) / 2, 0, 0);
                Image_Draw.Width = whm;
                Image_Draw.Height = whm;
            }
            else if (filePath != "")
            {
                // Outside joint mode the single-circle box is recomputed from the new canvas size,
                // as in GenerateSingle.
                if (!CheckBox_Splicing.IsChecked.Value)
                {
                    int w = (sWidth < sHeight ? sWidth : sHeight) - 60;
                    dWidth = w;
                    dHeight = w;
                    scale = 1;
                }
                double width = 0;
                double height = 0;
                if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
                {
                    width = dWidth * scale;
                    height = fileHeight * (dWidth * scale / fileWidth);
                }
                else
                {
                    height = dHeight * scale;
                    width = fileWidth * (dHeight * scale / fileHeight);
                }
                Image_Draw.Width = width;
                Image_Draw.Height = height;
                Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);
            }
            // Image_Draw is added before the circles so the picture stays underneath them.
            Grid_Draw.Children.Add(Image_Draw);
            if (CheckBox_Splicing.IsChecked.Value)
            {
                GenerateCoords();
            }
            else
            {
                GenerateSingle();
            }
        }

        /// <summary>
        /// 获取 窗口所在屏幕
        /// </summary>
        /// <returns></returns>
        private System.Windows.Forms.Screen GetCurrentScreen()
        {
            // Uses the window's centre point; returns null when that point lies on no screen.
            System.Drawing.Point p = new System.Drawing.Point((int)(this.Left + this.Width / 2), (int)(this.Top + this.Height / 2));
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                if (s.Bounds.Contains(p))
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Send(object sender, RoutedEventArgs e)
        {
            if (filePath == "")
            {
                MessageBox.Show(String.Format("{0}", Application.Current.FindResource("Send_Tip_NoMedia")));
                return;
            }
            // Sending always starts with isMaxQuality set to false.
            DrawTool.isMaxQuality = false;
            // The name goes through TypeConversion.GetBytes with 100 and is decoded back as UTF-8
            // before the clash check.
            var bytes = TypeConversion.GetBytes(fileName, 100);
            fileName = Encoding.UTF8.GetString(bytes);

            Console.WriteLine(fileName);
            // When the name clashes with a file on a server, the dialog offers the suffixed name,
            // and confirming sends under that name.
            string newName = CheckFileName(fileName);
            if (fileName.Equals(newName))
            {
                Send_File();
            }
            else
            {
                Tip_Dialog.Message = String.Format(Application.Current.FindResource("Send_Tip_FileRepeat").ToString(), fileName, newName);
                Tip_Dialog.InvoClear();
                Tip_Dialog.OkClick += (object sender1, EventArgs e1) => { fileName = newName; Send_File(); };
                Tip_Dialog.Show();
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        private void Send_File()
        {
            // JPEG size and brightness limits are set on DrawTool before the crop data is built.
            DrawTool.imageWidth = jpg_size;
            int max = int.Parse(Light_Num_Max.Text);
            // The maximum is clamped to 0..255, so 300 becomes 255 and -4 becomes 0; the minimum
            // is used as entered.
            DrawTool.maxAlpha = max>255?255:max<0?0:max;
            DrawTool.minAlpha = int.Parse(Light_Num.Text);
            // Any minimum other than 5, the box's initial value, turns blur on; 5 turns it off,
            // whatever the blur combo says.
            if (DrawTool.minAlpha != 5)
            {
                DrawTool.IsBlur = true;
            }
            else
            {
                DrawTool.IsBlur = false;
            }
            double x = Image_Draw.Margin.Left;
            double y = Image_Draw.Margin.Top;
            // File pixels per canvas pixel: a 1920-wide file shown 1137.8 wide gives 1.6875.
            double ratio = fileWidth / Image_Draw.Width;
            bool splicing = (bool)CheckBox_Splicing.IsChecked;
            if (splicing)
            {
                DrawTool.imageWidth = 672;
                // Keeps the first circle at least 160 file pixels across: a circle 320.3 canvas
                // pixels wide at ratio 0.4 gives only 128, so ratio becomes ≈0.4995 and fileWidth
                // shrinks to about 568.
                if (devices[0].DC.RelativePosition.dia * ratio < 160)
                {
                    ratio = 160 / devices[0].DC.RelativePosition.dia;
                    fileWidth = (int)(Image_Draw.Width * ratio);
                    fileHeight = (int)(Image_Draw.Height * ratio);
                }
            }

            List<DeviceCircle> ls = new List<DeviceCircle>();
            foreach (Device device in devices)
            {
                int rx = 0;
                int ry = 0;
                int rdia = 0;
                int tier = 0;
                if (splicing)//拼接模式
                {
                    // Crop origin is the circle's canvas corner minus the picture's corner,
                    // scaled; a circle at 30 over a picture at -218.9 gives (248.9)*1.6875 = 420.
                    rx = (int)((device.DC.RelativePosition.x - x) * ratio);
                    ry = (int)((device.DC.RelativePosition.y - y) * ratio);
                    rdia = (int)(device.DC.RelativePosition.dia * ratio);
                    tier = device.DC.Tier;
                }
                else
                {
                    // Outside joint mode every device gets the same centred circle in tier 1.
                    int child = (sWidth < sHeight ? sWidth : sHeight) - 60;
                    rx = (int)(((sWidth - child) / 2 - x) * ratio);
                    ry = (int)(((sHeight - child) / 2 - y) * ratio);
                    rdia = (int)(child * ratio);
                    tier = 1;
                }
                DeviceCircle cc = new DeviceCircle(device.DC.Mac, device.DC.RealPosition, new CirclePosition(rx, ry, rdia), tier);
                ls.Add(cc);
            }

            int fps = 20;
            if (fileType != 0)
            {
                // Integer frame rate capped by max_fps: 30000/1001 gives 29, then min(29, 20) =
                // 20; a result outside 1..60 falls back to 20.
                fps = player.Fps.num / player.Fps.den;
                fps = Math.Min(fps, max_fps);
                if (fps < 1 || fps > 60)
                {
                    fps = 20;
                }
            }
            Entity.SendFile file = new Entity.SendFile();
            file.name = fileName;
            file.width = fileWidth;
            file.height = fileHeight;
            file.path = filePath;
            file.type = fileType;
            // Images are sent as one frame held for 10000; videos get 1000/fps per frame, such as
            // 50 at 20 fps, and (end - start) * fps frames, such as 200 for a 10-second clip.
            file.time = fileType == 0 ? 10000 : 1000 / fps;
            file.frames = fileType == 0 ? 1 : (endTime - startTime) * fps;
            file.start = startTime;
            file.end = endTime;
            if (fileType == 2)
            {
                // Playback is stopped before the callback so the player no longer holds the video.
                player.Close();
                SliderTimer.Stop();
                pTimer.Stop();
            }
            else
            {
                // For still images the displayed source is re-encoded as PNG into tmp/clipimg.png,
                // and that file is what gets sent.
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)Image_Draw.Source));
                string path = System.Windows.Forms.Application.StartupPath + "/tmp/clipimg.png";
                using (FileStream fileStream = new FileStream(path, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
                file.path = path;
            }
            bool splicing2 = (bool)CheckBox_Splicing.IsChecked;
            // Quality is 90 when the box is checked and 0 otherwise.
            int quality = CheckBox_Quality.IsChecked.Value ? 90 : 0;
            if (CallBack != null)
            {
                CallBack(ls, file,splicing2, exportPath, quality);
            }
            this.Close();
            ProcessHelper.toTopWindow(this.Owner);
        }

        /// <summary>
        /// 计算距离
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="c1"></param>
        /// <returns></returns>
        public double Distance(double x, double y, CirclePosition c1)
        {
            // Straight-line distance from (x, y) to the circle's centre.
            return Math.Sqrt((c1.x - x) * (c1.x - x) + (c1.y - y) * (c1.y - y));
        }

        /// <summary>
        /// 获取文件名，无后缀
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string getFileName(string path)
        {
            // Strips the extension, then keeps the text after the last backslash:
            // "C:\media\clip.mp4" gives "clip".
            string extension = System.IO.Path.GetExtension(path);
            string[] strings = path.Replace(extension, "").Split('\\');
            return strings[strings.Length - 1];
        }

        /// <summary>
        /// 数据库测试
        /// </summary>
        public void SQLite_Test()
        {
            SQLiteConnection m_dbConnection = null;
            // The cache folder is created and marked hidden on first use.
            String tempPath = System.Windows.Forms.Application.StartupPath + "/cache/";
            if (!System.IO.Directory.Exists(tempPath))
            {
                System.IO.Directory.CreateDirectory(tempPath);
                FileAttributes fileAttributes = System.IO.File.GetAttributes(tempPath);
                System.IO.File.SetAttributes(tempPath, fileAttributes | FileAttributes.Hidden);
            }

            try
            {
                m_dbConnection = new SQLiteConnection("Data Source=" + tempPath + "test.db");
                m_dbConnection.Open();
                // Creates the table when missing, inserts three rows (the third takes Memery's
                // default) and prints each row to the console; a failure only prints its message.
                string sql = "CREATE TABLE IF NOT EXISTS phone(ID integer PRIMARY KEY AUTOINCREMENT, brand varchar(20), Memery varchar(50) not null default '123');";
                SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
                command.ExecuteNonQuery();
                SQLiteCommand com1 = new SQLiteCommand(m_dbConnection);
                com1.CommandText = "INSERT INTO phone(brand, Memery) VALUES('samsung', '三星')";
                com1.ExecuteNonQuery();
                com1.CommandText = "INSERT INTO phone(brand, Memery) VALUES('samsung', '三星')";
                com1.ExecuteNonQuery();
                com1.CommandText = "INSERT INTO phone(brand) VALUES('samsung')";
                com1.ExecuteNonQuery();
                com1.CommandText = "select * from phone";
                System.Data.SQLite.SQLiteDataReader ssr = com1.ExecuteReader();
                while (ssr.Read())
                {
                    Console.WriteLine(String.Format("{0},{1},{2}", ssr.GetInt32(0), ssr.GetString(1), ssr.GetString(2)));
                }
                m_dbConnection.Close();
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }
        }

        /// <summary>
        /// Shade_Draw lies over Grid_Draw in the same cell, so outside debug mode it receives
        /// presses and pans the picture instead of the circles.
        /// </summary>
        private void Shade_Draw_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isFileMouseDown = true;
            lastPosition = e.GetPosition(Shade_Draw);
        }

        private void Shade_Draw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isFileMouseDown = false;
        }

        /// <summary>
        /// Shifts the picture by the pointer's change since the last event.
        /// </summary>
        private void Shade_Draw_MouseMove(object sender, MouseEventArgs e)
        {
            if (isFileMouseDown)
            {
                System.Windows.Point newPoint = e.GetPosition(Shade_Draw);
                double newX = Image_Draw.Margin.Left + newPoint.X - lastPosition.X;
                double newY = Image_Draw.Margin.Top + newPoint.Y - lastPosition.Y;
                Image_Draw.Margin = new Thickness(newX, newY, 0, 0);
                lastPosition = newPoint;
            }
        }

        private void Shade_Draw_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (filePath == "")
            {
                return;
            }
            // One wheel notch of 120 gives a factor of 1 + 120/6000 = 1.02, and a notch the other
            // way gives 0.98.
            double multi = 1.0 * e.Delta / 6000;
            multi = 1 + multi;
            double x = Image_Draw.Width / 2 + Image_Draw.Margin.Left;
            double y = Image_Draw.Height / 2 + Image_Draw.Margin.Top;
            double width = Image_Draw.Width * multi;
            double height = Image_Draw.Height * multi;
            Image_Draw.Width = width;
            Image_Draw.Height = height;
            // The picture is resized about its own centre, which keeps its midpoint fixed on the
            // canvas.
            Image_Draw.Margin = new Thickness(x - width / 2, y - height / 2, 0, 0);
        }

        private void Slider_Play_ValueChanged(ThumbType thumb, double value)
        {
            switch (thumb)
            {
                case ThumbType.Start:
                    // Thumb values are cut to whole seconds for the labels and the clip range.
                    TimeSpan ts = new TimeSpan(0, 0, (int)value);
                    Label_Clip_Start.Content = ts.ToString("c");
                    startTime = (int)value;
                    break;
                case ThumbType.End:
                    TimeSpan te = new TimeSpan(0, 0, (int)value);
                    Label_Clip_End.Content = te.ToString("c");
                    endTime = (int)value;
                    break;
            }

            //播放文件
            SliderTimer.Stop();
            SliderTimer.Start();
        }

        private void Play_Reset(object sender, EventArgs e)
        {
            SliderTimer.Stop();
            // The first tick after a new video is loaded only clears the flag; later ticks replay
            // the chosen range.
            if (isSelectedFile)
            {
                isSelectedFile = false;
                return;
            }
            player.Replay(startTime, endTime);
        }

        private void CheckBox_Splicing_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the blur and brightness controls that only apply in joint mode.
            Grid_Emp.Visibility = Visibility.Visible;
            // The first pass rebases positions and puts every device into indexLoc; the second
            // fits the scale to the real bounds of all devices, now that no grid space is
            // reserved.
            InitDeviceLocation();
            InitDeviceLocation();
            Grid_Draw.Children.Clear();
            Grid_Draw.Children.Add(Image_Draw);
            GenerateCoords();
        }

        /// <summary>
        /// 0  表示无拼接模式
        /// 1  表示拼接模式
        /// 2表示混合模式
        /// </summary>
        /// <param name="servers"></param>
        /// <returns></returns>
        private int CheckJointModel(List<TcpServer> servers)
        {
            // Counts servers with joint_model 1: all of them gives 1, none gives 0, and a mix
            // gives 2, so 2 of 3 returns 2; an empty list returns 1.
            int i = 0;
            foreach (TcpServer server in servers)
            {
                i += server.Info.joint_model == 1 ? 1 : 0;
            }
            if (i == servers.Count)
            {
                i = 1;
            }
            else if (i == 0)
            {
                i = 0;
            }
            else
            {
                i = 2;
            }
            return i;
        }

        private bool CheckIntelligent(List<TcpServer> servers)
        {
            // Every device name must split on '-' into exactly two integers: "2-3" passes, while
            // "2-3-1" and "a-1" fail; an empty list passes.
            foreach (TcpServer server in servers)
            {
                string[] ff = server.Info.device_name.Split('-');
                if (ff == null || ff.Length != 2)
                {
                    return false;
                }
                try
                {
                    int.Parse(ff[0]);
                    int.Parse(ff[1]);
                }
                catch (Exception e)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 智能拼接生成设备
        /// </summary>
        /// <param name="servers"></param>
        private void CreateIntelligent(List<TcpServer> servers)
        {
            // Centre pitch is 400, or 394 for content type 3; with a diameter of 556 neighbouring
            // circles overlap.
            int contentType = servers[0].Info.content_type;
            int dcWidth = 556;
            int pitch = 400;
            if (contentType == 3)
            {
                pitch = 394;
            }
            // The collection is rebuilt in server order, so the indices already in indexLoc and
            // indexNotLoc still point at the matching devices.
            devices.Clear();
            foreach (TcpServer server in servers)
            {
                Device device = new Device();
                device.Name = server.Info.device_name;
                string[] ss = server.Info.device_name.Split('-');
                int i = 0;
                int j = 0;
                try
                {
                    i = int.Parse(ss[0]);
                    j = int.Parse(ss[1]);
                }
                catch (Exception ex)
                {
                }
                // Name "row-col" places the device at ((col-1)*pitch, (row-1)*pitch): "2-3" gives
                // 800,400 at pitch 400.
                int x = (j - 1) * pitch;
                int y = (i - 1) * pitch;
                CirclePosition cc0 = new CirclePosition(x, y, dcWidth);
                CirclePosition cc1 = new CirclePosition(x, y, dcWidth);
                // Tiers alternate like a checkerboard: an even row plus column gives tier 1, so
                // "2-3" is tier 2.
                int Tier = (i + j) % 2 == 0 ? 1 : 2;
                device.DC = new DeviceCircle(server.Mac == null ? "" : server.Mac, cc0, cc1, Tier);
                devices.Add(device);
            }
        }

        private void CheckBox_Splicing_Unchecked(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("unchecked");
            // Hides the joint-mode controls and redraws the canvas with only the single centred
            // circle.
            Grid_Emp.Visibility = Visibility.Hidden;
            Grid_Draw.Children.Clear();
            Grid_Draw.Children.Add(Image_Draw);
            GenerateSingle();
        }

        /// <summary>
        /// 格式化时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private string formatTime(int time)
        {
            string s = "";
            int h = 0;
            int m = 0;
            int n = 0;
            // Hours appear only when nonzero, and minutes and seconds always take two digits: 3725
            // gives "1:02:05" and 65 gives "01:05".
            n = time % 60;
            m = (time / 60) % 60;
            h = (time / 60) / 60;
            if (h > 0)
            {
                s = h.ToString() + ":";
            }
            if (m > 9)
            {
                s += m.ToString() + ":";
            }
            else
            {
                s += "0" + m.ToString() + ":";
            }
            if (n > 9)
            {
                s += n.ToString();
            }
            else
            {
                s += "0" + n.ToString();
            }
            return s;
        }

        /// <summary>
        /// 棋盘格模式
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_TestImg_Checked(object sender, RoutedEventArgs e)
        {
            // Size is read from the same base-directory path that display and sending use; the
            // bitmap is disposed after its size is taken.
            string path = AppDomain.CurrentDomain.BaseDirectory + "/testimg/test.jpg";

            filePath = path;
            Bitmap bitmap = new Bitmap(path);
            fileWidth = bitmap.Width;
            fileHeight = bitmap.Height;
            fileType = 0;
            fileName = "test";
            bitmap.Dispose();
            double width = 0;
            double height = 0;
            // Same cover fit as used for chosen files.
            if (fileWidth / (dWidth * scale) <= fileHeight / (dHeight * scale))
            {
                width = dWidth * scale;
                height = fileHeight * (dWidth * scale / fileWidth);
            }
            else
            {
                height = dHeight * scale;
                width = fileWidth * (dHeight * scale / fileHeight);
            }
            Image_Draw.Width = width;
            Image_Draw.Height = height;
            Image_Draw.Margin = new Thickness((sWidth - width) / 2, (sHeight - height) / 2, 0, 0);
            Image_Draw.Source = new BitmapImage(new Uri(filePath));
            Image_Draw.Visibility = Visibility.Visible;
        }

        private void CheckBox_TestImg_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clearing filePath makes Send and Export refuse until another source is set.
            filePath = "";
            Image_Draw.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 选择文件导出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Export(object sender, RoutedEventArgs e)
        {
            if (filePath == "")
            {
                MessageBox.Show(String.Format("{0}", Application.Current.FindResource("Send_Tip_NoMedia")));
                return;
            }
            // The folder dialog opens at the last export folder; choosing one stores it and then
            // runs the normal send flow, which passes the folder to CallBack.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.Description = String.Format("{0}", Application.Current.FindResource("Send_Export_Folder"));
            if (exportPath != "")
            {
                folderBrowserDialog.SelectedPath = exportPath;
            }
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DrawTool.isMaxQuality = true;
                exportPath = folderBrowserDialog.SelectedPath;
                Button_Click_Send(sender, e);
            }
        }

        /// <summary>
        /// 查询重名文件
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string CheckFileName(string name)
        {
            int num = 0;
            string newName = name;
            // A clash adds the smallest free number to the name: with "clip" and "clip1" taken,
            // the result is "clip2".
            if (fileList.Contains(newName))
            {
                if (Encoding.UTF8.GetBytes(newName).Length >= 100)
                {
                    newName = name.Substring(0, name.Length - 1);
                }
                while (fileList.Contains(newName))
                {
                    num++;
                    newName = String.Format("{0}{1}", name, num);
                }
            }
            return newName;
        }

        /// <summary>
        /// Empty until Export sets a folder; Send_File passes it to CallBack as it stands.
        /// </summary>
        private string exportPath = "";

        /// <summary>
        /// 获取fps
        /// </summary>
        /// <returns></returns>
        private int GetDeviceFPS()
        {
            return 20;
        }

        private void initComboBoxJointModel()
        {
            // Two entries, IDs 0 and 1, with localized names; the first is selected.
            ObservableCollection<Widget.MultiComboBox.MultiCbxBaseData> lsjointModel = new ObservableCollection<Widget.MultiComboBox.MultiCbxBaseData>();
            Widget.MultiComboBox.MultiCbxBaseData jointModel0 = new Widget.MultiComboBox.MultiCbxBaseData();
            jointModel0.ID = 0;
            jointModel0.ViewName = String.Format("{0}", Application.Current.FindResource("Send_Combobox_JointModel1"));
            jointModel0.Entity = 0;
            lsjointModel.Add(jointModel0);
            Widget.MultiComboBox.MultiCbxBaseData jointModel1 = new Widget.MultiComboBox.MultiCbxBaseData();
            jointModel1.ID = 1;
            jointModel1.ViewName = String.Format("{0}", Application.Current.FindResource("Send_Combobox_JointModel2"));
            jointModel1.Entity = 1;
            lsjointModel.Add(jointModel1);
            ComboBox_JointModel.ItemsSource = lsjointModel;
            ComboBox_JointModel.SelectedValuePath = "ID";
            ComboBox_JointModel.DisplayMemberPath = "ViewName";
            ComboBox_JointModel.SelectedValue = 0;
        }

        private void Combobox_Joint_Changed(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void Blur_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the index as text so the constructor can restore it next time.
            int index = (sender as ComboBox).SelectedIndex;
            SharedPreferences.getInstance().put("blur_index", String.Format("{0}",index));
            // Index 0 turns blur off with R_Width 30; any other index turns it on with R_Width
            // index*10, so 3 gives 30.
            if (index == 0)
            {
                DrawTool.IsBlur = false;
                DrawTool.R_Width = 30;
            }
            else
            {
                DrawTool.IsBlur = true;
                DrawTool.R_Width = index * 10;
            }
        }

        /// <summary>
        /// The checkbox state is read directly in Send_File.
        /// </summary>
        private void CheckBox_Quality_Checked(object sender, RoutedEventArgs e)
        {
            
        }

        private void CheckBox_Quality_Unchecked(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
