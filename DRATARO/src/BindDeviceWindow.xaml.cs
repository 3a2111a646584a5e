/*
 * Lets the user bind one of the given secondary units to the current main unit. The constructor
 * turns each TcpServer into an ItemEntity row holding its MAC and device name, in the same order
 * as the list. Hovering a row sends a select-device command to that unit's connection, found by
 * MAC in UdpServer.TcpHashMap: flag 1 on enter, 0 on leave. Choosing a row writes its MAC into the
 * main unit's DC.Mac, clears that MAC from the other main units, raises CallBack, closes the
 * window and passes Owner to ProcessHelper.toTopWindow.
 */
using DRATARO.Connect;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DRATARO
{
    /// <summary>
    /// 绑定分机对话框
    /// </summary>
    public partial class BindDeviceWindow : Window
    {
        // 当前主机对象
        private Entity.Device mDevice;

        // 被绑定的分机列表
        private List<TcpServer> mServers;

        // 主机列表
        private List<Entity.Device> mDevices;

        /// <summary>
        /// Row source for ListView_Device, filled once in the constructor in servers order, so
        /// SelectedIndex can be used as an index into it.
        /// </summary>
        private ObservableCollection<ItemEntity> items = new ObservableCollection<ItemEntity>();


        /// <summary>
        /// 绑定分机的回调委托
        /// </summary>
        public event BindDeviceWindowDelegate CallBack;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="device">当前主机</param>
        /// <param name="servers">被绑定的分机列表</param>
        /// <param name="devices">主机列表</param>
        public BindDeviceWindow(
            Entity.Device device, List<TcpServer> servers,
            List<Entity.Device> devices
            )
        {
            InitializeComponent();

            txtTitle.Text = string.Format(
                (string)Application.Current.FindResource("BindDevice_TextBlock_Title"),
                device.Name
                );

            mDevice = device;
            mServers = servers;
            mDevices = devices;

            foreach (TcpServer s in servers)
            {
                ItemEntity ie = new ItemEntity();
                ie.Mac = s.Mac;
                ie.Name = s.Info.device_name;

                items.Add(ie);
            }

            ListView_Device.ItemsSource = items;

        }

        /// <summary>
        /// 点击关闭窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            Close();
            Utils.ProcessHelper.toTopWindow(Owner);
        }

        /// <summary>
        /// 鼠标进入Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid grid = sender as Grid;

            // The template's only Label holds the row's MAC through the Mac binding, so the name
            // column is not needed for the lookup.
            Label label = grid.Children.OfType<Label>().First();

            try
            {
                string mac = (string)label.Content;

                // Flag 1 is sent on mouse enter and 0 on mouse leave, so each hover is followed by
                // a matching reset.
                byte[] bit = Send.SelectDevice(1);

                TcpServer server = UdpServer.TcpHashMap[mac];

                // A null lookup result or a dropped connection sends nothing, and the empty catch
                // swallows any exception from the cast, lookup or send, so hovering never surfaces
                // an error.
                if (server != null && server.IsConnect)
                {
                    server.Command_SendAnsy(bit);
                }

            }
            catch { }


        }

        /// <summary>
        /// 鼠标离开Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid grid = sender as Grid;

            Label label = grid.Children.OfType<Label>().First();

            try
            {
                string mac = (string)label.Content;

                byte[] bit = Send.SelectDevice(0);

                TcpServer server = UdpServer.TcpHashMap[mac];

                if (server != null && server.IsConnect)
                {
                    server.Command_SendAnsy(bit);
                }
            }
            catch { }

        }


        /// <summary>
        /// 点击想机绑定该分机
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int index = ListView_Device.SelectedIndex;

            ItemEntity ie = items[index];

            // Picking the MAC that is already bound leaves all data untouched and skips CallBack,
            // but the window still closes.
            if (mDevice.DC.Mac != ie.Mac)
            {

                // Clearing this MAC from every main unit in mDevices first keeps a secondary unit
                // bound to at most one of them. If mDevice is itself in that list, its value is
                // cleared here and then overwritten below.
                foreach (Entity.Device ed in mDevices)
                {
                    if (ed.DC.Mac == ie.Mac)
                    {
                        ed.DC.Mac = "";
                    }
                }

                mDevice.DC.Mac = ie.Mac;

                // CallBack runs only after all MAC fields are updated, so the handler sees the
                // final bindings.
                if (CallBack != null)
                {
                    CallBack();
                }

            }

            Close();

            Utils.ProcessHelper.toTopWindow(Owner);

        }



    }


    /// <summary>
    /// 设备绑定 ListView DataTemplate ViewModle
    /// </summary>
    class ItemEntity
    {
        public string Mac { get; set; }
        public string Name { get; set; }
    }
}
