/*
 * Sets a device's angle with a slider whose units are half degrees. Each move restarts a 100 ms
 * timer, so only the value left after the slider pauses is sent through server.Command_Send, with
 * negative values shifted up by 720.
 */
using DRATARO.Connect;
using System;

using System.Windows;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// AngleWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AngleWindow : Window
    {
        TcpServer server;
        System.Windows.Threading.DispatcherTimer AngleTimer;
        double Angle_V;

        public AngleWindow(TcpServer server)
        {
            InitializeComponent();

            txtTitle.Text = string.Format((string)Application.Current.FindResource("Angle_TextBlock_Title"), server.Info.device_name);
            this.server = server;

            // Angles above 360 start the slider at a negative value: 700 becomes -20, labelled
            // -10.0°.
            int initV = server.Info.angle > 360 ? server.Info.angle - 720: server.Info.angle;

            this.Slider_Angle.Value = initV;
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
            DRATARO.Utils.ProcessHelper.toTopWindow(this.Owner);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Label_Angle.Content = string.Format("{0:F1}", e.NewValue * 0.5) + "°";

            // Setting the value in the constructor also raises this handler, so a nonzero starting
            // angle is sent back once.
            if (AngleTimer == null)
            {
                AngleTimer = new System.Windows.Threading.DispatcherTimer();
                AngleTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                AngleTimer.Tick += ChangeAngle;
            }
            else
            {
                AngleTimer.Stop();
            }

            Angle_V = e.NewValue;
            AngleTimer.Start();
        }

        void ChangeAngle(object sender, EventArgs e)
        {
            AngleTimer.Stop();

            // The cast truncates toward zero before negatives wrap by 720: -20.7 becomes -20, sent
            // as 700.
            int end = Angle_V < 0 ? (int)Angle_V + 720 : (int)Angle_V;

            server.Command_Send(DRATARO.Connect.Send.AngleControl(end));
        }
    }
}
