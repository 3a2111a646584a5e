/*
 * Loads a connected device's state from the TcpServer into the settings controls, then turns user
 * edits into command packets sent through server.Command_Send, and in most handlers copies the
 * sent value back into server.Info so the shared record matches what was requested. Replies come
 * back through the server's postEvent, which onEvent turns into messages in the TipBox overlay;
 * the constructor subscribes and Click_Close unsubscribes. Angle and volume sliders are debounced
 * by 100 ms DispatcherTimers, so only the value the user settles on is sent. Disable flags in
 * DeviceInfo either collapse whole tabs or lay a half-transparent shade grid over a control, which
 * takes the mouse clicks meant for the control beneath it.
 */
using DRATARO.Connect;
using DRATARO.Entity;
using DRATARO.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MultiCbxBaseData = DRATARO.Widget.MultiComboBox.MultiCbxBaseData;

namespace DRATARO
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// Connection passed to the constructor; every command goes out through it, and its Info
        /// object is read to fill the form and written after each change.
        /// </summary>
        TcpServer server;
        /// <summary>
        /// Created on the first angle change and reused; each slider move restarts it, so
        /// ChangeAngle runs only after 100 ms without movement.
        /// </summary>
        DispatcherTimer AngleTimer;
        /// <summary>
        /// Latest raw slider value (-360..360, in half-degree steps) waiting for ChangeAngle to
        /// send it.
        /// </summary>
        double Angle_V;
        /// <summary>
        /// Remembers whether the last rename also renamed the hotspot; onEvent uses it to pick
        /// which message to show when the device confirms the name change.
        /// </summary>
        private bool syncChangeWifi = false;

        /// <summary>
        /// Debounce timer for the volume slider, built lazily like AngleTimer.
        /// </summary>
        DispatcherTimer VolumeTimer;
        /// <summary>
        /// Latest volume (0..30) waiting for ChangeVolume.
        /// </summary>
        double Volume_V;
        /// <summary>
        /// Set just before the constructor checks a display-mode radio button so that the Checked
        /// event this raises is swallowed instead of being sent back to the device.
        /// </summary>
        bool initColorMode = false;

        /// <summary>
        /// 定时开机
        /// </summary>
        public static readonly DependencyProperty bootProperty = DependencyProperty.Register("BootTiming", typeof(string), typeof(SettingWindow), new FrameworkPropertyMetadata(""));

        /// <summary>
        /// 定时关机
        /// </summary>
        public static readonly DependencyProperty shutdownProperty = DependencyProperty.Register("ShutdownTiming", typeof(string), typeof(SettingWindow), new FrameworkPropertyMetadata(""));
        /// <summary>
        /// 蓝牙开关
        /// </summary>
        public static readonly DependencyProperty bleSwitchProperty = DependencyProperty.Register("BleSwitch", typeof(string), typeof(SettingWindow), new FrameworkPropertyMetadata(""));
        /// <summary>
        /// These four properties hold the text "True" or "False" rather than a bool, because the
        /// checkboxes inside the ContentControl templates bind to them TwoWay; the private bool
        /// wrappers below convert in both directions.
        /// </summary>
        public static readonly DependencyProperty otherControlProperty = DependencyProperty.Register("OtherControl", typeof(string), typeof(SettingWindow), new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Handler for server.postEvent; only the event name and the data string are used, and each
        /// branch ends in AlterToast, which marshals to the UI thread itself.
        /// </summary>
        private void onEvent<T>(string name, int code, string key, T data)
        {
            if (name == "settingwindow_toast")
            {
                string mgs = data as string;
                AlterToast(mgs);
            }
            else if (name == "settingwindow_toast_matchcode")
            {
                // Pairing has finished on the device side, so the pairing box is closed on the
                // window's thread before the message is shown.
                this.Dispatcher.Invoke(() =>
                {
                    MatchCodeBox.Visibility = Visibility.Hidden;
                });
                string mgs = data as string;
                AlterToast(mgs);
            }
            else if (name == "settingwindow_toast_success" && clickBtn == 1)
            {
                string info = data as string;
                AlterToast(info);
            }
            else if (name == "settingwindow_devicename_toast")
            {
                // When the hotspot was renamed too, a fixed localized success text replaces the
                // device's own message.
                if(syncChangeWifi)
                {
                    string info = (string)Application.Current.FindResource("Setting_ChangeName_Success");
                    AlterToast(info);
                }
                else
                {
                    string mgs = data as string;
                    AlterToast(mgs);
                }
            }
        }

        /// <summary>
        /// Writing this property also flips the shade over the boot time picker: true hides the
        /// shade so the picker can be used. A TwoWay binding writes the dependency property
        /// directly and skips this setter, which is why TimingBoot_CheckBox_Click updates the shade
        /// as well.
        /// </summary>
        bool bootTiming
        {
            set
            {
                if (value)
                {
                    Shade_Boot.Visibility = Visibility.Hidden;
                }
                else
                {
                    Shade_Boot.Visibility = Visibility.Visible;
                }
                // Stored as text so the bound checkbox can read it, e.g. true becomes "True".
                SetValue(bootProperty, $"{value}");
            }
            get
            {
                // Parses the stored text back, so a value written by the bound checkbox
                // ("True"/"False") reads as a bool here.
                return Convert.ToBoolean(GetValue(bootProperty));
            }
        }

        /// <summary>
        /// Same pattern as bootTiming, driving the shade over the shutdown time picker.
        /// </summary>
        bool shutdownTiming
        {
            set
            {
                if (value)
                {
                    Shade_Shutdown.Visibility = Visibility.Hidden;
                }
                else
                {
                    Shade_Shutdown.Visibility = Visibility.Visible;
                }
                SetValue(shutdownProperty, $"{value}");
            }
            get
            {
                return Convert.ToBoolean(GetValue(shutdownProperty));
            }
        }

        /// <summary>
        /// Same pattern, driving the shade that covers the Bluetooth settings button and volume
        /// row.
        /// </summary>
        bool bleSwitch
        {
            set
            {
                if (value)
                {
                    Shade_Ble.Visibility = Visibility.Hidden;
                }
                else
                {
                    Shade_Ble.Visibility = Visibility.Visible;
                }
                SetValue(bleSwitchProperty, $"{value}");
            }
            get
            {
                return Convert.ToBoolean(GetValue(bleSwitchProperty));
            }
        }

        /// <summary>
        /// Backing value for the "Allow control by other devices" checkbox; it has no shade to
        /// update.
        /// </summary>
        private bool otherControl
        {
            set
            {
                SetValue(otherControlProperty, $"{value}");
            }
            get
            {
                return Convert.ToBoolean(GetValue(otherControlProperty));
            }
        }
        /// <summary>
        /// Items for the Wi-Fi combo box, filled by ScanWifi from the scan result.
        /// </summary>
        ObservableCollection<MultiCbxBaseData> wifComboData = new ObservableCollection<MultiCbxBaseData>();

        /// <summary>
        /// The 21 group choices; item i has ID i, so a selected index equals the group number sent
        /// to the device.
        /// </summary>
        ObservableCollection<MultiCbxBaseData> groupComboData = new ObservableCollection<MultiCbxBaseData>();

        /// <summary>
        /// Selects which server events may raise a success message; -1 until a Bluetooth button
        /// sets it.
        /// </summary>
        private int clickBtn = -1;

        /// <summary>
        /// The order matters: InitializeComponent must create the named controls before anything
        /// touches them, and server must be assigned before slider values are set, because the
        /// slider handlers read server.
        /// </summary>
        public SettingWindow(TcpServer tcpServer)
        {
            InitializeComponent();
            server = tcpServer;
            server.postEvent += onEvent;

            // Any failure while scanning is swallowed, so the window still opens; the SSID box
            // then has no list and only its editable text.
            try
            {
                WifiManager wifimanage = new WifiManager();
                wifimanage.callback += ScanWifi;
                wifimanage.ScanSSID();
            }
            catch (Exception)
            {
            }

            // Title reads as the localized title, a double em dash, then the device name.
            txtTitle.Text = $"{Application.Current.FindResource("Setting_TextBlock_Title")}——{server.Info.device_name}";

            //添加ComboBox数据
            for (int i = 0; i < 21; i++)
            {
                MultiCbxBaseData student = new MultiCbxBaseData();
                student.ID = i;
                student.ViewName = $"{Application.Current.FindResource($"Group_{i}")}";
                groupComboData.Add(student);
            }

            ComboBox_Group.ItemsSource = groupComboData;
            ComboBox_Group.SelectedValuePath = "ID";
            ComboBox_Group.DisplayMemberPath = "ViewName";

            Label_Type.Content = server.Info.device_model;
            // Firmware is an integer holding three digits of version; for example 123 gives 1, 2
            // and 3 and shows "1.2.3", and 1205 shows "12.0.5".
            Label_Version.Content = $"{server.Version.firmware / 100}.{server.Version.firmware % 100 / 10}.{server.Version.firmware % 10}";
            // Shows the share of free space with one decimal, e.g. 8 available of 32 total gives
            // 25%; a total of 0 shows "0" and so avoids dividing by zero.
            Label_Space.Content = server.Info.sd_capacity_total == 0 ? "0" : $"{Math.Round(((double)server.Info.sd_capacity_available / server.Info.sd_capacity_total) * 100, 1)}%({Application.Current.FindResource("Setting_Label_Usable")})";
            // Hyphens are removed from the serial number before display.
            Label_Mac.Content = server.Info.sn.Replace("-", "");
            TextBox_Name.Text = server.Info.device_name;
            Label_Status.Content = $"{server.HeartStatus}";
            Label_HotSpot.Content = server.Info.wifi_name ?? "";
            // Brightness level 0..5 maps to 50%..100% in steps of 10, e.g. level 3 shows 80%.
            Label_Light.Content = $"{50 + server.Info.brightness * 10}%";
            // Setting the slider raises Slider_Light_ValueChanged, but Info already holds this
            // level, so nothing is sent.
            Slider_Light.Value = server.Info.brightness;

            // The device reports negative angles shifted up by 720; for example 710 becomes -10
            // here, which ChangeAngle turns back into 710.
            int angle = server.Info.angle;
            if (angle > 360)
            {
                angle = angle - 720;
            }
            // A value other than the slider's current one raises Slider_ValueChanged, which starts
            // the debounce timer, so the same angle is sent back to the device after 100 ms.
            Slider_Angle.Value = angle;

            int volume = server.Info.volume;
            // Like the angle, a nonzero volume here starts the volume timer and resends the
            // current value.
            Slider_Volume.Value = volume;

            // Any display_mode other than High or True leaves both radios unchecked and
            // initColorMode false.
            if (server.Info.display_mode == (int)DisplayMode.High)
            {
                initColorMode = true;
                Radio_HighLight.IsChecked = true;
            }
            else if (server.Info.display_mode == (int)DisplayMode.True)
            {
                initColorMode = true;
                Radio_TrueColor.IsChecked = true;
            }
            // The display-mode row appears only for protocol version 2 or higher.
            if (server.Version.agreement >= 2)
            {
                Label_DisplayMode.Visibility = Visibility.Visible;
                CheckGroup_DisplayMode.Visibility = Visibility.Visible;
            }

            //自动开关屏显示判断
            CheckBox_AutoOn.IsChecked = server.Info.work_auto == 1 ? true : false;

            // The gesture checkbox is shown only when the device reports gesture control as
            // available.
            if (server.Info.gesture_control_disable == (int)GestureDisable.Normal)
            {
                Panel_GestureControl.Visibility = Visibility.Visible;
                CheckBox_GestureControl.IsChecked = (server.Info.gesture_control == (int)GestureControl.Enable);
            }
            else
            {
                Panel_GestureControl.Visibility = Visibility.Collapsed;
            }
            //wifi
            ComboBox_Wifi.Text = server.Info.lan_name;
            TextBox_Password.Text = server.Info.lan_password;
            CheckBox_Lan.IsChecked = server.Info.lan_connected == 1 ? true : false;
            // The SSID and password fields can be edited only while router connection is on;
            // CheckBox_Click_Lan keeps this rule after load.
            if ((bool)CheckBox_Lan.IsChecked)
            {
                ComboBox_Wifi.IsEnabled = true;
                TextBox_Password.IsEnabled = true;
            }
            else
            {
                ComboBox_Wifi.IsEnabled = false;
                TextBox_Password.IsEnabled = false;
            }
            //热点
            TextBox_Hotspot_Password.Text = server.Info.wifi_password;
            CheckBox_Hotspot.IsChecked = server.Info.wifi_showed == 1 ? true : false;

            otherControl = server.Info.other_control == 1 ? true : false;
            //认证设置

            TextBox_Login_Password.Text = server.Info.udpcheck_password;
            CheckBox_Login.IsChecked = server.Info.udpcheck_switched == 1 ? true : false;
            //分组控制
            ComboBox_Group.Text = $"{Application.Current.FindResource($"Group_{server.Info.group_num}")}";
            CheckBox_Sync.IsChecked = server.Info.sync_flag == 1 ? true : false;
            // Group 0 means no group, so the sync option is hidden; ComboBox_GroupChanged keeps
            // this in step after load.
            if (server.Info.group_num == 0)
            {
                CheckBox_Sync.Visibility = Visibility.Hidden;
            }

            // Event
            DataObject.AddPastingHandler(ComboBox_Wifi, new DataObjectPastingEventHandler(TextBoxPasting));
            // Both Wi-Fi fields accept pasted text only in the range TextBoxPasting allows.
            DataObject.AddPastingHandler(TextBox_Password, new DataObjectPastingEventHandler(TextBoxPasting));

            TabItem_Net.Visibility = Visibility.Visible;
            TabItem_Other.Visibility = Visibility.Hidden;
            TabItem_Group.Visibility = Visibility.Visible;

            // These setters also set the initial visibility of each shade.
            bootTiming = server.Info.time_boot == 1 ? true : false;
            shutdownTiming = server.Info.time_shutdown == 1 ? true : false;
            bleSwitch = server.Info.ble_switch == 1 ? true : false;
            BootTime.Hour = server.Info.boot_hour;
            BootTime.Minute = server.Info.boot_minutes;
            ShutdownTime.Hour = server.Info.shutdown_hour;
            ShutdownTime.Minute = server.Info.shutdown_minutes;

            DeviceInfo info = server.Info;

            // Each disable flag either collapses a whole tab or shows the shade over a single
            // control; all of these only hide or block controls.
            if (info.router_disable == (int)RouterDisable.Disable)
            {
                TabItem_Net.Visibility = Visibility.Collapsed;
            }

            if (info.sync_disable == (int)SyncDisable.Disable)
            {
                TabItem_Group.Visibility = Visibility.Collapsed;
            }

            if (info.timing_switch_disable == (int)TimingSwitchDisable.Disable)
            {
                TabItem_TimingSwitch.Visibility = Visibility.Collapsed;
            }

            if (info.voice_disable == (int)VoiceDisable.Disable)
            {
                TabItem_Voice.Visibility = Visibility.Collapsed;
            }
            if (info.auto_on_disable == (int)AutoDisable.Disable)
            {
                AutoOn_Shade.Visibility = Visibility.Visible;
            }
            if (info.remote_disable == (int)RemoteDisable.Disable)
            {
                Remote_Shade.Visibility = Visibility.Visible;
            }
            if (info.clock_disable == (int)ClickControlDisable.Disable)
            {
                SystemTime_Shade.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Callback from WifiManager with the scanned networks; each becomes a combo item whose ID
        /// is its position, whose text is the SSID (empty when the SSID is null) and whose Entity
        /// keeps the scan record.
        /// </summary>
        private void ScanWifi(List<WIFISSID> ssids)
        {
            try
            {
                int si = 0;
                foreach (WIFISSID id in ssids)
                {
                    MultiCbxBaseData student = new MultiCbxBaseData();
                    student.ID = si;
                    student.ViewName = id.SSID ?? "";
                    student.Entity = id;
                    wifComboData.Add(student);
                    si++;
                }
                // ItemsSource is assigned after filling, so the combo box shows the complete list;
                // any exception leaves the list as far as it got.
                ComboBox_Wifi.ItemsSource = wifComboData;
                ComboBox_Wifi.SelectedValuePath = "ID";
                ComboBox_Wifi.DisplayMemberPath = "ViewName";
            }
            catch (Exception)
            {
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Removes the postEvent subscription before closing so the server no longer calls into
        /// this window, then brings the owner window to the front.
        /// </summary>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            server.postEvent -= onEvent;
            this.Close();

            ProcessHelper.toTopWindow(Owner);
        }
        /// <summary>
        /// Each slider step is half a degree, so the label shows half the raw value, e.g. -10 shows
        /// "-5.0°".
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Label_Angle.Content = $"{(e.NewValue * 0.5).ToString("F1")}°";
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
            // Only the last value is kept; the timer restarted below sends it once the slider has
            // rested for 100 ms.
            Angle_V = e.NewValue;
            AngleTimer.Start();
        }

        /// <summary>
        /// Sends at once rather than through a timer; the check against Info skips values the
        /// device already has, including the one set while loading.
        /// </summary>
        private void Slider_Light_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Guards against the handler running before the constructor has assigned server.
            if (server == null) return;
            int num = (int)e.NewValue;
            if (server.Info.brightness == num) return;
            Label_Light.Content = $"{50 + num * 10}%";
            server.Command_Send(Send.BrightControl(num));
            server.Info.brightness = num;
        }

        /// <summary>
        /// Fires once per burst of slider changes; stopping first keeps it from sending the same
        /// value every 100 ms.
        /// </summary>
        private void ChangeAngle(object sender, EventArgs e)
        {
            AngleTimer.Stop();
            // Negative values are shifted up by 720 for the device, e.g. -10 is sent as 710, while
            // 0..360 go unchanged.
            int angle = Angle_V < 0 ? (int)Angle_V + 720 : (int)Angle_V;
            server.Command_Send(Send.AngleControl(angle));

        }

        private void ComboBox_Wifi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Wi-Fi changes are refused while the server reports a file transfer in progress.
        /// </summary>
        private void Button_Click_WifiSetting(object sender, RoutedEventArgs e)
        {
            if (server.IsFileSend)
            {
                AlterToast($"{Application.Current.FindResource("Setting_Wifi_Change_FileSend")}");
                return;
            }
            int connected = CheckBox_Lan.IsChecked == true ? 1 : 0;
            // The checkbox state, the typed or chosen SSID and the password go out in one command,
            // and are then stored in Info.
            server.Command_Send(Send.LanChange(connected, ComboBox_Wifi.Text, TextBox_Password.Text));
            server.Info.lan_connected = connected;
            server.Info.lan_name = ComboBox_Wifi.Text;
            server.Info.lan_password = TextBox_Password.Text;
            // Success is reported as soon as the command is handed to the server, without waiting
            // for a reply.
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }

        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = sender as RadioButton;

            int brightness = 0;
            if (radioButton.Name == "Radio_H")
            {
                brightness = 0;
            }
            else if (radioButton.Name == "Radio_M")
            {
                brightness = 1;
            }
            else if (radioButton.Name == "Radio_L")
            {
                brightness = 2;
            }
            server.Command_Send(Send.BrightControl(brightness));
        }

        /// <summary>
        /// An empty or null name sends nothing.
        /// </summary>
        private void Button_NameChange_Click(object sender, RoutedEventArgs e)
        {
            string name = TextBox_Name.Text;
            if (name == null || name == "")
            {
                return;
            }
            // Kept for onEvent, which chooses the confirmation text from it.
            syncChangeWifi = CheckBox_ChangeName.IsChecked.Value;
            server.Command_Send(Send.DeviceNameSetting(name, syncChangeWifi));
            server.Info.device_name = name;
        }

        /// <summary>
        /// A paste goes through only when it is text made entirely of characters U+0000 to U+00FF;
        /// anything else, including an empty string or non-text data, is cancelled.
        /// </summary>
        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^[\u0000-\u00FF]+$");
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!regex.IsMatch(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Asks for confirmation first; the clear command is sent only when the user presses OK in
        /// the TipBox.
        /// </summary>
        private void Button_Clear_Click(object sender, RoutedEventArgs e)
        {
            TipBox.Reset();
            TipBox.Message = string.Format((string)Application.Current.FindResource("Setting_TipBox_Clear"), server.Info.device_name);
            TipBox.InvoClear();
            TipBox.OkClick += Click_Clear;
            TipBox.Show();
        }
        private void Click_Clear(object sender, EventArgs e)
        {
            server.Command_Send(Send.DeleteFile(1, 0));
        }

        private void CheckBox_Syn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Applies the same enable rule for the Wi-Fi fields that the constructor uses at load.
        /// </summary>
        private void CheckBox_Click_Lan(object sender, RoutedEventArgs e)
        {
            if (CheckBox_Lan.IsChecked == true)
            {
                ComboBox_Wifi.IsEnabled = true;
                TextBox_Password.IsEnabled = true;
            }
            else
            {
                ComboBox_Wifi.IsEnabled = false;
                TextBox_Password.IsEnabled = false;
            }
        }

        /// <summary>
        /// The hotspot password box is editable only while "Show hotspot" is unchecked.
        /// </summary>
        private void CheckBox_Click_Hotspot(object sender, RoutedEventArgs e)
        {
            if (CheckBox_Hotspot.IsChecked == true)
            {
                TextBox_Hotspot_Password.IsEnabled = false;
            }
            else
            {
                TextBox_Hotspot_Password.IsEnabled = true;
            }
        }
        private void Button_Click_HotspotSetting(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// The login password can be edited only while the login requirement is on.
        /// </summary>
        private void CheckBox_Click_Login(object sender, RoutedEventArgs e)
        {
            if (CheckBox_Login.IsChecked == true)
            {
                TextBox_Login_Password.IsEnabled = true;
            }
            else
            {
                TextBox_Login_Password.IsEnabled = false;
            }
        }
        /// <summary>
        /// Sends the switch and password together, then stores both in Info.
        /// </summary>
        private void Button_Click_LoginSetting(object sender, RoutedEventArgs e)
        {
            int switched = (bool)CheckBox_Login.IsChecked ? 1 : 0;
            string password = TextBox_Login_Password.Text;
            server.Command_Send(Send.UdpCheckChange(switched, password));
            server.Info.udpcheck_switched = switched;
            server.Info.udpcheck_password = password;
        }


        /// <summary>
        /// Reuses the TipBox as a plain message: the OK button is hidden and Cancel is relabelled
        /// Close. Dispatcher.Invoke lets server events on any thread call this.
        /// </summary>
        void AlterToast(string message)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                TipBox.Reset();
                TipBox.Message = message;

                TipBox.InvoClear();
                TipBox.Button_Ok.Visibility = Visibility.Hidden;
                TipBox.Cancel = $"{Application.Current.FindResource("Close")}";
                TipBox.Show();
            }));
        }

        /// <summary>
        /// The selected index serves as the group number, since item i has ID i.
        /// </summary>
        private void Button_Click_Group(object sender, RoutedEventArgs e)
        {

            int num = ComboBox_Group.SelectedIndex;
            int sync = (bool)CheckBox_Sync.IsChecked ? 1 : 0;
            // Sync is always sent as 0 for group 0, whatever the hidden checkbox says.
            sync = num == 0 ? 0 : sync;
            server.Command_Send(Send.SetGroup(num, sync));
            server.Info.group_num = num;
            server.Info.sync_flag = sync;
        }

        /// <summary>
        /// The device command carries the auto flag and all timer settings together, so the stored
        /// timer values are sent along unchanged; nothing is sent when the state already matches
        /// Info.
        /// </summary>
        private void CheckBox_Click_AutoOn(object sender, RoutedEventArgs e)
        {
            if (server == null) return;
            int work_auto = (bool)CheckBox_AutoOn.IsChecked ? 1 : 0;
            if (server.Info.work_auto == work_auto) return;
            server.Command_Send(Send.SwitchParameterSetting(work_auto, server.Info.time_shutdown, server.Info.time_boot, server.Info.shutdown_hour, server.Info.shutdown_minutes, server.Info.boot_hour, server.Info.boot_minutes));
            server.Info.work_auto = work_auto;
        }

        /// <summary>
        /// Sent only when the checkbox differs from the stored state, which is then updated.
        /// </summary>
        private void CheckBox_Click_GestureControl(object sender, RoutedEventArgs e)
        {
            if (server == null) return;
            int gestureControl = (bool)CheckBox_GestureControl.IsChecked ? 1 : 0;
            if (server.Info.gesture_control == gestureControl) return;
            server.Command_Send(Send.GestureControl(gestureControl));
            server.Info.gesture_control = gestureControl;
        }

        private void Button_SystemTime_Click(object sender, RoutedEventArgs e)
        {
            // Fields are sent as small numbers, e.g. 2024 becomes year 24.
            int year = DateTime.Now.Year % 2000;
            int month = DateTime.Now.Month;
            int day = DateTime.Now.Day;
            // DayOfWeek counts Sunday as 0; the device gets 1..7 with Sunday as 7, e.g. Monday 1
            // and Sunday 7.
            int weekDay = DateTime.Now.DayOfWeek == 0 ? 7 : (int)DateTime.Now.DayOfWeek;
            int hours = DateTime.Now.Hour;
            int minutes = DateTime.Now.Minute;
            int second = DateTime.Now.Second;
            byte[] clockSet = Send.ClockSet(1, year, month, day, weekDay, hours, minutes, second);
            server.Command_Send(clockSet);
        }

        /// <summary>
        /// Info is updated first and the command is then built from it, so the current auto on/off
        /// flag travels with the new timer values.
        /// </summary>
        private void Button_Click_TimingSwitch(object sender, RoutedEventArgs e)
        {
            server.Info.time_boot = (bootTiming) ? 1 : 0;
            server.Info.time_shutdown = (shutdownTiming) ? 1 : 0;
            server.Info.boot_hour = BootTime.Hour;
            server.Info.boot_minutes = BootTime.Minute;
            server.Info.shutdown_hour = ShutdownTime.Hour;
            server.Info.shutdown_minutes = ShutdownTime.Minute;

            byte[] cmd = Send.SwitchParameterSetting(server.Info.work_auto, server.Info.time_shutdown, server.Info.time_boot, server.Info.shutdown_hour, server.Info.shutdown_minutes, server.Info.boot_hour, server.Info.boot_minutes);
            server.Command_Send(cmd);
        }

        /// <summary>
        /// The bound property is updated by the binding, which skips the bootTiming setter, so the
        /// shade is toggled here.
        /// </summary>
        private void TimingBoot_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked == true)
            {
                Shade_Boot.Visibility = Visibility.Hidden;
            }
            else
            {
                Shade_Boot.Visibility = Visibility.Visible;
            }
        }

        private void TimingShutdown_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked == true)
            {
                Shade_Shutdown.Visibility = Visibility.Hidden;
            }
            else
            {
                Shade_Shutdown.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the pairing box and starts pairing with MatchCode(0); the box is hidden again when
        /// the user cancels or when a settingwindow_toast_matchcode event arrives.
        /// </summary>
        private void Button_MatchCode_Click(object sender, RoutedEventArgs e)
        {
            MatchCodeBox.CancelClick -= Cancel_MatchCode_Click;
            MatchCodeBox.CancelClick += Cancel_MatchCode_Click;
            MatchCodeBox.Visibility = Visibility.Visible;
            server.Command_Send(Send.MatchCode(0));
        }

        /// <summary>
        /// Hides the box and sends MatchCode(1) to the device.
        /// </summary>
        private void Cancel_MatchCode_Click(object sender, EventArgs e)
        {
            MatchCodeBox.Visibility = Visibility.Hidden;
            server.Command_Send(Send.MatchCode(1));
        }

        private void Button_Click_Ble(object sender, RoutedEventArgs e)
        {
            clickBtn = (int)ToastEvent.Normal;
            server.Command_Send(Send.BleVolumeSetting((int)UartInstruct.BleConfig, 0));
        }

        /// <summary>
        /// In a group without sync the switch is refused and the box unchecked, which also writes
        /// "False" back through the binding.
        /// </summary>
        private void BleSwitch_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox box = (sender as CheckBox);
            if (server.Info.group_num > 0 && server.Info.sync_flag != 1)
            {
                AlterToast($"{Application.Current.FindResource("Setting_Ble_NoHost")}");
                box.IsChecked = false;
                return;
            }
            clickBtn = (int)ToastEvent.Sync;
            int bleSwitch = 0;
            if (box.IsChecked == true)
            {
                Shade_Ble.Visibility = Visibility.Hidden;
                bleSwitch = 1;
            }
            else
            {
                Shade_Ble.Visibility = Visibility.Visible;
                bleSwitch = 0;
            }
            // The switch state is sent through the same Bluetooth/volume command that ChangeVolume
            // uses, with 0 as its second value.
            server.Command_Send(Send.BleVolumeSetting(bleSwitch, 0));
            server.Info.ble_switch = bleSwitch;
        }

        private void ComboBox_GroupChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as ComboBox).SelectedIndex == 0)
            {
                CheckBox_Sync.Visibility = Visibility.Hidden;
            }
            else
            {
                CheckBox_Sync.Visibility = Visibility.Visible;
            }
        }

        private void Button_Reset_Click(object sender, RoutedEventArgs e)
        {
            TipBox.Reset();
            TipBox.Message = string.Format((string)Application.Current.FindResource("Setting_Reset_Tips"), server.Info.device_name);
            TipBox.InvoClear();
            TipBox.OkClick += Click_Reset;
            TipBox.Show();
        }

        private void Click_Reset(object sender, EventArgs e)
        {
            server.Command_Send(Send.Reset(false));
        }

        private void CheckBox_Click_OtherControl(object sender, RoutedEventArgs e)
        {
            bool isCheck = (bool)(sender as CheckBox).IsChecked;
            server.Command_Send(Send.OtherControl(isCheck));
        }

        /// <summary>
        /// One click moves the slider by one step (half a degree); at -360 the click does nothing,
        /// and the change then goes through the same debounce as dragging.
        /// </summary>
        private void Button_Angle_Reduce(object sender, RoutedEventArgs e)
        {
            double angle = Slider_Angle.Value;
            angle--;
            if (angle < -360)
            {
                return;
            }
            Slider_Angle.Value = angle;
        }

        private void Button_Angle_Add(object sender, RoutedEventArgs e)
        {
            double angle = Slider_Angle.Value;
            angle++;
            if (angle > 360)
            {
                return;
            }
            Slider_Angle.Value = angle;
        }

        /// <summary>
        /// Same debounce as the angle slider: the label updates at once, while the value is sent
        /// 100 ms after the last change.
        /// </summary>
        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Label_Volume.Content = $"{(int)e.NewValue}";
            if (VolumeTimer == null)
            {
                VolumeTimer = new DispatcherTimer();
                VolumeTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                VolumeTimer.Tick += new EventHandler(ChangeVolume);
            }
            else
            {
                VolumeTimer.Stop();
            }
            Volume_V = e.NewValue;
            VolumeTimer.Start();
        }

        /// <summary>
        /// Sends the settled volume as a Bluetooth volume instruction and stores it in Info.
        /// </summary>
        private void ChangeVolume(object sender, EventArgs e)
        {
            VolumeTimer.Stop();
            server.Command_Send(Send.BleVolumeSetting((int)UartInstruct.BleVolume, (int)Volume_V));
            server.Info.volume = (int)Volume_V;
        }


        /// <summary>
        /// Steps down by 1 and stops at the slider minimum of 0.
        /// </summary>
        private void Button_Volume_Reduce(object sender, RoutedEventArgs e)
        {
            double Volume = Slider_Volume.Value;
            Volume--;
            if (Volume < 0)
            {
                return;
            }
            Slider_Volume.Value = Volume;
        }

        /// <summary>
        /// Steps up by 1 and stops at the slider maximum of 30.
        /// </summary>
        private void Button_Volume_Add(object sender, RoutedEventArgs e)
        {
            double Volume = Slider_Volume.Value;
            Volume++;
            if (Volume > 30)
            {
                return;
            }
            Slider_Volume.Value = Volume;
        }

        /// <summary>
        /// The first Checked event after load comes from the constructor and is consumed by
        /// clearing initColorMode; later ones come from the user.
        /// </summary>
        private void DisplayMode_Checked(object sender, RoutedEventArgs e)
        {
            if (initColorMode)
            {
                initColorMode = false;
                return;
            }
            RadioButton radioButton = sender as RadioButton;

            // High brightness is sent as 0 and true color as 1, and the choice is stored in Info.
            int color = 0;
            if (radioButton.Name == "Radio_HighLight")
            {
                color = 0;
            }
            else if (radioButton.Name == "Radio_TrueColor")
            {
                color = 1;
            }
            server.Command_Send(Send.DisplayModeSetting(color));
            server.Info.display_mode = color;
        }
    }
}
