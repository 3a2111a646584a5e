/*
 * One schedule row: a check box, a time span line, a weekday line and an Edit text that raises
 * EditClick. Callers set timeBucket and weeks, and their setters turn them into the Timing and
 * Weeks strings the markup binds to. IsChecked is stored as a string dependency property and
 * converted to and from bool by its wrapper. The constructor fills all three, so the row starts as
 * 00:00-00:00, null and unchecked.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace DRATARO.Widget {
    /// <summary>
    /// TimingCheckBox.xaml 的交互逻辑
    /// </summary>
    public partial class TimingCheckBox : UserControl {

        public static readonly DependencyProperty TimingProperty =
            DependencyProperty.Register("Timing", typeof(string), typeof(TimingCheckBox),
                new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty WeeksProperty =
            DependencyProperty.Register("Weeks", typeof(string), typeof(TimingCheckBox),
                new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Registered as string, not bool: the wrapper stores "True" or "False", and bindings read
        /// that string directly without the wrapper's conversion.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(string), typeof(TimingCheckBox),
                new FrameworkPropertyMetadata(""));

        public string Timing
        {
            set { SetValue(TimingProperty, value); }
            get
            {
                return (string)GetValue(TimingProperty);
            }
        }

        public string Weeks
        {
            set { SetValue(WeeksProperty, value); }
            get
            {
                return (string)GetValue(WeeksProperty);
            }
        }

        public bool IsChecked
        {
            set { SetValue(IsCheckedProperty, string.Format("{0}", value)); }
            get
            {
                // Convert.ToBoolean throws FormatException on the empty default, so the
                // constructor stores "False" before any read.
                return System.Convert.ToBoolean(GetValue(IsCheckedProperty));
            }
        }

        private TimeBucket _timeBucket;
        public TimeBucket timeBucket
        {
            get { return _timeBucket; }
            set
            {
                _timeBucket = value;
                // Pads to two digits with no range check: TimeBucket(8, 5, 17, 30) shows
                // 08:05-17:30, while 125 prints as 125. A null value throws here.
                this.Timing = value.startHour.ToString("00") + ":" + value.startMinute.ToString("00") + "-" + value.endHour.ToString("00") + ":" + value.endMinute.ToString("00");
            }
        }

        private Week[] _weeks;
        public Week[] weeks
        {
            get { return _weeks; }
            set
            {
                _weeks = value;
                string str = "";
                foreach (var item in value)
                {
                    // Each entry gets a leading space, so entries A and B show as " A B"; an empty
                    // array shows the text null.
                    str += " " + item.ToString();
                    
                }
                this.Weeks = (str == "" ? "null" : str);
            }
        }

        public event MouseButtonEventHandler EditClick;

        public TimingCheckBox() {
            InitializeComponent();

            this.timeBucket = new TimeBucket(0, 0, 0, 0);
            this.weeks = new Week[] {};
            this.IsChecked = false;
        }

        private void
            Click_Edit(object sender, MouseButtonEventArgs args) {
            // The sender is this control rather than the clicked text; the event fires on
            // left-button release over the Edit text.
            if (EditClick != null) EditClick(this, args);
        }
    }

    /// <summary>
    /// Plain holder for a start and end hour and minute. Values are stored as given, with no check
    /// that they are valid times or that the end follows the start.
    /// </summary>
    public class TimeBucket {

        public int startHour { get; set; }
        public int startMinute { get; set; }

        public int endHour { get; set; }
        public int endMinute { get; set; }

        public TimeBucket(int _sHour, int _sMinute,
            int _eHour, int _eMinute)
        {
            this.startHour = _sHour;
            this.startMinute = _sMinute;
            this.endHour = _eHour;
            this.endMinute = _eMinute;
        }
    }
}
