/*
 * Runs a borderless dialog that applies one set of options to every TcpServer in the list it is
 * given. The constructor fills the controls from the first device whose sync_flag is 1. If there
 * is none, it uses the first device. Each handler builds a packet with Send, writes it to the
 * devices that do not disable that feature, and copies the new value into that device's Info. Two
 * flags, _initFlog and initColorMode, make the handlers ignore the change events raised while the
 * controls are first filled. Volume changes are delayed by a 100 ms timer, and AlterToast shows
 * the confirmation on the UI thread.
 */
using DRATARO.Connect;
using DRATARO.Entity;
using DRATARO.Utils;
using DRATARO.Widget.MultiComboBox;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// GroupSettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class GroupSettingWindow : Window
    {
        /// <summary>
        /// Invoked by the sync button after the window closes, and passed the same device list the
        /// window was built with.
        /// </summary>
        public GroupSettingWindowDelegate CallBack;

        /// <summary>
        /// These three properties hold booleans as the strings "True" or "False". Their default is
        /// "", which Convert.ToBoolean rejects with a FormatException, so the constructor assigns
        /// all three wrappers, in both branches, before anything reads them.
        /// </summary>
        public static readonly DependencyProperty bootProperty = DependencyProperty.Register("gBootTiming", typeof(string), typeof(GroupSettingWindow), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty shutdownProperty = DependencyProperty.Register("gShutdownTiming", typeof(string), typeof(GroupSettingWindow), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty bleSwitchProperty = DependencyProperty.Register("gBleSwitch", typeof(string), typeof(GroupSettingWindow), new FrameworkPropertyMetadata(""));
        /// <summary>
        /// 定时开机
        /// </summary>
        private bool gBootTiming
        {
            get
            {
                return Convert.ToBoolean(GetValue(bootProperty));
            }
            // Assigning through the wrapper does two things: it shows Shade_Boot for true or hides
            // it for false, and it stores the flag. The constructor relies on this to set the
            // overlay and the value together.
            set
            {
                if (value == true)
                {
                    Shade_Boot.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Shade_Boot.Visibility = System.Windows.Visibility.Hidden;
                }
                SetValue(bootProperty, string.Format("{0}", value));
            }
        }
        /// <summary>
        /// 定时关机
        /// </summary>
        private bool gShutdownTiming
        {
            get
            {
                return Convert.ToBoolean(GetValue(shutdownProperty));
            }
            // Same pattern as gBootTiming, but it drives Shade_Shutdown.
            set
            {
                if (value == true)
                {
                    Shade_Shutdown.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Shade_Shutdown.Visibility = System.Windows.Visibility.Hidden;
                }
                SetValue(shutdownProperty, string.Format("{0}", value));
            }
        }
        /// <summary>
        /// 蓝牙开关
        /// </summary>
        private bool gBleSwitch
        {
            get
            {
                return Convert.ToBoolean(GetValue(bleSwitchProperty));
            }
            // Same pattern again, but it drives Shade_Ble, which sits over the volume row.
            set
            {
                if (value == true)
                {
                    Shade_Ble.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Shade_Ble.Visibility = System.Windows.Visibility.Hidden;
                }
                SetValue(bleSwitchProperty, string.Format("{0}", value));
            }
        }

        /// <summary>
        /// Filled by ScanWifi. Each call appends to the entries already there.
        /// </summary>
        ObservableCollection<MultiCbxBaseData> wifComboData = new ObservableCollection<MultiCbxBaseData>();
        ObservableCollection<MultiCbxBaseData> groupComboData = new ObservableCollection<MultiCbxBaseData>();
        /// <summary>
        /// Created on the first volume change and then restarted on every later one, so it
        /// debounces slider movement.
        /// </summary>
        System.Windows.Threading.DispatcherTimer VolumeTimer;
        /// <summary>
        /// Holds the latest slider volume waiting to be sent when VolumeTimer fires.
        /// </summary>
        double Volume_V;
        /// <summary>
        /// Set just before the constructor checks a display-mode radio button, so that
        /// DisplayMode_Checked ignores that one event.
        /// </summary>
        bool initColorMode;
        /// <summary>
        /// The constructor replaces this with the caller's own list, not a copy. Every Info update
        /// below therefore changes the caller's TcpServer objects.
        /// </summary>
        List<TcpServer> devices = new List<TcpServer>();
        /// <summary>
        /// The list needs at least one entry, because devices[0] is read unconditionally. An empty
        /// list throws ArgumentOutOfRangeException before the window is shown.
        /// </summary>
        public GroupSettingWindow(List<TcpServer> servers, string key)
        {
            InitializeComponent();

            this.devices = servers;

            // Any exception from creating the manager or starting the scan is swallowed. The Wi-Fi
            // name box then stays editable free text with no suggestions.
            try
            {
                WifiManager wm = new WifiManager();
                wm.callback += this.ScanWifi;
                wm.ScanSSID();
            }
            catch (Exception)
            {
            }

            // The slider runs from 0 to 2, and the label shows 50 + 10 × level percent. For
            // example, brightness 2 gives "70%". Setting the slider value can raise
            // Slider_Light_ValueChanged, and _initFlog absorbs that event.
            Label_Light.Content = String.Format("{0}%", (50 + devices[0].Info.brightness * 10));
            Slider_Light.Value = devices[0].Info.brightness;

            // Builds 21 group entries whose ID equals their position, from 0 to 20. Their names
            // come from the resources Group_0 to Group_20, and FindResource throws if any of these
            // is missing.
            for (int i = 0; i < 21; i++)
            {
                MultiCbxBaseData d = new MultiCbxBaseData();
                d.ID = i;
                d.ViewName=String.Format("{0}",Application.Current.FindResource(String.Format("Group_{0}",i)));
                groupComboData.Add(d);
            }
            ComboBox_Group.ItemsSource = groupComboData;
            ComboBox_Group.SelectedValuePath = "ID";
            ComboBox_Group.DisplayMemberPath = "ViewName";

            // "root" means the window covers all devices: the sync-check button is shown and the
            // voice tab is hidden. Any other key shows the standard title and hides each tab whose
            // feature the first device disables.
            if (key == "root")
            {
                txtTitle.Text = String.Format("{0}——{1}", Application.Current.FindResource("GroupSetting_TextBlock_Title"),Application.Current.FindResource("AllDevices"));
                Grid_SynCheckout.Visibility = Visibility.Visible;
                TabItem_Voice.Visibility = Visibility.Hidden;
            }
            else
            {
                txtTitle.Text = String.Format("{0}——{1}", Application.Current.FindResource("GroupSetting_TextBlock_Title"), Application.Current.FindResource("Standard"));
                // Only the first device's disable flags decide which tabs are visible. The
                // per-device checks in the handlers still skip any later device that disables a
                // feature.
                DeviceInfo info = devices[0].Info;
                if (info.router_disable == 1)
                {
                    TabItem_Net.Visibility = Visibility.Hidden;
                }
                if (info.timing_switch_disable == 1)
                {
                    TabItem_TimingSwitch.Visibility = Visibility.Hidden;
                }
                if (info.sync_disable == 1)
                {
                    TabItem_Group.Visibility = Visibility.Hidden;
                }
                if (info.voice_disable == 1)
                {
                    TabItem_Voice.Visibility = Visibility.Hidden;
                }
            }
            // The first device with sync_flag 1 is treated as the host and supplies all initial
            // values. The Bluetooth handlers use the same rule to pick the single device they talk
            // to.
            TcpServer currentSv = null;
            foreach (TcpServer sv in devices)
            {
                if (sv.Info.sync_flag == 1)
                {
                    currentSv = sv;
                    break;
                }
            }
            if (currentSv != null)
            {

                CheckBox_AutoOn.IsChecked = currentSv.Info.work_auto == 1 ? true : false;
                
                ComboBox_Wifi.Text = currentSv.Info.lan_name;
                TextBox_Password.Text = currentSv.Info.lan_password;
                CheckBox_Lan.IsChecked = currentSv.Info.lan_connected == 1 ? true : false;
                // The Wi-Fi name and password boxes are enabled only while the LAN checkbox is
                // ticked, matching CheckBox_Click_Lan.
                if (CheckBox_Lan.IsChecked.Value)
                {
                    ComboBox_Wifi.IsEnabled = true;
                    TextBox_Password.IsEnabled = true;
                }
                else
                {
                    ComboBox_Wifi.IsEnabled = false;
                    TextBox_Password.IsEnabled = false;
                }

                // The flag is raised only when a radio button is actually checked here. A
                // display_mode other than 0 or 1 leaves both buttons unchecked and the flag false.
                if (currentSv.Info.display_mode == 0)
                {
                    initColorMode = true;
                    Radio_HighLight.IsChecked = true;
                }
                else if (currentSv.Info.display_mode == 1)
                {
                    initColorMode = true;
                    Radio_TrueColor.IsChecked = true;
                }
                

                int volume = currentSv.Info.volume;
                Slider_Volume.Value = volume;

                // The wrappers set the stored flag and the matching shade overlay together. Note
                // that the Info fields are passed to Send in the order shutdown flag first, then
                // boot flag.
                gBootTiming = currentSv.Info.time_boot == 1 ? true : false;
                gShutdownTiming = currentSv.Info.time_shutdown == 1 ? true : false;
                gBleSwitch = currentSv.Info.ble_switch == 1 ? true : false;

                BootTime.Hour = currentSv.Info.boot_hour;
                BootTime.Minute = currentSv.Info.boot_minutes;
                ShutdownTime.Hour = currentSv.Info.shutdown_hour;
                ShutdownTime.Minute = currentSv.Info.shutdown_minutes;

            }
            else
            {
                // Without a host, only the volume is taken from the first device. Wi-Fi, auto-on
                // and display mode keep their XAML defaults, and all three toggles start off.
                int vol = devices[0].Info.volume;
                Slider_Volume.Value = vol;

                gBootTiming = false;
                gShutdownTiming = false;
                gBleSwitch = false;
            }

        }
        /// <summary>
        /// Gives each scanned network an ID equal to its position in the scan order, shows a null
        /// SSID as "", and keeps the full WIFISSID in Entity. Exceptions are swallowed, so a failed
        /// scan leaves the list as it was.
        /// </summary>
        void ScanWifi(List<WIFISSID> ssids)
        {
            try
            {
                int i = 0;
                foreach (var item in ssids)
                {
                    MultiCbxBaseData d = new MultiCbxBaseData();
                    d.ID = i;
                    d.ViewName = item.SSID ?? "";
                    d.Entity = item;
                    wifComboData.Add(d);
                    i++;
                }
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
            // The window has no system title bar, so pressing the left button anywhere on the
            // background grid drags it.
            this.DragMove();
        }
        /// <summary>
        /// Shared by the brightness radio buttons and the brightness slider. Whichever of the two
        /// handlers fires first only clears the flag and sends nothing.
        /// </summary>
        bool _initFlog = true;
        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            if (_initFlog)
            {
                _initFlog = false;
                return;
            }
            RadioButton b = sender as RadioButton;

            int light = 0;
            // Maps the button names to levels: Radio_H is 0, Radio_M is 1, Radio_L is 2. Any other
            // sender keeps level 0. This handler sends with Command_SendAnsy and does not update
            // Info.brightness.
            if (b.Name == "Radio_H")
            {
                light = 0;
            }
            else if (b.Name == "Radio_M")
            {
                light = 1;
            }
            else if (b.Name == "Radio_L")
            {
                light = 2;
            }

            foreach (var item in this.devices)
            {
                item.Command_SendAnsy(Send.BrightControl(light));
            }
        }
        private void Slider_Light_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_initFlog)
            {
                _initFlog = false;
                return;
            }
            // The slider snaps to whole ticks, so the cast keeps the exact level. Every device
            // receives the command and has its cached brightness updated; there is no per-device
            // disable check.
            int light = (int)e.NewValue;
            Label_Light.Content = String.Format("{0}%", (50 + light*10));

            foreach (var item in this.devices)
            {
                item.Command_Send(Send.BrightControl(light));
                item.Info.brightness = light;
            }
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }


        private void Button_SynCheck_Click(object sender, RoutedEventArgs e)
        {
            // The window closes first, and then the callback receives the device list.
            this.Close();
            if (CallBack != null)
            {
                CallBack(this.devices);
            }
        }
        private void CheckBox_Click_AutoOn(object sender, RoutedEventArgs e)
        {
            // Sends the chosen auto flag together with each device's cached timing values, so that
            // timed on/off settings are sent back unchanged. Devices with auto_on_disable set are
            // skipped, and no confirmation is shown.
            int auto = (sender as CheckBox).IsChecked.Value ? 1 : 0;
            foreach (var item in devices)
            {
                if (item.Info.auto_on_disable == 0)
                {
                    item.Command_Send(Send.SwitchParameterSetting(auto, item.Info.time_shutdown, item.Info.time_boot, item.Info.shutdown_hour, item.Info.shutdown_minutes, item.Info.boot_hour, item.Info.boot_minutes));
                    item.Info.work_auto = auto;
                }
            }
        }
        private void CheckBox_Click_Lan(object sender, RoutedEventArgs e)
        {
            if (CheckBox_Lan.IsChecked.Value)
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
        private void Button_Click_WifiSetting(object sender, RoutedEventArgs e)
        {
            // If any device is sending a file, a warning is shown and nothing is sent to any
            // device, so the Wi-Fi change is all or nothing.
            foreach (var item in devices)
            {
                if (item.IsFileSend)
                {
                    TipBox.Message = String.Format("{0}", Application.Current.FindResource("Setting_Wifi_Change_FileSend"));
                    TipBox.InvoClear();
                    TipBox.Show();
                    return;
                }
            }
            
            int auto = CheckBox_Lan.IsChecked.Value ? 1 : 0;
            // Every device gets the same name and password. The name is whatever text is in the
            // editable combo box, not necessarily a scanned entry, and there is no per-device
            // disable check.
            foreach (var item in devices)
            {
                item.Command_Send(Send.LanChange(auto, ComboBox_Wifi.Text, TextBox_Password.Text));
                item.Info.lan_connected = auto;
                item.Info.lan_name = ComboBox_Wifi.Text;
                item.Info.lan_password = TextBox_Password.Text;
            }
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }

        private void ComboBox_GroupChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        private void Button_Click_Group(object sender, RoutedEventArgs e)
        {
            // SelectedIndex equals the item ID because the IDs were assigned by position. With
            // nothing selected it is -1, and nothing is sent.
            int groupID = ComboBox_Group.SelectedIndex;
            if (groupID < 0) return;
            int flag = 0;
            foreach (var item in devices)
            {
                if (item.Info.sync_disable == 0)
                {
                    // Flag 0 is stored as each updated device's sync_flag, which the Bluetooth
                    // handlers read when they look for a host.
                    item.Command_Send(Send.SetGroup(groupID, flag));
                    item.Info.group_num = groupID;
                    item.Info.sync_flag = flag;
                }

            }
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }
        private void Button_Click_TimingSwitch(object sender, RoutedEventArgs e)
        {
            foreach (var item in devices)
            {
                if (item.Info.timing_switch_disable == 0)
                {
                    // The UI values are written into Info first and the packet is then built from
                    // Info, so the cache and the sent data match. work_auto is carried over
                    // unchanged.
                    item.Info.time_boot = gBootTiming ? 1 : 0;
                    item.Info.time_shutdown = gShutdownTiming ? 1 : 0;
                    item.Info.boot_hour = BootTime.Hour;
                    item.Info.boot_minutes = BootTime.Minute;
                    item.Info.shutdown_hour = ShutdownTime.Hour;
                    item.Info.shutdown_minutes = ShutdownTime.Minute;

                    byte[] data = Send.SwitchParameterSetting(item.Info.work_auto, item.Info.time_shutdown, item.Info.time_boot, item.Info.shutdown_hour, item.Info.shutdown_minutes, item.Info.boot_hour, item.Info.boot_minutes);
                    item.Command_Send(data);
                }
            }
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }
        private void TimingBoot_CheckBox_Click(object sender,RoutedEventArgs e)
        {
            // Toggles only the overlay over the boot time picker. The values sent come from
            // gBootTiming when the timing button is pressed.
            if ((sender as CheckBox).IsChecked == true)
            {
                Shade_Boot.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                Shade_Boot.Visibility = System.Windows.Visibility.Hidden;
            }
        }
        private void TimingShutdown_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked == true)
            {
                Shade_Shutdown.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                Shade_Shutdown.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        int clickBtn = -1;
        private void Button_Click_Ble(object sender, RoutedEventArgs e)
        {
            // Sends command code 2 to the first host only, then reports success. If no device has
            // sync_flag 1, the no-host tip is shown instead and nothing is sent.
            clickBtn = 1;
            foreach (var item in devices)
            {
                if (item.Info.sync_flag == 1)
                {
                    item.Command_Send(Send.BleVolumeSetting(2, 0));
                    AlterToast(Application.Current.FindResource("Setting_Ble_Success").ToString());
                    return;
                }
            }
            AlterToast(Application.Current.FindResource("GroupSetting_Tip_NoHost").ToString());
        }
        private void BleSwitch_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            clickBtn = 0;
            CheckBox b = sender as CheckBox;

            int booleanValue = 0;
            // Codes 1 and 0 switch Bluetooth on or off. Only the first host receives the command
            // and has ble_switch updated, and no confirmation is shown.
            if (b.IsChecked == true)
            {
                Shade_Ble.Visibility = System.Windows.Visibility.Visible;
                booleanValue = 1;
            }
            else
            {
                Shade_Ble.Visibility = System.Windows.Visibility.Hidden;
                booleanValue = 0;
            }

            foreach (var item in devices)
            {
                if (item.Info.sync_flag == 1)
                {
                    item.Command_Send(Send.BleVolumeSetting(booleanValue, 0));
                    item.Info.ble_switch = booleanValue;
                    return;
                }
            }

        }

        void AlterToast(String message)
        {
            // Invoke runs the delegate synchronously on the window's UI thread. This works when
            // called from the UI thread and blocks a background caller until the tip is shown.
            this.Dispatcher.Invoke(() =>
            {
                TipBox.Message = message;
                TipBox.InvoClear();
                TipBox.Show();
            });
        }
        private void Button_AutoOn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in devices)
            {
                if (item.Info.auto_on_disable == 0)
                {
                    item.Command_Send(Send.SwitchParameterSetting( 1, item.Info.time_shutdown, item.Info.time_boot, item.Info.shutdown_hour, item.Info.shutdown_minutes, item.Info.boot_hour, item.Info.boot_minutes));
                    item.Info.work_auto = 1;
                }
            }
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }
        private void Button_AutoOff_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in devices)
            {
                if (item.Info.auto_on_disable == 0)
                {
                    item.Command_Send(Send.SwitchParameterSetting(0, item.Info.time_shutdown, item.Info.time_boot, item.Info.shutdown_hour, item.Info.shutdown_minutes, item.Info.boot_hour, item.Info.boot_minutes));
                    item.Info.work_auto = 0;
                }
            }
            AlterToast(Application.Current.FindResource("setting_success").ToString());
        }
        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Each change updates the label at once, but the send is delayed. Restarting the 100
            // ms timer means a drag from 15 to 20 with steps less than 100 ms apart sends only 20.
            // A value set in the constructor also starts the timer.
            Label_Volume.Content = String.Format("{0}", (int)e.NewValue);
            if (VolumeTimer == null)
            {
                VolumeTimer = new System.Windows.Threading.DispatcherTimer();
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
        private void ChangeVolume(object sender, EventArgs e)
        {
            // Stopping the timer first makes each burst of changes send exactly once. Command code
            // 3 carries the volume to every device, unlike the Bluetooth switch, which reaches
            // only the host.
            VolumeTimer.Stop();
            foreach (var item in devices)
            {
                item.Command_Send(Send.BleVolumeSetting(3, (int)Volume_V));
                item.Info.volume = (int)Volume_V;
            }
        }
        private void Button_Volume_Reduce(object sender, RoutedEventArgs e)
        {
            double i = Slider_Volume.Value;
            i--;
            // Steps by 1 within the slider's 0–30 range. At the limit the click is ignored, and
            // otherwise the value change goes through the same debounce as dragging.
            if (i < 0)
            {
                return;
            }
            Slider_Volume.Value = i;
        }
        private void Button_Volume_Add(object sender, RoutedEventArgs e)
        {
            double i = Slider_Volume.Value;
            i++;
            // Mirrors the reduce button: 30 is the slider maximum, so 31 is refused.
            if (i > 30)
            {
                return;
            }
            Slider_Volume.Value = i;
        }
        private void DisplayMode_Checked(object sender, RoutedEventArgs e)
        {

            // Skips the Checked event raised when the constructor selects the initial mode, so
            // opening the window does not resend it.
            if (initColorMode)
            {
                initColorMode = false;
                return;
            }

            RadioButton b = sender as RadioButton;
            int mode = 0;
            // Radio_HighLight maps to 0 and Radio_TrueColor to 1. The mode is sent to every device
            // and copied into each cached display_mode.
            if (b.Name == "Radio_HighLight")
            {
                mode = 0;
            }
            else if (b.Name == "Radio_TrueColor")
            {
                mode = 1;
            }
            foreach (var item in devices)
            {
                item.Command_Send(DRATARO.Connect.Send.DisplayModeSetting(mode));
                item.Info.display_mode = mode;
            }
        }

    }
}
