/*
 * Drives the export dialog. It loads an image or a video into Image_Draw, lays a grid of device
 * circles over it and lets the user pan and zoom the media beneath them. On export, each circle's
 * screen position becomes a source-pixel position that is passed to CallBack. InitIntelligent
 * computes the layout geometry (dWidth, dHeight, scale and devices), and the media-fitting code in
 * InitSource, Button_SelectFile and Click_Enlarge divides by that geometry, so the constructor
 * builds a 1x1 layout before Window_Loaded calls InitSource. Each later rebuild clears Grid_Draw
 * and devices, puts Image_Draw back and then calls InitIntelligent followed by
 * GenerateIntelligent. The model type, blur level and clip range live in fields, and the type and
 * blur are also saved in SharedPreferences.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.FFYTPlayer;
using DRATARO.Utils;
using DRATARO.Widget;
using DRATARO.Widget.MultiComboBox;
using Microsoft.WindowsAPICodePack.Dialogs;
namespace DRATARO
{
    /// <summary>
    /// Carries the export result: the circles with positions and diameters in output units, the
    /// media description, the splicing flag (false only when single mode yields one circle), the
    /// chosen folder, the per-model packing tool (null for the general type) and the JPEG quality
    /// of 90 or 45.
    /// </summary>
    public delegate void ExportWindowDelegate(List<DeviceCircle> deviceCircles, SendFile sendfile, bool isSplicing, string exportPath, JpgBinTool groupType, int jpgQuality);

    /// <summary>
    /// ExportWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Raised once by Send_File just before the window closes; with no subscriber the export
        /// result is dropped.
        /// </summary>
        public event ExportWindowDelegate CallBack;

        /// <summary>
        /// Size of the drawing area; it starts at 700 x 700 for the layout built in the constructor
        /// and is replaced by Grid_Draw's actual size in Click_Enlarge.
        /// </summary>
        private int sWidth = 700;
        private int sHeight = 700;
        /// <summary>
        /// On-screen extent of the whole circle layout, set by InitIntelligent; loaded media is
        /// sized so it covers this box.
        /// </summary>
        private float dWidth;
        private float dHeight;
        /// <summary>
        /// 0 for a still image and 2 for a video; Send_File and progressTimer branch on it.
        /// </summary>
        private int fileType;
        /// <summary>
        /// Pixel size of the loaded media; Send_File may enlarge it when the circles would be too
        /// small in output units.
        /// </summary>
        private int fileWidth;
        private int fileHeight;
        private bool isFileMouseDown;
        /// <summary>
        /// Pointer position from the previous drag step, so each MouseMove applies only the
        /// movement since the last event.
        /// </summary>
        private Point lastPosition;
        private YTPlayer player;
        /// <summary>
        /// Clip range in whole seconds, taken from the slider thumbs.
        /// </summary>
        private int startTime;
        private int endTime;
        /// <summary>
        /// Top-left corner of the layout inside the drawing area, chosen so the layout is centred.
        /// </summary>
        private float x0 = 30, y0 = 30;
        /// <summary>
        /// Set when a video is loaded so that the next Play_Reset tick returns without replaying.
        /// </summary>
        private bool isSelectedFile;
        /// <summary>
        /// Index into ComboBox_Group: 0 is the general type and 1 to 6 are the named models.
        /// </summary>
        private int deviceType;
        private string filePath = "", fileName = "";
        /// <summary>
        /// Debounces slider moves: each change restarts it, so Play_Reset runs one second after the
        /// last change.
        /// </summary>
        private DispatcherTimer SliderTimer = new DispatcherTimer();
        /// <summary>
        /// Ticks every second to refresh the play-progress label while a video is loaded.
        /// </summary>
        private DispatcherTimer pTimer = new DispatcherTimer();
        /// <summary>
        /// Circles of the current layout, rebuilt by InitIntelligent; Send_File reads them in the
        /// same order.
        /// </summary>
        private List<Device> devices = new List<Device>();
        private string exportPath;
        private ObservableCollection<MultiCbxBaseData> groupComboData = new ObservableCollection<MultiCbxBaseData>();
        /// <summary>
        /// Factor from layout units (diameter 556, pitch 400 or 394) to screen units, set by
        /// InitIntelligent.
        /// </summary>
        private double scale = 1;

        public ExportWindow(string path)
        {
            // path is the media that InitSource opens once the window has loaded.
            InitializeComponent();
            filePath = path;

            //-- 初始化下拉框数据 --
            ObservableCollection<MultiCbxBaseData> cComboData = new ObservableCollection<MultiCbxBaseData>();
            // Blur choices 0, 10, 20, 30 and 40 with IDs 0 to 4; the selected index times ten
            // becomes the blur width.
            for (int i = 0; i < 5; i++)
            {
                MultiCbxBaseData data = new MultiCbxBaseData();
                data.ID = i;
                data.ViewName = string.Format("{0}", i * 10);
                cComboData.Add(data);
            }
            ComboBox_Blur.ItemsSource = cComboData;
            ComboBox_Blur.SelectedValuePath = "ID";
            ComboBox_Blur.DisplayMemberPath = "ViewName";

            //-- 初始化分组下拉框 --
            for (int i = 0; i < 7; i++)
            {
                MultiCbxBaseData data = new MultiCbxBaseData();
                data.ID = i;
                // Index 0 is the localized general type and 1 to 6 are model names; the index
                // becomes deviceType, which picks the layout pitch and the packing settings in
                // Send_File.
                switch (i)
                {
                    case 0:
                        data.ViewName = string.Format("{0}", Application.Current.FindResource("Device_Type_General"));
                        break;
                    case 1:
                        data.ViewName = "H75";
                        break;
                    case 2:
                        data.ViewName = "H65";
                        break;
                    case 3:
                        data.ViewName = "U65";
                        break;
                    case 4:
                        data.ViewName = "U60";
                        break;
                    case 5:
                        data.ViewName = "U56";
                        break;
                    case 6:
                        data.ViewName = "U52";
                        break;
                }
                groupComboData.Add(data);
            }
            ComboBox_Group.ItemsSource = groupComboData;
            ComboBox_Group.SelectedValuePath = "ID";
            ComboBox_Group.DisplayMemberPath = "ViewName";
            // The saved type persists between sessions; when it is missing or not a number, the
            // parse throws, the exception is swallowed and deviceType stays 0.
            string export_type = SharedPreferences.getInstance().get("export_type");
            try
            {
                deviceType = int.Parse(export_type);
            }
            catch (Exception e)
            {
               
            }
            // Changing the index raises ComboBox_GroupChanged, which saves the value again and
            // sets the quality mask.
            ComboBox_Group.SelectedIndex = deviceType;
            // The code treats the text "null" as no saved value and defaults to index 2 (width
            // 20); otherwise a stored index n gives width n*10, e.g. "3" gives 30. Changing the
            // combo's selection raises Blur_SelectionChanged, which sets IsBlur and R_Width from
            // the index again and stores it.
            String blur_index = SharedPreferences.getInstance().get("blur_index");
            if (blur_index == "null")
            {
                DrawTool.IsBlur = false;
                DrawTool.R_Width = 20;
                ComboBox_Blur.SelectedIndex = 2;
            }
            else
            {
                DrawTool.IsBlur = true;
                DrawTool.R_Width = int.Parse(blur_index) * 10;
                ComboBox_Blur.SelectedIndex = int.Parse(blur_index);
            }

            //控制视频
            SliderTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            SliderTimer.Tick += Play_Reset;
            pTimer.Interval = new TimeSpan(0, 0, 0, 1);
            pTimer.Tick += progressTimer;


            // The default 5 by 4 grid is shown in the plan boxes, but the layout itself starts as
            // one circle because CheckBox_Single starts checked.
            Plan_Row.Text = "5";
            Plan_Column.Text = "4";
            // Builds the layout now so that dWidth and dHeight exist before Window_Loaded fits the
            // media to them.
            InitIntelligent(1, 1);
            GenerateIntelligent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fits the media first, then clears temporary files on a background thread so the
            // window is not held up; any failure there is swallowed.
            InitSource();

            Thread thread = new Thread(() =>
            {
                try
                {
                    FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/video/");
                    FileTool.DeleteFiles(new string[] { System.Windows.Forms.Application.StartupPath + "/tmp/audio.wav"
                            , System.Windows.Forms.Application.StartupPath + "/tmp/image1.png"
                            , System.Windows.Forms.Application.StartupPath + "/tmp/image2.png"
                            , System.Windows.Forms.Application.StartupPath + "/tmp/temp.png"
                            , System.Windows.Forms.Application.StartupPath + "/tmp/temp1.png"
                            , System.Windows.Forms.Application.StartupPath + "/tmp/temp2.png"});
                    // Each circle's temp folder is named after its Mac, which InitIntelligent sets
                    // to the grid name such as "1-1"; DMZSingle is the Mac used for single-circle
                    // exports.
                    foreach (Device device in devices)
                    {
                        FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/" + device.DC.Mac + "/");
                    }
                    FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/DMZSingle/");
                }
                catch
                {

                }
            });
            thread.Start();
        }

        private void InitSource()
        {
            // Loads filePath as an image or a video based on its extension, records its pixel size
            // and sizes Image_Draw over the layout; other extensions change nothing but the file
            // name.
            fileName = getFileName(filePath);
            string ex = Path.GetExtension(filePath);

            // Closes the previous player before a new source takes over Image_Draw.
            if (player != null)
            {
                player.Close();
            }

            switch (ex.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".bmp":
                    pTimer.Stop();
                    if (Grid_Slider.Visibility == Visibility.Visible)
                    {
                        Grid_Slider.Visibility = Visibility.Hidden;
                    }
                    System.Drawing.Bitmap source = new System.Drawing.Bitmap(filePath);
                    fileWidth = source.Width;
                    fileHeight = source.Height;
                    source.Dispose();
                    double iWidth = 0, iHeight = 0;
                    // Picks the fit that covers the layout box: the side with the smaller
                    // pixels-per-unit ratio is matched and the other side overflows. For example,
                    // 1920 x 1080 into 640 x 640 gives 3.0 against 1.69, so the height becomes 640
                    // and the width 1137.8, which a negative left margin centres.
                    if (fileWidth / dWidth <= fileHeight / dHeight)
                    {
                        iWidth = dWidth;
                        iHeight = fileHeight * dWidth / fileWidth;
                    }
                    else
                    {
                        iHeight = dHeight;
                        iWidth = fileWidth * dHeight / fileHeight;
                    }
                    Image_Draw.Width = iWidth;
                    Image_Draw.Height = iHeight;
                    Image_Draw.Margin = new Thickness((sWidth - iWidth) / 2, (sHeight - iHeight) / 2, 0, 0);
                    Image_Draw.Source = new BitmapImage(new Uri(filePath));
                    fileType = 0;
                    break;
                case ".mp4":
                case ".avi":
                case ".mov":
                case ".wmv":
                case ".mkv":
                case ".rm":
                case ".rmvb":
                case ".mpg":
                case ".mpeg":
                case ".flv":
                    pTimer.Stop();
                    // Makes the next Play_Reset tick return without replaying, since playback
                    // already starts below.
                    isSelectedFile = true;
                    if (Grid_Slider.Visibility == Visibility.Hidden)
                    {
                        Grid_Slider.Visibility = Visibility.Visible;
                    }
                    player = new YTPlayer(Image_Draw);
                    // If the video cannot be opened, the method returns with the slider shown,
                    // nothing playing and fileType unchanged.
                    if (!player.SetVideo(filePath))
                    {
                        //播放失败
                        return;
                    }
                    Label_Clip_Start.Content = TimeSpan.Zero.ToString("c");
                    Slider_Play.Minimum = 0;
                    // Duration is used as whole seconds for the slider range and labels, and the
                    // full length becomes the initial clip.
                    Slider_Play.Maximum = player.Duration;
                    Slider_Play.StartValue = 0;
                    Slider_Play.EndValue = player.Duration;
                    TimeSpan t = new TimeSpan(0, 0, player.Duration);
                    Label_Clip_End.Content = t.ToString("c");
                    fileWidth = player.videoSize.Width;
                    fileHeight = player.videoSize.Height;
                    iWidth = 0; iHeight = 0;
                    if (fileWidth / dWidth <= fileHeight / dHeight)
                    {
                        iWidth = dWidth;
                        iHeight = fileHeight * dWidth / fileWidth;
                    }
                    else
                    {
                        iHeight = dHeight;
                        iWidth = fileWidth * dHeight / fileHeight;
                    }
                    Image_Draw.Width = iWidth;
                    Image_Draw.Height = iHeight;
                    Image_Draw.Margin = new Thickness((sWidth - iWidth) / 2, (sHeight - iHeight) / 2, 0, 0);
                    // The player was given Image_Draw when it was created, so the static image
                    // source is cleared here.
                    Image_Draw.Source = null;
                    startTime = 0;
                    endTime = player.Duration;
                    // Media_End seeks back to startTime when playback ends, so the clip loops.
                    player.MediaEnd += Media_End;
                    player.Play();
                    fileType = 2;
                    pTimer.Start();
                    break;
                default:
                    break;
            }

        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            // Toggles the maximized state and then rebuilds the layout for the new drawing-area
            // size, which re-fits the media and so discards any pan or zoom.
            ImageButton button = sender as ImageButton;
            if (this.WindowState == WindowState.Normal)
            {
                System.Windows.Forms.Screen screen = GetCurrentScreen();
                if (screen != null)
                {
                    // On the primary screen the size is capped to the system's maximized size; on
                    // another screen the caps are lifted and the window takes that screen's
                    // working area.
                    if (screen.Primary)
                    {
                        this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        this.MaxHeight = double.PositiveInfinity;
                        this.MaxWidth = double.PositiveInfinity;
                        this.Height = screen.WorkingArea.Height;
                        this.Width = screen.WorkingArea.Width;
                    }
                }
                else
                {
                    this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }
                this.WindowState = WindowState.Maximized;
                button.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));
            }
            else
            {
                this.WindowState = WindowState.Normal;
                button.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));

            }

            // The layout is recomputed from the new drawing area, and in single mode it holds one
            // circle.
            sWidth = (int)Grid_Draw.ActualWidth;
            sHeight = (int)Grid_Draw.ActualHeight;
            // Clear also removes Image_Draw, which is added back before GenerateIntelligent so it
            // stays beneath the circles.
            Grid_Draw.Children.Clear();
            devices.Clear();
            // An empty box, which TextBox_Changed allows while retyping, counts as 0.
            int.TryParse(Plan_Row.Text, out int row);
            int.TryParse(Plan_Column.Text, out int column);
            if (CheckBox_Single.IsChecked.Value)
            {
                row = column = 1;
            }
            InitIntelligent(row, column);
            if (filePath != "")
            {
                // Repeats the covering fit from InitSource against the new dWidth and dHeight.
                double iWidth = 0, iHeight = 0;
                if (fileWidth / dWidth <= fileHeight / dHeight)
                {
                    iWidth = dWidth;
                    iHeight = fileHeight * (dWidth / fileWidth);
                }
                else
                {
                    iHeight = dHeight;
                    iWidth = fileWidth * (dHeight / fileHeight);
                }
                Image_Draw.Width = iWidth;
                Image_Draw.Height = iHeight;
                Image_Draw.Margin = new Thickness((sWidth - iWidth) / 2, (sHeight - iHeight) / 2, 0, 0);
            }
            Grid_Draw.Children.Add(Image_Draw);
            GenerateIntelligent();
        }

        /// <summary>
        /// 获取窗体所在的屏幕
        /// </summary>
        /// <returns></returns>
        private System.Windows.Forms.Screen GetCurrentScreen()
        {
            // Returns the screen that contains the window's centre point, or null when the centre
            // lies outside every screen.
            System.Drawing.Point point = new System.Drawing.Point((int)(this.Left + this.Width / 2), (int)(this.Top + this.Height / 2));
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Contains(point))
                {
                    return screen;
                }
            }
            return null;
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            // Stops both timers and the player before closing so no tick or playback runs after
            // close, then passes the owner to ProcessHelper.toTopWindow.
            this.SliderTimer.Stop();
            this.pTimer.Stop();
            if (this.player != null)
            {
                this.player.Close();
            }
            this.Close();
            ProcessHelper.toTopWindow(Owner);
        }

        private void TextBox_Changed(object sender, TextChangedEventArgs e)
        {
            // Clamps the count to 1..100, but the two boxes may not both be 100: when the other
            // box holds 100 the limit is 99, so typing row 100 with column 100 gives row 99.
            // Writing the clamped text raises this handler again, and the new value then passes.
            // While either box is empty, including during construction, no check is made.
            NumbiricTextBox textBox = sender as NumbiricTextBox;
            if (Plan_Column == null || Plan_Row == null || Plan_Column.Text == "" || Plan_Row.Text == "")
            {
                return;
            }
            int text = int.Parse(textBox.Text);
            int max = 100;
            int min = 1;
            if (textBox == Plan_Row)
            {
                max = int.Parse(Plan_Column.Text) == 100 ? 99 : 100;
            }
            else if (textBox == Plan_Column)
            {
                max = int.Parse(Plan_Row.Text) == 100 ? 99 : 100;
            }
            if (min > text)
            {
                textBox.Text = string.Format("{0}", min);
                return;
            }
            if (text > max)
            {
                textBox.Text = string.Format("{0}", max);
            }
        }

        private void Button_Click_Plan(object sender, RoutedEventArgs e)
        {
            // Rebuilds the layout from the plan boxes; Image_Draw keeps its size and margin, so
            // the media is not re-fitted. The temp folder named after each new circle's Mac is
            // then removed.
            Grid_Draw.Children.Clear();
            devices.Clear();
            Grid_Draw.Children.Add(Image_Draw);
            // An empty box, which TextBox_Changed allows while retyping, counts as 0.
            int.TryParse(Plan_Row.Text, out int row);
            int.TryParse(Plan_Column.Text, out int column);
            InitIntelligent(row, column);
            GenerateIntelligent();
            foreach (Device device in devices)
            {
                FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/" + device.DC.Mac + "/");
            }
        }

        private void Button_SelectFile(object sender, RoutedEventArgs e)
        {
            // Lets the user pick one media file and loads it with the same steps as InitSource:
            // pixel size or duration, the covering fit and the player setup.
            string filter = string.Format("{0}|*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv", Application.Current.FindResource("File"));
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Title = string.Format("{0}", Application.Current.FindResource("Send_Button_SelectFile"));
            openFileDialog.Filter = filter;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filePath = openFileDialog.FileName;
                fileName = getFileName(filePath);

                string ex = Path.GetExtension(filePath);

                if (player != null)
                {
                    player.Close();
                }

                switch (ex.ToLower())
                {
                    case ".jpg":
                    case ".jpeg":
                    case ".png":
                    case ".bmp":
                        pTimer.Stop();
                        if (Grid_Slider.Visibility == Visibility.Visible)
                        {
                            Grid_Slider.Visibility = Visibility.Hidden;
                        }
                        System.Drawing.Bitmap source = new System.Drawing.Bitmap(filePath);
                        fileWidth = source.Width;
                        fileHeight = source.Height;
                        source.Dispose();
                        double iWidth = 0, iHeight = 0;
                        // Same covering fit as in InitSource.
                        if (fileWidth / dWidth <= fileHeight / dHeight)
                        {
                            iWidth = dWidth;
                            iHeight = fileHeight * dWidth / fileWidth;
                        }
                        else
                        {
                            iHeight = dHeight;
                            iWidth = fileWidth * dHeight / fileHeight;
                        }
                        Image_Draw.Width = iWidth;
                        Image_Draw.Height = iHeight;
                        Image_Draw.Margin = new Thickness((sWidth - iWidth) / 2, (sHeight - iHeight) / 2, 0, 0);
                        Image_Draw.Source = new BitmapImage(new Uri(filePath));
                        fileType = 0;
                        break;
                    case ".mp4":
                    case ".avi":
                    case ".mov":
                    case ".wmv":
                    case ".mkv":
                    case ".rm":
                    case ".rmvb":
                    case ".mpg":
                    case ".mpeg":
                    case ".flv":
                        pTimer.Stop();
                        // Makes the next Play_Reset tick return without replaying, since playback
                        // starts below.
                        isSelectedFile = true;
                        if (Grid_Slider.Visibility == Visibility.Hidden)
                        {
                            Grid_Slider.Visibility = Visibility.Visible;
                        }
                        player = new YTPlayer(Image_Draw);
                        if (!player.SetVideo(filePath))
                        {
                            //播放失败
                            return;
                        }
                        Label_Clip_Start.Content = TimeSpan.Zero.ToString("c");
                        Slider_Play.Minimum = 0;
                        Slider_Play.Maximum = player.Duration;
                        Slider_Play.StartValue = 0;
                        Slider_Play.EndValue = player.Duration;
                        TimeSpan t = new TimeSpan(0, 0, player.Duration);
                        Label_Clip_End.Content = t.ToString("c");
                        fileWidth = player.videoSize.Width;
                        fileHeight = player.videoSize.Height;
                        iWidth = 0; iHeight = 0;
                        if (fileWidth / dWidth <= fileHeight / dHeight)
                        {
                            iWidth = dWidth;
                            iHeight = fileHeight * dWidth / fileWidth;
                        }
                        else
                        {
                            iHeight = dHeight;
                            iWidth = fileWidth * dHeight / fileHeight;
                        }
                        Image_Draw.Width = iWidth;
                        Image_Draw.Height = iHeight;
                        Image_Draw.Margin = new Thickness((sWidth - iWidth) / 2, (sHeight - iHeight) / 2, 0, 0);
                        Image_Draw.Source = null;
                        startTime = 0;
                        endTime = player.Duration;
                        player.MediaEnd += Media_End;
                        player.Play();
                        fileType = 2;
                        pTimer.Start();
                        break;
                    default:
                        break;
                }
            }
        }

        //---- 图片文件 拖动&缩放 事件 ----
        private void Shade_Draw_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Shade_Draw lies over Grid_Draw with a transparent background, so it catches the
            // pointer for panning and zooming the media beneath.
            isFileMouseDown = true;
            lastPosition = e.GetPosition(Shade_Draw);
        }
        private void Shade_Draw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isFileMouseDown = false;
        }
        private void Shade_Draw_MouseMove(object sender, MouseEventArgs e)
        {
            if (isFileMouseDown)
            {
                Point point = e.GetPosition(Shade_Draw);
                // Moves the media by the pointer's movement since the last event; the circles stay
                // put, so this changes which part of the media each circle cuts.
                double left = Image_Draw.Margin.Left + point.X - lastPosition.X;
                double top = Image_Draw.Margin.Top + point.Y - lastPosition.Y;
                Image_Draw.Margin = new Thickness(left, top, 0, 0);
                lastPosition = point;
            }
        }
        private void Shade_Draw_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (filePath == "") { return; }
            // One wheel notch of 120 gives a factor of 1.02, or 0.98 turning back. The size is
            // scaled about the current centre, so a width of 600 becomes 612 and the left margin
            // moves 6 to the left.
            double scale = e.Delta / 6000.0;
            scale = 1 + scale;
            double centerX = Image_Draw.Width / 2 + Image_Draw.Margin.Left;
            double centerY = Image_Draw.Height / 2 + Image_Draw.Margin.Top;
            double width = Image_Draw.Width * scale;
            double height = Image_Draw.Height * scale;
            Image_Draw.Width = width;
            Image_Draw.Height = height;
            Image_Draw.Margin = new Thickness(centerX - width / 2, centerY - height / 2, 0, 0);
        }
        private void Slider_Play_ValueChanged(ThumbType thumb, double value)
        {
            //播放控制
            switch (thumb)
            {
                // Records the moved thumb as the start or end in whole seconds, then restarts the
                // debounce timer so the new range plays one second after the last change.
                case ThumbType.Start:
                    TimeSpan startSpan = new TimeSpan(0, 0, (int)value);
                    Label_Clip_Start.Content = startSpan.ToString("c");
                    startTime = (int)value;
                    break;
                case ThumbType.End:
                    TimeSpan endSpan = new TimeSpan(0, 0, (int)value);
                    Label_Clip_End.Content = endSpan.ToString("c");
                    endTime = (int)value;
                    break;
            }

            SliderTimer.Stop();
            SliderTimer.Start();
        }

        private void Play_Reset(object sender, EventArgs e)
        {
            // Replays startTime..endTime once the slider has settled; the first tick after a video
            // loads only clears isSelectedFile.
            SliderTimer.Stop();
            if (isSelectedFile)
            {
                isSelectedFile = false;
                return;
            }
            //播放视频
            player.Replay(startTime, endTime);
        }

        private void progressTimer(object sender, EventArgs e)
        {
            // Stops itself while working and restarts at the end, so ticks never overlap; with no
            // video loaded it stays stopped until a video load starts it again.
            pTimer.Stop();
            if (player == null || fileType != 2)
            {
                return;
            }
            // Converts currentPts to seconds by dividing by the frame rate num/den, multiplying
            // first to keep integer precision: 750 at 25/1 gives 30, shown as 00:30.
            int i = player.currentPts * player.Fps.den / player.Fps.num;
            string time = formatTime(i);
            Label_Play_Progress.Content = string.Format("{0}{1}", Application.Current.FindResource("Send_Play_Progress"), time);
            pTimer.Start();
        }

        private void Media_End(int code, string msg)
        {
            // Code 1 is ignored; any other end closes the player, seeks to startTime and plays
            // again.
            if (code == 1) return;
            player.Close();
            player.Seek(startTime);
            player.Play();
        }

        /// <summary>
        /// 导出 发送文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Export(object sender, RoutedEventArgs e)
        {
            // Requires loaded media, then asks for an output folder; cancelling the dialog leaves
            // everything unchanged.
            if (filePath == "")
            {
                MessageBox.Show(string.Format("{0}", Application.Current.FindResource("Send_Tip_NoMedia")));
                return;
            }
            //新建文件夹
            CommonOpenFileDialog openFileFolder = new CommonOpenFileDialog();
            openFileFolder.IsFolderPicker = true;
            openFileFolder.Multiselect = false;
            
            if (openFileFolder.ShowDialog() == CommonFileDialogResult.Ok)
            {
                DrawTool.isMaxQuality = true;

                exportPath = openFileFolder.FileName ;
                Send_File();
            }
        }

        /// <summary>
        /// 发送文件
        /// </summary>
        private void Send_File()
        {
            // 90 when the quality box is ticked, else 45; the same value goes into the packing
            // tool and to CallBack.
            int jpgQuality = CheckBox_Quality.IsChecked.Value ? 90 : 45;
            // Type 0 keeps image width 672 and no packing tool; types 1 to 6 use width 1280 and a
            // JpgBinTool with fixed per-model arguments.
            DrawTool.imageWidth = 672;//默认图片宽度
            JpgBinTool exportGroupType = null;
            if(deviceType == 1)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(25, 296, 1344, 0, 0, null, null,2,4, jpgQuality);
            }else if (deviceType == 2)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(26, 256, 1408, 0, 0, null, null, 2, 4, jpgQuality);
            }else if (deviceType == 3)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(40, 320, 1248, 0, 0, null, null, 2, 4, jpgQuality);
            }
            else if (deviceType == 4)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(41, 296, 1312, 0, 0, null, null, 2, 4, jpgQuality);
            }
            else if (deviceType == 5)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(42, 280, 1376, 0, 0, null, null, 2, 4, jpgQuality);
            }
            else if (deviceType == 6)
            {
                DrawTool.imageWidth = 1280;
                exportGroupType = new JpgBinTool(43, 256, 1504, 0, 0, null, null, 2, 4, jpgQuality);
            }
            DrawTool.noClipping = false;  //关闭做差

            // Blur is on unless DrawTool.minAlpha is 5, whatever the blur box set earlier.
            if (DrawTool.minAlpha != 5)
            {
                DrawTool.IsBlur = true;
            }
            else
            {
                DrawTool.IsBlur = false;
            }
            double left = Image_Draw.Margin.Left;
            double top = Image_Draw.Margin.Top;
            // Source pixels per screen unit for the media as currently zoomed; Width is a double,
            // so the division is not integer. For example, a 1000-pixel-wide image shown 500 wide
            // gives 2.
            double rate = fileWidth / Image_Draw.Width;
            //比例尺 mm
            if (devices[0].DC.RelativePosition.dia * rate < 160)
            {
                rate = 160 / devices[0].DC.RelativePosition.dia;
                fileWidth = (int)(Image_Draw.Width * rate);
                fileHeight = (int)(Image_Draw.Height * rate);
            }

            List<DeviceCircle> deviceCircles = new List<DeviceCircle>();
            foreach (Device device in devices)
            {
                int x = 0, y = 0, dia = 0, tier = 0;
                // Converts each circle's top-left corner to output units by subtracting the
                // media's margin and scaling by rate. A circle at x 30 over a margin of -218.9 at
                // rate 2 gives 497; circles beyond the media come out negative or past its size.
                x = (int)((device.DC.RelativePosition.x - left) * rate);
                y = (int)((device.DC.RelativePosition.y - top) * rate);
                dia = (int)(device.DC.RelativePosition.dia * rate);
                tier = device.DC.Tier;
                // RealPosition, in layout units, is passed on unchanged.
                DeviceCircle temp = new DeviceCircle(device.DC.Mac, device.DC.RealPosition, new CirclePosition(x, y, dia), tier);
                deviceCircles.Add(temp);
            }
            bool isSplicing = false;
            // Only single mode with one circle exports under the fixed name DMZSingle without
            // splicing; every other case, including a 1 x 1 splicing layout, sets isSplicing.
            if (CheckBox_Single.IsChecked.Value && deviceCircles.Count == 1)
            {
                deviceCircles[0].Mac = "DMZSingle";
            }
            else
            {
                isSplicing = true;
            }
            // Stills keep 20, which they do not use. For video, fps is the integer num/den capped
            // by GetDeviceFPS and reset to 20 outside 1..60, so 30000/1001 gives 29, which is
            // capped to 20.
            int fps = 20;
            if (fileType != 0)
            {
                fps = player.Fps.num / player.Fps.den;
                fps = Math.Min(fps, GetDeviceFPS());
                if (fps < 1 || fps > 60)
                {
                    fps = 20;
                }
            }
            SendFile sendfile = new SendFile();
            sendfile.name = fileName;
            sendfile.width = fileWidth;
            sendfile.height = fileHeight;
            sendfile.path = filePath;
            sendfile.type = fileType;
            // A still is one frame shown for 5000 ms. Video frames last 1000/fps ms and the count
            // is the clip length times fps, so 10 s at 20 fps gives 50 ms and 200 frames.
            sendfile.time = (fileType == 0 ? 5000 : 1000 / fps);
            sendfile.frames = (fileType == 0 ? 1 : (endTime - startTime) * fps);
            sendfile.start = startTime;
            sendfile.end = endTime;
            if (fileType == 2)
            {
                // The player and timers are stopped because the window closes right after the
                // callback.
                player.Close();
                SliderTimer.Stop();
                pTimer.Stop();
            }
            else
            {
                //保存切框图片
                PngBitmapEncoder png = new PngBitmapEncoder();
                // For stills, the displayed source is re-encoded as PNG into tmp/clipimg.png,
                // overwriting any earlier file, and that path replaces the original in sendfile.
                png.Frames.Add(BitmapFrame.Create((BitmapSource)Image_Draw.Source));
                string savePath = System.Windows.Forms.Application.StartupPath + "/tmp/clipimg.png";
                using (System.IO.FileStream stream = new System.IO.FileStream(savePath, System.IO.FileMode.Create))
                {
                    png.Save(stream);
                }
                sendfile.path = savePath;
            }
            // The window closes and calls ProcessHelper.toTopWindow on the owner only after
            // CallBack returns.
            if (CallBack != null)
            {
                CallBack(deviceCircles, sendfile, isSplicing, exportPath, exportGroupType, jpgQuality);
            }
            Close();
            ProcessHelper.toTopWindow(Owner);
        }

        //-- 生成均匀分布的画布位置 -- 
        private void InitIntelligent(int row, int column)
        {
            // A circle is 556 layout units across and neighbours are 400 apart (394 for type 1),
            // so adjacent circles overlap. The local sWidth is the span of the larger grid side,
            // and scale fits that span into the smaller side of the drawing area less 60, leaving
            // 30 on each side.
            int bWidth = 556;
            int width = 400;
            if(deviceType == 1)
            {
                width = 394;
            }
            int sWidth = (Math.Max(row, column) - 1) * width + bWidth;//游泳圈场地模拟地图的大小
            scale = (this.sWidth - 60) / (double)sWidth;
            if (sHeight < this.sWidth)
            {
                scale = (this.sHeight - 60) / (double)sWidth;
            }
            // For row 5 and column 4 in a 700 x 700 area, the span is 4*400+556 = 2156 and scale
            // is 640/2156 = 0.297. That gives dWidth 640 and dHeight about 521, so x0 is 30, y0 is
            // about 89.4 and each circle is about 165 across.
            dWidth = (float)(((row - 1) * width + bWidth) * scale);
            dHeight = (float)(((column - 1) * width + bWidth) * scale);
            x0 = (this.sWidth - dWidth) / 2;
            y0 = (this.sHeight - dHeight) / 2;
            // The outer loop steps down by the column count and the inner loop steps across by the
            // row count, so row sets how many circles sit side by side. Positions are the top-left
            // corners of each circle's bounding box: RealPosition in layout units, and
            // RelativePosition in screen units offset by x0 and y0.
            for (int i = 0; i < column; i++)
            {
                for (int j = 0; j < row; j++)
                {
                    Device device = new Device();
                    device.Name = string.Format("{0}-{1}", i + 1, j + 1);
                    device.row = i + 1;
                    device.column = j + 1;
                    CirclePosition realPosition = new CirclePosition(j * width, i * width, bWidth);
                    CirclePosition relativePosition = new CirclePosition(j * width * scale + x0, i * width * scale + y0, bWidth * scale);
                    // Tiers alternate like a checkerboard: 1 where the two indexes sum to an even
                    // number, else 2.
                    int tier = (i + j) % 2 == 0 ? 1 : 2;
                    // The grid name, e.g. "2-3" for the third circle of the second line down, also
                    // serves as the circle's Mac.
                    device.DC = new DeviceCircle(device.Name, realPosition, relativePosition, tier);
                    devices.Add(device);
                }
            }
        }

        private void GenerateIntelligent()
        {
            // Adds one image from DrawTool.DrawDottedCircle per device at its screen position;
            // added after Image_Draw, the circles draw on top of the media.
            int cou = 0;
            foreach (Device device in devices)
            {
                Image image = new Image()
                {
                    Name = string.Format("Device_{0}", cou),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(device.DC.RelativePosition.x, device.DC.RelativePosition.y, 0, 0),
                    Width = device.DC.RelativePosition.dia,
                    Height = device.DC.RelativePosition.dia,
                    Source = DrawTool.DrawDottedCircle((int)device.DC.RelativePosition.dia)
                };
                Grid_Draw.Children.Add(image);
                cou++;
            }
        }

        private String getFileName(String path)
        {
            // Removes the extension text and keeps what follows the last backslash, so
            // C:\clips\demo.mp4 gives demo; every occurrence of the extension text in the path is
            // removed, not only the last.
            string Extension = Path.GetExtension(path);
            string[] name = path.Replace(Extension, "").Split('\\');
            return name[name.Length - 1];
        }

        private String formatTime(int time)
        {
            // Formats seconds as mm:ss with two-digit minutes and seconds, adding unpadded hours
            // when there are any: 65 gives 01:05 and 3725 gives 1:02:05.
            String result = "";
            int hour = 0, min = 0, second = 0;
            second = time % 60;
            min = (time / 60) % 60;
            hour = time / 60 / 60;
            if (hour > 0)
            {
                result = hour.ToString() + ":";
            }

            if (min > 9)
            {
                result = result + min.ToString() + ":";
            }
            else
            {
                result = result + "0" + min.ToString() + ":";
            }
            if (second > 9)
            {
                result = result + second.ToString();
            }
            else
            {
                result = result + "0" + second.ToString();
            }
            return result;
        }

        /// <summary>
        /// Frame-rate cap used by Send_File, fixed at 20.
        /// </summary>
        private int GetDeviceFPS() { return 20; }

        private void Click_CheckBox_Single(object sender, RoutedEventArgs e)
        {
            // The clicked box has already toggled when Click runs, so the other box shows the
            // previous mode, and the layout becomes one circle only when coming from splicing.
            // Both boxes are then set so exactly one is on, and Shade_Splicing covers the plan
            // controls.
            if (CheckBox_Splicing.IsChecked.Value)
            {
                Grid_Draw.Children.Clear();
                devices.Clear();
                Grid_Draw.Children.Add(Image_Draw);
                InitIntelligent(1, 1);
                GenerateIntelligent();
            }
            CheckBox_Splicing.IsChecked = false;
            CheckBox_Single.IsChecked = true;
            Shade_Splicing.Visibility = Visibility.Visible;
        }

        private void Click_CheckBox_Splicing(object sender, RoutedEventArgs e)
        {
            // Mirrors Click_CheckBox_Single: it rebuilds from the plan boxes only when coming from
            // single mode and uncovers the plan controls.
            if (CheckBox_Single.IsChecked.Value)
            {
                Grid_Draw.Children.Clear();
                devices.Clear();
                Grid_Draw.Children.Add(Image_Draw);
                // An empty box, which TextBox_Changed allows while retyping, counts as 0.
                int.TryParse(Plan_Row.Text, out int row);
                int.TryParse(Plan_Column.Text, out int column);
                InitIntelligent(row, column);
                GenerateIntelligent();
            }
            CheckBox_Splicing.IsChecked = true;
            CheckBox_Single.IsChecked = false;
            Shade_Splicing.Visibility = Visibility.Hidden;
        }
        //  模糊度
        private void Blur_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            // The index is saved for the next session; index 0 turns blur off with width 30, and
            // any other index sets width index*10, e.g. 3 gives 30.
            int selectIndex = (sender as ComboBox).SelectedIndex;
            SharedPreferences.getInstance().put("blur_index", string.Format("{0}", selectIndex));
            if (selectIndex == 0)
            {
                DrawTool.IsBlur = false;
                DrawTool.R_Width = 30;
                return;
            }
            DrawTool.IsBlur = true;
            DrawTool.R_Width = selectIndex * 10;
        }

        private void ComboBox_GroupChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saves the type and, in splicing mode, rebuilds the layout because type 1 uses the
            // shorter pitch; in single mode the layout is left as it is.
            int selectIndex = (sender as ComboBox).SelectedIndex;
            deviceType = selectIndex;
            SharedPreferences.getInstance().put("export_type", string.Format("{0}", selectIndex));
            if (!CheckBox_Single.IsChecked.Value)
            {
                Grid_Draw.Children.Clear();
                devices.Clear();
                Grid_Draw.Children.Add(Image_Draw);
                // An empty box, which TextBox_Changed allows while retyping, counts as 0.
                int.TryParse(Plan_Row.Text, out int row);
                int.TryParse(Plan_Column.Text, out int column);
                InitIntelligent(row, column);
                GenerateIntelligent();
            }
            JpgQualityControl(deviceType);
        }

        // 只有游戏圈能调图片合并规则和图片质量
        private void JpgQualityControl(int type)
        {
            // Grid_Quality_Mark lies over the quality checkbox; it is shown for type 0 and hidden
            // for types 1 to 6, so the box can be used only with a named model.
            if(type != 0)
            {
                this.Grid_Quality_Mark.Visibility = Visibility.Hidden;
            }
            else
            {
                this.Grid_Quality_Mark.Visibility = Visibility.Visible;
            }
        }

        // 勾选恒质品质 字样
        private void CheckBox_Quality_Checked(object sender, RoutedEventArgs e)
        {
            
        }
        // 没勾选恒质品质 字样
        private void CheckBox_Quality_Unchecked(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
