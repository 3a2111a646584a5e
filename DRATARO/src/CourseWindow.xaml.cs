/*
 * Shows a PDF user guide in a MoonPdfPanel. When the window loads it reads help.pdf from the
 * application's startup folder, and the user can open another PDF through a file dialog. Both open
 * paths set _isLoaded on success and then, from a worker thread, fit the page to width on the UI
 * thread about 100 ms later. The zoom buttons and the maximize toggle touch the panel only while
 * _isLoaded is true. Maximizing uses the monitor under the window's center and switches to facing
 * pages fitted to height; restoring returns to single pages fitted to width.
 */
using DRATARO.Utils;
using MoonPdfLib;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Screen = System.Windows.Forms.Screen;

namespace DRATARO
{
    /// <summary>
    /// 使用教程窗口
    /// </summary>
    public partial class CourseWindow
    {
        /// <summary>
        /// True only after the latest OpenFile call returned without throwing. Every zoom or
        /// view-type call checks it, so with no document those calls do nothing.
        /// </summary>
        private bool _isLoaded;

        public CourseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 拖动窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// 点击最小化
        /// </summary>
        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }


        /// <summary>
        /// 点击最大化/还原
        /// </summary>
        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            // The clicked control is the ImageButton whose icon is swapped below to show the next
            // action.
            var imgBtn = sender as Widget.ImageButton;

            if (WindowState == WindowState.Normal)
            {
                // 根据当前坐标找当前所在的显示器 取得该显示器的坐标
                Screen screen = GetCurrentScreen();

                // A null screen means the window's center lies on no monitor, and that case is
                // handled like the primary monitor.
                if (screen != null)
                {
                    if (screen.Primary)
                    {
                        //考虑用户加载多个辅助显示器的情况
                        MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        // Lifts any cap left by an earlier maximize on the primary monitor; a
                        // finite MaxHeight or MaxWidth would stop the window from filling a larger
                        // secondary monitor.
                        MaxHeight = double.PositiveInfinity;
                        MaxWidth = double.PositiveInfinity;

                        // Sizes the window to this monitor's working area directly, instead of
                        // using the primary-screen maximized values; pixels become scaled units.
                        System.Windows.Media.Matrix toDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
                        Height = screen.WorkingArea.Height / toDevice.M22;
                        Width = screen.WorkingArea.Width / toDevice.M11;

                    }
                }
                else
                {
                    // 根据当前坐标找当前所在的显示器失败
                    MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }

                WindowState = WindowState.Maximized;

                // 切换图片
                imgBtn.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));

                // Maximized view shows facing pages fitted to height; the zoom is applied before
                // the view type changes.
                if (_isLoaded)
                {
                    moonPdfPanel.ZoomToHeight();//缩放到页面高度

                    moonPdfPanel.ViewType = ViewType.Facing;//更改查看类型
                }

            }
            else
            {
                WindowState = WindowState.Normal;
                // 切换图片
                imgBtn.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));

                // Restore mirrors the maximize branch: fit to width, then return to single-page
                // view.
                if (_isLoaded)
                {
                    moonPdfPanel.ZoomToWidth();

                    moonPdfPanel.ViewType = ViewType.SinglePage;
                }

            }
        }


        /// <summary>
        /// 点击关闭窗体
        /// </summary>
        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            Close();
            ProcessHelper.toTopWindow(Owner);
        }

        /// <summary>
        /// 根据窗体当前坐标找到当前所在结果的Screen
        /// </summary>
        /// <returns></returns>
        private Screen GetCurrentScreen()
        {
            // 当窗体最大化（Visibility=Visible）时，使用Left和Top属性只能取到主屏幕的坐标，
            // 使用Window_StateChanged中的值能解决问题，因为此时已经渲染到目标显示器上了
            // The window's scaled units are turned into the pixels that screen bounds use.
            System.Windows.Media.Matrix toDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            System.Drawing.Point p = new System.Drawing.Point((int)((Left + Width / 2) * toDevice.M11), (int)((Top + Height / 2) * toDevice.M22));


            // Returns the first monitor whose bounds contain the center point. For example, Left
            // 100, Top 50, Width 800 and Height 600 give the point (500, 350); the int casts drop
            // any fractions.
            foreach (Screen s in Screen.AllScreens)
            {
                if (s.Bounds.Contains(p))
                {
                    return s;
                }
            }

            return null;

        }

        /// <summary>
        /// 选择pdf
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The filter pairs a localized label with the *.pdf pattern, so the dialog lists only
            // PDF files.
            string filter = string.Format("{0}|*.pdf", Application.Current.FindResource("File"));
            var openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Multiselect = false,
                Title = string.Format("{0}", Application.Current.FindResource("Send_Button_SelectFile")),
                Filter = filter
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    moonPdfPanel.OpenFile(openFileDialog.FileName, null);
                    _isLoaded = true;
                    // The fit-to-width runs about 100 ms after OpenFile returns. It goes through
                    // Dispatcher.Invoke because the panel belongs to the UI thread and this worker
                    // thread cannot touch it.
                    new Thread(() =>
                    {
                        Thread.Sleep(100);
                        Dispatcher.Invoke(() =>
                        {
                            moonPdfPanel.ZoomToWidth();//缩放到页面可见宽度
                        });
                    }).Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(@"error:" + ex);
                    // A failed open clears _isLoaded even if an earlier document was showing, so
                    // the zoom buttons do nothing until a later open succeeds.
                    _isLoaded = false;
                }
            }

        }

        private void Button_Restore_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            // The fit mode follows the view type: facing pages, set when maximized, fit to height,
            // and single pages fit to width.
            if (moonPdfPanel.ViewType == ViewType.Facing)
            {
                moonPdfPanel.ZoomToHeight();//缩放到页面高度
                return;
            }
            moonPdfPanel.ZoomToWidth();//缩放到页面可见宽度
        }

        private void Button_Shrink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            moonPdfPanel.ZoomOut();//页面缩小一次
        }

        private void Button_Enlarge_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            moonPdfPanel.ZoomIn();//页面放大一次
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The guide is read from help.pdf beside the executable. If it cannot be opened,
                // the catch logs the error to the console and leaves _isLoaded false, so the zoom
                // controls stay inactive.
                moonPdfPanel.OpenFile(System.Windows.Forms.Application.StartupPath + "/help.pdf", null);
                _isLoaded = true;
                new Thread(() =>
                {
                    Thread.Sleep(100);
                    Dispatcher.Invoke(() =>
                    {
                        moonPdfPanel.ZoomToWidth();//缩放到页面可见宽度
                    });
                }).Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"error:" + ex);
                _isLoaded = false;
            }
        }
    }
}
