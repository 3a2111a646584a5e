/*
 * A range bar with two 30-wide thumbs on a canvas. Each thumb's Canvas.Left starts from a one-way
 * binding to Start_Margin or End_Margin. The drag handlers then move the thumbs directly with
 * Canvas.SetLeft, which writes a local value that replaces that binding. The start thumb stays
 * between the left edge and 30 units before the end thumb, and the end thumb stays between 30
 * units after the start thumb and the right edge. Setting Height recalculates the bar height and
 * both margins. A thumb turns red while dragged.
 */
using System.Windows;
using System.Windows.Media;

namespace DRATARO.Widget
{
    /// <summary>
    /// DoubleButtonSlider.xaml 的交互逻辑
    /// </summary>
    public partial class DoubleButtonSlider
    {
        /// <summary>
        /// Thumb 大小(为正方形)
        /// </summary>
        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(double), typeof(DoubleButtonSlider),
            new FrameworkPropertyMetadata(0D));
        /// <summary>
        /// 底部条高度
        /// </summary>
        public static readonly DependencyProperty Slider_HeightProperty =
            DependencyProperty.Register("Slider_Height", typeof(double), typeof(DoubleButtonSlider),
            new FrameworkPropertyMetadata(10D));
        /// <summary>
        /// The default of -15 is half of the 30-wide thumb, so the start thumb's centre sits on the
        /// bar's left edge.
        /// </summary>
        public static readonly DependencyProperty Start_MarginProperty =
            DependencyProperty.Register("Start_Margin", typeof(double), typeof(DoubleButtonSlider),
            new FrameworkPropertyMetadata(-15D));
        /// <summary>
        /// The default of 185 equals the XAML width of 200 minus 15, so the end thumb's centre sits
        /// on the right edge.
        /// </summary>
        public static readonly DependencyProperty End_MarginProperty =
            DependencyProperty.Register("End_Margin", typeof(double), typeof(DoubleButtonSlider),
            new FrameworkPropertyMetadata(185D));
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            // Only this CLR setter derives the other values. For example, with Height 30 and Width
            // 200 it gives a bar height of 10, a start margin of -15 and an end margin of 185,
            // which match the defaults.
            set
            {
                SetValue(HeightProperty, value);
                SetValue(Slider_HeightProperty, value / 3);
                SetValue(Start_MarginProperty, (-value) / 2);
                // This reads the current Width, so Width must be set before Height for the end
                // margin to be correct.
                SetValue(End_MarginProperty, Width - value / 2);
            }
        }
        public DoubleButtonSlider()
        {
            InitializeComponent();
        }
        #region Thumb
        private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Both thumbs share these handlers, so any sender other than Thumb_Start is treated as
            // the end thumb.
            if ((sender as System.Windows.Controls.Primitives.Thumb) == Thumb_Start)
            {
                double left = 0;
                // While Height is left at its default of 0, the lower bound is 0 rather than the
                // initial -15. The value 30 is the thumb width from the XAML. For example, with
                // the end thumb at 185, dragging the start thumb to 170 clamps it to 155.
                if (System.Windows.Controls.Canvas.GetLeft(Thumb_Start) + e.HorizontalChange < -Height / 2)
                {
                    left = -Height / 2;
                }
                else if (System.Windows.Controls.Canvas.GetLeft(Thumb_Start) + e.HorizontalChange > System.Windows.Controls.Canvas.GetLeft(Thumb_End) - 30)
                {
                    left = System.Windows.Controls.Canvas.GetLeft(Thumb_End) - 30;
                }
                else
                { left = System.Windows.Controls.Canvas.GetLeft(Thumb_Start) + e.HorizontalChange; }

                System.Windows.Controls.Canvas.SetLeft(Thumb_Start, left);
            }
            else
            {
                // With the start thumb at 50, a drag that would put the end thumb at 60 is raised
                // to 80, keeping the thumbs one thumb width apart.
                var left1 = System.Windows.Controls.Canvas.GetLeft(Thumb_End) + e.HorizontalChange;
                if (left1 < System.Windows.Controls.Canvas.GetLeft(Thumb_Start) + 30)
                {
                    left1 = System.Windows.Controls.Canvas.GetLeft(Thumb_Start) + 30;
                }
                else if (left1 > this.Width - Height / 2)
                {
                    left1 = this.Width - Height / 2;
                }
                else
                { left1 = System.Windows.Controls.Canvas.GetLeft(Thumb_End) + e.HorizontalChange; }

                System.Windows.Controls.Canvas.SetLeft(Thumb_End, left1);
            }

        }
        private void Thumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            System.Windows.Controls.Primitives.Thumb thumb = sender as System.Windows.Controls.Primitives.Thumb;
            if (thumb == null)
            {
                return;
            }
            // The local brush overrides the XAML background until the drag completes.
            thumb.Background = Brushes.Red;
        }
        private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            System.Windows.Controls.Primitives.Thumb thumb = sender as System.Windows.Controls.Primitives.Thumb;
            if (thumb == null)
            {
                return;
            }
            // Restores the same LightGray used in the XAML, so the thumb looks as it did before
            // the drag.
            thumb.Background = Brushes.LightGray;
        }
        #endregion
    }
}
