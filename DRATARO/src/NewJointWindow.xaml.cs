/*
 * Lets the user assign networked display units either to cells of a numbered row-column grid or to
 * free positions on a scaled canvas, then pushes the chosen coordinates, layer and names to each
 * unit. The constructor switches every connected unit into joint mode 1 and builds one Device and
 * one JointIntelligent per server, in server order. It then lays out the canvas through
 * InitDeviceLocation and GenerateCoords. Canvas edits (drag, step buttons, typed values) all go
 * through RecalculateCoords, which turns an image's pixel margin into a position relative to the
 * origin device. Grid mode stores each cell as row*1000+column and saves it as a "row-column" name
 * plus coordinates spaced 400 units apart. Selecting a unit deselects the previous one on the
 * device, and angle changes reach the unit through a 100 ms debounce timer.
 */
using DRATARO.Connect;
using DRATARO.Entity;
using DRATARO.Utils;
using DRATARO.Widget;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DRATARO
{
    /// <summary>
    /// NewJointWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NewJointWindow : Window
    {
        /// <summary>
        /// Servers of the joined units, in the order used for both devices and intelligents, so
        /// index i in either collection names the same unit.
        /// </summary>
        private List<TcpServer> servers;
        /// <summary>
        /// One entry per server; a device's index is also the suffix N of its canvas image name
        /// "Device_N", which the handlers parse to find it again.
        /// </summary>
        private ObservableCollection<Device> devices = new ObservableCollection<Device>();
        /// <summary>
        /// Indices into devices whose server reports isset; InitDeviceLocation keeps their stored
        /// coordinates and ends by putting every index here.
        /// </summary>
        private List<int> indexLoc = new List<int>();//已定好位置的设备
        /// <summary>
        /// Indices of devices without a stored position; InitDeviceLocation lays them out in rows
        /// below the placed ones and then empties this list.
        /// </summary>
        private List<int> indexNotLoc = new List<int>();//未定好位置的设备

        /// <summary>
        /// Canvas pixels per internal unit, chosen by InitDeviceLocation so the layout fits
        /// Grid_Draw with a 30-pixel border; internal positions are recovered as pixel offset
        /// divided by scale.
        /// </summary>
        private double scale = 1;//缩放比例
        /// <summary>
        /// Ratio of a unit's reported diameter to the internal 556-unit circle; the X/Y boxes show
        /// the internal position times this value, so diam 600 turns an internal 556 into a shown
        /// 600.
        /// </summary>
        private double showScale = 1;//实际/输入展示比例

        /// <summary>
        /// Layout extent in internal units: the bounding box of placed devices plus the block
        /// reserved for unplaced ones.
        /// </summary>
        private int dWidth, dHeight;
        /// <summary>
        /// Canvas size in pixels used for fitting; starts at the 700x700 of Grid_Draw and is read
        /// again after maximising or restoring.
        /// </summary>
        private int sWidth = 700, sHeight = 700;
        /// <summary>
        /// Pixel offset that centres the scaled layout inside the canvas.
        /// </summary>
        private float x0 = 30f, y0 = 30f;
        /// <summary>
        /// False until the first InitDeviceLocation call has chosen the origin device; later calls
        /// keep Index_Origin and only re-base on it.
        /// </summary>
        private bool isOrigin = false;
        /// <summary>
        /// Index in devices of the origin unit, whose internal position is (0,0) and whose circle
        /// is drawn orange.
        /// </summary>
        private int Index_Origin = 0;
        /// <summary>
        /// Canvas image of the selected device in custom mode; null until one is selected, and
        /// rebound by GenerateCoords when the images are recreated.
        /// </summary>
        private Image selectDevice;
        /// <summary>
        /// Index of the device behind selectDevice, used to deselect that unit when another is
        /// picked.
        /// </summary>
        private int selectIndex;
        /// <summary>
        /// Selected row of intelligents in grid mode; starts at 0.
        /// </summary>
        private int ISelectIndex;
        /// <summary>
        /// Set by any canvas edit or real layer change; saving and closing push custom coordinates
        /// only while it is true.
        /// </summary>
        private bool isCoordChange = false;
        /// <summary>
        /// Set by a press on the canvas and cleared by Mouse_Up on a device image; Mouse_Move drags
        /// only while it is set.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Canvas point of the previous drag step; each Mouse_Move moves by the difference and then
        /// replaces it.
        /// </summary>
        private Point lastPoint;
        /// <summary>
        /// Cleared while the code itself writes Label_X/Label_Y, so the text-changed handlers do
        /// not treat that as input and move the image again.
        /// </summary>
        private bool isUpdateCoord = true;

        /// <summary>
        /// Derived by CheckJointModel; only the value 1 (all units custom) opens the window in
        /// custom mode, while 0 and 2 open grid mode.
        /// </summary>
        private int joint_model;//0：智能拼接 1：自定义 2：混合
        /// <summary>
        /// Grid cells offered in every row's combo box, with ID = row*1000 + column and ViewName
        /// "row-column"; cell 2-3 has ID 2003.
        /// </summary>
        public ObservableCollection<JointName> JointNameList = new ObservableCollection<JointName>();
        /// <summary>
        /// One entry per server for grid mode; SelectedId holds the chosen cell ID, or -1 while
        /// unassigned, and JTag holds the entry's own index.
        /// </summary>
        public ObservableCollection<JointIntelligent> intelligents = new ObservableCollection<JointIntelligent>();

        /// <summary>
        /// Puts each connected unit into joint mode 1, builds the device models from cached server
        /// info, and opens in grid or custom mode. The first InitDeviceLocation call chooses the
        /// origin and lays out unplaced units, leaving every index in indexLoc and isOrigin true,
        /// so the second call takes the re-basing branch over all devices. GenerateCoords must fill
        /// Grid_Draw before CustomDeviceSelected, which looks images up by name, and the index-0
        /// selections need at least one server.
        /// </summary>
        public NewJointWindow(List<TcpServer> servers)
        {
            InitializeComponent();
            txtTitle.Text = string.Format((string)Application.Current.FindResource("Joint_TextBlock_Title"), servers.Count);
            Image_Splicing.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/VelraZo;component/Resources/{0}"
               , Application.Current.FindResource("splicing_path"))));
            this.servers = servers;
            int index = 0;
            // One command buffer is built once and sent to each connected unit; units that are not
            // connected are skipped here but still get a model.
            byte[] array = Send.JointModel(1);
            foreach (var server in servers)
            {
                if (server.IsConnect)
                {
                    server.Command_SendAnsy(array);
                }
                // showScale comes from the first server and is then overwritten by any later
                // server with sync_flag 1, so the last such server wins.
                if (index == 0)
                {
                    showScale = server.Info.diam / 556d;
                }
                else
                {
                    if (server.Info.sync_flag == 1) showScale = server.Info.diam / 556d;
                }
                Device device = new Device();
                device.Name = server.Info.device_name;
                // Both positions start from the stored coordinates with the internal diameter 556;
                // InitDeviceLocation later turns the second one into canvas pixels.
                CirclePosition realPosition = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                CirclePosition relativePosition = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                // Stored level 1 maps to tier 2 and any other level to tier 1; saving writes back
                // Tier - 1.
                int tier = server.Info.coordinate_level == 1 ? 2 : 1;
                device.DC = new DeviceCircle(server.Mac ?? "", realPosition, relativePosition, tier);
                devices.Add(device);
                // isset decides whether InitDeviceLocation keeps the stored position or places the
                // unit in the block of unplaced ones.
                if (server.Info.isset) indexLoc.Add(index);
                else indexNotLoc.Add(index);
                index++;
            }
            joint_model = CheckJointModel(servers);
            bool isIntelligent = CheckIntelligent(this.servers);
            // Grid names are reused as the starting plan only when every unit already has a valid
            // "row-column" name.
            CreateIntelligent(this.servers, isIntelligent);
            selectDevice = null;
            selectIndex = 0;
            InitDeviceLocation();
            InitDeviceLocation();
            Grid_Draw.Children.Clear();
            this.GenerateCoords();
            this.ListView_Device.ItemsSource = devices;
            // joint_model 0 or 2 opens the grid panel; only 1 opens the canvas panel.
            if (joint_model != 1)
            {
                CheckBox_Intelligent.IsChecked = true;
                Grid_Custom.Visibility = System.Windows.Visibility.Hidden;
                Grid_Intelligent.Visibility = System.Windows.Visibility.Visible;
                Grid_Splicing.Visibility = System.Windows.Visibility.Visible;
                Grid_Custom_Tip.Visibility = System.Windows.Visibility.Hidden;
                IntelligentDeviceSelected(0);
            }
            else
            {
                CheckBox_Custom.IsChecked = true;
                Grid_Custom.Visibility = System.Windows.Visibility.Visible;
                Grid_Intelligent.Visibility = System.Windows.Visibility.Hidden;
                Grid_Splicing.Visibility = System.Windows.Visibility.Hidden;
                Grid_Custom_Tip.Visibility = System.Windows.Visibility.Visible;
                CustomDeviceSelected(0);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The window has no system frame, so the title strip starts a window drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximised and normal size, swaps the ImageButton icon, and redraws the
        /// canvas for the new Grid_Draw size. On a secondary screen the size limit is lifted and
        /// the window is sized to that screen's working area. On the primary screen, or when no
        /// screen holds the window centre, the limit is the primary screen's maximised size. The
        /// selection is dropped because the images are recreated.
        /// </summary>
        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            ImageButton imageButton = sender as ImageButton;
            if (this.WindowState == System.Windows.WindowState.Normal)
            {

                System.Windows.Forms.Screen screen = GetCurrentScreen();
                if (screen != null)
                {
                    if (screen.Primary)
                    {
                        this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        this.MaxHeight = double.PositiveInfinity;
                        this.MaxWidth = double.PositiveInfinity;
                        this.Height = screen.WorkingArea.Height;
                        this.Width = screen.WorkingArea.Width;
                    }
                }
                else
                {
                    this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }
                this.WindowState = System.Windows.WindowState.Maximized;
                imageButton.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Normal;
                imageButton.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));
            }
            // InitDeviceLocation reads sWidth/sHeight for scale and offsets, so they are taken
            // before the relayout.
            sWidth = (int)Grid_Draw.ActualWidth;
            sHeight = (int)Grid_Draw.ActualHeight;
            Grid_Draw.Children.Clear();
            selectDevice = null;
            selectIndex = 0;
            InitDeviceLocation();
            GenerateCoords();
        }

        /// <summary>
        /// 获取窗口所在屏幕
        /// </summary>
        /// <returns></returns>
        private System.Windows.Forms.Screen GetCurrentScreen()
        {
            // Picks the screen whose bounds contain the window centre, or returns null when the
            // centre lies on none; Left, Top and size are WPF units used directly as screen
            // pixels.
            System.Drawing.Point point = new System.Drawing.Point((int)(Left + this.Width / 2), (int)(Top + this.Height / 2));
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Contains(point))
                    return screen;
            }
            return null;
        }

        /// <summary>
        /// Asks whether to save when the current mode has unsaved changes. Each answer that closes
        /// the window first starts a thread that sends JointModel(0) to all servers, which leaves
        /// the joint mode entered in the constructor. In custom mode, Yes sends each device's
        /// coordinates with flag 1 but, unlike Click_Button_Save, does not update the cached server
        /// info. In grid mode, Yes runs the same checks as IntelligentSave and keeps the window
        /// open when they fail.
        /// </summary>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            if (!CheckBox_Intelligent.IsChecked.Value && isCoordChange)
            {
                Tip_Dialog.Reset();
                Tip_Dialog.Message = string.Format("{0}", Application.Current.FindResource("Joint_Tip_PlanChange"));
                Tip_Dialog.InvoClear();
                Tip_Dialog.Ok = (string)Application.Current.FindResource("Yes");
                Tip_Dialog.OkClick += (object sender1, EventArgs e1) =>
                {
                    new Thread(new ThreadStart(delegate
                    {
                        List<JointInfo> infos = new List<JointInfo>();
                        foreach (var device in devices)
                        {
                            JointInfo item = new JointInfo();
                            // Item fields are truncating casts: x and y to short, and the layer to
                            // byte as Tier - 1, so tier 1 sends 0 and tier 2 sends 1.
                            item.sn = TypeConversion.HexToBytes(device.DC.Mac);
                            item.x = (short)device.DC.RealPosition.x;
                            item.y = (short)device.DC.RealPosition.y;
                            item.z = (byte)(device.DC.Tier - 1);
                            infos.Add(item);
                            TcpServer ser = UdpServer.TcpHashMap[device.DC.Mac];
                            byte[] array = Send.SetCoord(item.x, item.y, item.z, 1);
                            ser.Command_SendAnsy(array);
                        }
                        // A 100 ms pause separates the coordinate commands from the mode reset.
                        Thread.Sleep(100);
                        foreach (var server in servers)
                        {
                            server.Command_SendAnsy(Send.JointModel(0));
                        }

                    })).Start();
                    this.Close();
                    ProcessHelper.toTopWindow(Owner);
                };
                Tip_Dialog.Cancel = (string)Application.Current.FindResource("No");
                // No keeps the units' stored plan and only leaves joint mode.
                Tip_Dialog.CancelClick += (object sender1, EventArgs e1) =>
                {
                    new Thread(new ThreadStart(delegate
                    {
                        foreach (var server in servers)
                        {
                            server.Command_SendAnsy(Send.JointModel(0));
                        }
                    })).Start();
                    this.Close();
                    ProcessHelper.toTopWindow(Owner);
                };
                Tip_Dialog.Show();
            }
            else if (CheckBox_Intelligent.IsChecked.Value && IntelligentPlanChanged())
            {
                Tip_Dialog.Reset();
                Tip_Dialog.Message = string.Format("{0}", Application.Current.FindResource("Joint_Tip_PlanChange"));
                Tip_Dialog.InvoClear();
                Tip_Dialog.Ok = (string)Application.Current.FindResource("Yes");
                Tip_Dialog.OkClick += (object sender1, EventArgs e1) =>
                {
                    // Every row must have a cell; the names of rows without one are listed,
                    // comma-separated, in the toast.
                    bool flag = true;
                    string message = "";
                    foreach (var item in intelligents)
                    {
                        if (item.SelectedId <= 0)
                        {
                            flag = false;
                            if (message == "")
                            {
                                message += item.Name;
                            }
                            else
                            {
                                message += "," + item.Name;
                            }
                        }
                    }
                    if (!flag)
                    {
                        string str = string.Format((string)Application.Current.FindResource("no_re_name"), message);
                        AlterToast(str);
                        return;
                    }
                    // The plan counts as changed when a selected cell name differs from the unit's
                    // current name (spaces removed) or the unit is still in custom mode.
                    flag = false;
                    foreach (var item in intelligents)
                    {
                        int key = item.SelectedId;
                        int row = key / 1000;
                        int column = key % 1000;
                        string name = string.Format("{0}-{1}", row, column);
                        if (!name.Equals(item.Name.Replace(" ", "")))
                        {
                            flag = true;
                            break;
                        }
                        else if (UdpServer.TcpHashMap.ContainsKey(item.Mac))
                        {
                            if (UdpServer.TcpHashMap[item.Mac].Info.joint_model == 1)
                            {
                                flag = true;
                                break;
                            }
                        }
                    }

                    if (!flag)
                    {
                        AlterToast(string.Format("{0}", (string)Application.Current.FindResource("no_plan")));
                        return;
                    }
                    // Cells are spaced 400 units apart on a checkerboard of layers: cell 2-3 gives
                    // x 800, y 400 and level 1, because 2 + 3 is odd.
                    int diam = 400;
                    foreach (var item in intelligents)
                    {
                        int key = item.SelectedId;
                        int row = key / 1000;
                        int column = key % 1000;
                        string name = string.Format("{0}-{1}", row, column);
                        int x = (column - 1) * diam;
                        int y = (row - 1) * diam;
                        int level = ((row + column) % 2 == 0) ? 0 : 1;
                        if (UdpServer.TcpHashMap.ContainsKey(item.Mac))
                        {
                            var ser = UdpServer.TcpHashMap[item.Mac];
                            ser.Info.device_name = name;
                            ser.Info.coordinate_x = x;
                            ser.Info.coordinate_y = y;
                            ser.Info.coordinate_level = level;
                            ser.Info.joint_model = 0;
                        }
                        item.Name = name;
                    }
                    new Thread(new ThreadStart(delegate
                    {
                        foreach (var server in servers)
                        {
                            // On this path each unit gets its coordinates, then after 100 ms its
                            // new name, before the mode reset.
                            byte[] array = Send.SetCoord(server.Info.coordinate_x, server.Info.coordinate_y, server.Info.coordinate_level, 0);
                            server.Command_SendAnsy(array);
                            Thread.Sleep(100);
                            server.Command_SendAnsy(Send.DeviceNameSetting(server.Info.device_name, true));
                        }
                        Thread.Sleep(100);
                        foreach (var server in servers)
                        {
                            server.Command_SendAnsy(Send.JointModel(0));
                        }

                    })).Start();
                    this.Close();
                    ProcessHelper.toTopWindow(Owner);
                };
                Tip_Dialog.Cancel = (string)Application.Current.FindResource("No");
                Tip_Dialog.CancelClick += (object sender1, EventArgs e1) =>
                {
                    new Thread(new ThreadStart(delegate
                    {
                        foreach (var server in servers)
                        {
                            server.Command_SendAnsy(Send.JointModel(0));
                        }
                    })).Start();
                    this.Close();
                    ProcessHelper.toTopWindow(Owner);
                };
                Tip_Dialog.Show();
            }
            else
            {
                // Nothing is unsaved: leave joint mode on every unit and close.
                new Thread(new ThreadStart(delegate
                {
                    foreach (var server in servers)
                    {
                        server.Command_SendAnsy(Send.JointModel(0));
                    }
                })).Start();
                this.Close();
                ProcessHelper.toTopWindow(Owner);
            }

        }

        //判定拼接模式
        private int CheckJointModel(List<TcpServer> servers)
        {
            // Counts servers in custom mode (joint_model 1). All of them gives 1, none gives 0,
            // and a mix gives 2; for servers 1, 1, 0 the count 2 is neither, so 2 is returned. An
            // empty list compares count 0 with Count 0 and returns 1.
            int flag = 0;
            foreach (var server in servers)
            {
                flag += server.Info.joint_model == 1 ? 1 : 0;
            }
            if (flag == servers.Count)
            {
                flag = 1;
            }
            else if (flag == 0)
            {
                flag = 0;
            }
            else
            {
                flag = 2;
            }
            return flag;
        }

        /// <summary>
        /// Returns true only when every device name splits on '-' into exactly two parts that parse
        /// as positive integers, such as "2-3". "2-3-1", "0-1" and "a-1" each make it false. An
        /// empty list returns true.
        /// </summary>
        private bool CheckIntelligent(List<TcpServer> servers)
        {
            foreach (var server in servers)
            {
                string[] device_name = server.Info.device_name.Split('-');
                if (device_name == null || device_name.Length != 2)
                {
                    return false;
                }
                else
                {
                    int x = 0, y = 0;
                    try
                    {
                        x = int.Parse(device_name[0]);
                        y = int.Parse(device_name[1]);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    if (x <= 0 || y <= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Fills intelligents and JointNameList for grid mode. With grid names, each unit keeps its
        /// own cell (x*1000 + y) and the grid spans the largest row and column seen. Otherwise each
        /// unit starts unassigned (-1) and the grid shape comes from Factorization of the unit
        /// count. Plan_Column receives the row count and Plan_Row the column count, the same
        /// pairing Button_Click_Plan reads back.
        /// </summary>
        private void CreateIntelligent(List<TcpServer> servers, bool intelligent)
        {
            intelligents.Clear();
            JointNameList.Clear();
            int row = 0, column = 0;
            int index = 0;
            if (intelligent)
            {
                index = 0;
                foreach (var server in servers)
                {
                    string device_name = server.Info.device_name;
                    string[] names = device_name.Split('-');
                    int x = 0, y = 0;
                    // A parse failure leaves 0, but the constructor passes true only after
                    // CheckIntelligent has accepted every name.
                    try
                    {
                        x = int.Parse(names[0]);
                        y = int.Parse(names[1]);
                    }
                    catch (Exception)
                    {
                    }
                    row = Math.Max(x, row);
                    column = Math.Max(y, column);
                    JointIntelligent item = new JointIntelligent();
                    item.Mac = server.Mac;
                    item.SelectedId = x * 1000 + y;
                    item.Name = device_name;
                    item.JTag = index;
                    intelligents.Add(item);
                    index++;
                }
            }
            else
            {
                // Factorization returns Width as the row count and Height as the column count, so
                // 6 units give 3 rows by 2 columns.
                Size size = Factorization(servers.Count);
                column = (int)size.Height;
                row = (int)size.Width;
                index = 0;
                foreach (var server in servers)
                {
                    string device_name = server.Info.device_name;
                    JointIntelligent item = new JointIntelligent();
                    item.Mac = server.Mac;
                    item.SelectedId = -1;
                    item.Name = device_name;
                    item.JTag = index;
                    intelligents.Add(item);
                    index++;
                }
            }

            // Cell IDs are 1-based: row i+1 and column j+1 give (i+1)*1000 + j+1.
            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < column; j++)
                {
                    JointName item = new JointName();
                    item.ID = (i + 1) * 1000 + j + 1;
                    item.ViewName = string.Format("{0}-{1}", i + 1, j + 1);
                    JointNameList.Add(item);
                }
            }
            Plan_Row.Text = string.Format("{0}", column);
            Plan_Column.Text = string.Format("{0}", row);
            // Binding the list while isClickCombobox is cleared keeps Combobox_Rename_Changed from
            // reacting to the initial selections.
            isClickCombobox = false;
            this.ListView_Device1.ItemsSource = intelligents;
            isClickCombobox = true;
        }

        /// <summary>
        /// 分解因式
        /// </summary>
        /// <param name="num"></param>
        /// <returns>
        /// x:行
        /// y:列
        /// </returns>
        private Size Factorization(int num)
        {
            // Splits num into the factor pair closest to its square root by searching down from
            // floor(sqrt(num)); Height gets that factor and Width num divided by it. For 6, t = 2
            // divides evenly, giving Width 3 and Height 2; for 7 the search falls to 1, giving
            // Width 7 and Height 1. num must be at least 1, because for 0 t is 0 and num % t
            // divides by zero.
            Size size = new Size(1, num);
            int t = (int)Math.Sqrt(num);
            if (num % t == 0)
            {
                size.Height = t;
                size.Width = num / t;
            }
            else
            {
                for (int i = t; i > 0; i--)
                {
                    if (num % i == 0)
                    {
                        size.Height = i;
                        size.Width = num / i;
                        break;
                    }
                }
            }
            return size;
        }

        /// <summary>
        /// Fits all devices onto the canvas and converts between internal units and canvas pixels.
        /// It takes the bounding box of placed devices, reserves a near-square block below it for
        /// unplaced ones, and picks scale and x0/y0 to centre that extent in the canvas, keeping 30
        /// pixels per side. The first call chooses the origin and places unplaced units; later
        /// calls re-base every position on Index_Origin. Afterwards internal positions are relative
        /// to the origin, pixel positions are image top-left corners, and every device counts as
        /// placed.
        /// </summary>
        private void InitDeviceLocation()
        {
            if (devices.Count == 0)
            {
                return;
            }
            int left = 0, top = 0, right = 0, bottom = 0;
            // Starts the box at the first placed circle's edges (centre ± dia/2) and widens it
            // with each placed circle.
            if (indexLoc.Count > 0)
            {
                left = (int)(devices[indexLoc[0]].DC.RealPosition.x - devices[indexLoc[0]].DC.RealPosition.dia / 2);
                right = (int)(devices[indexLoc[0]].DC.RealPosition.x + devices[indexLoc[0]].DC.RealPosition.dia / 2);
                top = (int)(devices[indexLoc[0]].DC.RealPosition.y - devices[indexLoc[0]].DC.RealPosition.dia / 2);
                bottom = (int)(devices[indexLoc[0]].DC.RealPosition.y + devices[indexLoc[0]].DC.RealPosition.dia / 2);

                foreach (var x in indexLoc)
                {
                    Device device = devices[x];
                    if (device.DC.RealPosition.x - device.DC.RealPosition.dia / 2 < left)
                    {
                        left = (int)(device.DC.RealPosition.x - device.DC.RealPosition.dia / 2);
                    }
                    else if (device.DC.RealPosition.x + device.DC.RealPosition.dia / 2 > right)
                    {
                        right = (int)(device.DC.RealPosition.x + device.DC.RealPosition.dia / 2);
                    }
                    if (device.DC.RealPosition.y - device.DC.RealPosition.dia / 2 < top)
                    {
                        top = (int)(device.DC.RealPosition.y - device.DC.RealPosition.dia / 2);
                    }
                    else if (device.DC.RealPosition.y + device.DC.RealPosition.dia / 2 > bottom)
                    {
                        bottom = (int)(device.DC.RealPosition.y + device.DC.RealPosition.dia / 2);
                    }
                }
            }

            int oldWidth = right - left;
            int oldHeight = bottom - top;

            // Unplaced units go in rows of ceil(sqrt(n)) circles, sized by the first one's
            // diameter: 5 units with dia 556 give 3 per row, a block 1668 wide and two rows (1112)
            // high.
            int row = (int)Math.Ceiling(Math.Sqrt(indexNotLoc.Count));
            int aW = 0;
            int aH = 0;
            if (row != 0)
            {
                aW = (int)(row * devices[indexNotLoc[0]].DC.RealPosition.dia);
                aH = (int)(Math.Ceiling((double)indexNotLoc.Count / row) * devices[indexNotLoc[0]].DC.RealPosition.dia);
            }

            dWidth = oldWidth + aW;
            dHeight = oldHeight + aH;

            // The smaller fit ratio is used so that both directions fit. For a 700x700 canvas and
            // a 1668x1112 extent, 640/1668 ≈ 0.384 is below 640/1112 ≈ 0.576, so x0 becomes 30 and
            // y0 about 137.
            if ((sWidth - 60) / (double)dWidth < (sHeight - 60) / (double)dHeight)
            {
                scale = (sWidth - 60) / (double)dWidth;
            }
            else
            {
                scale = (sHeight - 60) / (double)dHeight;
            }
            x0 = (float)((sWidth - (dWidth * scale)) / 2f);
            y0 = (float)((sHeight - (dHeight * scale)) / 2f);
            if (!isOrigin)
            {
                CirclePosition oPostion = new CirclePosition(0, 0, 0);
                if (indexLoc.Count > 0)
                {
                    // The origin is the placed device whose centre lies closest to the box's
                    // top-left corner, measured with Distance. oPostion keeps that centre as an
                    // offset from the corner, and Index_Origin changes only when a device beats
                    // the starting distance.
                    double minDis = Distance(devices[0].DC.RealPosition.x - left, devices[0].DC.RealPosition.y - top, devices[indexLoc[0]].DC.RealPosition);
                    oPostion = new CirclePosition(devices[0].DC.RealPosition.x - left, devices[0].DC.RealPosition.y - top, devices[0].DC.RealPosition.dia);
                    foreach (var x in indexLoc)
                    {
                        Device device = devices[x];
                        double dis = Distance(left, top, device.DC.RealPosition);
                        if (dis < minDis)
                        {
                            oPostion = new CirclePosition(device.DC.RealPosition.x - left, device.DC.RealPosition.y - top, device.DC.RealPosition.dia);
                            minDis = dis;
                            Index_Origin = x;
                        }
                    }
                    foreach (var x in indexLoc)
                    {
                        Device device = devices[x];
                        // Subtracting the box corner and the origin offset makes the origin's
                        // internal position (0,0). The pixel position adds the offset back, moves
                        // from centre to top-left by dia/2, scales, and shifts by x0/y0.
                        device.DC.RealPosition.x = device.DC.RealPosition.x - left - oPostion.x;
                        device.DC.RealPosition.y = device.DC.RealPosition.y - top - oPostion.y;
                        device.DC.RelativePosition.x = (float)(x0 + ((device.DC.RealPosition.x - device.DC.RealPosition.dia * 0.5 + oPostion.x) * scale));
                        device.DC.RelativePosition.y = (float)(y0 + ((device.DC.RealPosition.y - device.DC.RealPosition.dia * 0.5 + oPostion.y) * scale));
                        device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);
                    }
                }
                else if (indexNotLoc.Count > 0)
                {
                    Device device = devices[0];
                    // With no placed devices, left and top are 0, so the origin offset is half a
                    // diameter and the first laid-out unit lands at (0,0).
                    oPostion = new CirclePosition((device.DC.RealPosition.dia - left) / 2, (device.DC.RealPosition.dia - top) / 2, device.DC.RealPosition.dia);
                }
                isOrigin = true;
                {
                    int index = 0;
                    foreach (var x in indexNotLoc)
                    {
                        Device device = devices[x];
                        // devicey holds the horizontal centre and devicex the vertical one: unit k
                        // of a row sits at left + dia*(k + 0.5), on a row half a diameter below
                        // the current bottom. With no placed devices, dia 556 and 3 per row, the
                        // second unit gets internal (556, 0) and the fourth starts a new row at
                        // (0, 556).
                        float devicey = (float)(left + device.DC.RealPosition.dia * (index + 0.5));
                        float devicex = (float)(top + oldHeight + device.DC.RealPosition.dia * (0.5));
                        device.DC.RealPosition.x = devicey - oPostion.x;
                        device.DC.RealPosition.y = devicex - oPostion.y;
                        device.DC.RelativePosition.x = (float)((devicey - left - device.DC.RealPosition.dia * 0.5) * scale) + x0;
                        device.DC.RelativePosition.y = (float)((devicex - top - device.DC.RealPosition.dia * 0.5) * scale) + y0;
                        device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);
                        index++;
                        // After each full row the column count restarts and the bottom moves down
                        // one diameter.
                        if (index == row)
                        {
                            index = 0;
                            oldHeight += (int)device.DC.RealPosition.dia;
                        }
                    }
                }
            }
            else
            {
                // Later calls keep the chosen origin and subtract its offset from the new box
                // corner from every device, since all devices are in indexLoc by now.
                CirclePosition oPostion = new CirclePosition(devices[Index_Origin].DC.RealPosition.x - left, devices[Index_Origin].DC.RealPosition.y - top,
                    devices[Index_Origin].DC.RealPosition.dia);
                foreach (var x in indexLoc)
                {
                    Device device = devices[x];
                    device.DC.RealPosition.x = device.DC.RealPosition.x - left - oPostion.x;
                    device.DC.RealPosition.y = device.DC.RealPosition.y - top - oPostion.y;
                    device.DC.RelativePosition.x = (float)(x0 + ((device.DC.RealPosition.x - device.DC.RealPosition.dia * 0.5 + oPostion.x) * scale));
                    device.DC.RelativePosition.y = (float)(y0 + ((device.DC.RealPosition.y - device.DC.RealPosition.dia * 0.5 + oPostion.y) * scale));
                    device.DC.RelativePosition.dia = (float)(device.DC.RealPosition.dia * scale);
                }
            }
            // Every device is marked placed, so the next call skips the unplaced-row layout.
            indexLoc.Clear();
            indexNotLoc.Clear();
            for (int i = 0; i < devices.Count; i++)
            {
                indexLoc.Add(i);
            }
        }

        /// <summary>
        /// 求两点间距离
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="c1"></param>
        /// <returns></returns>
        public double Distance(double x, double y, CirclePosition c1)
        {
            // Euclidean distance from (x, y) to the circle's centre; the diameter plays no part.
            return Math.Sqrt((c1.x - x) * (c1.x - x) + (c1.y - y) * (c1.y - y));
        }

        /// <summary>
        /// 生成设备
        /// </summary>
        private void GenerateCoords()
        {
            // Adds one dotted-circle image per device to Grid_Draw at its pixel position and size,
            // named "Device_N" after its index; callers clear Grid_Draw first. The origin circle
            // is orange, and a previously selected index is drawn red. selectDevice is rebound to
            // the new image, so later handlers act on what is on screen. Each image gets
            // SelectDevice for presses and Mouse_Up for releases.
            int index = -1;
            if (selectDevice != null)
            {
                index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            }
            int dindex = 0;
            foreach (var device in devices)
            {
                Image image = new Image()
                {
                    Name = string.Format("Device_{0}", dindex),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(device.DC.RelativePosition.x, device.DC.RelativePosition.y, 0, 0),
                    Width = device.DC.RelativePosition.dia,
                    Height = device.DC.RelativePosition.dia,
                    Source = dindex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)device.DC.RelativePosition.dia) : DrawTool.DrawDottedCircle((int)device.DC.RelativePosition.dia)
                };
                if (index > -1 && index == dindex)
                {
                    image.Source = DrawTool.DrawDottedCircleRed((int)device.DC.RelativePosition.dia);
                    selectDevice = image;
                }

                image.MouseLeftButtonDown += new MouseButtonEventHandler(SelectDevice);
                image.MouseUp += Mouse_Up;
                Grid_Draw.Children.Add(image);
                dindex++;
            }
        }

        /// <summary>
        /// A press anywhere on Grid_Draw, including over a device image, starts a drag from this
        /// point.
        /// </summary>
        private void Mouse_Down(object sender, MouseButtonEventArgs args)
        {
            isMouseDown = true;
            lastPoint = args.GetPosition(Grid_Draw);
        }

        /// <summary>
        /// Attached to each device image by GenerateCoords; it ends the drag begun by Mouse_Down.
        /// </summary>
        private void Mouse_Up(object sender, MouseButtonEventArgs args)
        {
            isMouseDown = false;
        }

        /// <summary>
        /// While a drag is on, moves the selected image by the pointer's movement since the last
        /// event and converts the new margin to internal coordinates through RecalculateCoords.
        /// </summary>
        private void Mouse_Move(object sender, MouseEventArgs args)
        {
            if (selectDevice == null)
            {
                return;
            }
            if (isMouseDown)
            {
                Point curPoint = args.GetPosition(Grid_Draw);
                double left = selectDevice.Margin.Left + curPoint.X - lastPoint.X;
                double top = selectDevice.Margin.Top + curPoint.Y - lastPoint.Y;
                selectDevice.Margin = new Thickness(left, top, 0, 0);
                lastPoint = curPoint;
                RecalculateCoords(selectDevice.Name, left, top);
            }
        }

        /// <summary>
        /// Makes the pressed image the selection: the previous unit gets SelectDevice(0) and its
        /// normal colour back, and the new image turns red. X/Y are filled with isUpdateCoord
        /// cleared, so TextChanged_X/Y skip them. The tier radio follows the device; since the tier
        /// already matches, the radio handlers leave isCoordChange alone. The unit then gets
        /// SelectDevice(1), and its 0..720 angle is mapped into the slider range by subtracting 720
        /// above 360, so 700 shows as -20.
        /// </summary>
        private void SelectDevice(object sender, MouseButtonEventArgs args)
        {
            if (selectDevice != null)
            {
                string mac = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                }
                selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
            }

            selectDevice = sender as Image;
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            // Removing and re-adding the image makes it the last child, so it is drawn over
            // overlapping circles.
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            isUpdateCoord = false;
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            selectIndex = index;
            Label_X.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x * showScale));
            Label_Y.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y * showScale));
            isUpdateCoord = true;
            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
            string mac2 = devices[selectIndex].DC.Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac2))
            {
                TcpServer ser = UdpServer.TcpHashMap[mac2];
                ser.Command_SendAnsy(Send.SelectDevice(1));
                int angle2 = ser.Info.angle > 360 ? ser.Info.angle - 720 : ser.Info.angle;
                // When the value changes, setting the slider raises Slider_ValueChanged, which
                // after 100 ms sends this same angle back through ChangeAngle.
                Slider_Angle.Value = angle2;
            }
            // When the index changes, this raises ListView_Device_SelectionChanged, which finds
            // selectIndex already equal and only repeats the highlight and the select command.
            ListView_Device.SelectedIndex = index;
            ListView_Device.ScrollIntoView(ListView_Device.SelectedItem);
        }

        /// <summary>
        /// Turns a new image margin into internal coordinates relative to the origin: internal =
        /// (pixel - origin pixel) / scale. With scale 0.5 and the origin at pixel x 100, an image
        /// at 378 gets x 556. Margins are top-left corners, which differ from centres by the same
        /// amount for circles of equal diameter. Moving the origin image changes every device's
        /// internal position while the others stay put on screen; moving any other image changes
        /// only its own.
        /// </summary>
        private void RecalculateCoords(string name, double x, double y)
        {
            isCoordChange = true;
            isUpdateCoord = false;
            int index = int.Parse(name.Replace("Device_", ""));
            if (index == Index_Origin)
            {
                Device originDevice = devices[index];
                originDevice.DC.RelativePosition.x = x;
                originDevice.DC.RelativePosition.y = y;
                foreach (var d in devices)
                {
                    d.DC.RealPosition.x = (d.DC.RelativePosition.x - originDevice.DC.RelativePosition.x) / scale;
                    d.DC.RealPosition.y = (d.DC.RelativePosition.y - originDevice.DC.RelativePosition.y) / scale;
                }
            }
            else
            {
                Device device = devices[index];
                device.DC.RelativePosition.x = x;
                device.DC.RelativePosition.y = y;

                Device originDevice = devices[Index_Origin];
                device.DC.RealPosition.x = (device.DC.RelativePosition.x - originDevice.DC.RelativePosition.x) / scale;
                device.DC.RealPosition.y = (device.DC.RelativePosition.y - originDevice.DC.RelativePosition.y) / scale;
            }
            // The boxes show the rounded internal value times showScale and are written with
            // isUpdateCoord cleared.
            Label_X.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x * showScale));
            Label_Y.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y * showScale));
            isUpdateCoord = true;
        }

        /// <summary>
        /// Makes the selected device the origin; a selection must exist, because its image name
        /// gives the index. InitDeviceLocation, now past its first call, re-bases every internal
        /// position on the new origin and refits the canvas. GenerateCoords has already rebound
        /// selectDevice to the new red image, and the boxes then show 0,0 for it.
        /// </summary>
        private void Button_Click_Origin(object sender, RoutedEventArgs e)
        {
            Index_Origin = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Grid_Draw.Children.Clear();
            this.InitDeviceLocation();
            this.GenerateCoords();

            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            isUpdateCoord = false;
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Label_X.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x * showScale));
            Label_Y.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y * showScale));
            isUpdateCoord = true;
        }

        /// <summary>
        /// Refits the current layout to the canvas. InitDeviceLocation recomputes the bounding box,
        /// scale and offsets from the internal positions and keeps the origin, and the selection
        /// keeps its red image through GenerateCoords.
        /// </summary>
        private void Button_Click_Adaptive(object sender, RoutedEventArgs e)
        {
            Grid_Draw.Children.Clear();
            this.InitDeviceLocation();
            this.GenerateCoords();
        }

        /// <summary>
        /// Moves the selected image by one shown unit left or up: 1 / showScale internal units, or
        /// scale / showScale pixels, so showScale 1 and scale 0.5 give half a pixel. Any sender not
        /// named "Sub_X" moves along Y. The box is decremented directly, and RecalculateCoords then
        /// rewrites both boxes from the rounded new position.
        /// </summary>
        private void TextButton_ClickEvent_Sub(object sender, MouseButtonEventArgs e)
        {
            if (selectDevice == null)
            {
                return;
            }
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Device device = devices[index];
            isUpdateCoord = false;
            TextButton textButton = sender as TextButton;
            Thickness margin = selectDevice.Margin;
            if (textButton.Name == "Sub_X")
            {
                margin.Left -= (1.0 / showScale * scale);
                selectDevice.Margin = margin;
                Label_X.Text = string.Format("{0}", (int.Parse(Label_X.Text.ToString()) - 1));
            }
            else
            {
                margin.Top -= (1.0 / showScale * scale);
                selectDevice.Margin = margin;
                Label_Y.Text = string.Format("{0}", (int.Parse(Label_Y.Text.ToString()) - 1));
            }

            isUpdateCoord = true;
            RecalculateCoords(selectDevice.Name, margin.Left, margin.Top);
        }

        /// <summary>
        /// Mirror of TextButton_ClickEvent_Sub that moves right or down; any sender not named
        /// "Add_X" moves along Y.
        /// </summary>
        private void TextButton_ClickEvent_Add(object sender, MouseButtonEventArgs e)
        {
            if (selectDevice == null)
            {
                return;
            }
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Device device = devices[index];
            isUpdateCoord = false;
            TextButton textButton = sender as TextButton;
            Thickness margin = selectDevice.Margin;
            if (textButton.Name == "Add_X")
            {
                margin.Left += (1.0 / showScale * scale);
                selectDevice.Margin = margin;
                Label_X.Text = string.Format("{0}", (int.Parse(Label_X.Text.ToString()) + 1));
            }
            else
            {
                margin.Top += (1.0 / showScale * scale);
                selectDevice.Margin = margin;
                Label_Y.Text = string.Format("{0}", (int.Parse(Label_Y.Text.ToString()) + 1));
            }
            isUpdateCoord = true;
            RecalculateCoords(selectDevice.Name, margin.Left, margin.Top);
        }

        /// <summary>
        /// Sets the selected device to tier 1 and marks the plan changed only if its tier really
        /// was 2, so checks made while selecting do not count as edits.
        /// </summary>
        private void Radio_Tier_1_Checked(object sender, RoutedEventArgs e)
        {
            if (selectDevice != null)
            {
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                Device dev = devices[index];
                if (dev.DC.Tier == 2)
                {
                    isCoordChange = true;
                }
                dev.DC.Tier = 1;
            }
        }

        /// <summary>
        /// Same as Radio_Tier_1_Checked for tier 2; only a real change from tier 1 marks the plan
        /// changed.
        /// </summary>
        private void Radio_Tier_2_Checked(object sender, RoutedEventArgs e)
        {
            if (selectDevice != null)
            {
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                Device dev = devices[index];
                if (dev.DC.Tier == 1)
                {
                    isCoordChange = true;
                }
                dev.DC.Tier = 2;
            }
        }

        /// <summary>
        /// Grid-mode selection. When a different row is picked, the previous unit gets
        /// SelectDevice(0). The new unit gets SelectDevice(1) after a 100 ms pause on the UI
        /// thread, and its angle is loaded into Slider_Angle1 with the same 720 mapping. A cleared
        /// selection (index -1) is ignored.
        /// </summary>
        private void ListView_Device1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ListView_Device1.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            if (ISelectIndex != index)
            {
                var mac = intelligents[ISelectIndex].Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                }
            }
            ISelectIndex = index;
            string mac2 = intelligents[ISelectIndex].Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac2))
            {
                Thread.Sleep(100);
                TcpServer ser = UdpServer.TcpHashMap[mac2];
                ser.Command_SendAnsy(Send.SelectDevice(1));
                int angle2 = ser.Info.angle > 360 ? ser.Info.angle - 720 : ser.Info.angle;
                Console.WriteLine(string.Format("angle:{0}", angle2));
                Slider_Angle1.Value = angle2;
            }
        }

        /// <summary>
        /// Custom-mode selection from the device list; it does the same as SelectDevice for the
        /// image named after the row, and it needs the canvas images to exist, because
        /// GetChildObject looks them up by name.
        /// </summary>
        private void ListView_Device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ListView_Device.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            if (selectDevice != null)
            {
                if (selectIndex != index)
                {
                    var mac = devices[selectIndex].DC.Mac;
                    if (UdpServer.TcpHashMap.ContainsKey(mac))
                    {
                        UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                    }
                    selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
                }
            }
            selectIndex = index;
            selectDevice = ControlUtils.GetChildObject<Image>(this.Grid_Draw, string.Format("Device_{0}", index));
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            isUpdateCoord = false;
            Label_X.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x * showScale));
            Label_Y.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y * showScale));
            isUpdateCoord = true;
            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
            string mac2 = devices[selectIndex].DC.Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac2))
            {
                Thread.Sleep(100);
                TcpServer ser = UdpServer.TcpHashMap[mac2];
                ser.Command_SendAnsy(Send.SelectDevice(1));
                int angle2 = ser.Info.angle > 360 ? ser.Info.angle - 720 : ser.Info.angle;
                Slider_Angle.Value = angle2;
            }
        }

        /// <summary>
        /// Selects grid-mode row index on both the list and the unit; the unit at the current
        /// ISelectIndex is deselected first, even when it is the same one. Setting SelectedIndex
        /// also raises ListView_Device1_SelectionChanged, which sees ISelectIndex already updated.
        /// Unlike the list handler, this writes Label_Angle1 directly, halving the slider value
        /// into degrees.
        /// </summary>
        private void IntelligentDeviceSelected(int index)
        {
            string mac = intelligents[ISelectIndex].Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac))
            {
                UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
            }
            ISelectIndex = index;
            ListView_Device1.SelectedIndex = ISelectIndex;
            ListView_Device1.ScrollIntoView(ListView_Device1.SelectedItem);
            string mac2 = intelligents[ISelectIndex].Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac2))
            {
                Thread.Sleep(100);
                TcpServer ser = UdpServer.TcpHashMap[mac2];
                ser.Command_SendAnsy(Send.SelectDevice(1));
                int angle2 = ser.Info.angle > 360 ? ser.Info.angle - 720 : ser.Info.angle;
                Slider_Angle1.Value = angle2;
                Label_Angle1.Content = string.Format("{0:F1}", angle2 * 0.5) + "°";
            }
        }

        /// <summary>
        /// Custom-mode counterpart of IntelligentDeviceSelected; the image named "Device_index"
        /// must already be on Grid_Draw.
        /// </summary>
        private void CustomDeviceSelected(int index)
        {
            if (selectDevice != null)
            {
                var mac = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                }
                selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
            }
            selectIndex = index;
            selectDevice = ControlUtils.GetChildObject<Image>(this.Grid_Draw, string.Format("Device_{0}", index));
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            isUpdateCoord = false;
            Label_X.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.x * showScale));
            Label_Y.Text = string.Format("{0}", (int)Math.Round(devices[index].DC.RealPosition.y * showScale));
            isUpdateCoord = true;
            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
            var mac2 = devices[selectIndex].DC.Mac;
            if (UdpServer.TcpHashMap.ContainsKey(mac2))
            {
                Thread.Sleep(100);
                TcpServer ser = UdpServer.TcpHashMap[mac2];
                ser.Command_SendAnsy(Send.SelectDevice(1));
                int angle2 = ser.Info.angle > 360 ? ser.Info.angle - 720 : ser.Info.angle;
                Slider_Angle.Value = angle2;
            }
            ListView_Device.SelectedIndex = index;
            ListView_Device.ScrollIntoView(ListView_Device.SelectedItem);
        }

        /// <summary>
        /// Turns a typed X back into a margin: pixels = x * scale / showScale past the origin's
        /// pixel x, and RecalculateCoords then stores it. The handler does nothing while the code
        /// itself writes the box, and text that does not parse, such as "-" during entry, is
        /// ignored.
        /// </summary>
        private void TextChanged_X(object sender, TextChangedEventArgs e)
        {
            if (selectDevice == null || !isUpdateCoord)
            {
                return;
            }
            TextBox textBox = sender as TextBox;
            try
            {
                int x = int.Parse(textBox.Text);
                Console.WriteLine(string.Format("X:{0}", (x * scale / showScale)));
                Device origin = devices[Index_Origin];
                Thickness margin = selectDevice.Margin;
                margin.Left = (x * scale / showScale) + origin.DC.RelativePosition.x;
                selectDevice.Margin = margin;
                RecalculateCoords(selectDevice.Name, margin.Left, margin.Top);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as TextChanged_X for Y; when it skips, it also sets isUpdateCoord back to true.
        /// </summary>
        private void TextChanged_Y(object sender, TextChangedEventArgs e)
        {
            if (selectDevice == null || !isUpdateCoord)
            {
                isUpdateCoord = true;
                return;
            }
            TextBox textBox = sender as TextBox;
            try
            {
                int y = int.Parse(textBox.Text);
                Device origin = devices[Index_Origin];
                Thickness margin = selectDevice.Margin;
                margin.Top = (y * scale / showScale) + origin.DC.RelativePosition.y;
                selectDevice.Margin = margin;
                RecalculateCoords(selectDevice.Name, margin.Left, margin.Top);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves the current mode. In custom mode with edits, a background thread sends every
        /// device's coordinates and layer with flag 1 and copies them into the cached server info
        /// with joint_model 1. After 100 ms it sends JointModel(0) to all servers. The success
        /// toast appears without waiting for that thread. Grid mode goes to IntelligentSave, and
        /// custom mode without edits reports that there is no plan.
        /// </summary>
        private void Click_Button_Save(object sender, RoutedEventArgs e)
        {
            if (!CheckBox_Intelligent.IsChecked.Value && isCoordChange)
            {
                isCoordChange = false;
                new Thread(new ThreadStart(delegate
                {
                    List<JointInfo> infos = new List<JointInfo>();
                    foreach (var device in devices)
                    {
                        JointInfo item = new JointInfo();
                        item.sn = TypeConversion.HexToBytes(device.DC.Mac);
                        item.x = (short)device.DC.RealPosition.x;
                        item.y = (short)device.DC.RealPosition.y;
                        item.z = (byte)(device.DC.Tier - 1);
                        infos.Add(item);
                        // The cached server info is updated too, so later comparisons see these
                        // units in custom mode.
                        TcpServer ser = UdpServer.TcpHashMap[device.DC.Mac];
                        ser.Info.coordinate_x = item.x;
                        ser.Info.coordinate_y = item.y;
                        ser.Info.coordinate_level = item.z;
                        ser.Info.joint_model = 1;
                        byte[] array = Send.SetCoord(item.x, item.y, item.z, 1);
                        ser.Command_SendAnsy(array);
                    }
                    Thread.Sleep(100);
                    foreach (var server in servers)
                    {
                        server.Command_SendAnsy(Send.JointModel(0));
                    }

                })).Start();
                AlterToast(string.Format("{0}", (string)Application.Current.FindResource("save_success")));
            }
            else if (CheckBox_Intelligent.IsChecked.Value)
            {
                IntelligentSave();
            }
            else
            {
                AlterToast(string.Format("{0}", (string)Application.Current.FindResource("no_plan")));
            }
        }

        /// <summary>
        /// Writes the grid plan. Every row must have a cell, and at least one unit must change its
        /// name or leave custom mode; otherwise a toast explains and nothing is sent. Each cell
        /// becomes the name "row-column", coordinates (column-1)*400 and (row-1)*400, and a
        /// checkerboard level, all stored in the cached info with joint_model 0. A thread sends all
        /// names, then after 100 ms all coordinates with flag 0. The canvas is then rebuilt from
        /// the updated info in the constructor's steps.
        /// </summary>
        private void IntelligentSave()
        {
            bool flag = true;
            string message = "";
            foreach (var item in intelligents)
            {
                if (item.SelectedId <= 0)
                {
                    flag = false;
                    if (message == "")
                    {
                        message += item.Name;
                    }
                    else
                    {
                        message += "," + item.Name;
                    }
                }
            }
            if (!flag)
            {
                string str = string.Format((string)Application.Current.FindResource("no_re_name"), message);
                AlterToast(str);
                return;
            }
            flag = false;
            foreach (var item in intelligents)
            {
                int key = item.SelectedId;
                // Cell IDs decode as row = ID / 1000 and column = ID % 1000, so 2003 gives 2-3.
                int row = key / 1000;
                int column = key % 1000;
                string name = string.Format("{0}-{1}", row, column);
                if (!name.Equals(item.Name.Replace(" ", "")))
                {
                    flag = true;
                    break;
                }
                else if (UdpServer.TcpHashMap.ContainsKey(item.Mac))
                {
                    if (UdpServer.TcpHashMap[item.Mac].Info.joint_model == 1)
                    {
                        flag = true;
                        break;
                    }
                }
            }

            if (!flag)
            {
                AlterToast(string.Format("{0}", (string)Application.Current.FindResource("no_plan")));
                return;
            }
            int diam = 400;
            foreach (var item in intelligents)
            {
                int key = item.SelectedId;
                int row = key / 1000;
                int column = key % 1000;
                string name = string.Format("{0}-{1}", row, column);
                int x = (column - 1) * diam;
                int y = (row - 1) * diam;
                int level = ((row + column) % 2 == 0) ? 0 : 1;
                if (UdpServer.TcpHashMap.ContainsKey(item.Mac))
                {
                    var ser = UdpServer.TcpHashMap[item.Mac];
                    ser.Info.device_name = name;
                    ser.Info.coordinate_x = x;
                    ser.Info.coordinate_y = y;
                    ser.Info.coordinate_level = level;
                    ser.Info.joint_model = 0;
                }
                item.Name = name;
            }
            new Thread(new ThreadStart(delegate
            {
                foreach (var server in servers)
                {
                    server.Command_SendAnsy(Send.DeviceNameSetting(server.Info.device_name, true));
                }
                Thread.Sleep(100);
                foreach (var server in servers)
                {
                    byte[] array = Send.SetCoord(server.Info.coordinate_x, server.Info.coordinate_y, server.Info.coordinate_level, 0);
                    server.Command_SendAnsy(array);
                }
            })).Start();
            AlterToast(string.Format("{0}", (string)Application.Current.FindResource("save_success")));

            int index = 0;
            // devices is rebuilt from the updated cached info, so the canvas shows the grid
            // coordinates just assigned.
            devices.Clear();
            foreach (var server in servers)
            {
                if (index == 0)
                {
                    showScale = server.Info.diam / 556d;
                }
                else
                {
                    if (server.Info.sync_flag == 1) showScale = server.Info.diam / 556d;
                }
                Device device = new Device();
                device.Name = server.Info.device_name;
                CirclePosition realPosition = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                CirclePosition relativePosition = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                int tier = server.Info.coordinate_level == 1 ? 2 : 1;
                device.DC = new DeviceCircle(server.Mac ?? "", realPosition, relativePosition, tier);
                devices.Add(device);
                if (server.Info.isset) indexLoc.Add(index);
                else indexNotLoc.Add(index);
                index++;
            }
            selectDevice = null;
            selectIndex = 0;
            InitDeviceLocation();
            InitDeviceLocation();
            Grid_Draw.Children.Clear();
            this.GenerateCoords();
            this.ListView_Device.ItemsSource = devices;
        }

        /// <summary>
        /// Returns true when any assigned row would rename its unit, or its unit is still in custom
        /// mode. Unassigned rows (SelectedId ≤ 0) are skipped, so a plan with no assigned rows
        /// reads as unchanged.
        /// </summary>
        private bool IntelligentPlanChanged()
        {
            bool flag = false;
            foreach (var item in intelligents)
            {
                if (item.SelectedId > 0)
                {
                    int key = item.SelectedId;
                    int row = key / 1000;
                    int column = key % 1000;
                    string name = string.Format("{0}-{1}", row, column);
                    if (!name.Equals(item.Name.Replace(" ", "")))
                    {
                        flag = true;
                        break;
                    }
                    else if (UdpServer.TcpHashMap.ContainsKey(item.Mac))
                    {
                        if (UdpServer.TcpHashMap[item.Mac].Info.joint_model == 1)
                        {
                            flag = true;
                            break;
                        }
                    }
                }
            }
            if (!flag)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Switches panels according to the grid radio button; the unit selected in the mode being
        /// left gets SelectDevice(0), and the first device of the new mode is selected.
        /// </summary>
        private void Intelligent_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (CheckBox_Intelligent.IsChecked.Value)
            {
                Grid_Custom.Visibility = System.Windows.Visibility.Hidden;
                Grid_Intelligent.Visibility = System.Windows.Visibility.Visible;
                Grid_Splicing.Visibility = System.Windows.Visibility.Visible;
                Grid_Custom_Tip.Visibility = System.Windows.Visibility.Hidden;
                if (selectDevice != null)
                {
                    var mac = devices[selectIndex].DC.Mac;
                    if (UdpServer.TcpHashMap.ContainsKey(mac))
                    {
                        UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                    }
                    selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
                }
                IntelligentDeviceSelected(0);
            }
            else
            {
                Grid_Custom.Visibility = System.Windows.Visibility.Visible;
                Grid_Intelligent.Visibility = System.Windows.Visibility.Hidden;
                Grid_Splicing.Visibility = System.Windows.Visibility.Hidden;
                Grid_Custom_Tip.Visibility = System.Windows.Visibility.Visible;
                var mac = intelligents[ISelectIndex].Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_SendAnsy(Send.SelectDevice(0));
                }
                CustomDeviceSelected(0);
            }
        }

        /// <summary>
        /// Rebuilds the offered cells from the plan boxes: Plan_Column holds the row count and
        /// Plan_Row the column count, so 2 and 3 offer 1-1 through 2-3. Setting ItemsSource to null
        /// and back regenerates the rows, whose Loaded handler reattaches JointNameList.
        /// isClickCombobox is cleared meanwhile, so selection changes caused by the rebinding are
        /// not de-duplicated.
        /// </summary>
        private void Button_Click_Plan(object sender, RoutedEventArgs e)
        {
            isClickCombobox = false;
            // An empty box, which the clamp handler allows while retyping, counts as 0.
            int.TryParse(Plan_Column.Text, out int row);
            int.TryParse(Plan_Row.Text, out int column);
            JointNameList.Clear();
            this.ListView_Device1.ItemsSource = null;
            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < column; j++)
                {
                    JointName item = new JointName();
                    item.ID = (i + 1) * 1000 + j + 1;
                    item.ViewName = string.Format("{0}-{1}", i + 1, j + 1);
                    JointNameList.Add(item);
                }
            }
            this.ListView_Device1.ItemsSource = intelligents;
            isClickCombobox = true;
        }

        /// <summary>
        /// Shared by both sliders; it picks the target by mode, not by sender. Slider units are
        /// half degrees, so -360..360 shows as -180.0°..180.0°. Each change restarts a 100 ms
        /// timer, so only the last value of a quick series reaches the unit in ChangeAngle. In
        /// custom mode nothing happens until a device is selected, and a unit missing from
        /// TcpHashMap gets neither a label update nor a command.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!CheckBox_Intelligent.IsChecked.Value && selectDevice != null)
            {
                string mac = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    Label_Angle.Content = string.Format("{0:F1}", e.NewValue * 0.5) + "°";
                    if (AngleTimer == null)
                    {
                        AngleTimer = new DispatcherTimer();
                        AngleTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                        AngleTimer.Tick += new EventHandler(ChangeAngle);
                    }
                    else
                    {
                        AngleTimer.Stop();
                    }
                    Angle_V = e.NewValue;
                    AngleTimer.Start();
                }
            }
            else if (CheckBox_Intelligent.IsChecked.Value)
            {
                string mac = intelligents[ISelectIndex].Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    Label_Angle1.Content = string.Format("{0:F1}", e.NewValue * 0.5) + "°";
                    if (AngleTimer == null)
                    {
                        AngleTimer = new DispatcherTimer();
                        AngleTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                        AngleTimer.Tick += new EventHandler(ChangeAngle);
                    }
                    else
                    {
                        AngleTimer.Stop();
                    }
                    Angle_V = e.NewValue;
                    AngleTimer.Start();
                }
            }
        }

        /// <summary>
        /// One-shot debounce timer, created on first use and stopped again in ChangeAngle.
        /// </summary>
        private DispatcherTimer AngleTimer;
        /// <summary>
        /// Last slider value waiting to be sent.
        /// </summary>
        private double Angle_V = 0;
        /// <summary>
        /// Sends the pending angle to the selected unit of the current mode, raising negative
        /// slider values by 720: -20 becomes 700, the inverse of the mapping used when a unit is
        /// selected.
        /// </summary>
        private void ChangeAngle(object sender, EventArgs e)
        {
            AngleTimer.Stop();
            int value = Angle_V < 0 ? ((int)Angle_V + 720) : (int)Angle_V;
            if (!CheckBox_Intelligent.IsChecked.Value && selectDevice != null)
            {
                string mac = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_Send(Send.AngleControl(value));
                }
            }
            else
            {
                string mac = intelligents[ISelectIndex].Mac;
                if (UdpServer.TcpHashMap.ContainsKey(mac))
                {
                    UdpServer.TcpHashMap[mac].Command_Send(Send.AngleControl(value));
                }
            }
        }

        /// <summary>
        /// Clamps the plan boxes to 1..100, and a box may reach only 99 while the other holds 100.
        /// Empty text in either box skips the check. Writing the clamped text raises this handler
        /// again, and the new value then passes.
        /// </summary>
        private void TextBox_Changed(object sender, TextChangedEventArgs e)
        {
            NumbiricTextBox numbiricTextBox = sender as NumbiricTextBox;
            if (Plan_Column == null || Plan_Row == null || Plan_Column.Text == "" || Plan_Row.Text == "")
            {
                return;
            }
            int value = int.Parse(numbiricTextBox.Text);
            int max = 100;
            int min = 1;
            if (numbiricTextBox == Plan_Row)
            {
                max = int.Parse(Plan_Column.Text) == 100 ? 99 : 100;
            }
            else if (numbiricTextBox == Plan_Column)
            {
                max = int.Parse(Plan_Row.Text) == 100 ? 99 : 100;
            }
            if (value < min)
            {
                numbiricTextBox.Text = string.Format("{0}", min);
                return;
            }
            if (value > max)
            {
                numbiricTextBox.Text = string.Format("{0}", max);
            }
        }

        /// <summary>
        /// Shows message in Tip_Dialog with only the Close button; Dispatcher.Invoke runs it on the
        /// window's thread whichever thread calls it.
        /// </summary>
        private void AlterToast(string message)
        {
            this.Dispatcher.Invoke(delegate
            {
                this.Tip_Dialog.Reset();
                this.Tip_Dialog.Message = message;
                this.Tip_Dialog.InvoClear();
                this.Tip_Dialog.Button_Ok.Visibility = System.Windows.Visibility.Hidden;
                this.Tip_Dialog.Cancel = string.Format("{0}", (string)Application.Current.FindResource("Close"));
                this.Tip_Dialog.Show();
            });
        }

        /// <summary>
        /// Sends Switch(1) to every server, connected or not, through Command_Send.
        /// </summary>
        private void Click_Button_On(object sender, RoutedEventArgs e)
        {
            foreach (var server in servers)
            {
                server.Command_Send(Send.Switch(1));
            }
        }

        /// <summary>
        /// Gate for Combobox_Rename_Changed, cleared while the code itself changes combo selections
        /// or rebinds the list.
        /// </summary>
        private bool isClickCombobox = true;
        /// <summary>
        /// Every row's combo box shares the one JointNameList, so Button_Click_Plan changes the
        /// choices of all rows at once.
        /// </summary>
        private void Combobox_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("combobox_loaded");
            ComboBox comboBox = sender as ComboBox;
            comboBox.ItemsSource = JointNameList;
        }

        /// <summary>
        /// Keeps each cell assigned to one unit: picking a cell resets any other row holding the
        /// same ID to -1 (unassigned). Tag is the row's index in intelligents. The gate is cleared
        /// around each reset, so any selection change the reset raises is ignored here.
        /// </summary>
        private void Combobox_Rename_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!isClickCombobox)
            {
                return;
            }
            ComboBox comboBox = sender as ComboBox;
            int key = (int)comboBox.SelectedValue;
            int index = (int)comboBox.Tag;
            for (int i = 0; i < intelligents.Count; i++)
            {
                JointIntelligent item = intelligents[i];
                if (i != index && item.SelectedId == key)
                {
                    isClickCombobox = false;
                    item.SelectedId = -1;
                    isClickCombobox = true;
                }
            }
        }

        /// <summary>
        /// A press on a row's combo box first selects that row in the list, so the unit being
        /// assigned is also the selected one, with its angle on the slider.
        /// </summary>
        private void Combobox_MouseLeft(object sender, MouseButtonEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            int key = (int)comboBox.Tag;
            Console.WriteLine(string.Format("value:{0}", intelligents[key].SelectedId));
            ListView_Device1.SelectedIndex = key;
        }

        /// <summary>
        /// Steps Slider_Angle1 down one unit (half a degree) and ignores a step below -360; the
        /// change then goes through Slider_ValueChanged.
        /// </summary>
        private void Button_Angle_Reduce1(object sender, RoutedEventArgs e)
        {
            double a = Slider_Angle1.Value;
            a--;
            if (a < -360) return;
            Slider_Angle1.Value = a;
        }

        /// <summary>
        /// Steps Slider_Angle1 up one unit and ignores a step above 360.
        /// </summary>
        private void Button_Angle_Add1(object sender, RoutedEventArgs e)
        {
            double a = Slider_Angle1.Value;
            a++;
            if (a > 360) return;
            Slider_Angle1.Value = a;
        }

        /// <summary>
        /// Steps Slider_Angle down one unit for custom mode and ignores a step below -360.
        /// </summary>
        private void Button_Angle_Reduce2(object sender, RoutedEventArgs e)
        {
            double a = Slider_Angle.Value;
            a--;
            if (a < -360) return;
            Slider_Angle.Value = a;
        }

        /// <summary>
        /// Steps Slider_Angle up one unit for custom mode and ignores a step above 360.
        /// </summary>
        private void Button_Angle_Add2(object sender, RoutedEventArgs e)
        {
            double a = Slider_Angle.Value;
            a++;
            if (a > 360) return;
            Slider_Angle.Value = a;
        }
    }
}
