/*
 * Shown when devices hold different numbers of files. It finds the smallest count and splits the
 * devices into those at that count (replenish) and those above it (delete). It offers resending
 * only under the conditions checked in the constructor. It lists the names of devices whose count
 * differs from the most common count. OK closes the window and reports the choice through
 * CallBack: handle 0 with the replenish list and the minimum plus one, or handle 1 with the delete
 * list and the minimum.
 */
using DRATARO.Connect;
using DRATARO.DataBase;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DRATARO
{
    /**
     * 弹窗操作跟文件相关
     **/
    public partial class FileTipsWindow : Window
    {
        List<TcpServer> servers_replenish;
        List<TcpServer> servers_delete;        
        /// <summary>
        /// The smallest file count among the devices.
        /// </summary>
        int fileCount;


        public FileTipsWindowDelegate CallBack;

        public FileTipsWindow(List<TcpServer> servers)
        {
            InitializeComponent();

            // servers must contain at least one device.
            int minCount = servers[0].Files.Count;
            foreach (TcpServer server in servers)
            {
                minCount = server.Files.Count < minCount ? server.Files.Count : minCount;
            }
            fileCount = minCount;
            // Resend stays offered only if every device at the minimum has a stored "ReSend_" +
            // Mac value other than the text "null", and no other device is more than one file
            // ahead. For example, counts 3,3,4 allow resend, while counts 3,5 force delete.
            bool bo = true;
            servers_replenish = new List<TcpServer>();
            servers_delete = new List<TcpServer>();
            foreach (TcpServer server in servers)
            {
                if (server.Files.Count == minCount)
                {
                    servers_replenish.Add(server);
                    string value = SharedPreferences.getInstance().get("ReSend_" + server.Mac);
                    if (value == "null")
                    {
                        bo = false;
                    }
                }
                else
                {
                    servers_delete.Add(server);
                    if (server.Files.Count - minCount > 1)
                    {
                        bo = false;
                    }
                }
            }
            if (!bo)
            {
                RadioButton_ReSend.IsEnabled = false;
                RadioButton_Delete.IsChecked = true;
            }
            else
            {
                RadioButton_ReSend.IsChecked = true;
            }

     
            Dictionary<string, DevFileCount> counts = FileNumCheck(servers);
            string text = "";
            foreach (DevFileCount count in counts.Values)
            {
                // Each name is quoted and followed by a comma, then the resource text is appended.
                text += "\""+count.name+"\",";
            }
            TextBlock_Tips.Text = text + string.Format("{0}", Application.Current.FindResource("FileTips_TipBox_FileNumDifferent"));

        }

        private Dictionary<string, DevFileCount> FileNumCheck(List<TcpServer> servers)
        {

            // Maps a file count to how many devices have it.
            Dictionary<int, int> fileDic = new Dictionary<int, int>();
            foreach (TcpServer dev in servers)
            {
                int tempCount = dev.Files.Count;
                if (!fileDic.ContainsKey(tempCount))
                {
                    fileDic.Add(tempCount, 1);
                }
                else
                {
                    fileDic[tempCount] = fileDic[tempCount] + 1;
                }
            }

            Dictionary<string, DevFileCount> dic = new Dictionary<string, DevFileCount>();
            // When all devices share one count, the result is empty and no names are listed.
            if (fileDic.Count < 2)
            {
                return dic;
            }

            //找出最出现最多的文件个数
            int maxFileNumber = -1, keyId = 0;
            // The strict comparison keeps the first count reached among equal frequencies. For
            // example, counts 3,3,4 give {3:2, 4:1}, so keyId is 3 and only the device with 4
            // files is listed.
            foreach (int key in fileDic.Keys)
            {
                if (maxFileNumber < fileDic[key])
                {
                    maxFileNumber = fileDic[key];
                    keyId = key;
                }
            }

            foreach (TcpServer dev in servers)
            {
                if (dev.Files.Count != keyId)
                {
                    DevFileCount devFile = new DevFileCount();
                    devFile.name = dev.Info.device_name;
                    devFile.count = dev.Files.Count;
                    // Keyed by Mac, with null read as "". Add throws if two listed devices share a
                    // key.
                    dic.Add(dev.Mac ?? "", devFile);
                }
            }
            return dic;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Button_Click_Ok(object sender, RoutedEventArgs e)
        {
            // If neither radio button is checked, handle stays 0.
            int handle = 0;
            if (RadioButton_ReSend.IsChecked.Value)
            {
                handle = 0;
            }
            else if (RadioButton_Delete.IsChecked.Value)
            {
                handle = 1;
            }

            // The window closes before CallBack runs.
            this.Close();
            if (CallBack != null)
            {
                //补充
                if (handle == 0)
                {
                    // For example, a minimum of 3 passes 4 for resend, while delete passes 3.
                    CallBack(servers_replenish, fileCount + 1, handle);
                }
                //删除
                else
                {
                    CallBack(servers_delete, fileCount, handle);
                }
            }
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
