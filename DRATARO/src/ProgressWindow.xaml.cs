/*
 * Tracks the send or export of one job to several devices and shows it in a list with one row per
 * device. The constructor pairs each device with a TcpServer, taken from
 * `MainWindow.exportServers` by position when offline or from `UdpServer.TcpHashMap` by MAC
 * otherwise, and keeps `_progresses` and `servers` index-aligned. A BackgroundWorker then polls
 * every server about every 100 ms, turns `SendCode` and `SendResult` into tip text, colour and
 * button label, and rebinds the list on the UI thread. Polling ends only when every device reports
 * it has finished. The row button cancels or resends through the server found by the row's MAC,
 * and closing either hides or disposes the window depending on `SendSuccess`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using DRATARO.Utils;
using DRATARO.Connect;
using System.Windows.Controls;
using DRATARO.Entity;

namespace DRATARO
{
    /// <summary>
    /// ProgressWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Raised on every close click, whether the window was hidden or closed.
        /// </summary>
        public event ProgressWindowDelegate CallBack;
        /// <summary>
        /// One row per device, in the same order as `servers`; the workers and the click handler
        /// match rows to servers by index.
        /// </summary>
        private List<ProgressEntity> _progresses = new List<ProgressEntity>();
        private BackgroundWorker _progressWorker;
        private WorkDevice _workDevice;
        private List<TcpServer> servers = new List<TcpServer>();
        /// <summary>
        /// Set by the polling worker once all devices finish in the same pass; it ends the polling
        /// loop and decides whether closing hides or really closes the window.
        /// </summary>
        private bool SendSuccess = false;
        private bool isExport;//是否为导出
        public ProgressWindow(WorkDevice wd,bool offline)
        {
            InitializeComponent();
            _workDevice = wd;
            // Any export path other than the empty string switches the title, the tips and the
            // progress mode to export.
            isExport = _workDevice.exportPath!="";
            if (isExport)
            {
                txtTitle.Text = string.Format("{0}", Application.Current.FindResource("Progress_TextBlock_Title_Export"));
            }
            //确定设备信息
            for (int i = 0; i < wd.devices.Count; i++)
            {
                DeviceCircle device = wd.devices[i];
                ProgressEntity progress = new ProgressEntity();
                TcpServer dk;
                // Offline mode takes the i-th export server, so `exportServers` must hold at least
                // as many entries as `devices`, in the same order. Online mode needs every
                // device's MAC to be present in `TcpHashMap`.
                if (offline)
                {
                    dk = MainWindow.exportServers[i];
                }
                else
                {
                    dk = UdpServer.TcpHashMap[device.Mac];
                }
                progress.Name = dk.Info.device_name;
                progress.Progress = 0;
                progress.mac = device.Mac;
                // Seeds `sendQueue` with ten zeros, so the queue starts at a fixed length of 10.
                for (int j = 0; j < 10; j++)
                {
                    progress.sendQueue.Enqueue(0);
                }
                progress.Tips = "0KB/s";
                progress.IsShow = Visibility.Visible;
                progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Cancel"));
                _progresses.Add(progress);
                servers.Add(dk);
            }
            ListView_Progress.ItemsSource = _progresses;

            _progressWorker = new BackgroundWorker();

            // A job without a file is polled by ProgressWork1, which passes 0 frames and mode 0 to
            // GetProgress. A job with a file uses ProgressWork, which passes the file's frame
            // count and mode 2 for export or 1 for send.
            if (_workDevice.file == null)
            {
                _progressWorker.DoWork += ProgressWork1;
            }
            else
            {
                _progressWorker.DoWork += ProgressWork;
            }
            _progressWorker.RunWorkerCompleted += ProgressWorkCompleted;
            _progressWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Polling loop for jobs without a file; it runs on the BackgroundWorker thread until every
        /// device reports `SendCode` 2.
        /// </summary>
        private void ProgressWork1(object sender, DoWorkEventArgs e)
        {
            try
            {
                int updateCount = 1;
                int deviceCount = _workDevice.devices.Count;
                while (SendSuccess == false)
                {
                    if (updateCount > 10)
                    {
                        updateCount = 5;
                    }

                    // Reset on every pass, so the loop only ends when all devices are finished at
                    // the same moment; one failed device keeps it polling.
                    int successCount = 0;
                    BrushConverter bc = new BrushConverter();
                    string successColor = "#09BB07";
                    string errorColor = "#FF0000";

                    for (int i = 0; i < servers.Count; i++)
                    {
                        ProgressEntity progress = _progresses[i];
                        TcpServer tcp = servers[i];

                        //进度条
                        double per = tcp.GetProgress(MainWindow.clipFrames,0,0);
                       
                        // Caps the bar at 99 so that it only shows 100 once `SendCode` reports
                        // completion. For example, a raw value of 100.0 on a device still sending
                        // is shown as 99.
                        per = per >= 100 ? 99 : per;
                        Console.WriteLine($"{tcp.Info.device_name}:${per}");

                        progress.Progress = (int)per;
                       
                        // `SendCode` 0, 1 and 4 count as in progress, 2 as finished, and every
                        // other code falls through to the error branch.
                        if ((tcp.SendCode < 2) || (tcp.SendCode == 4))
                        {
                            progress.Tips = isExport ? $"{Application.Current.FindResource("Exporting")}" : $"{Application.Current.FindResource("Sending")}";
                            progress.IsShow = isExport ? Visibility.Collapsed :Visibility.Visible;
                            progress.ProgressColor = successColor;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Cancel"));
                        }
                        else if (tcp.SendCode == 2)
                        {
                            progress.IsShow = Visibility.Hidden;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Cancel"));
                            progress.Tips = $"{Application.Current.FindResource("Label_Finish")}";
                            progress.Progress = 100;
                            progress.ProgressColor = successColor;
                            successCount += 1;
                        }
                        else
                        {
                            // A row already flagged by a bad `SendResult` keeps its error tip.
                            // Otherwise the failure is shown as a cancel or a disconnect, with a
                            // Resend button; the bar turns red below.
                            if (progress.isError == true)
                            {
                                progress.IsShow = Visibility.Hidden;
                                if (tcp.SendResult > 0)
                                {
                                    progress.Tips = $"{Application.Current.TryFindResource("Send_Result_Error_" + tcp.SendResult)}";
                                }
                            }
                            else
                            {
                                if (tcp.IsSendCancel)
                                {
                                    progress.Tips = $"{Application.Current.FindResource("Send_Cancel")}";
                                }
                                else
                                {
                                    progress.Tips = $"{Application.Current.FindResource("Send_Error_Disconnect")}";
                                }
                                progress.IsShow = Visibility.Visible;
                                progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Resend"));
                            }
                            
                            progress.ProgressColor = errorColor;
                        }

                        // Runs after the `SendCode` branches and overrides them: any `SendResult`
                        // other than 0, 6 or 255 that is not a user cancel turns the row red,
                        // shows the End button and sets `isError`. The click handler then treats
                        // that row's button as a plain cancel.
                        if(!(tcp.SendResult == 0 || tcp.SendResult == 6 || tcp.SendResult == 255) && !tcp.IsSendCancel )
                        {
                            progress.IsShow = Visibility.Visible;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_End"));
                            progress.Tips = $"{Application.Current.TryFindResource("Send_Result_Error_" + tcp.SendResult)}";
                            progress.ProgressColor = "#FF0000";
                            progress.isError = true;
                        }
                    }

                    // `deviceCount` is read from `_workDevice.devices`, which has the same length
                    // as `servers`, because the constructor adds one server per device.
                    if (successCount == deviceCount)
                    {
                        SendSuccess = true;

                    }
                    // The rows do not raise change notifications, so the list is pointed at an
                    // empty list and back to force the ListView to re-read every row. `Invoke` is
                    // synchronous, so the worker waits for the UI to finish before it sleeps.
                    this.Dispatcher.Invoke(new Action(() => {
                        List<ProgressEntity> list = new List<ProgressEntity>();
                        ListView_Progress.ItemsSource = list;
                        ListView_Progress.ItemsSource = _progresses;
                        Label_Speed.Content = "";
                        Label_Finish.Content = successCount.ToString() + "/" + deviceCount.ToString();
                    }));
                    updateCount++;
                    Thread.Sleep(100);
                }
            }
            catch(Exception ee)
            {
                // Any exception ends polling for good. Only the message is logged, and the rows
                // keep their last state.
                Console.WriteLine("progress:" + ee.Message);
            }
        }

        //发头开始包，发视频数据，发头结束包：进度条
        private void ProgressWork(object sender, DoWorkEventArgs e)
        {
            // Same loop as ProgressWork1, except that progress comes from the file's frame count.
            // `isError` here is only set by the result override below, so it persists from earlier
            // passes.
            try
            {
                int updateCount = 1;
                int frames = _workDevice.file.frames;
                int deviceCount = _workDevice.devices.Count;

                while (SendSuccess == false)
                {

                    if (updateCount > 10)
                    {
                        updateCount = 5;
                    }

                    int successCount = 0;
                    BrushConverter bc = new BrushConverter();
                    string successColor = "#09BB07";
                    string errorColor = "#FF0000";

                    for (int i = 0; i < servers.Count; i++)
                    {
                        ProgressEntity progress = _progresses[i];
                        TcpServer tcp = servers[i];

                        //进度条
                        double per = tcp.GetProgress(MainWindow.clipFrames, frames,isExport? 2 : 1);

                        per = per >= 100 ? 99 : per;
                        progress.Progress = (int)per;

                        if ((tcp.SendCode < 2 ) || (tcp.SendCode == 4))
                        {
                            progress.Tips = isExport ? $"{Application.Current.FindResource("Exporting")}" : $"{Application.Current.FindResource("Sending")}";
                            progress.IsShow = isExport ? Visibility.Collapsed : Visibility.Visible;
                            progress.ProgressColor = successColor;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Cancel"));
                        }
                        else if (tcp.SendCode == 2)
                        {
                            progress.IsShow = Visibility.Hidden;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Cancel"));
                            progress.Tips = $"{Application.Current.FindResource("Label_Finish")}";
                            progress.Progress = 100;
                            progress.ProgressColor = successColor;
                            successCount += 1;
                        }
                        else
                        {
                            // A row already flagged by a bad `SendResult` keeps its error tip.
                            // Otherwise the failure is shown as a cancel or a disconnect, with a
                            // Resend button.
                            if (progress.isError == true)
                            {
                                progress.IsShow = Visibility.Hidden;
                                if (tcp.SendResult > 0)
                                {
                                    progress.Tips = $"{Application.Current.TryFindResource("Send_Result_Error_" + tcp.SendResult)}";
                                }
                            }
                            else
                            {
                                if (tcp.IsSendCancel)
                                {
                                    progress.Tips = $"{Application.Current.FindResource("Send_Cancel")}";
                                }
                                else
                                {
                                    progress.Tips = $"{Application.Current.FindResource("Send_Error_Disconnect")}";
                                }
                                progress.IsShow = Visibility.Visible;
                                progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_Resend"));
                            }
                            progress.ProgressColor = errorColor;
                        }

                        // When this condition holds in the same pass, it replaces the Resend
                        // button set just above with End.
                        if (!(tcp.SendResult == 0 || tcp.SendResult == 6 || tcp.SendResult == 255) && !tcp.IsSendCancel)
                        {
                            progress.IsShow = Visibility.Visible;
                            progress.ButtonTitle = string.Format("{0}", Application.Current.FindResource("Button_End"));
                            progress.Tips = $"{Application.Current.TryFindResource("Send_Result_Error_" + tcp.SendResult)}";
                            progress.ProgressColor = "#FF0000";
                            progress.isError = true;
                        }
                    }
                    if (successCount == deviceCount)
                    {
                        SendSuccess = true;

                    }

                    // The list is rebound for the same reason as in ProgressWork1, because the
                    // entities do not notify their bindings of changes.
                    this.Dispatcher.Invoke(new Action(() => {
                        List<ProgressEntity> list = new List<ProgressEntity>();
                        ListView_Progress.ItemsSource = list;
                        ListView_Progress.ItemsSource = _progresses;
                        Label_Speed.Content = "";
                        Label_Finish.Content = successCount.ToString() + "/" + deviceCount.ToString();
                        return;
                    }));
                    updateCount++;
                    Thread.Sleep(100);
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine("progress:" + ee.Message);
            }
          
             

        }


        private void ProgressWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.WriteLine("进度条线程退出");

        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            // Once sending is done, the lists are released and the window is closed. While any
            // device is still in progress, the window is only hidden, so the worker keeps polling
            // and the same window can be shown again.
            if (SendSuccess)
            {
                servers.Clear();
                servers = null;
                _progresses.Clear();
                _progresses = null;

                Close();
            }
            else
            {
                this.Hide();
            }

            if (CallBack != null)
            {
                CallBack();
            }
        }

        private delegate Point GetPositionDelegate(IInputElement element);

        /// <summary>
        /// Returns null until the ListView has generated its row containers, so callers must handle
        /// a missing row.
        /// </summary>
        private ListViewItem GetListViewItem(int index)
        {
            if (ListView_Progress.ItemContainerGenerator.Status
                != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return null;

            return ListView_Progress.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
        }

        /// <summary>
        /// Hit-tests each row against the mouse position measured relative to that row, and returns
        /// the first match or -1 when no row is under the pointer.
        /// </summary>
        private int GetCurrentIndex(GetPositionDelegate getPosition)
        {
            int index = -1;
            for (int i = 0; i < ListView_Progress.Items.Count; i++)
            {
                ListViewItem item = GetListViewItem(i);
                if (item != null && this.IsMouseOverTarget(item, getPosition))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
        private bool IsMouseOverTarget(Visual target, GetPositionDelegate getPosition)
        {
            // The bounds and the mouse point are both in the row's own coordinate space, so the
            // Contains test needs no transform.
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = getPosition((IInputElement)target);
            return bounds.Contains(mousePos);
        }

        /// <summary>
        /// The row button acts on its state. An errored row gets a cancel (End). A running row gets
        /// a cancel (Cancel). A cancelled row is resent, either by re-sending the FTLV file or by
        /// sending the job's file again under a new hex id.
        /// </summary>
        private void TextButton_ClickEvent(object sender, MouseButtonEventArgs e)
        {
            int ind = GetCurrentIndex(e.GetPosition);
            if (ind > -1)
            {
                ProgressEntity progress = _progresses[ind];
                // Looks the server up by MAC in `UdpServer.TcpHashMap` regardless of the offline
                // flag used in the constructor.
                TcpServer tcp = UdpServer.TcpHashMap[progress.mac];

                if (progress.isError == true)
                {
                    tcp.SendCancel();
                }
                else
                {
                    if (tcp.IsSendCancel == false)
                    {
                        tcp.SendCancel();
                    }
                    else
                    {
                        if (_workDevice.file == null)
                        {
                            tcp.ResendFTLVFile();
                        }
                        else
                        {
                            //重发JPEG后的视频数据
                            SendFile sendFile = _workDevice.file;
                            var sid = Times.GetHexId();
                            // Clears the server's send state before SendFile, so that progress for
                            // the new send starts again.
                            tcp.ResetSend();
                            tcp.SendFile(sendFile.name, sendFile.time, sendFile.frames, sid, sendFile.type,_workDevice.exportPath);
                        }
                    }
                }
            }
        }
    }
}
