/*
 * An image-only button. Its picture is an ImageBrush filling a rectangle inside a border. Image,
 * GetImage and SetImage all read or replace that same brush source. On hover the image switches to
 * EnterImage or LeaveImage when those are set. ClickEvent fires only when a left-button press on
 * the control is followed by a release.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DRATARO.Widget
{
    /// <summary>
    /// ImageButton.xaml 的交互逻辑
    /// </summary>
    public partial class ImageButton
    {
        public event MouseButtonEventHandler ClickEvent;
        /// <summary>
        /// Set on press and cleared after every release. A release that was not preceded by a press
        /// on this control therefore raises nothing.
        /// </summary>
        private bool isMouseDown;

        private int id;

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public ImageSource Image
        {
            get
            {
                return m_ImageBrush.ImageSource;
            }
            set
            {
                m_ImageBrush.ImageSource = value;
            }
        }
        public ImageSource EnterImage
        {
            get
            {
                return enterImage;
            }
            set
            {
                enterImage = value;
            }
        }
        /// <summary>
        /// 鼠标离开后的图片
        /// </summary>
        public ImageSource LeaveImage
        {
            get
            {
                return leaveImage;
            }
            set
            {
                leaveImage = value;
            }
        }
        public ImageSource enterImage;
        public ImageSource leaveImage;

        public ImageSource GetImage()
        {
            return m_ImageBrush.ImageSource;
        }
        public void SetImage(ImageSource value)
        {
            m_ImageBrush.ImageSource = value;
        }

        public Brush Background
        {
            get { return m_Border.Background; }
            set { m_Border.Background = value; }
        }



        public ImageButton()
        {
            InitializeComponent();
        }

        private void UserControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.isMouseDown = true;
            // Passing true makes the handler run even when a child element has already marked the
            // release as handled. The registration of an earlier press is removed first, so one
            // stays.
            this.RemoveHandler(UIElement.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler(this.UserControl_MouseLeftButtonUp));
            this.AddHandler(UIElement.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler(this.UserControl_MouseLeftButtonUp), true);
        }

        private void UserControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.ClickEvent != null && this.isMouseDown)
                this.ClickEvent(sender, e);
            this.isMouseDown = false;
        }

        private void Mouse_Enter(object sender, MouseEventArgs e)
        {
            // A null enter image leaves whatever picture is currently shown, and the leave handler
            // works the same way.
            if (enterImage != null)
            {
                m_ImageBrush.ImageSource = enterImage;
            }
        }

        private void Mouse_Leave(object sender, MouseEventArgs e)
        {
            if (leaveImage != null)
            {
                m_ImageBrush.ImageSource = leaveImage;
            }
        }
    }
}
