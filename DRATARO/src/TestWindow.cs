/*
 * Shows one connected display device's details and runs test commands against it, logging every
 * result as a line of text. The constructor picks the device, fills the labels through updateInfo,
 * and hooks TcpReceive onto every known connection. It also hooks UdpReceive onto the discovery
 * server, so connections announced later are hooked too. The button handlers send commands through
 * currentTcp, and TcpReceive turns the replies into log lines, using Dispatcher.Invoke for the
 * text-box updates. The paste and text-changed handlers keep the send box as space-separated
 * upper-case hex pairs, and Button_Click appends a CRC16 before sending.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// TestWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TestWindow : Window
    {
        #region 成员字段

        private Connect.TcpServer currentTcp;       //当前设备
        /// <summary>
        /// Lamp-test state flipped by Test_Click: 0 is off and 1 is on. The send thread reads it
        /// again when it builds the LampTest command.
        /// </summary>
        private int test;
        /// <summary>
        /// Holds the full log text. Each handler appends a line and then copies the whole builder
        /// into TextBox_Receive, so clearing the log needs both the builder and the box reset.
        /// </summary>
        private StringBuilder receiveBuilder = new StringBuilder();

        #endregion

        #region 构造及初始化
        public TestWindow(Connect.TcpServer tcp)
        {
            InitializeComponent();
            // When no usable connection is passed in, the first connected device from the shared
            // map is taken instead.
            if (tcp == null || !tcp.IsConnect)
            {
                selectDevice();
            }
            else
            {
                this.currentTcp = tcp;
                updateInfo();
            }

            // Every existing connection is hooked, not only the current one, so that TcpReceive
            // can count file-send replies from all devices.
            foreach (var item in Connect.UdpServer.TcpHashMap.Values)
            {
                item.TcpDelegate += TcpReceive;
            }
            // Connections that appear after the window opens reach UdpReceive, which hooks them as
            // well.
            Connect.UdpServer.getInstance().UdpDelegate += UdpReceive;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Paste is intercepted so that clipboard text is filtered to hex before it lands in
            // the send box.
            DataObject.AddPastingHandler(TextBox_Send, TextBoxPlus_PastingEvent);
        }

        private void UdpReceive(Connect.TcpServer tcpServer)
        {
            // Each newly announced connection gets TcpReceive, whichever device is on show.
            tcpServer.TcpDelegate += TcpReceive;
            // If no device is selected yet, the new connection is used to pick one. selectDevice
            // sets labels, so it runs through the Dispatcher.
            if(currentTcp == null)
            {
                this.Dispatcher.Invoke(new Action(() => selectDevice()));
                return;
            }
            // A reconnect of the device on show is recognised by a matching Mac.
            if (tcpServer != null && currentTcp.Mac == tcpServer.Mac)
            {
                receiveBuilder.Append("设备已连接\n");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.TextBox_Receive.Text = receiveBuilder.ToString();
                }));
            }
        }

        /// <summary>
        /// Counts the devices that reported file-send result 5 since TestPicture_Click last reset
        /// it.
        /// </summary>
        private int sendCount;
        private void TcpReceive(string key, int code, byte[] data)
        {
            // File-send replies are handled for every device, before the currentTcp and key
            // filters below, because the test picture goes to all devices in the map.
            if(code == Connect.Protocol.FileSend)
            {
                this.Dispatcher.Invoke(new Action(() => {
                    if (data[4] != 0)
                    {
                        // Byte 4 holds the result: 0 is ignored, 5 counts toward success, and any
                        // other value logs that device's name with the code. With three devices in
                        // the map, the success line is written once the third 5 arrives.
                        if (data[4] == 5)
                        {
                            sendCount++;
                            if (sendCount == Connect.UdpServer.TcpHashMap.Count)
                            {
                                receiveBuilder.Append("发送文件成功\n");
                                this.TextBox_Receive.Text = receiveBuilder.ToString();
                            }
                        }
                        else
                        {
                            string seriesNo = Connect.UdpServer.TcpHashMap[key].Info.device_name;
                            receiveBuilder.Append($"{seriesNo}发送文件失败:{data[4]}\n");
                            this.TextBox_Receive.Text = receiveBuilder.ToString();
                        }
                    }
                    
                }));
                return;
            }
            // Every other code matters only for the device on show.
            if (currentTcp == null)
                return;
            if (key != currentTcp.Mac)
                return;
            if (code == Connect.Protocol.GetSpeed)
            {
                // The shown speed is 60000000 / r, so a raw 12000 gives 5000. A raw 0 stays 0, so
                // the division never sees zero.
                int r = Connect.Receive.GetSpeed(data);
                if (r == 0)
                {
                    r = 0;
                }
                else
                {
                    r = 60000000 / r;
                }
                receiveBuilder.Append($"转速：{r}\n");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.TextBox_Receive.Text = receiveBuilder.ToString();
                }));
            }
            else if (code == -1)
            {
                // Code -1 is logged as a dropped connection.
                receiveBuilder.Append("连接断开\n");
                this.Dispatcher.Invoke(new Action(() =>{
                    this.TextBox_Receive.Text = receiveBuilder.ToString();
                }));
            }
            else if(code == Connect.Protocol.FirmwareUpdate)
            {
                Console.WriteLine(BitConverter.ToString(data));
                // The FOTA result maps 1 to started, 2 to rejected, 3 to succeeded and anything
                // else to failed.
                int result = Connect.Receive.FOTA(data);
                string str = "";
                if(result == 1)
                {
                    str = $"固件升级：开始\n";
                }
                else if(result == 2)
                {
                    str = $"固件升级：被拒绝\n";
                }
                else if(result == 3)
                {
                    str = $"固件升级：成功\n";
                }
                else
                {
                    str = $"固件升级：失败\n";
                }
                receiveBuilder.Append(str);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.TextBox_Receive.Text = receiveBuilder.ToString();
                }));
            }
            else if(code != Connect.Protocol.Heart 
                && code != Connect.Protocol.PlayList 
                && code != Connect.Protocol.PlayControl 
                && code != Connect.Protocol.OnOff)
            {
                // Replies with other codes land here, except heartbeat, play-list, play-control
                // and on/off replies. A null payload is skipped and anything else is logged as
                // dashed hex such as AA-01-FF.
                if (data == null)
                    return;
                receiveBuilder.Append("receive data:" + BitConverter.ToString(data) + "\n");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.TextBox_Receive.Text = receiveBuilder.ToString();
                }));
            }
        }

        /// <summary>
        /// Takes the first connected entry in the map's enumeration order, then refreshes the
        /// labels. An empty map leaves everything unchanged.
        /// </summary>
        private void selectDevice()
        {
            if (Connect.UdpServer.TcpHashMap.Count == 0)
                return;
            foreach (var item in Connect.UdpServer.TcpHashMap.Values)
            {
                if (item.IsConnect)
                {
                    currentTcp = item;
                    break;
                }
            }
            if (currentTcp != null)
                updateInfo();
        }

        /// <summary>
        /// Resets the log and fills the labels from the device's Info, Version and HeartStatus.
        /// </summary>
        private void updateInfo()
        {
            TextBox_Receive.Text = "";
            receiveBuilder.Clear();
            Label_Name.Content = currentTcp.Info.device_name;
            // The firmware number is shown divided by 100, so 123 becomes 1.23.
            Label_Version.Content = Math.Round((currentTcp.Version.firmware / 100.0), 2).ToString();
            Label_Mac.Content = currentTcp.Info.sn;
            // Both capacities are divided by 1,000,000 and rounded to one decimal, so 15600000
            // shows as 15.6.
            Label_Space.Content = string.Format("{0}(可用)/{1}G",
                Math.Round((currentTcp.Info.sd_capacity_available / 1000.0 / 1000.0), 1),
                Math.Round((currentTcp.Info.sd_capacity_total / 1000.0 / 1000.0), 1));
            string lightStatus = "";
            // Brightness 0, 1 and 2 map to high, medium and low; any other value shows as none.
            switch (currentTcp.Info.brightness)
            {
                case 0: lightStatus = "高"; break;
                case 1: lightStatus = "中"; break;
                case 2: lightStatus = "低"; break;
                default: lightStatus = "无"; break;
            }
            Label_Light.Content = lightStatus;
            // Values above 360 are shifted down by 720, so 700 shows as -20°. Values of 360 and
            // below show unchanged.
            int angle = currentTcp.Info.angle > 360 ? currentTcp.Info.angle - 720 : currentTcp.Info.angle;
            Label_Angle.Content = $"{angle}°";
            Label_WiFi_Name.Content = currentTcp.Info.lan_name;
            Label_WiFi_Pwd.Content = currentTcp.Info.lan_password;
            Label_Status.Content = currentTcp.HeartStatus;
        }
        #endregion

        #region 按钮

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            // Clearing currentTcp makes the device-specific branches of TcpReceive return early,
            // and the handlers hooked by the constructor and UdpReceive are taken off.
            this.currentTcp = null;
            foreach (var item in Connect.UdpServer.TcpHashMap.Values)
            {
                item.TcpDelegate -= TcpReceive;
            }
            Connect.UdpServer.getInstance().UdpDelegate -= UdpReceive;
            Close();
            Utils.ProcessHelper.toTopWindow(Owner);
        }

        private void Send_Clear_Click(object sender, RoutedEventArgs e)
        {
            TextBox_Send.Text = "";
        }

        private void Receive_Clear_Click(object sender, RoutedEventArgs e)
        {
            TextBox_Receive.Text = "";
            receiveBuilder.Clear();
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            if (currentTcp == null)
                return;
            // Each click flips the lamp test between on and off and logs which one started.
            if (test == 0)
            {
                test = 1;
                receiveBuilder.Append("灯条测试：开始\n");
                TextBox_Receive.Text = receiveBuilder.ToString();
            }
            else
            {
                test = 0;
                receiveBuilder.Append("灯条测试：结束\n");
                TextBox_Receive.Text = receiveBuilder.ToString();
            }

            // The commands go out on their own thread, so the 100 ms pause between Switch(0) and
            // LampTest does not hold up the window; the thread keeps its own reference, as
            // closing the window clears currentTcp.
            Connect.TcpServer tcp = currentTcp;
            new System.Threading.Thread(() =>
            {
                tcp.Command_Send(Connect.Send.Switch(0));
                System.Threading.Thread.Sleep(100);
                Console.WriteLine(BitConverter.ToString(Connect.Send.LampTest(test)));
                tcp.Command_Send(Connect.Send.LampTest(test));
            }).Start();
        }

        private void Speed_Click(object sender, RoutedEventArgs e)
        {
            if (currentTcp == null)
                return;
            // The reply arrives later through TcpReceive under Protocol.GetSpeed.
            currentTcp.Command_Send(Connect.Send.GetSpeed());
        }

        private void TestPicture_Click(object sender, RoutedEventArgs e)
        {
            // The test picture goes to every device in the map, not only the one on show.
            if (Connect.UdpServer.TcpHashMap.Count == 0)
                return;
            // Reset so that the FileSend replies in TcpReceive count this round only.
            sendCount = 0;
            foreach (var item in Connect.UdpServer.TcpHashMap.Values)
            {
                // An exception for one device is swallowed and the loop goes on to the next.
                try
                {
                    string dir = System.Windows.Forms.Application.StartupPath + "/tmp/" + item.Mac;
                    // The folder ends up empty either way, created new or deleted and recreated,
                    // so the four images below are written fresh on every click.
                    if (!System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    else
                    {
                        Utils.FileTool.DeleteDir(dir);
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    string[] paths = System.IO.Directory.GetFiles(dir);
                    if (paths.Length == 0)
                    {
                        string file = dir + "/1.jpg";
                        System.Drawing.Bitmap bitmap = Utils.DrawTool.CreateWhiteImage(800, 800, System.Drawing.Color.Red);
                        bitmap.Save(file);
                        bitmap.Dispose();
                        file = dir + "/2.jpg";
                        bitmap = Utils.DrawTool.CreateWhiteImage(800, 800, System.Drawing.Color.Green);
                        bitmap.Save(file);
                        bitmap.Dispose();
                        file = dir + "/3.jpg";
                        bitmap = Utils.DrawTool.CreateWhiteImage(800, 800, System.Drawing.Color.Blue);
                        bitmap.Save(file);
                        bitmap.Dispose();
                        file = dir + "/4.jpg";
                        bitmap = Utils.DrawTool.CreateWhiteImage(800, 800, System.Drawing.Color.White);
                        bitmap.Save(file);
                        bitmap.Dispose();
                        // The paths are listed in order 1 to 4: red, green, blue and white.
                        paths = new string[] { dir + "/1.jpg", dir + "/2.jpg", dir + "/3.jpg", dir + "/4.jpg" };
                    }

                    int count = paths.Length;
                    string hexId = Utils.Times.GetHexId();
                    // count is 4 here, and each device gets its own id from Utils.Times.GetHexId.
                    item.SendFile("测试图", 2000, count, hexId, 2, "");
                }
                catch (Exception) { }
            }
            // Only the start is logged here; the outcome arrives through TcpReceive.
            receiveBuilder.Append($"发送文件中。。。\n");
            TextBox_Receive.Text = receiveBuilder.ToString();
        }

        private void Firmware_Click(object sender, RoutedEventArgs e)
        {
            if (currentTcp == null)
                return;
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Multiselect = false;//多选
            dialog.Title = "选择固件";
            dialog.Filter = "选择文件|*.POVC";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Upgrade progress is reported through TcpReceive under Protocol.FirmwareUpdate.
                currentTcp.updatePackage(dialog.FileName);
            }
        }

        #endregion

        #region 发送
        /// <summary>
        /// Reformats the box as upper-case hex pairs split by spaces. Spaces and 0x prefixes are
        /// removed, non-hex characters dropped, and a space goes after every pair. For "0x1a2B3"
        /// the digits are 1a2B3, and spaces go in at index 2 and 5, giving "1A 2B 3"; with an even
        /// digit count the trailing space is trimmed. Setting Text runs this handler again, but
        /// text already in this form comes out unchanged.
        /// </summary>
        private void TextBox_Send_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string str = TextBox_Send.Text.Replace(" ", "");
                char[] array = str.Replace("0x", "").Replace("0X", "").ToCharArray();
                var sb = new StringBuilder();
                foreach (var c in array)
                {
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))
                    {
                        sb.Append(c);
                    }
                }
                str = sb.ToString();
                int num = str.Length / 2;
                int num2 = 2;
                for (int j = 0; j < num; j++)
                {
                    str = str.Insert(num2, " ");
                    num2 += 3;
                }

                TextBox_Send.Text = str.TrimEnd().ToUpper();
                // Puts the caret after the last character once the text has been replaced.
                TextBox_Send.SelectionStart = TextBox_Send.Text.Length;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void TextBoxPlus_PastingEvent(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                // The default paste is cancelled and the whole box is replaced by the filtered
                // clipboard text. That text keeps hex digits and spaces, and TextChanged then
                // pairs it up.
                e.CancelCommand();
                string str = Clipboard.GetDataObject().GetData(DataFormats.Text).ToString().Replace("0x", "").Replace("0X", "");
                char[] array = str.ToCharArray();
                var sb = new StringBuilder();
                foreach (var c in array)
                {
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f') || c == ' ')
                    {
                        sb.Append(c);
                    }
                }
                TextBox_Send.Text = sb.ToString();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (currentTcp == null)
                return;
            string str = TextBox_Send.Text;
            // Empty or spaces-only input sends nothing.
            if (str == null || str == "" || str.Replace(" ", "") == "")
                return;
            byte[] array = strToToHexByte(str);
            // Two extra bytes are reserved at the end for the CRC, so AA 01 becomes AA 01 followed
            // by two CRC bytes.
            var array2 = new byte[array.Length + 2];
            System.Array.Copy(array, 0, array2, 0, array.Length);
            AddCrc(array2);
            currentTcp.Command_Send(array2);
        }
        /// <summary>
        /// 字符串转16进制字节数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        private static byte[] strToToHexByte(string hexString)
        {
            // Spaces are removed and each two characters are parsed as one base-16 byte, so "1A2B"
            // gives 0x1A and 0x2B.
            hexString = hexString.Replace(" ", "");
            if (hexString.Length % 2 != 0)
            {
                // A lone last digit is read as its own byte, so "ABC" gives 0xAB and 0x0C.
                hexString = hexString.Insert(hexString.Length - 1, "0");
            }
            byte[] array = new byte[hexString.Length / 2];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return array;
        }

        private static void AddCrc(byte[] data)
        {
            // The CRC16 covers every byte except the last two, which are then overwritten in the
            // order GetCrc16Bytes returns them. data must hold at least two bytes.
            byte[] crc16Bytes = Utils.Crc16.GetCrc16Bytes(data, 0, data.Length - 2);
            data[data.Length - 2] = crc16Bytes[0];
            data[data.Length - 1] = crc16Bytes[1];
        }
        #endregion
    }
}
