/*
 * Lets the user arrange the connected units into one wall, either as a row-and-column plan or by
 * placing each unit freely, and sends the result to every unit. The constructor switches each
 * connected unit into joint mode and builds two lists: iDevices holds the plan cells and devices
 * holds one entry per server, using its stored coordinates. Grid_Draw shows one image per entry,
 * named "Device_{i}", and every handler turns that name back into an index into iDevices or
 * devices, depending on the mode. Each redraw therefore clears Grid_Draw and rebuilds the images
 * in list order. Drags, the +/- buttons and the X/Y boxes move the selected image, and
 * RecalculateCoords turns its screen margin back into unit coordinates relative to an origin unit.
 * Save or Close sends names, coordinates and tiers on a background thread and then sends
 * JointModel(0) to every server.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Collections.Generic;
using DRATARO.Connect;
using DRATARO.Entity;
using System.Collections.ObjectModel;
using DRATARO.Utils;
using System.Windows.Controls;
using DRATARO.Widget;

namespace DRATARO
{
    /// <summary>
    /// JointWindow.xaml 的交互逻辑
    /// </summary>
    public partial class JointWindow : Window
    {
        /// <summary>
        /// The value is stored as the string "True" or "False" in a string dependency property so
        /// the Plan checkbox can bind to it, and the getter converts it back. Setting true also
        /// sets custom to false. Setting false only shows the shade and does not touch custom, so
        /// the two setters cannot call each other in a loop.
        /// </summary>
        private bool intelligent { get => Convert.ToBoolean(GetValue(intelligentProperty)); 
            set {
                if(value)
                {
                    this.custom = false;
                    this.Shade_IntelligentModel.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.Shade_IntelligentModel.Visibility = Visibility.Visible;
                }
                SetValue(intelligentProperty, $"{value}");
            }
        }

        /// <summary>
        /// Registered under the name "IntelligentModel", which the Plan checkbox header in the XAML
        /// binds to one way. Its default is the empty string until the constructor sets
        /// intelligent.
        /// </summary>
        public static readonly DependencyProperty intelligentProperty =
            DependencyProperty.Register("IntelligentModel", typeof(string), typeof(JointWindow), new FrameworkPropertyMetadata(""));
        /// <summary>
        /// Mirrors intelligent. Setting true clears intelligent and hides the shade over the Custom
        /// panel. Setting false only shows that shade.
        /// </summary>
        private bool custom { get => Convert.ToBoolean(GetValue(customProperty)); 
            set {
                if (value)
                {
                    this.intelligent = false;
                    this.Shade_CustomModel.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.Shade_CustomModel.Visibility = Visibility.Visible;
                }
                SetValue(customProperty, $"{value}");
            }
        }

        /// <summary>
        /// Registered as "CustomModel", the name that the Custom checkbox header binds to one way.
        /// </summary>
        public static readonly DependencyProperty customProperty =
            DependencyProperty.Register("CustomModel", typeof(string), typeof(JointWindow), new FrameworkPropertyMetadata(""));
       

        /// <summary>
        /// The servers passed in by the owner. devices is filled in the same order, so devices[i]
        /// describes servers[i].
        /// </summary>
        private List<TcpServer> servers;
        /// <summary>
        /// The plan cells, created by InitIntelligent and filled in order. A cell whose DC.Mac is
        /// "" has no unit bound to it and is drawn with a plain dotted circle.
        /// </summary>
        private List<Device> iDevices = new List<Device>();
        /// <summary>
        /// One entry per server, used in custom mode. It is an ObservableCollection so the ListView
        /// bound to it follows changes.
        /// </summary>
        private ObservableCollection<Device> devices = new ObservableCollection<Device>();
        /// <summary>
        /// Indices into devices of the units whose Info.isset is true. indexNotLoc holds the rest.
        /// After the first InitDeviceLocation call every index is in indexLoc.
        /// </summary>
        private List<int> indexLoc = new List<int>();
        private List<int> indexNotLoc = new List<int>();
        /// <summary>
        /// Width and height of the custom layout in unit coordinates, as computed by
        /// InitDeviceLocation, including room for units without a stored position.
        /// </summary>
        private int dWidth;
        private int dHeight;
        /// <summary>
        /// Screen pixels per unit coordinate in custom mode, chosen by InitDeviceLocation so the
        /// whole layout fits Grid_Draw.
        /// </summary>
        private double scale = 1;
        /// <summary>
        /// Factor between internal unit coordinates and the numbers shown in Label_X and Label_Y,
        /// taken as diam / 556. Example: a diam of 1112 gives 2, so an internal x of 200 is shown
        /// as 400.
        /// </summary>
        private double showScale = 1;
        /// <summary>
        /// Size of the drawing area in pixels. It starts at 700 and is replaced by Grid_Draw's
        /// actual size each time Click_Enlarge runs.
        /// </summary>
        private int sWidth = 700;
        private int sHeight = 700;
        /// <summary>
        /// Pixel offset of the layout's top-left corner inside Grid_Draw, set so that the drawn
        /// layout is centered.
        /// </summary>
        private float x0 = 30, y0 = 30;

        /// <summary>
        /// False until InitDeviceLocation has chosen an origin and placed the units that had no
        /// stored position. Later calls keep Index_Origin and only re-base coordinates on it.
        /// </summary>
        private bool isOrigin = false;
        /// <summary>
        /// Index into devices of the unit that coordinates are measured from. It is drawn in
        /// orange.
        /// </summary>
        private int Index_Origin;
        /// <summary>
        /// The currently selected image in Grid_Draw, with its list index in selectIndex. Both are
        /// reset whenever the layout is rebuilt.
        /// </summary>
        private Image selectDevice;
        private int selectIndex;
        /// <summary>
        /// Drag state. Mouse_Down sets it, Mouse_Up clears it, and Mouse_Move uses lastPoint to
        /// compute the pointer's change in position.
        /// </summary>
        private bool isMouseDown;
        private Point lastPoint;

        /// <summary>
        /// Content type read from the first server. A value of 3 makes InitIntelligent space plan
        /// cells 394 apart instead of 400.
        /// </summary>
        private int contentType = 1;
        /// <summary>
        /// Set when a custom position or tier has been edited and not yet sent. Save and Close
        /// check it before sending coordinates.
        /// </summary>
        private bool isCoordChange = false;
        /// <summary>
        /// Cleared while code itself writes Label_X or Label_Y, so the TextChanged handlers do not
        /// treat that text as user input and move the unit again.
        /// </summary>
        private bool isUpdateCoord = true;
        /// <summary>
        /// Set when the plan has bindings or changes that still need to be sent to the units.
        /// </summary>
        private bool isIntelligentChange = false;
        /// <summary>
        /// The servers list must contain at least one entry, because servers[0] is read before the
        /// loop.
        /// </summary>
        public JointWindow(List<TcpServer> servers)
        {
            InitializeComponent();

            this.txtTitle.Text = string.Format((string)Application.Current.FindResource("Joint_TextBlock_Title"), servers.Count);

            this.servers = servers;

            int i = 0;
            contentType = this.servers[0].Info.content_type;
            // Every connected unit is put into joint mode here. Each exit path later sends
            // JointModel(0).
            byte[] msg = Send.JointModel(1);
            foreach (TcpServer server in servers)
            {
                if (server.IsConnect)
                {
                    server.Command_SendAnsy(msg);
                }
                // The first server sets showScale, and any later server with sync_flag 1 overrides
                // it, so the last such server wins.
                if(i == 0)
                {
                    showScale = server.Info.diam / 556d;
                }
                else
                {
                    if(server.Info.sync_flag == 1)
                    {
                        showScale = server.Info.diam / 556d;
                    }
                }
                Device device = new Device();
                device.Name = server.Info.device_name;
                // Both positions start at the stored coordinates with a diameter of 556.
                // InitDeviceLocation later turns RelativePosition into a screen margin.
                CirclePosition dp = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                CirclePosition rp = new CirclePosition(server.Info.coordinate_x, server.Info.coordinate_y, 556);
                // A stored coordinate_level of 1 becomes tier 2, and any other value becomes tier
                // 1. Saving writes Tier - 1 back.
                int tier = server.Info.coordinate_level == 1 ? 2 : 1;
                // A null Mac becomes "", which the rest of the window treats as "no unit".
                device.DC = new DeviceCircle(server.Mac ?? "", dp, rp, tier);
                devices.Add(device);
                if(server.Info.isset)
                {
                    indexLoc.Add(i);
                }
                else
                {
                    indexNotLoc.Add(i);
                }
                i++;
            }
            // The result is 1 when every server reports joint_model 1, 0 when none does, and 2
            // when some do.
            joint_model = CheckJointModel(servers);

            // Plan mode comes first. If the device names cannot be read as "row-column" positions,
            // a blank 3×3 plan is shown instead. The Clear drops any cells that CheckIntelligent
            // filled before it failed.
            intelligent = true;
            if (!CheckIntelligent(servers))
            {
                iDevices.Clear();
                this.Plan_Row.Text = "3";
                this.Plan_Column.Text = "3";
                InitIntelligent(3, 3);
                GenerateIntelligent();
            }
            else
            {
                // A plan rebuilt from names, while some unit is already in joint model, is marked
                // as changed so that closing asks whether to send it.
                if(joint_model != 0)
                {
                    this.isIntelligentChange = true;
                }
                GenerateIntelligent();
            }

            // When every unit already reports joint model 1, the window opens in custom mode.
            // custom = true clears intelligent, and the devices are laid out, drawn and listed.
            if (this.joint_model == 1)
            {
                custom = true;
                selectDevice = null;
                selectIndex = 0;
                InitDeviceLocation();
                InitDeviceLocation();
                this.Grid_Draw.Children.Clear();
                GenerateCoords();
                ListView_Device.ItemsSource = devices;
            }
        }

        private int joint_model = 0;

        /// <summary>
        /// The title row is the window's drag handle, because the window has no system chrome.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximized and normal, then redraws the active layout at the new
        /// drawing-area size.
        /// </summary>
        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            ImageButton b = sender as ImageButton;
            if (WindowState == WindowState.Normal)
            {
                var screen = GetCurrentScreen();
                if(screen != null)
                {
                    // On the primary screen the size is capped at the primary screen's maximized
                    // work area. On another screen the caps are removed and the size is set to
                    // that screen's working area.
                    if (screen.Primary)
                    {
                        MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        MaxHeight = Double.PositiveInfinity;
                        MaxWidth = Double.PositiveInfinity;
                        Height = screen.WorkingArea.Height;
                        Width = screen.WorkingArea.Width;
                    }
                }
                else
                {
                    MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }
                WindowState = WindowState.Maximized;
                b.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));
            }
            else
            {
                WindowState = WindowState.Normal;
                b.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));
            }

            // The drawing size is read after the state change, and every later position is scaled
            // from these values.
            sWidth = (int)Grid_Draw.ActualWidth;
            sHeight = (int)Grid_Draw.ActualHeight;

            Grid_Draw.Children.Clear();

            // Plan mode rebuilds iDevices from the row and column boxes; a cell keeps the unit
            // bound to the cell of the same name before the resize.
            if (this.intelligent)
            {   
                //全局变量初始化
                Grid_Draw.Children.Clear();
                List<Device> bound = new List<Device>(iDevices);
                iDevices.Clear();
                selectDevice = null;
                selectIndex = 0;

                int.TryParse(Plan_Row.Text, out int row);
                int.TryParse(Plan_Column.Text, out int col);

                InitIntelligent(row, col);
                foreach (Device device in iDevices)
                {
                    Device old = bound.Find(item => item.Name == device.Name);
                    if (old != null) device.DC.Mac = old.DC.Mac;
                }
                GenerateIntelligent();
            }
            else if (this.custom)
            {   
                //全局变量初始化
                selectDevice = null;
                selectIndex = 0;
                InitDeviceLocation();
                GenerateCoords();
            }
        }

        /// <summary>
        /// Returns the first screen whose bounds contain the window's centre point, or null if the
        /// centre lies on no screen.
        /// </summary>
        private System.Windows.Forms.Screen GetCurrentScreen()
        {
            System.Drawing.Point windowCenter = new System.Drawing.Point(
                (int)(this.Left + this.Width / 2),
                (int)(this.Top + this.Height / 2));
            
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Contains(windowCenter))
                {
                    return screen; 
                }
            }
            return null; 
        }

         /// <summary>
         /// Three paths. With pending plan or custom changes the user is asked whether to send
         /// them; otherwise the units just leave joint mode. In every path the window closes and
         /// the owner is brought to the front.
         /// </summary>
         private void Click_Close(object sender, MouseButtonEventArgs e)
         {
             this.Tip_Dialog.Reset();
             if(intelligent && isIntelligentChange)
             {
                 this.Tip_Dialog.Message = $"{Application.Current.FindResource("Joint_Tip_PlanChange")}";
                 this.Tip_Dialog.InvoClear();
                 this.Tip_Dialog.Ok = (string)Application.Current.FindResource("Yes");
                 // "Yes" in plan mode first copies each bound cell's name, coordinates and level
                 // into its server's Info. Then, for every server, it sends the name, waits 100 ms
                 // and sends the coordinates.
                 this.Tip_Dialog.OkClick += (object sender1, EventArgs e1) =>
                 {
                     new System.Threading.Thread(() => {
                         foreach (var d in iDevices)
                         {
                             // Unbound cells are skipped, so units not placed on the plan keep the
                             // name and coordinates already in their Info.
                             if (d.DC.Mac == "") continue;
                             if (UdpServer.TcpHashMap.ContainsKey(d.DC.Mac))
                             {
                                 var tcp = UdpServer.TcpHashMap[d.DC.Mac];
                                 tcp.Info.device_name = d.Name;
                                 // Adding 0.5 before the short cast rounds positive values.
                                 // Example: 399.6 becomes 400.1, which truncates to 400. A value
                                 // of -0.6 becomes -0.1, which truncates to 0.
                                 tcp.Info.coordinate_x = (short)(d.DC.RealPosition.x + 0.5);
                                 tcp.Info.coordinate_y = (short)(d.DC.RealPosition.y + 0.5);
                                 // Tier 1 or 2 is stored as level 0 or 1, the reverse of the
                                 // mapping in the constructor.
                                 tcp.Info.coordinate_level = (short)d.DC.Tier - 1;
                             }
                         }

                         foreach (TcpServer server in servers)
                         {
                             var info = new JointInfo
                             {
                                 sn = TypeConversion.HexToBytes(server.Info.sn),
                                 x = (short)server.Info.coordinate_x,
                                 y = (short)server.Info.coordinate_y,
                                 z = server.Info.coordinate_level
                             };

                             server.Command_SendAnsy(Send.DeviceNameSetting(server.Info.device_name, false));
                             System.Threading.Thread.Sleep(100);

                             // The plan path sends SetCoord with a last argument of 0, and the
                             // custom path sends 1.
                             byte[] msg = Send.SetCoord(info.x, info.y, info.z, 0);
                             server.Command_SendAnsy(msg);
                         }
                         // After a 100 ms pause all units leave joint mode. This happens after
                         // every name and coordinate message has been queued.
                         System.Threading.Thread.Sleep(100);
                         foreach (var server in servers)
                         {
                             server.Command_SendAnsy(Send.JointModel(0));
                         }
                     }).Start();
                     // The window closes at once without waiting for the background thread, which
                     // still holds the servers list and keeps sending.
                     this.Close();
                     ProcessHelper.toTopWindow(this.Owner);
                 };
                this.Tip_Dialog.Cancel = (string)Application.Current.FindResource("No");
                // "No" discards the edits and only takes the units out of joint mode.
                this.Tip_Dialog.CancelClick += (object sender1, EventArgs e1) => { 
                                      new System.Threading.Thread(() => {
                                          foreach (var server in servers)
                                          {
                                              server.Command_SendAnsy(Send.JointModel(0));
                                          }
                                      }).Start();
                                      this.Close(); ProcessHelper.toTopWindow(this.Owner); };
                 this.Tip_Dialog.Show();
    
             }else if (custom && isCoordChange)
             {
                 this.Tip_Dialog.Message = $"{Application.Current.FindResource("Joint_Tip_PlanChange")}";
                 this.Tip_Dialog.InvoClear();
                 this.Tip_Dialog.Ok = (string)Application.Current.FindResource("Yes");
                 // "Yes" in custom mode sends each unit's position relative to the origin, cast to
                 // short without rounding, together with its level.
                 this.Tip_Dialog.OkClick += (object sender1, EventArgs e1) => {
                     new System.Threading.Thread(() => {
                         List<JointInfo> infos = new List<JointInfo>();
                         foreach (var d in devices)
                         {
                             JointInfo info = new JointInfo
                             {
                                 sn = TypeConversion.HexToBytes(d.DC.Mac),
                                 x = (short)d.DC.RealPosition.x,
                                 y = (short)d.DC.RealPosition.y,
                                 z = d.DC.Tier - 1
                             };
                             infos.Add(info);

                             // The unit's connection is looked up by Mac in the shared TcpHashMap
                             // rather than taken from servers.
                             var tcp = UdpServer.TcpHashMap[d.DC.Mac];

                             byte[] msg = Send.SetCoord(info.x, info.y, info.z, 1);
                             tcp.Command_SendAnsy(msg);
                         }

                         System.Threading.Thread.Sleep(100);
                         foreach (var server in servers)
                         {
                             server.Command_SendAnsy(Send.JointModel(0));
                         }
                     }).Start();
                     this.Close();
                     ProcessHelper.toTopWindow(this.Owner);
                 };
                    this.Tip_Dialog.Cancel = (string)Application.Current.FindResource("No");
                    this.Tip_Dialog.CancelClick += (object sender1, EventArgs e1) => { 
                                      new System.Threading.Thread(() => {
                                          foreach (var server in servers)
                                          {
                                              server.Command_SendAnsy(Send.JointModel(0));
                                          }
                                      }).Start();
                                      this.Close(); ProcessHelper.toTopWindow(this.Owner); };
                     this.Tip_Dialog.Show();
             }
             else
             {
                 // Nothing is pending, so the units only leave joint mode before the window
                 // closes.
                 new System.Threading.Thread(() => {
                     foreach (var server in servers)
                     {
                         server.Command_SendAnsy(Send.JointModel(0));
                     }
                 }).Start();
                 this.Close();
                 ProcessHelper.toTopWindow(this.Owner);
             }
         }

        /// <summary>
        /// Counts the servers reporting joint_model 1. Example: 3 of 3 gives 1, 0 of 3 gives 0, and
        /// 2 of 3 gives 2.
        /// </summary>
        private int CheckJointModel(List<TcpServer> servers)
        {
            int model = 0;
            foreach(var server in servers)
            {
                model += server.Info.joint_model == 1 ? 1 : 0;
            }
            if (model == servers.Count)
            {
                model = 1;
            }else if(model == 0)
            {
                model = 0;
            }else
            {
                model = 2;
            }
            return model;
        }

        /// <summary>
        /// Tries to rebuild the plan from device names of the form "a-b". The first pass checks
        /// every name and finds the largest a and b. The second pass binds each server's Mac to the
        /// cell with the same name. It returns false on any name that is not two integers from 1
        /// up, on a plan larger than the limit, or when two names share a cell.
        /// </summary>
        private bool CheckIntelligent(List<TcpServer> servers)
        {
            int row = 0, column = 0;
            foreach (var server in servers)
            {
                var nameArr = server.Info.device_name.Split('-');
                if (nameArr == null || nameArr.Length != 2)
                {
                    return false;
                }

                int tmp_row = 0, tmp_column = 0;
                try
                {
                    tmp_row = int.Parse(nameArr[0]);
                    tmp_column = int.Parse(nameArr[1]);
                }
                catch (Exception)
                {
                    return false;
                }
                if (tmp_row < 1 || tmp_column < 1)
                {
                    return false;
                }

                row = Math.Max(tmp_row, row);
                column = Math.Max(tmp_column, column);
            }

            // The same limit TextBox_Changed enforces: each side at most 100, and not both at 100.
            if (row > 100 || column > 100 || (row == 100 && column == 100))
            {
                return false;
            }

            // The arguments are passed as (largest b, largest a), so InitIntelligent creates
            // largest-a lines of largest-b cells and cell names line up with device names.
            this.InitIntelligent(column, row);
            foreach (var server in servers)
            {
                var nameArr = server.Info.device_name.Split('-');
                if (nameArr == null || nameArr.Length != 2)
                {
                    return false;
                }

                int tmp_row = 0, tmp_column = 0;
                try
                {
                    tmp_row = int.Parse(nameArr[0]);
                    tmp_column = int.Parse(nameArr[1]);
                }
                catch (Exception)
                {
                    return false;
                }

                // The index matches InitIntelligent's order. Example: names "1-1", "1-2" and "2-1"
                // give a 2×2 plan, and "2-1" maps to index 1 * 2 + 0 = 2.
                int index = (tmp_row - 1) * column + (tmp_column - 1);
                // A cell that already holds a Mac means two servers share a name, so the plan is
                // rejected.
                if (this.iDevices[index].DC.Mac != "")
                {
                    return false;
                }
                this.iDevices[index].DC.Mac = server.Mac;
            }

            // The text boxes get the values in the order that Button_Click_Plan passes back to
            // InitIntelligent, so pressing Apply rebuilds the same shape.
            this.Plan_Row.Text = $"{column}";
            this.Plan_Column.Text = $"{row}";

            return true;
        }

        /// <summary>
        /// Redraws the existing iDevices without rebuilding them, so bindings made earlier are
        /// kept. Any custom-mode selection is dropped.
        /// </summary>
        private void Intelligent_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            this.intelligent = true;
            Grid_Draw.Children.Clear();
            selectDevice = null;
            selectIndex = 0;
            GenerateIntelligent();
        }

        /// <summary>
        /// Builds a new empty plan from the text boxes. All existing cell bindings are discarded.
        /// </summary>
        private void Button_Click_Plan(object sender, RoutedEventArgs e)
        {
            Grid_Draw.Children.Clear();
            iDevices.Clear();
            selectDevice = null;
            selectIndex = 0;

            // An empty box, which TextBox_Changed allows while retyping, counts as 0.
            int.TryParse(Plan_Row.Text, out int row);
            int.TryParse(Plan_Column.Text, out int col);

            InitIntelligent(row, col);
            GenerateIntelligent();
        }

        /// <summary>
        /// Creates row × column empty cells. The first argument is the number of cells per line
        /// along x, and the second is the number of lines along y. Cell centres are tmp units
        /// apart, each cell is 556 across, and a local showScale, separate from the field, fits the
        /// plan into the drawing area.
        /// </summary>
        private void InitIntelligent(int row, int column)
        {
            int diam = 556;
            int tmp = 400;
            if(contentType == 3)
            {
                tmp = 394;
            }
            // Extent of the larger side in unit coordinates. Example: 3×3 gives 2 * 400 + 556 =
            // 1356, and with sWidth 700 the fit factor is 640 / 1356 ≈ 0.472.
            int wh = (Math.Max(row, column) - 1) * tmp + diam;
            double showScale = (sWidth - 60) * 1.0 / wh;
            if (sHeight < sWidth)
            {
                showScale = (sHeight - 60) * 1.0 / wh;
            }
            // Centers the plan. In the example, 1356 * 0.472 ≈ 640 pixels, so x0 = (700 - 640) / 2
            // = 30.
            x0 = (sWidth - (float)(((row - 1) * tmp + diam) * showScale)) / 2f;
            y0 = (sHeight - (float)(((column - 1) * tmp + diam) * showScale)) / 2f;
            for (int i = 0; i < column; i++)
            {
                for (int j = 0; j < row; j++)
                {
                    Device device = new Device();
                    // The name "line-cell" is what CheckIntelligent parses and what Save writes to
                    // the unit.
                    device.Name = $"{i + 1}-{j + 1}";
                    device.row = i + 1;
                    device.column = j + 1;
                    CirclePosition dp = new CirclePosition(j * tmp, i * tmp, diam);
                    // The screen rectangle's top-left margin and diameter in pixels, derived from
                    // the unit position with the same fit factor and offset.
                    CirclePosition rp = new CirclePosition(j * tmp * showScale + x0, i * tmp * showScale + y0, diam * showScale);

                    // Tiers alternate in a checkerboard. Example: cell (0,0) is tier 1 and its
                    // neighbours (0,1) and (1,0) are tier 2.
                    int tier = (i + j) % 2 == 0 ? 1 : 2;
                    device.DC = new DeviceCircle("", dp, rp, tier);
                    iDevices.Add(device);
                }
            }
        }

        /// <summary>
        /// Adds one image per cell in list order. The name "Device_{i}" is how click handlers find
        /// the cell again. Bound cells are drawn green and unbound cells dotted.
        /// </summary>
        private void GenerateIntelligent()
        {
            int i = 0;
            foreach (Device device in iDevices)
            {
                var img = new Image
                {
                    Name = $"Device_{i}",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(device.DC.RelativePosition.x,
                        device.DC.RelativePosition.y, 0, 0),
                    Width = device.DC.RelativePosition.dia,
                    Height = device.DC.RelativePosition.dia,
                    Source = device.DC.Mac == "" ? DrawTool.DrawDottedCircle((int)device.DC.RelativePosition.dia) : DrawTool.DrawDottedCircleGreen((int)device.DC.RelativePosition.dia)
                };
                img.MouseLeftButtonDown += SelectDevice;
                img.MouseRightButtonDown += RightButtonDown;
                img.MouseUp += Mouse_Up;
                Grid_Draw.Children.Add(img);
                i++;
            }
        }

        /// <summary>
        /// Clamps the plan size boxes to 1..100, but to 99 when the other box already holds 100.
        /// Example: with Columns at 100, typing 150 in Rows becomes 99. Text that is not a number
        /// counts as 0 and becomes 1.
        /// </summary>
        private void TextBox_Changed(object sender, TextChangedEventArgs e)
        {
            NumbiricTextBox textbox = sender as NumbiricTextBox;
            // Nothing is clamped while either box is empty, so clearing a box to retype it is
            // allowed.
            if (Plan_Column == null || Plan_Row == null || Plan_Column.Text == "" || Plan_Row.Text == "") return;
            int value;
            try
            {
                value = int.Parse(textbox.Text);
            }
            catch
            {
                value = 0;
            }
            int max = 100;
            int min = 1;
            if (textbox == Plan_Row)
            {
                max = int.Parse(Plan_Column.Text) == 100 ? 99 : 100;
            }
            else if (textbox == Plan_Column)
            {
                max = int.Parse(Plan_Row.Text) == 100 ? 99 : 100;
            }

            // Writing Text raises this handler again. The new value is in range, so the second
            // pass changes nothing.
            if (min > value)
            {
                textbox.Text = min.ToString();
            }
            else if (value > max)
            {
                textbox.Text = max.ToString();
            }
        }

        /// <summary>
        /// Switching to custom mode clears intelligent, lays out the devices at the current drawing
        /// size, redraws them and binds the list.
        /// </summary>
        private void Custom_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            custom = true;
            selectDevice = null;
            selectIndex = 0;

            InitDeviceLocation();
            InitDeviceLocation();
            Grid_Draw.Children.Clear();
            GenerateCoords();
            ListView_Device.ItemsSource = devices;
        }

        //坐标均为绝对坐标
        private void InitDeviceLocation()
        {
            //求出d宽度和d高度 dWidth dHeight
            if (devices.Count == 0) return;
            // Computes the bounding box of placed units from their centres ± half a diameter,
            // using the first placed unit as the starting value.
            int minX = 0, maxX = 0, minY = 0, maxY = 0;
            if (indexLoc.Count > 0)
            {
                //设置初始值
                minX = (int)(devices[indexLoc[0]].DC.RealPosition.x - devices[0].DC.RealPosition.dia / 2);
                maxX = (int)(devices[indexLoc[0]].DC.RealPosition.x + devices[0].DC.RealPosition.dia / 2);
                minY = (int)(devices[indexLoc[0]].DC.RealPosition.y - devices[0].DC.RealPosition.dia / 2);
                maxY = (int)(devices[indexLoc[0]].DC.RealPosition.y + devices[0].DC.RealPosition.dia / 2);

                foreach (int index in indexLoc)
                {
                    var d = devices[index];
                    if (d.DC.RealPosition.x - d.DC.RealPosition.dia / 2 < minX)
                    {
                        minX = (int)(d.DC.RealPosition.x - d.DC.RealPosition.dia / 2);
                    }
                    else if (d.DC.RealPosition.x + d.DC.RealPosition.dia / 2 > maxX)
                    {
                        maxX = (int)(d.DC.RealPosition.x + d.DC.RealPosition.dia / 2);
                    }

                    if (d.DC.RealPosition.y - d.DC.RealPosition.dia / 2 < minY)
                    {
                        minY = (int)(d.DC.RealPosition.y - d.DC.RealPosition.dia / 2);
                    }
                    else if (d.DC.RealPosition.y + d.DC.RealPosition.dia / 2 > maxY)
                    {
                        maxY = (int)(d.DC.RealPosition.y + d.DC.RealPosition.dia / 2);
                    }
                }
            }
            // Size of the placed area in unit coordinates, before room is added for units without
            // a stored position.
            int _dWidth = maxX - minX;
            int _dHeight = maxY - minY;

            // Unplaced units get a near-square block below the placed area. Example: 5 units give
            // ceil(√5) = 3 per row and ceil(5 / 3) = 2 rows, adding 3 and 2 diameters.
            int notLoc_length = (int)Math.Ceiling(Math.Sqrt(indexNotLoc.Count));
            int _wExtra = 0, _hExtra = 0;
            if (notLoc_length != 0)
            {
                _wExtra = (int)(notLoc_length * devices[indexNotLoc[0]].DC.RealPosition.dia);
                _hExtra = (int)(Math.Ceiling(1.0 * indexNotLoc.Count / notLoc_length) * devices[indexNotLoc[0]].DC.RealPosition.dia);
            }
            dWidth = _dWidth + _wExtra;
            dHeight = _dHeight + _hExtra;

            // The smaller of the two fit factors is used so that both width and height fit, with
            // 30 pixels spare on each side.
            if ((sWidth - 60) * 1.0 / dWidth < (sHeight - 60) * 1.0 / dHeight)
            {
                scale = (sWidth - 60) * 1.0 / dWidth;
            }
            else
            {
                scale = (sHeight - 60) * 1.0 / dHeight;
            }

            x0 = (sWidth - (float)(dWidth * scale)) / 2f;
            y0 = (sHeight - (float)(dHeight * scale)) / 2f;


            // On the first call an origin is chosen among the placed units, all coordinates are
            // moved to be relative to it, and the unplaced units are laid out. Later calls take
            // the other branch.
            if (!isOrigin)
            {
                CirclePosition originNow = new CirclePosition(0, 0, 0);
                if (indexLoc.Count > 0)
                {
                    double distance = Distance(devices[0].DC.RealPosition.x - minX, devices[0].DC.RealPosition.y - minY,
                        devices[indexLoc[0]].DC.RealPosition);
                    originNow = new CirclePosition(devices[0].DC.RealPosition.x - minX, devices[0].DC.RealPosition.y - minY,
                        devices[0].DC.RealPosition.dia);
                    // Each placed unit whose centre is closer to the corner (minX, minY) than the
                    // best so far becomes the origin and updates Index_Origin.
                    foreach (int index in indexLoc)
                    {
                        var d = devices[index];
                        double _distance = Distance(minX, minY, d.DC.RealPosition);
                        if (_distance < distance)
                        {
                            originNow = new CirclePosition(d.DC.RealPosition.x - minX, d.DC.RealPosition.y - minY, d.DC.RealPosition.dia);
                            distance = _distance;

                            Index_Origin = index;

                        }
                    }
                    foreach (int index in indexLoc)
                    {
                        var d = devices[index];
                        // Subtracting minX and then originNow.x makes coordinates relative to the
                        // origin's centre. Example: an origin centre at 1000 with minX 722 gives
                        // originNow.x 278, and a unit at 1400 becomes 400.
                        d.DC.RealPosition.x = (d.DC.RealPosition.x - minX - originNow.x);
                        d.DC.RealPosition.y = (d.DC.RealPosition.y - minY - originNow.y);

                        // Adding originNow.x back gives the offset from the box edge. The half
                        // diameter turns the centre into a top-left margin, so the origin unit
                        // lands at exactly x0.
                        d.DC.RelativePosition.x = (float)(x0 + (d.DC.RealPosition.x - d.DC.RealPosition.dia * 0.5 + originNow.x) * scale);
                        d.DC.RelativePosition.y = (float)(y0 + (d.DC.RealPosition.y - d.DC.RealPosition.dia * 0.5 + originNow.y) * scale);
                        d.DC.RelativePosition.dia = (float)(d.DC.RealPosition.dia * scale);
                    }
                }
                else if(indexNotLoc.Count > 0)
                {
                    var d = devices[0];
                    originNow = new CirclePosition((d.DC.RealPosition.dia - minX) / 2, (d.DC.RealPosition.dia - minY) / 2, d.DC.RealPosition.dia);
                }

                isOrigin = true;

                int count = 0;
                foreach (int index in indexNotLoc)
                {
                    var d = devices[index];
                    // Unplaced units fill rows left to right below the placed box. On screen, the
                    // k-th unit in a row sits k * dia * scale pixels right of x0.
                    float x = (float)(minX + d.DC.RealPosition.dia * (count + 0.5));
                    float y = (float)(minY + _dHeight + d.DC.RealPosition.dia * (0.5));
                    d.DC.RealPosition.x = (x - originNow.x);
                    d.DC.RealPosition.y = (y - originNow.y);
                    d.DC.RelativePosition.x = (float)((x - minX - d.DC.RealPosition.dia * 0.5) * scale) + x0;
                    d.DC.RelativePosition.y = (float)((y - minY - d.DC.RealPosition.dia * 0.5) * scale) + y0;
                    d.DC.RelativePosition.dia = (float)(d.DC.RealPosition.dia * scale);

                    count++;
                    // After notLoc_length units the row is full, so the count restarts and the
                    // next row moves down by one diameter.
                    if(count == notLoc_length)
                    {
                        count = 0;
                        _dHeight += (int)d.DC.RealPosition.dia;
                    }
                }
            }
            else
            {
                // Later calls re-base every coordinate on devices[Index_Origin]. After
                // Button_Click_Origin this makes the newly chosen unit (0, 0).
                var oldOrigin = devices[Index_Origin];
                CirclePosition originNow = new CirclePosition(oldOrigin.DC.RealPosition.x - minX, oldOrigin.DC.RealPosition.y - minY, oldOrigin.DC.RealPosition.dia);
                foreach (int index in indexLoc)
                {
                    var d = devices[index];
                    d.DC.RealPosition.x = (d.DC.RealPosition.x - minX - originNow.x);
                    d.DC.RealPosition.y = (d.DC.RealPosition.y - minY - originNow.y);

                    d.DC.RelativePosition.x = (float)(x0 + (d.DC.RealPosition.x - d.DC.RealPosition.dia * 0.5 + originNow.x) * scale);
                    d.DC.RelativePosition.y = (float)(y0 + (d.DC.RealPosition.y - d.DC.RealPosition.dia * 0.5 + originNow.y) * scale);
                    d.DC.RelativePosition.dia = (float)(d.DC.RealPosition.dia * scale);
                }
            }
            // Every unit now has a position, so all indices move to indexLoc and the unplaced
            // handling is not repeated.
            indexLoc.Clear();
            indexNotLoc.Clear();
            for (int i = 0; i < devices.Count; i++)
            {
                indexLoc.Add(i);
            }
        }

       

        /// <summary>
        /// Euclidean distance from (x, y) to the centre stored in c1.
        /// </summary>
        public double Distance(double x, double y, CirclePosition c1)
        {
            return (Math.Sqrt((c1.x - x) * (c1.x - x) + (c1.y - y) * (c1.y - y)));
        }

        /// <summary>
        /// Recreates the custom-mode images from devices. The origin is drawn orange and the
        /// previously selected index is drawn red.
        /// </summary>
        private void GenerateCoords()
        {
            int selIndex = -1;
            if(selectDevice != null)
            {
                // The selection is carried over by index, because the old image object is no
                // longer in Grid_Draw after a Clear.
                selIndex = int.Parse(selectDevice.Name.Replace("Device_", ""));
            }
            //重新生成控件
            int i = 0;
            foreach (Device device in devices)
            {
                var img = new Image
                {
                    Name = $"Device_{i}",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(device.DC.RelativePosition.x,
                        device.DC.RelativePosition.y, 0, 0),
                    Width = device.DC.RelativePosition.dia,
                    Height = device.DC.RelativePosition.dia,
                    Source = i == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)device.DC.RelativePosition.dia) : DrawTool.DrawDottedCircle((int)device.DC.RelativePosition.dia)
                };
                if (selIndex > -1 && selIndex == i)
                {
                    img.Source = DrawTool.DrawDottedCircleRed((int)device.DC.RelativePosition.dia);
                    // selectDevice now refers to the new image, so later handlers that edit its
                    // margin affect what is shown.
                    this.selectDevice = img;
                }
                img.MouseLeftButtonDown += SelectDevice;
                img.MouseRightButtonDown += RightButtonDown;
                img.MouseUp += Mouse_Up;
                Grid_Draw.Children.Add(img);
                i++;
            }
        }

        /// <summary>
        /// Opens the angle dialog for the unit behind the clicked image, using devices or iDevices
        /// depending on the mode. Unbound cells are ignored.
        /// </summary>
        private void RightButtonDown(object sender, MouseButtonEventArgs args)
        {
            var img = sender as Image;
            int index = int.Parse(img.Name.Replace("Device_", ""));
            string mac = "";
            if (custom) mac = devices[index].DC.Mac;
            else if (intelligent) mac = iDevices[index].DC.Mac;

            if(mac == "")
            {
                return;
            }
            if (UdpServer.TcpHashMap.ContainsKey(mac))
            {
                AngleWindow w = new AngleWindow(UdpServer.TcpHashMap[mac]);
                w.Owner = this;
                w.ShowDialog();
            }
        }

        /// <summary>
        /// Runs before Grid_Draw's Mouse_Down, because the image's button event bubbles up to the
        /// grid. A click therefore selects the unit and also starts a drag.
        /// </summary>
        private void SelectDevice(object sender, MouseButtonEventArgs args)
        {
            if (custom)
            {
                //清除之前选中的设备
                if (selectDevice != null)
                {
                    // The previously selected unit is told to stop showing its selection, and its
                    // image goes back to orange or dotted.
                    string tcpMac = devices[selectIndex].DC.Mac;
                    if (UdpServer.TcpHashMap.ContainsKey(tcpMac))
                    {
                        UdpServer.TcpHashMap[tcpMac].Command_SendAnsy(Send.SelectDevice(0));
                    }
                    selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
                }
                selectDevice = sender as Image;
                selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
                // Removing and re-adding the image puts it last in Children, so it is drawn above
                // overlapping circles.
                Grid_Draw.Children.Remove(selectDevice);
                Grid_Draw.Children.Add(selectDevice);

                // Writing the labels with the guard off keeps TextChanged_X and TextChanged_Y from
                // moving the unit again.
                isUpdateCoord = false;
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                selectIndex = index;
                Label_X.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.x * showScale)}";
                Label_Y.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.y * showScale)}";
                isUpdateCoord = true;
                // Checking the radio button raises its Checked handler for the new selection. The
                // tier already matches, so isCoordChange is not set.
                if (devices[index].DC.Tier == 1)
                {
                    Radio_Tier_1.IsChecked = true;
                }
                else
                {
                    Radio_Tier_2.IsChecked = true;
                }

                string tcpMac1 = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(tcpMac1))
                {
                    UdpServer.TcpHashMap[tcpMac1].Command_SendAnsy(Send.SelectDevice(1));
                }
                // When the index differs, this raises ListView_Device_SelectionChanged, which
                // repeats the highlight for the same unit.
                ListView_Device.SelectedIndex = index;
                ListView_Device.ScrollIntoView(ListView_Device.SelectedItem);
            }
            else if (intelligent)
            {
                //清除之前选中的设备
                if (selectDevice != null)
                {
                    var _device = iDevices[selectIndex];
                    selectDevice.Source = _device.DC.Mac == "" ? DrawTool.DrawDottedCircle((int)selectDevice.Width) : DrawTool.DrawDottedCircleGreen((int)selectDevice.Width);
                }
                selectDevice = sender as Image;
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                selectIndex = index;
                var device = iDevices[selectIndex];
                Console.WriteLine($"name: {device.Name} 层级：{device.DC.Tier} x;{device.DC.RelativePosition.x} y:{device.DC.RelativePosition.y}");
                selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
                Grid_Draw.Children.Remove(selectDevice);
                Grid_Draw.Children.Add(selectDevice);

                // In plan mode a click opens the binding dialog for that cell. BindDeviceBack
                // redraws the plan when the dialog reports a change.
                var window = new BindDeviceWindow(device, servers, iDevices);
                window.CallBack += this.BindDeviceBack;
                window.Owner = this;
                window.ShowDialog();
            }

        }

        /// <summary>
        /// Marks the plan as changed so that Save and Close send it, then redraws so newly bound
        /// cells turn green.
        /// </summary>
        private void BindDeviceBack()
        {
            isIntelligentChange = true;
            Grid_Draw.Children.Clear();
            GenerateIntelligent();
        }

        /// <summary>
        /// Handles presses on the drawing area, including presses that bubble up from unit images,
        /// and records where a drag starts.
        /// </summary>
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
        /// Moves the selected image by the pointer's change in position since the last move, only
        /// in custom mode and only while the button is held.
        /// </summary>
        private void Mouse_Move(object sender, MouseEventArgs args)
        {
            if (selectDevice == null) return;
            if (isMouseDown && custom)
            {
                Point point = args.GetPosition(Grid_Draw);
                double _x = selectDevice.Margin.Left + point.X - lastPoint.X;
                double _y = selectDevice.Margin.Top + point.Y - lastPoint.Y;
                selectDevice.Margin = new Thickness(_x, _y, 0, 0);
                lastPoint = point;
                RecalculateCoords(selectDevice.Name, _x, _y);

            }
        }

        /// <summary>
        /// Converts an image's new top-left margin into unit coordinates relative to the origin.
        /// Example: with scale 0.5, a margin 200 pixels right of the origin's gives x = 400.
        /// </summary>
        private void RecalculateCoords(string name, double x_r, double y_r)
        {
            isCoordChange = true;
            isUpdateCoord = false;
            int index = int.Parse(name.Replace("Device_", ""));
            // Moving the origin's image changes the reference point, so every unit's coordinates
            // are recomputed against the origin's new margin.
            if (index == Index_Origin)
            {
                var deviceOrigin = devices[index];
                deviceOrigin.DC.RelativePosition.x = x_r;
                deviceOrigin.DC.RelativePosition.y = y_r;
                foreach (Device device in devices)
                {
                    device.DC.RealPosition.x = (device.DC.RelativePosition.x - deviceOrigin.DC.RelativePosition.x) / scale;
                    device.DC.RealPosition.y = (device.DC.RelativePosition.y - deviceOrigin.DC.RelativePosition.y) / scale;
                }
            }
            else
            {
                var device = devices[index];
                device.DC.RelativePosition.x = x_r;
                device.DC.RelativePosition.y = y_r;

                var _s = devices[Index_Origin];
                device.DC.RealPosition.x = (device.DC.RelativePosition.x - _s.DC.RelativePosition.x) / scale;
                device.DC.RealPosition.y = (device.DC.RelativePosition.y - _s.DC.RelativePosition.y) / scale;
            }
            // The labels show the moved unit's coordinates converted with showScale and rounded to
            // whole numbers.
            Label_X.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.x * showScale)}";
            Label_Y.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.y * showScale)}";
            isUpdateCoord = true;
        }

        /// <summary>
        /// Makes the selected unit the new origin. InitDeviceLocation re-bases all coordinates on
        /// it, so its labels become 0, 0.
        /// </summary>
        private void Button_Click_Origin(object sender, RoutedEventArgs e)
        {
            if (selectDevice == null) return;
            Index_Origin = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Grid_Draw.Children.Clear();
            InitDeviceLocation();
            GenerateCoords();
            // GenerateCoords already restored the selection onto a new image. Here it is redrawn
            // red and raised to the top.
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);

            isUpdateCoord = false;
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            Label_X.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.x * showScale)}";
            Label_Y.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.y * showScale)}";
            isUpdateCoord = true;
        }

        /// <summary>
        /// Refits the custom layout to the drawing area without changing any unit coordinates.
        /// </summary>
        private void Button_Click_Adaptive(object sender, RoutedEventArgs e)
        {
            Grid_Draw.Children.Clear();
            InitDeviceLocation();
            GenerateCoords();
        }

        /// <summary>
        /// Moves the selected unit by one displayed unit, which is 1 / showScale internal units, or
        /// scale / showScale pixels. Example: showScale 2 and scale 0.5 give 0.25 pixels per step.
        /// </summary>
        private void TextButton_ClickEvent_Sub(object sender, MouseButtonEventArgs e)
        {
            if (selectDevice == null) return;
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            var device = devices[index];
            isUpdateCoord = false;
            TextButton b = sender as TextButton;
            Thickness thick = selectDevice.Margin;
            if (b.Name == "Sub_X")
            {
                thick.Left -= 1 / showScale * scale;
                selectDevice.Margin = thick;
                // The label is stepped with the guard off, and RecalculateCoords then rewrites it
                // from the new rounded position.
                Label_X.Text = $"{int.Parse(Label_X.Text.ToString()) - 1}";
            }
            else
            {
                thick.Top -= 1 / showScale * scale;
                selectDevice.Margin = thick;
                Label_Y.Text = $"{int.Parse(Label_Y.Text.ToString()) - 1}";
            }
            isUpdateCoord = true;

            RecalculateCoords(selectDevice.Name, thick.Left, thick.Top);
        }

        /// <summary>
        /// Same as the minus buttons, but for Add_X and Add_Y.
        /// </summary>
        private void TextButton_ClickEvent_Add(object sender, MouseButtonEventArgs e)
        {
            if (selectDevice == null) return;
            int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
            var device = devices[index];
            isUpdateCoord = false;
            TextButton b = sender as TextButton;
            Thickness thick = selectDevice.Margin;
            if (b.Name == "Add_X")
            {
                thick.Left += 1 / showScale * scale;
                selectDevice.Margin = thick;
                Label_X.Text = $"{int.Parse(Label_X.Text.ToString()) + 1}";
            }
            else
            {
                thick.Top += 1 / showScale * scale;
                selectDevice.Margin = thick;
                Label_Y.Text = $"{int.Parse(Label_Y.Text.ToString()) + 1}";
            }
            isUpdateCoord = true;

            RecalculateCoords(selectDevice.Name, thick.Left, thick.Top);
        }


        /// <summary>
        /// Sets the selected unit's tier, marking a change only when the tier actually differs.
        /// </summary>
        private void Radio_Tier_1_Checked(object sender, RoutedEventArgs e)
        {
            if (selectDevice != null)
            {
                int index = int.Parse(selectDevice.Name.Replace("Device_", ""));
                var device = devices[index];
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
                var device = devices[index];
                if (device.DC.Tier == 1)
                {
                    isCoordChange = true;
                }
                device.DC.Tier = 2;
            }
        }

        /// <summary>
        /// Selecting a row in the list selects the matching image, found by its "Device_{index}"
        /// name. The previous unit's highlight is cleared on the device and on screen.
        /// </summary>
        private void ListView_Device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selectDevice != null)
            {
                //清除之前选中的设备
                string tcpMac = devices[selectIndex].DC.Mac;
                if (UdpServer.TcpHashMap.ContainsKey(tcpMac))
                {
                    UdpServer.TcpHashMap[tcpMac].Command_SendAnsy(Send.SelectDevice(0));
                }
                selectDevice.Source = selectIndex == Index_Origin ? DrawTool.DrawDottedCircleOrange((int)selectDevice.Width) : DrawTool.DrawDottedCircle((int)selectDevice.Width);
            }
            var index = ListView_Device.SelectedIndex;
            // A cleared selection leaves no unit highlighted.
            if (index < 0)
            {
                selectDevice = null;
                return;
            }
            selectIndex = index;
            
            selectDevice = ControlUtils.GetChildObject<Image>(Grid_Draw, $"Device_{index}");
            selectDevice.Source = DrawTool.DrawDottedCircleRed((int)selectDevice.Width);
            Grid_Draw.Children.Remove(selectDevice);
            Grid_Draw.Children.Add(selectDevice);
            
            isUpdateCoord = false;
            Label_X.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.x * showScale)}";
            Label_Y.Text = $"{(int)Math.Round(devices[index].DC.RealPosition.y * showScale)}";
            isUpdateCoord = true;

            if (devices[index].DC.Tier == 1)
            {
                Radio_Tier_1.IsChecked = true;
            }
            else
            {
                Radio_Tier_2.IsChecked = true;
            }
            string tcpMac1 = devices[selectIndex].DC.Mac;
            if (UdpServer.TcpHashMap.ContainsKey(tcpMac1))
            {
                UdpServer.TcpHashMap[tcpMac1].Command_SendAnsy(Send.SelectDevice(1));
            }
        }

        /// <summary>
        /// Typed display units become pixels (k * scale / showScale) measured from the origin's
        /// margin. Text that cannot be parsed is ignored.
        /// </summary>
        private void TextChanged_X(object sender, TextChangedEventArgs e)
        {
            if (selectDevice == null || !isUpdateCoord) return;
            TextBox tb = sender as TextBox;
            try
            {
                int k = int.Parse(tb.Text);
                Console.WriteLine("X:{0}", k * scale / showScale);
                var o = devices[Index_Origin];
                Thickness thick = selectDevice.Margin;
                thick.Left = k * scale / showScale + o.DC.RelativePosition.x;
                selectDevice.Margin = thick;
                RecalculateCoords(selectDevice.Name, thick.Left, thick.Top);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as TextChanged_X but for y. Here the skipped case also sets isUpdateCoord back to
        /// true.
        /// </summary>
        private void TextChanged_Y(object sender, TextChangedEventArgs e)
        {
            if (selectDevice == null || !isUpdateCoord)
            {
                isUpdateCoord = true;
                return;
            }
            TextBox tb = sender as TextBox;
            try
            {
                int k = int.Parse(tb.Text);
                var o = devices[Index_Origin];
                Thickness thick = selectDevice.Margin;
                thick.Top = k * scale / showScale + o.DC.RelativePosition.y;
                selectDevice.Margin = thick;
                RecalculateCoords(selectDevice.Name, thick.Left, thick.Top);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the same messages as the "Yes" path in Click_Close but keeps the window open. The
        /// pending flag is cleared first, so a second Save without further edits reports no_plan.
        /// </summary>
        private void Click_Button_Save(object sender, RoutedEventArgs e)
        {
            if(intelligent && isIntelligentChange)
            {
                isIntelligentChange = false;
                new System.Threading.Thread(() =>
                {
                    foreach (var d in iDevices)
                    {
                        if (d.DC.Mac == "") continue;
                        if (UdpServer.TcpHashMap.ContainsKey(d.DC.Mac))
                        {
                            var tcp = UdpServer.TcpHashMap[d.DC.Mac];
                            tcp.Info.device_name = d.Name;
                            tcp.Info.coordinate_x = (short)(d.DC.RealPosition.x + 0.5);
                            tcp.Info.coordinate_y = (short)(d.DC.RealPosition.y + 0.5);
                            tcp.Info.coordinate_level = (short)d.DC.Tier - 1;
                        }
                    }

                    foreach (TcpServer server in servers)
                    {
                        Console.WriteLine("sn:" + server.Info.sn);
                        var info = new JointInfo
                        {
                            sn = TypeConversion.HexToBytes(server.Info.sn),
                            x = (short)server.Info.coordinate_x,
                            y = (short)server.Info.coordinate_y,
                            z = server.Info.coordinate_level
                        };

                        server.Command_SendAnsy(Send.DeviceNameSetting(server.Info.device_name, false));
                        System.Threading.Thread.Sleep(100);

                        byte[] msg = Send.SetCoord(info.x, info.y, info.z, 0);
                        server.Command_SendAnsy(msg);
                    }
                    System.Threading.Thread.Sleep(100);
                    foreach (var server in servers)
                    {
                        server.Command_SendAnsy(Send.JointModel(0));
                    }
                }).Start();
                // The toast appears at once, before the background thread has finished sending.
                AlterToast($"{Application.Current.FindResource("save_success")}");
            }else if (custom && isCoordChange)
            {
                isCoordChange = false;
                new System.Threading.Thread(() => {
                    List<JointInfo> infos = new List<JointInfo>();
                    foreach (var d in devices)
                    {
                        JointInfo info = new JointInfo
                        {
                            sn = TypeConversion.HexToBytes(d.DC.Mac),
                            x = (short)d.DC.RealPosition.x,
                            y = (short)d.DC.RealPosition.y,
                            z = d.DC.Tier - 1
                        };
                        infos.Add(info);

                        var tcp = UdpServer.TcpHashMap[d.DC.Mac];

                        byte[] msg = Send.SetCoord(info.x, info.y, info.z, 1);
                        tcp.Command_SendAnsy(msg);
                    }

                    System.Threading.Thread.Sleep(100);
                    foreach (var server in servers)
                    {
                        server.Command_SendAnsy(Send.JointModel(0));
                    }
                }).Start();
                AlterToast($"{Application.Current.FindResource("save_success")}");
            }else{
                AlterToast($"{Application.Current.FindResource("no_plan")}");
            }
        }

        /// <summary>
        /// Runs through the Dispatcher so it can be called from any thread. It shows Tip_Dialog
        /// with only its cancel button, relabelled Close.
        /// </summary>
        private void AlterToast(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.Tip_Dialog.Reset();
                this.Tip_Dialog.Message = message;
                this.Tip_Dialog.InvoClear();
                this.Tip_Dialog.Button_Ok.Visibility = Visibility.Hidden;
                this.Tip_Dialog.Button_Cancel.Content = $"{Application.Current.FindResource("Close")}";
                this.Tip_Dialog.Show();
            });
        }
    }
}
