/*
 * A button made of an icon and a label. Its border background changes to DownBackground on press
 * and back to UpBackground on release or when the pointer leaves. Title is a dependency property
 * that the label binds to. Image, bBackground and titleColor forward directly to the named
 * elements. ClickEvent fires on every mouse-up over the control.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DRATARO.Widget
{
    /// <summary>
    /// ImageTextButton.xaml 的交互逻辑
    /// </summary>
    public partial class ImageTextButton
    {
        /// <summary>
        /// If this is left null, the border has no background while the button is pressed.
        /// </summary>
        private System.Windows.Media.Brush downBackground;

        public System.Windows.Media.Brush DownBackground
        {
            get { return downBackground; }
            set { downBackground = value; }
        }
        private System.Windows.Media.Brush upBackground;

        public System.Windows.Media.Brush UpBackground
        {
            get { return upBackground; }
            set { upBackground = value; }
        }
        public event MouseButtonEventHandler ClickEvent;

        public ImageSource Image
        {
            get
            {
                return Icon.Source;
            }
            set
            {
                Icon.Source = value;
            }
        }
        public static readonly DependencyProperty TitleProperty =
           DependencyProperty.Register("Title", typeof(string), typeof(ImageTextButton),
           new FrameworkPropertyMetadata(""));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public Brush bBackground
        {
            get { return border.Background; }
            set { border.Background = value; }
        }
        public Brush titleColor
        {
            get { return Text.Foreground; }
            set { Text.Foreground = value; }
        }



        public ImageTextButton()
        {
            InitializeComponent();
        }


        private void Mouse_Down(object sender, MouseButtonEventArgs e)
        {
            border.Background = downBackground;
        }

        /// <summary>
        /// No press state is kept, so a release over the control raises ClickEvent even when the
        /// press began outside it. Any mouse button triggers this.
        /// </summary>
        private void Mouse_Up(object sender, MouseButtonEventArgs e)
        {
            border.Background = upBackground;

            if (this.ClickEvent != null)
                this.ClickEvent(sender, e);
        }

        private void Mouse_Leave(object sender, MouseEventArgs e)
        {
            // Resets the pressed look if the pointer leaves during a press, so the button does not
            // stay in its down colour.
            border.Background = upBackground;
        }

    }
}
