/*
 * A range selector built from two full-width Sliders stacked in one grid. They are bound two-way
 * to StartValue and EndValue, and each is clipped to its own side of the midpoint between the
 * values, so the left part of the control responds as the start slider and the right part as the
 * end slider. The value-change handlers push the values one tick apart when they meet or cross,
 * recalculate both clips and raise ValueChanged. Loaded performs the first clip calculation. The
 * key handlers let a text box set either value when Enter is pressed.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DRATARO.Widget
{
    /// <summary>
    /// DoubleSlider.xaml 的交互逻辑
    /// </summary>
    public partial class DoubleSlider
    {
        /// <summary>
        /// These static defaults only feed the property metadata. StartValue has no metadata, so it
        /// starts at 0, while EndValue starts at _max.
        /// </summary>
        private static int _width  = 150;
        private static int _height = 30;
        private static int _min    = 0;
        private static int _max    = 100;
        private static int _freq = 10;
     
        //  滑动条矩形属性
        private static readonly DependencyProperty StartRectProperty =
            DependencyProperty.Register("StartRect", typeof(Rect), typeof(DoubleSlider));
        /// 滑动条矩形属性
        private static readonly DependencyProperty EndRectProperty =
            DependencyProperty.Register("EndRect", typeof(Rect), typeof(DoubleSlider));
        //  滑块最小移动单位
        public static readonly DependencyProperty SliderTickFrequencyProperty =
            DependencyProperty.Register("SliderTickFrequency", typeof(int), typeof(DoubleSlider),
                                                                            new PropertyMetadata(_freq));
        //  控件高度属性
        public static readonly DependencyProperty SliderHeightProperty =
            DependencyProperty.Register("SliderHeight", typeof(int), typeof(DoubleSlider),
                                                                     new PropertyMetadata(_height));
        //  控件宽度属性
        public static readonly DependencyProperty SliderWidthProperty =
            DependencyProperty.Register("SliderWidth", typeof(int), typeof(DoubleSlider),
                                                                     new PropertyMetadata(_width));
        //  控件最小值属性
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(DoubleSlider),
                                                                new PropertyMetadata(_min));
        //  控件最大值属性
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(DoubleSlider),
                                                                new PropertyMetadata(_max));
        //  第一个滑块值
        public static readonly DependencyProperty StartValueProperty =
            DependencyProperty.Register("StartValue", typeof(int), typeof(DoubleSlider));
        //  第二滑块值
        public static readonly DependencyProperty EndValueProperty =
            DependencyProperty.Register("EndValue", typeof(int), typeof(DoubleSlider),
                                                                new PropertyMetadata(_max));
        
        /// <summary>
        /// Raised after every slider change, following the clip update.
        /// </summary>
        public event SliderValueChange ValueChanged;

        public DoubleSlider()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This rectangle is bound as the start slider's clip and is written only by ClipSlider.
        /// </summary>
        private Rect StartRect
        {
            get { return (Rect)GetValue(StartRectProperty); }
            set { SetValue(StartRectProperty, value); }
        }
        private Rect EndRect
        {
            get { return (Rect)GetValue(EndRectProperty); }
            set { SetValue(EndRectProperty, value); }
        }
        /// <summary>
        /// 滑块最小滑动单位
        /// </summary>
        public int SliderTickFrequency
        {
            get { return (int)GetValue(SliderTickFrequencyProperty); }
            set { SetValue(SliderTickFrequencyProperty, value); }
        }
        /// <summary>
        /// 滑动条的高度
        /// </summary>
        public int SliderHeight
        {
            get { return (int)GetValue(SliderHeightProperty); }
            set { SetValue(SliderHeightProperty, value); }
        }
        /// <summary>
        /// 滑动条的宽度
        /// </summary>
        public int SliderWidth
        {
            get { return (int)GetValue(SliderWidthProperty); }
            set { SetValue(SliderWidthProperty, value); }
        }
        /// <summary>
        /// 滑动条的最小值
        /// </summary>
        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }
        /// <summary>
        /// 滑动条的最大值
        /// </summary>
        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        /// <summary>
        /// 滑动条的起始值
        /// </summary>
        public int StartValue
        {
            get { return (int)GetValue(StartValueProperty); }
            set { SetValue(StartValueProperty, value); }
        }
        /// <summary>
        /// 滑动条的结束值
        /// </summary>
        public int EndValue
        {
            get { return (int)GetValue(EndValueProperty); }
            set { SetValue(EndValueProperty, value); }
        }
        /// <summary>
        /// Splits the width at the midpoint between the two values. For example, with width 150,
        /// range 0 to 100, start 20 and end 60: t is 40, i is 100 and c is 150 × (20 + 20) / 100 =
        /// 60. The start clip then covers 0 to 70 and the end clip starts at 70. The arithmetic is
        /// integer arithmetic, so the halves truncate. If Maximum equals Minimum, i is zero and the
        /// division throws.
        /// </summary>
        private void ClipSlider()
        {
            var t = EndValue - StartValue;
            var i = Maximum - Minimum;
            // 两滑块中点位置
            var c = (this.SliderWidth * (StartValue - Minimum + t/2)) / i;
            // 滑块1矩形
            StartRect = new Rect(0, 0, c + 10, this.SliderHeight);
            // 滑块2矩形
            EndRect = new Rect(c + 10, 0, this.SliderWidth - 10, this.SliderHeight);
        }
        /// <summary>
        /// 当加载完这个控件时，则对这个控件的初始化值进行比较计算
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UC_Arrange_Loaded(object sender, RoutedEventArgs e)
        {
           // Calculates the clips once the control is laid out, so both sliders show their correct
           // halves even before any value has changed.
           ClipSlider();
        }
        /// <summary>
        /// 当滑块1的值改变时，进行判断并进行重新绘制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SL_Bat1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // If the start value reaches or passes EndValue, it is pulled back one tick. For
            // example, with end 60 and tick 10, dragging the start to 60 sets it to 50. That
            // assignment flows back through the two-way binding and re-enters this handler with
            // 50. The nested call passes the check, so ClipSlider and ValueChanged run both there
            // and here.
            if (e.NewValue >= EndValue) StartValue = EndValue - SliderTickFrequency;
            ClipSlider();
            if (ValueChanged != null)
                ValueChanged(ThumbType.Start, StartValue);
        }
        /// <summary>
        /// 当滑块2的值改变时，进行判断并进行重新绘制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SL_Bat2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // This mirrors the start handler. With start 20 and tick 10, dragging the end to 20
            // sets it to 30, which re-enters this handler through the binding.
            if (e.NewValue <= StartValue) EndValue = StartValue + SliderTickFrequency;
            ClipSlider();
            if (ValueChanged != null)
                ValueChanged(ThumbType.End, EndValue);
        }
        /// <summary>
        /// 左TextBox按键回车更新slider
        /// </summary>
        private void TextBox_KeyUp1(object sender, KeyEventArgs e)
        {
            // Non-numeric text, or a sender that is not a TextBox, throws inside the try block and
            // is ignored, leaving StartValue unchanged.
            try
            {
                if (e.Key == Key.Return)
                {
                    this.StartValue = Convert.ToInt32((sender as System.Windows.Controls.TextBox).Text);
                }
            }
            catch { }
        }
        /// <summary>
        /// 右TextBox按键回车更新slider
        /// </summary>
        private void TextBox_KeyUp2(object sender, KeyEventArgs e)
        {
            // Same handling as the left box, but applied to EndValue.
            try
            {
                if (e.Key == Key.Return)
                {
                    this.EndValue = Convert.ToInt32((sender as System.Windows.Controls.TextBox).Text);
                }
            }
            catch { }
        }

    }
}
