/*
 * Lets the user edit one on/off time slot: a start and end time, the weekdays it applies to and an
 * enabled flag. The constructor loads the given slot into the pickers and weekday boxes, and
 * Time_Changed keeps the cached start and end times current. The confirm button checks that the
 * end is after the start, raises PassParam with the new slot and the checked days, and then
 * closes. The enabled flag is kept in a string dependency property that the enable check box binds
 * to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// Receives the confirmed time slot, the checked weekdays in Monday-to-Sunday order and the
    /// enabled flag.
    /// </summary>
    public delegate void PassParamHandler(object sender, Widget.TimeBucket _timeSpan, List<Widget.Week> weeks, bool status);

    /// <summary>
    /// TimingEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TimingEditWindow : Window
    {
        public event PassParamHandler PassParam;
        /// <summary>
        /// Stores the enabled flag as the text of a bool, so the XAML check box can bind to it by
        /// the name status.
        /// </summary>
        public static readonly DependencyProperty property =
               DependencyProperty.Register("status", typeof(string), typeof(TimingEditWindow), new FrameworkPropertyMetadata(""));

        private TimeSpan startTime;
        private TimeSpan endTime;

        /// <summary>
        /// The getter parses the stored text with Convert.ToBoolean. The setter also hides the
        /// shade over the weekday boxes when enabled and shows it when disabled.
        /// </summary>
        private bool status
        {
            get { return Convert.ToBoolean(GetValue(property)); }
            set
            {
                SetValue(property, $"{value}");
                Shade.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public TimingEditWindow(Widget.TimeBucket time, Widget.Week[] weeks, bool status)
        {
            InitializeComponent();
            StartTime.Hour = time.startHour;
            StartTime.Minute = time.startMinute;
            EndTime.Hour = time.endHour;
            EndTime.Minute = time.endMinute;

            // The cached times start from the loaded picker values, so TimeCompare has valid input
            // even if no change event fires.
            startTime = StartTime.TimeSpan;
            endTime = EndTime.TimeSpan;

            // Only the listed days get checked; a day listed twice is just checked again.
            foreach (var week in weeks)
            {
                switch (week)
                {
                    case Widget.Week.Mon: Mon.IsChecked = true; continue;
                    case Widget.Week.Tue: Tue.IsChecked = true; continue;
                    case Widget.Week.Wed: Wed.IsChecked = true; continue;
                    case Widget.Week.Thu: Thu.IsChecked = true; continue;
                    case Widget.Week.Fri: Fri.IsChecked = true; continue;
                    case Widget.Week.Sat: Sat.IsChecked = true; continue;
                    case Widget.Week.Sun: Sun.IsChecked = true; continue;
                }
            }
            this.status = status;
        }

        /// <summary>
        /// 时间改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="time"></param>
        private void Time_Changed(object sender, TimeSpan time)
        {
            Widget.TimeSpanPicker tp = sender as Widget.TimeSpanPicker;
            // Both pickers share this handler and are told apart by their Name.
            if (tp.Name == "StartTime")
            {
                startTime = time;
                return;
            }
            if (tp.Name == "EndTime")
            {
                endTime = time;
            }
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 确认添加
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //判断时间大小
            if (!TimeCompare(startTime, endTime))
            {
                // Equal or reversed times show the warning and keep the window open.
                Tips.Visibility = Visibility.Visible;
                return;
            }
            Tips.Visibility = Visibility.Hidden;

            // With no subscriber, the window closes without passing anything on.
            if (PassParam != null)
            {
                // The slot is built from the pickers' current Hour and Minute, while the check
                // above used the cached TimeSpans.
                Widget.TimeBucket timeBucket = new Widget.TimeBucket(StartTime.Hour, StartTime.Minute, EndTime.Hour, EndTime.Minute);
                List<Widget.Week> weeks = new List<Widget.Week>();
                if (Mon.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Mon);
                }
                if (Tue.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Tue);
                }
                if (Wed.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Wed);
                }
                if (Thu.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Thu);
                }
                if (Fri.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Fri);
                }
                if (Sat.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Sat);
                }
                if (Sun.IsChecked.Value)
                {
                    weeks.Add(Widget.Week.Sun);
                }
                PassParam(this, timeBucket, weeks, status);
            }
            this.Close();
        }

        /// <summary>
        /// 曰期全选事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Enable_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            // Checking the box uncovers the weekday boxes. If no day is ticked at that moment, all
            // seven get ticked.
            Shade.Visibility = checkBox.IsChecked == true ? Visibility.Hidden : Visibility.Visible;
            if (checkBox.IsChecked == true && Mon.IsChecked != true && Tue.IsChecked != true && Wed.IsChecked != true
                && Thu.IsChecked != true && Fri.IsChecked != true && Sat.IsChecked != true && Sun.IsChecked != true)
            {
                this.Mon.IsChecked = this.Tue.IsChecked = this.Wed.IsChecked = this.Thu.IsChecked = this.Fri.IsChecked = this.Sat.IsChecked = this.Sun.IsChecked = true;
            }
        }

        /// <summary>
        /// 比较
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        private bool TimeCompare(TimeSpan t1, TimeSpan t2)
        {
            // Only hours and minutes count. 08:30 against 08:30 gives 510 and 510 and returns
            // false, and 23:00 to 01:00 gives 1380 and 60, so a slot that crosses midnight is
            // refused.
            int t1ff = t1.Hours * 60 + t1.Minutes;
            int t2ff = t2.Hours * 60 + t2.Minutes;
            if (t2ff <= t1ff)
                return false;
            return true;
        }
    }
}
