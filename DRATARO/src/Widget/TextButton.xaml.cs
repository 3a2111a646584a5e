/*
 * Text label inside a border that acts as a button. Pressing the mouse shows DownBackground,
 * releasing restores UpBackground and raises ClickEvent, and leaving the control restores
 * UpBackground without a click. The styling properties write straight to the named border and
 * label, so they can be set but not bound. Title is the one dependency property, and the label
 * binds to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRATARO.Widget
{
    /// <summary>
    /// TextButton.xaml 的交互逻辑
    /// </summary>
    public partial class TextButton : UserControl
    {
        /// <summary>
        /// Both brushes start null, so until they are set a press or release clears the border
        /// background.
        /// </summary>
        private Brush downBackground;
        private Brush upBackground;
        public event MouseButtonEventHandler ClickEvent;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(TextButton),
                new FrameworkPropertyMetadata(""));

        public Brush bBackground
        {
            get { return border.Background; }
            set { border.Background = value; }
        }

        public Brush DownBackground
        {
            get { return downBackground; }
            set { downBackground = value; }
        }

        public Brush UpBackground
        {
            get { return upBackground; }
            set { upBackground = value; }
        }

        public double TitleSize
        {
            get { return Text.FontSize; }
            set { Text.FontSize = value; }
        }

        public CornerRadius BorderCornerRadius
        {
            get { return border.CornerRadius; }
            set { border.CornerRadius = value; }
        }

        public string Title
        {
            set { SetValue(TitleProperty, value); }
            get { return (string) GetValue(TitleProperty); }
        }

        public Brush TitleColor
        {
            get { return Text.Foreground; }
            set { Text.Foreground = value; }
        }

        public TextButton()
        {
            InitializeComponent();
        }

        private void Mouse_Down(object sender, MouseButtonEventArgs e)
        {
            border.Background = this.downBackground;
        }

        private void Mouse_Up(object sender, MouseButtonEventArgs e)
        {
            border.Background = this.upBackground;
            // Fires on release of any mouse button over the control, whether or not the press
            // began on it; the sender is this TextButton.
            if (ClickEvent != null) ClickEvent(sender, e);
        }

        private void Mouse_Leave(object sender, MouseEventArgs e)
        {
            border.Background = this.upBackground;
        }
    }
}
