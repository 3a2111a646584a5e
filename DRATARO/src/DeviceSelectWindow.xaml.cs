/*
 * Offers the given units as checkable rows, filtered by a group chosen in ComboBox_Group. The
 * constructor wraps each TcpServer in a CheckEntity and collects the distinct group codes in the
 * order first seen, folding content types 0 to 2 into the general code 0. Combo entry i describes
 * deviceTypes[i]. Changing the group unchecks every unit and rebuilds showDevices from the
 * matching ones, and the select-all box acts only on those visible rows. Confirming closes the
 * window and passes the checked servers to CallBack.
 */
using DRATARO.Connect;
using DRATARO.Widget.MultiComboBox;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DRATARO
{
    /// <summary>
    /// 设备选择弹窗
    /// </summary>
    public partial class DeviceSelectWindow : Window
    {

        // 分机数组
        private List<CheckEntity> devices = new List<CheckEntity>();

        // 分机类型数组
        private List<int> deviceTypes = new List<int>();


        /// <summary>
        /// 筛选分机的委托
        /// </summary>
        public event DeviceSelectWindowDelegate CallBack;

        /// <summary>
        /// 分机类型列表
        /// </summary>
        private ObservableCollection<MultiCbxBaseData> groupComboData = new ObservableCollection<MultiCbxBaseData>();


        /// <summary>
        /// 显示的设备列表
        /// </summary>
        private List<CheckEntity> showDevices = new List<CheckEntity>();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="servers"></param>
        public DeviceSelectWindow(List<TcpServer> servers)
        {
            InitializeComponent();

            foreach (TcpServer ts in servers)
            {
                CheckEntity ce = new CheckEntity();
                ce.Name = ts.Info.device_name;
                ce.IsChecked = false;
                ce.server = ts;

                devices.Add(ce);


                // Worked example: servers with (content_type 1, deviceType 43), (3, 43) and (3,
                // 25) give deviceTypes [0, 43, 25], shown as the general label, U52 and H75.
                int ctp = ts.Info.content_type;
                int dtp = ts.deviceType;

                switch (ctp)
                {
                    case 0:
                    case 1:
                    case 2:
                        dtp = 0;
                        break;
                }

                // Contains keeps each code only once, so the combo never lists a group twice.
                if (!deviceTypes.Contains(dtp))
                {
                    deviceTypes.Add(dtp);
                }
            }


            for (int i = 0; i < deviceTypes.Count; i++)
            {
                MultiCbxBaseData combo = new MultiCbxBaseData();
                // ID equals the position in deviceTypes, which lets ComboBox_GroupChanged read
                // deviceTypes[SelectedIndex].
                combo.ID = i;


                switch (deviceTypes[i])
                {
                    case 0:
                        combo.ViewName = string.Format("{0}", Application.Current.FindResource("Device_Type_General"));
                        break;
                    case 25:
                        combo.ViewName = "H75";
                        break;
                    case 26:
                        combo.ViewName = "H65";
                        break;
                    case 40:
                        combo.ViewName = "U65";
                        break;
                    case 41:
                        combo.ViewName = "U60";
                        break;
                    case 42:
                        combo.ViewName = "U56";
                        break;
                    case 43:
                        combo.ViewName = "U52";
                        break;
                    // A code without a model name gets the localized unknown label. No filter
                    // branch in ComboBox_GroupChanged matches such a code, so choosing it shows an
                    // empty list.
                    default:
                        combo.ViewName = string.Format("{0}", Application.Current.FindResource("unkown"));
                        break;
                }

                groupComboData.Add(combo);
            }



            ComboBox_Group.ItemsSource = groupComboData;
            ComboBox_Group.SelectedValuePath = "ID";
            ComboBox_Group.DisplayMemberPath = "ViewName";

            // Setting the index raises SelectionChanged, whose handler is wired by
            // InitializeComponent. When at least one server was given, this runs
            // ComboBox_GroupChanged and fills the list with the first group.
            ComboBox_Group.SelectedIndex = 0;
        }


        /// <summary>
        /// 全选
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_All(object sender, RoutedEventArgs e)
        {
            // The cast assumes a two-state box; the XAML does not enable a third state, so
            // IsChecked is true or false.
            bool isChecked = (bool)CheckBox_All.IsChecked;

            foreach (CheckEntity ce in showDevices)
            {
                ce.IsChecked = isChecked;
            }

            // CheckEntity raises no change notifications and showDevices is a plain List. The
            // source is detached and reattached so that the rows re-read IsChecked.
            ListView_Devices.ItemsSource = null;
            ListView_Devices.ItemsSource = showDevices;

        }


        /// <summary>
        /// 关闭窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// 点击确定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Ok(object sender, MouseButtonEventArgs e)
        {
            List<TcpServer> selectDevice = new List<TcpServer>();

            // Scans all devices, not just showDevices. A group change unchecks every unit, so all
            // the checked ones belong to the current group.
            foreach (CheckEntity ce in devices)
            {
                if (ce.IsChecked)
                {
                    selectDevice.Add(ce.server);
                }
            }

            // The window closes before CallBack runs, and the callback gets an empty list when
            // nothing was checked.
            Close();

            if (CallBack != null)
            {
                CallBack(selectDevice);
            }
        }

        /// <summary>
        /// 点击取消
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Cancel(object sender, MouseButtonEventArgs e)
        {
            Close();
        }


        private void ComboBox_GroupChanged(object sender, SelectionChangedEventArgs e)
        {

            ComboBox cmb = sender as ComboBox;

            int index = cmb.SelectedIndex;

            // Indexing works because the combo entries were built in the same order as
            // deviceTypes.
            int dtp = deviceTypes[index];

            showDevices.Clear();

            for (int i = 0; i < devices.Count; i++)
            {
                // Every unit is unchecked, hidden ones included, so switching groups drops any
                // earlier picks.
                devices[i].IsChecked = false;

                // A model group matches only units whose content_type is 3 and whose deviceType
                // equals the group code. Group 0 takes any content_type below 3, which for 0 to 2
                // mirrors the folding done in the constructor.
                if (dtp == 43 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 43)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 42 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 42)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 41 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 41)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 40 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 40)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 25 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 25)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 26 && devices[i].server.Info.content_type == 3 && devices[i].server.deviceType == 26)
                {
                    showDevices.Add(devices[i]);
                }
                else if (dtp == 0 && devices[i].server.Info.content_type < 3)
                {
                    showDevices.Add(devices[i]);
                }

            }



            ListView_Devices.ItemsSource = null;
            ListView_Devices.ItemsSource = showDevices;



        }


    }

    /// <summary>
    /// 设备选择弹窗列表 viewModel
    /// </summary>
    public class CheckEntity
    {
        /// <summary>
        /// The connection handed back through CallBack when this row is checked.
        /// </summary>
        public TcpServer server;
        /// <summary>
        /// Two-way bound to the row's CheckBox, so ticking a row updates this flag directly.
        /// </summary>
        public bool IsChecked { get; set; }
        public string Name { get; set; }
    }


}
