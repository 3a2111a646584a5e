/*
 * Edits one file's settings and sends them to a group of devices. The constructor reads the name,
 * repeat count, type, display mode and eight timing slots from the file at the given position on
 * the first device. It also collects the names of the other files on every device, for a name
 * check later. The radio buttons set isShow. Edit_Click opens a TimingEditWindow, whose PassParam
 * event calls Receive to store the edited period. Button_Click rejects a duplicate name, builds
 * one command with Send.AlterFile and sends the same bytes to every device.
 */
using DRATARO.Connect;
using DRATARO.Entity;
using DRATARO.Utils;
using DRATARO.Widget;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO
{
    public partial class FileEditWindow : Window
    {
        List<TcpServer> devices;
        /// <summary>
        /// Maps the control names TCB_1 to TCB_8 to fileTimes indices 0 to 7. It is used to find
        /// each control by name and, from a control's Name, to find its slot.
        /// </summary>
        Dictionary<string, int> clocks = new Dictionary<string, int>() {
            { "TCB_1", 0 },
            { "TCB_2", 1 },
            { "TCB_3", 2 },
            { "TCB_4", 3 },
            { "TCB_5", 4 },
            { "TCB_6", 5 },
            { "TCB_7", 6 },
            { "TCB_8", 7 },
        };
        int id;
        /// <summary>
        /// Holds each name found on any device at a position other than the edited one, without
        /// duplicates.
        /// </summary>
        List<string> fileList = new List<string>();
        FileTime[] fileTimes;
        int isShow = 0;
        /// <summary>
        /// Set in Edit_Click just before the dialog opens and read by Receive, so Receive depends
        /// on Edit_Click having run first.
        /// </summary>
        TimingCheckBox currentTimingCheckBox;

        public FileEditWindow(List<TcpServer> servers, int index)
        {
            InitializeComponent();

            devices = servers;
            // The device-side id is one-based: index 2 gives id 3, which is passed to
            // Send.AlterFile.
            id = index + 1;

            //读取文件的参数
            DeviceFile file = devices[0].Files[index];
            TextBox_FileName.Text = file.name;
            TextBox_Repeat.Text = string.Format("{0}", file.repeating);
            // A type other than 0 or 2 leaves Label_Type as it is.
            if (file.type == 0)
            {
                Label_Type.Content = string.Format("{0}", Application.Current.FindResource("Picture"));
            }
            else if (file.type == 2)
            {
                Label_Type.Content = string.Format("{0}", Application.Current.FindResource("Video"));
            }
            isShow = file.isShow;
            if (isShow == 0)
            {
                Radio_1.IsChecked = true;
            }
            else if (isShow == 1)
            {
                Radio_2.IsChecked = true;
            }
            else if (isShow == 2)
            {
                Radio_3.IsChecked = true;
            }

            // fileTimes refers to the same array as file.fileTimes, because arrays are reference
            // types.
            fileTimes = file.fileTimes;
            // For each of the eight controls, copies the slot's period, a new array of its
            // weekdays, and a checked state that is true only when status is 1.
            foreach (string key in clocks.Keys)
            {
                TimingCheckBox obj = this.FindName(key) as TimingCheckBox;
                FileTime o = fileTimes[clocks[key]];
                obj.timeBucket = new TimeBucket(o.startHour, o.startMinute, o.endHour, o.endMinute);
                obj.weeks = o.weeks.ToArray();
                obj.IsChecked = (o.status == 1) ? true : false;
            }

            // One device is enough to hide Radio_3 (model 1) or to show SetTime_Shade (timing
            // disabled) for the whole window.
            foreach (TcpServer item in devices)
            {
                //若有该型号设备，则不显示“播放页面”
                if (item.Version.model == 1) 
                {
                    Radio_3.Visibility = Visibility.Hidden; 
                }

                //若机器禁用定时，则遮挡整个时间控件
                if (item.Info.timing_play_disable == 1)
                {
                    SetTime_Shade.Visibility = Visibility.Visible;
                }

                //检验新名称，必须与设备上其它文件名不同
                List<DeviceFile> fs = item.Files;
                // The check skips the same position on each device. For example, if every device
                // has files a, b, c and index is 1, fileList becomes {a, c}.
                for (int i = 0; i < fs.Count; i++)
                {
                    if (i != index && !fileList.Contains(fs[i].name))
                    {
                        fileList.Add(fs[i].name);
                    }
                }
            }
          
        }

        /// <summary>
        /// 只允许输入数字键
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Key_Down_Times(object sender, KeyEventArgs e)
        {
            // Only the keypad digits and the top-row digits reach the box. Every other key is
            // marked handled, so it is not entered.
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            ///主键盘上0~9键
            else if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void Text_Change_Times(object sender, TextChangedEventArgs e)
        {
            int counts = 0;
            TextBox tb = (TextBox)sender;
            if (tb.Text != null && tb.Text != "")
            {
                // Empty or unreadable text counts as 0 and is raised to 1. For example, "300"
                // becomes 255 and "0" becomes 1.
                int.TryParse(tb.Text, out counts);
            }
            if (counts < 1)//次数不能为0
            {
                counts = 1;
            }
            else if (counts > 255)//次数不能超过255
            {
                counts = 255;
            }
            tb.Text = counts.ToString();
            // Replacing Text resets the caret, so it is moved back to the end to let typing
            // continue.
            tb.SelectionStart = tb.Text.Length;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
            ProcessHelper.toTopWindow(this.Owner);
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radio = sender as RadioButton;
            if (radio == null) return;

            string name = radio.Name;
            switch (name)
            {

                case "Radio_1":
                    // Modes 0 and 1 show Shade. Only Radio_3, mode 2, hides it.
                    Shade.Visibility = Visibility.Visible;
                    isShow = 0;
                    break;
                case "Radio_2":
                    Shade.Visibility = Visibility.Visible;
                    isShow = 1;
                    break;
                case "Radio_3":
                    Shade.Visibility = Visibility.Hidden;
                    isShow = 2;
                    break;
            }
        }

        private void Edit_Click(object sender, MouseButtonEventArgs args)
        {
            TimingCheckBox checkbox = sender as TimingCheckBox;
            currentTimingCheckBox = checkbox;

            // The dialog starts from the checkbox's current values. ShowDialog blocks, and the
            // edited values come back through Receive.
            TimingEditWindow tew = new TimingEditWindow(checkbox.timeBucket, checkbox.weeks, checkbox.IsChecked);
            tew.Owner = this;
            tew.PassParam += new PassParamHandler(Receive);//订阅事件
            tew.ShowDialog();
            
        }

        public void Receive(object sender, TimeBucket t, List<Widget.Week> weeks, bool status)
        {
            currentTimingCheckBox.timeBucket = t;
            currentTimingCheckBox.weeks = weeks.ToArray();
            currentTimingCheckBox.IsChecked = status;
            // The control's Name, for example "TCB_3", gives the slot index, here 2.
            int fileTimeIndex = clocks[currentTimingCheckBox.Name];
            FileTime o = fileTimes[fileTimeIndex];
            o.status = status ? 1 : 0;
            o.startHour = t.startHour;
            o.startMinute = t.startMinute;
            o.endHour = t.endHour;
            o.endMinute = t.endMinute;
            o.weeks = weeks;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string newName = TextBox_FileName.Text;

            //检验新名称，必须与设备上其它文件名不同
            if (fileList.Contains(newName))
            {
                MessageBox.Show(string.Format(Application.Current.FindResource("FileEdit_Tip_NameRepeat").ToString(), newName));
                return;
            }

            // Each slot's status is taken from its checkbox's current IsChecked. Times and
            // weekdays change only through Receive.
            foreach (string key in clocks.Keys)
            {
                TimingCheckBox obj = this.FindName(key) as TimingCheckBox;
                fileTimes[clocks[key]].status = obj.IsChecked ? 1 : 0;
                System.Console.WriteLine(string.Format("checked:{0}", obj.IsChecked));
            }

            // Text_Change_Times keeps this text to digits clamped to 1..255, so Parse gets a
            // number.
            int repeat = int.Parse(TextBox_Repeat.Text);
            // The command is built once and the same bytes go to every device.
            byte[] bytes = Send.AlterFile(id, newName, repeat, isShow, fileTimes);
            foreach (TcpServer dev in devices)
            {
                dev.Command_Send(bytes);
            }
            this.Close();
            ProcessHelper.toTopWindow(this.Owner);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
            ProcessHelper.toTopWindow(this.Owner);
        }
    }
}
