using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.Utils;
using DRATARO.Widget;

using Bitmap = System.Drawing.Bitmap;
using Forms = System.Windows.Forms;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Point = System.Windows.Point;

namespace DRATARO
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs SendWork, which extracts video frames and audio; SendBack and ExportBack create a
        /// new one for each video job.
        /// </summary>
        BackgroundWorker SendWorker;
        /// <summary>
        /// Runs one of the polling loops (ProgressWork, ExportProgressWork or FTLVProgressWork);
        /// every job replaces it, and every place that creates it wires RunWorkerCompleted to
        /// ProgressWorkCompleted.
        /// </summary>
        BackgroundWorker ProgressWorker;
        /// <summary>
        /// Rows of the playlist table. RefreshFileTable rebuilds it from the device named by
        /// selectMac and listView_Drop reorders it, so row index i stands for the device's 1-based
        /// file number i + 1 in every command built from a row.
        /// </summary>
        private ObservableCollection<FileListViewData> files = new ObservableCollection<FileListViewData>();
        /// <summary>
        /// Playlist length recorded by keyCheck for the selected group; DeleteExtraFile compares
        /// every server against it before reporting the group as in sync.
        /// </summary>
        private int _fileCount;
        /// <summary>
        /// Static lock used only in UdpReceive, so that of several concurrent UDP callbacks only
        /// one starts the application version check.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Set by VersionCheck once a newer application build is found; while it is true,
        /// TcpReceive shows no firmware update notices, so they cannot cover the update prompt.
        /// </summary>
        private bool isUpdate = false;

        bool isPlayAudio = false;

        /// <summary>
        /// Becomes true the first time a device reports a newer agreement than App.Agreement and is
        /// never reset in this class, so checkVersion is started at most once per run.
        /// </summary>
        bool isCheckVersion = false;

        /// <summary>
        /// Modeless upload dialog opened by SelectBack. The Upload button brings it back while it
        /// is not closed; SendBack and ReSend drop the reference once a job starts.
        /// </summary>
        SendWindow _sendWindow;

        Transcoding transcoding;

        /// <summary>
        /// The running send or export job, null when idle. Delete, About, Close and Upload all
        /// check it, the FTLV, SendBack, ExportBack, ReSend and Projection paths set it, and
        /// ProgressWorkCompleted clears it.
        /// </summary>
        WorkDevice _workDevice;

        /// <summary>
        /// _sendOffset is the index, in the job's device list, of the next device to start;
        /// _sendCount is the in-flight count the polling loop compares with sendLimit and
        /// recomputes from the IsFileSend flags on every pass.
        /// </summary>
        private int _sendOffset = 0;
        private int _sendCount = 0;

        /// <summary>
        /// Converter handed to DrawTool.clipImage. SendBack builds it from the first device,
        /// ExportBack takes it from the export dialog, and it is null when the target is not
        /// content type 3.
        /// </summary>
        JpgBinTool jpgBinTool;

        /// <summary>
        /// True only for export jobs started by ExportBack; each new ProgressWindow receives its
        /// current value.
        /// </summary>
        bool isOffline;

        /// <summary>
        /// Frame extractor of the current video job. It is cancelled when a new upload starts, when
        /// a job ends and when the progress dialog closes after the job is gone.
        /// </summary>
        FFYTPlayer.YTPlayer player;

        /// <summary>
        /// Checked by every clip thread on each pass. SendWork clears it before starting them;
        /// ProgressWorkCompleted and ProgressWindowCallback set it to stop them.
        /// </summary>
        bool isCancelClipImage = false;

        ProgressWindow _progressWindow;

        //remove file
        private int deleteIndex = -1;

        /// <summary>
        /// Three frame counters, one per clip-thread order 1 to 3, passed to TcpServer.GetProgress.
        /// Each job replaces the array with a fresh one of three zeros. Example: with count 60, the
        /// two order-1 threads cover frames 1-10 and 31-40, so clipFrames[0] reaches 20 once both
        /// finish.
        /// </summary>
        public static int[] clipFrames = new int[0];

        /// <summary>
        /// True while the progress dialog was opened from the status bar. The send polling loops
        /// refuse to finish while it is set, so ProgressWorkCompleted does not clear the job under
        /// the open dialog; ProgressWindowCallback clears it.
        /// </summary>
        private bool IsProgressWindowOpen = false;

        /// <summary>
        /// Tree key and device Mac of the current selection. For a device both hold its Mac, for
        /// root both are "root", and for a group selectKey is "group_&lt;n&gt;" while selectMac is
        /// the member chosen by keyCheck or the group's own Mac.
        /// </summary>
        private string selectKey = "";
        private string selectMac = "";

        /// <summary>
        /// rt is the hidden top node handed to Multi_Tree.reLoad with root as its only child; root
        /// is the all-devices node under which groups, ungrouped devices and the login group hang.
        /// </summary>
        private MultiSelOrgTreeItemModel rt = new MultiSelOrgTreeItemModel();
        private MultiSelOrgTreeItemModel root = new MultiSelOrgTreeItemModel();
        /// <summary>
        /// Finds any node by key: a device Mac, "group_&lt;n&gt;", "root" or the login group key.
        /// Nodes and their treeMap entries are added and removed together.
        /// </summary>
        private Dictionary<string, MultiSelOrgTreeItemModel> treeMap = new Dictionary<string, MultiSelOrgTreeItemModel>();

        /// <summary>
        /// Per-device template bitmaps made by DrawTool.GenerateTemplate for the current job; clip
        /// threads copy them and ProgressWorkCompleted disposes and clears them.
        /// </summary>
        Dictionary<string, Bitmap> templates = new Dictionary<string, Bitmap>();

        /// <summary>
        /// TcpServer objects built by ExportBack, one per export target. They are created here
        /// rather than taken from UdpServer.TcpHashMap, and ExportProgressWork polls them.
        /// </summary>
        public static List<TcpServer> exportServers = new List<TcpServer>();

        /// <summary>
        /// Set by listView_MouseDown only when the press lands on a row, so a drag never starts
        /// from empty space in the list.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Timer that clears TextBox_Tip; ToastShow replaces it on every message.
        /// </summary>
        private System.Timers.Timer toastTimer;

        /// <summary>
        /// How many devices may be transferring at once. The send polling loops reset it to 2 and
        /// raise it by one roughly every six seconds, up to 20 and never past the job's device
        /// count.
        /// </summary>
        private int sendLimit = 2;
        public MainWindow()
        {
            // The string dictionary must be swapped before InitializeComponent and before
            // InitDeviceTable looks up names such as "AllDevices", or those names would come from
            // the default language.
            initLanguage();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            InitializeComponent();
          
            DrawTool.DrawImage();
            // UdpServer keeps a reference to this window; UdpReceive then runs for each device
            // report and onEvent for named events such as "toast". Both handlers are attached
            // before InitDeviceTable reads TcpHashMap.
            UdpServer.window = this;
            UdpServer.getInstance().UdpDelegate += UdpReceive;
            UdpServer.getInstance().onEvent += onEvent<object>;

            // Needs Multi_Tree, so it comes after InitializeComponent.
            InitDeviceTable();

            //按钮状态更新
            CheckNoDeviceChangeUpdateButton();


            DrawTool.BlurLevel1();
            DrawTool.BlurLevel2();

            // Shows a stored account id on the Login label when one exists.
            RefreshClient();

            // Theme.Apply restyles the header strip from the labels of connection ids 4 and 5.
            VelraZo.Theme.Capture(4, Label_About);
            VelraZo.Theme.Capture(5, Label_Course);
            VelraZo.Theme.Attach(this);
        }

        /// <summary>
        /// Called off the UI thread for each device report. The tree node is refreshed first; then
        /// a device whose model has a newer firmware package is sent it, and the first device
        /// reporting an agreement above App.Agreement starts the application version check.
        /// </summary>
        private void UdpReceive(TcpServer tcpServer)
        {
            RefreshDeviceTable(tcpServer);
            PackageEntity package = PackageManager.getInstance().getFirmware(tcpServer.Version.model);
            // Versions are plain integers; an equal or older package sends nothing. The upload
            // runs on its own thread after a one-second pause so this callback returns at once.
            if (package != null && package.version > tcpServer.Version.firmware)
            {
                new Thread(new ThreadStart(() =>
                {
                    Thread.Sleep(1000);
                    tcpServer.updatePackage(package.path);
                })).Start();
            }
            // Double-checked: the outer test avoids the lock in the usual case, and the inner test
            // under locker stops two concurrent reports from both starting checkVersion.
            if (App.Agreement < tcpServer.Version.agreement && !isCheckVersion)
            {
                lock (locker)
                {
                    if (!isCheckVersion)
                    {
                        isCheckVersion = true;
                        // Tips_Net covers the window while checkVersion runs; checkVersion hides
                        // it when no newer build exists, and otherwise hands over to the updater,
                        // which shuts the app down.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            Tips_Net.Visibility = Visibility.Visible;
                            new Thread(new ThreadStart(() =>
                            {
                                checkVersion();
                            })) { IsBackground = true }.Start();
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Handles messages from every subscribed device on network threads. Connection, group and
        /// name changes refresh that device's tree node; firmware notices are shown for any device;
        /// playlist changes matter only for the device in selectMac. Exceptions, such as a key
        /// missing from TcpHashMap, are logged and dropped.
        /// </summary>
        private void TcpReceive(string key, int code, byte[] data)
        {
            // When VelraZo.Diagnostics.QueueDisconnect returns true the message counts as
            // handled and nothing below runs.
            if (VelraZo.Diagnostics.QueueDisconnect(this, key, code, data))
            {
                return;
            }
            try
            {
                // Code -1 is handled together with Group and DeviceName: all three rebuild this
                // device's tree node, which also updates its connection colour and group
                // placement.
                if (code == -1 || code == Protocol.Group || code == Protocol.DeviceName)
                {
                    System.Console.WriteLine("断开");
                    RefreshDeviceTable(UdpServer.TcpHashMap[key]);
                    return;
                }
                if (code == Protocol.FirmwareUpdate)
                {
                    TcpServer server = UdpServer.TcpHashMap[key];
                    // A notice is shown while the device reports IsUpgrade and no app update is
                    // pending. Text of a box already open is kept and the new line appended, so
                    // several devices updating together end up in one message.
                    if (server.IsUpgrade && !isUpdate)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            string message = "";
                            if (TipBox.isShow)
                            {
                                message = TipBox.Message + "\n";
                            }
                            message = message + "\"" + server.Info.device_name + "\"" + Application.Current.FindResource("Main_TipBox_OTA").ToString();
                            AlterToast(message);
                        }));
                    }
                }
                // Everything below touches the playlist view, which shows only the device in
                // selectMac; for a group that is the member picked by keyCheck.
                if (key != selectMac)
                {
                    return;
                }
                // List, send and on/off changes can change the rows, so the table is rebuilt; a
                // play-control change only moves the playing marker, which is done in place.
                if (code == Protocol.PlayList || code == Protocol.FileSend || code == Protocol.OnOff)
                {
                    RefreshFileTable(true);
                }
                else if (code == Protocol.PlayControl)
                {
                    RefreshFileTable(false);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("main receive:" + ex.Message);
            }
        }

        /// <summary>
        /// Generic named events from UdpServer. The name picks the action; only "toast" uses data,
        /// shown in the status line. A password check result rebuilds the login group.
        /// </summary>
        private void onEvent<T>(string name, int code, string key, T data)
        {
            System.Console.WriteLine(name);
            if (name.Equals("udpcheckpassword"))
            {
                initLoginDevice();
                return;
            }
            if (name.Equals("toast"))
            {
                ToastShow(data as string);
            }
        }

        /// <summary>
        /// Warns when the drive holding the program has under 2 GiB free. Example: StartupPath
        /// D:\App gives "D", which matches the drive named "D:\"; 1.9 GiB free integer-divides to 1
        /// and triggers the warning. If no drive name matches, remaining stays 0 and the warning is
        /// shown too.
        /// </summary>
        private void diskCheck()
        {
            //磁盘检测
            string dname = System.Windows.Forms.Application.StartupPath.Substring(0, System.Windows.Forms.Application.StartupPath.IndexOf(':'));
            long remaining = 0;
            string disk = dname + ":\\";
            foreach (var item in DriveInfo.GetDrives())
            {
                if (item.Name == disk)
                {
                    remaining = item.TotalFreeSpace / 1024 / 1024 / 1024;
                }
            }
            if (remaining < 2)
            {
                this.AlterToast(string.Format(Application.Current.FindResource("Main_TipBox_DiskCheck").ToString(), dname));
            }
        }

        /// <summary>
        /// Chooses the UI language. A stored "language" preference wins; when none is stored (the
        /// preference reads back as the string "null") the thread culture is mapped to a supported
        /// code. Example: "de-AT" becomes "de-DE" and "zh-TW" becomes "zh-CN", since any name
        /// containing "zh" maps there; an unmatched culture such as "pt-BR" is kept as is and then
        /// falls back to en-US.
        /// </summary>
        private void initLanguage()
        {
            string lg = SharedPreferences.getInstance().get("language");
            if (lg == "null")
            {
                lg = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                if (lg.Contains("zh"))
                {
                    lg = "zh-CN";
                }
                else if (lg.StartsWith("de"))
                {
                    lg = "de-DE";
                }
                else if (lg.StartsWith("fr"))
                {
                    lg = "fr-FR";
                }
                else if (lg.StartsWith("es"))
                {
                    lg = "es-ES";
                }
                else if (lg.StartsWith("it"))
                {
                    lg = "it-IT";
                }
                else if (lg.StartsWith("ja"))
                {
                    lg = "ja-JP";
                }
                else if (lg.StartsWith("ko"))
                {
                    lg = "ko-KR";
                }
            }
            bool isExist = false;
            // A language is applied only if it appears in App.LGArr and is not en-US; en-US keeps
            // the dictionary already loaded, so nothing is swapped for it.
            foreach (string s in App.LGArr)
            {
                if (lg.Equals(s) && s != "en-US")
                {
                    isExist = true;
                    break;
                }
            }

            if (isExist)
            {
                App.Language = lg;
                ResourceDictionary s = new ResourceDictionary();
                s.Source = new Uri("Resources\\StringResource." + lg + ".xaml", UriKind.Relative);
                // Replaces the first merged dictionary, so the string resources must stay at index
                // 0 of Application.Resources.MergedDictionaries.
                Application.Current.Resources.MergedDictionaries[0] = s;
            }
            else
            {
                App.Language = "en-US";
            }
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Starts UDP discovery, then runs the help-document check followed by the version
            // check on a separate thread so network waits do not hold the UI; that thread is not
            // marked as background.
            UdpServer.getInstance().ServiceStart();
            new Thread(() =>
            {
                HelpDocumentCheck();
                VersionCheck();
            }).Start();

            
        }

        /// <summary>
        /// 检测帮助文档
        /// </summary>
        private void HelpDocumentCheck() {
            // The stored document version falls back to 0 when missing or not a number, so any
            // server version above 0 triggers a download.
            string jsonStr = SharedPreferences.getInstance().get("document_version");
            int documentVersion = 0;
            int.TryParse(jsonStr, out documentVersion);
            bool helpIsExists = true;
            // A missing help.pdf forces a download even when the stored version is current.
            if (!File.Exists(System.Windows.Forms.Application.StartupPath + "/help.pdf"))
            {
                helpIsExists = false;
            }
            //帮助文档更新
            string url1 = HttpTool.Service("https://www.vendor-cloud.example/api/vendor/app/getdocument");
            Dictionary<String, Object> dic = new Dictionary<string, object>();
            dic.Add("platform", 2);
            dic.Add("packagename", "com.vendor.drataro");
            // The reply is JSON; only code 1 with msg "success" is acted on, and any parse or cast
            // error is logged and ignored.
            HttpTool.Post(url1, dic, delegate (String result) {
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<String, Object> resultDic = (Dictionary<String, Object>)js.DeserializeObject(result);
                    Object codeObj = resultDic["code"];
                    if (codeObj is Int32)
                    {
                        Int32 code = (Int32)codeObj;
                        if (code != 0 && code == 1 && (String)resultDic["msg"] == "success")
                        {
                            Dictionary<String, Object> package = (Dictionary<String, Object>)resultDic["data"];
                            int nv = int.Parse((String)package["version"]);

                            // Example: stored 3, server 4 leads to a download; stored 4, server 4
                            // with the file present does nothing.
                            if (documentVersion < nv || !helpIsExists)
                            {
                                //下载文档
                                String download_doc_url = (String)package["path"];
                                System.Console.WriteLine("下载帮助文档" + download_doc_url);
                                HttpTool.HttpDownloadFile(download_doc_url, System.Windows.Forms.Application.StartupPath + "/help.pdf", delegate (String rs)
                                {
                                    Console.WriteLine("下载帮助文档" + rs);
                                    if (rs == "success")
                                    {
                                        // The new version is stored only after the download
                                        // reports "success", so a failed download is tried again
                                        // on the next start.
                                        SharedPreferences.getInstance().put("document_version", nv.ToString());
                                    }
                                });
                            }
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("post err:" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Asks the server for the latest application package and, when it is newer, offers it
        /// through the TipBox; OK launches the updater. Afterwards the free-space check runs on the
        /// UI thread, whatever the reply was.
        /// </summary>
        private void VersionCheck()
        {
            System.Console.WriteLine("软件更新");
            string url = HttpTool.Service("https://www.vendor-cloud.example/api/vendor/package/obtainapplication");
            Dictionary<String, Object> dic = new Dictionary<string, object>();
            dic.Add("platform", 2);
            dic.Add("packagename", "com.vendor.drataro");
            bool isSend = HttpTool.Post(url, dic, delegate (String result) {
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<String, Object> resultDic = (Dictionary<String, Object>)js.DeserializeObject(result);
                    Object codeObj = resultDic["code"];
                    if (codeObj is Int32)
                    {
                        Int32 code = (Int32)codeObj;
                        if (code != 0 && code == 1 && ((String)resultDic["msg"]) == "success")
                        {
                            Dictionary<String, Object> package = (Dictionary<String, Object>)resultDic["data"];
                            int ov = int.Parse(System.Windows.Forms.Application.ProductVersion.ToString().Replace(".", ""));
                            int nv = int.Parse((String)package["version"]);
                            if (ov < nv)
                            {
                                // isUpdate is set before the prompt so that firmware notices from
                                // TcpReceive do not replace it.
                                isUpdate = true;
                                this.Dispatcher.Invoke(new Action(() => {
                                    string vs = string.Format("{0}.{1}.{2}.{3}", nv / 1000, (nv % 1000) / 100, (nv % 100) / 10, nv % 10);
                                    TipBox.Reset();
                                    TipBox.Message = string.Format(Application.Current.FindResource("Main_TipBox_ExeUpdate").ToString(), vs);
                                    TipBox.InvoClear();
                                    TipBox.OkClick += (object sender, EventArgs e) => {
                                        // The download address is the server base address followed
                                        // by the package path from the reply.
                                        ToUpdateExe("SpinDisplay", vs, (String)package["description"], HttpTool.Service("https://www.vendor-cloud.example/" + (String)package["path"]));
                                    };
                                    TipBox.Show();
                                }));
                               
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("post err:" + ex.Message);
                }
                
            });
            System.Console.WriteLine(string.Format("post:{0}", isSend));
            //磁盘检测
            this.Dispatcher.Invoke(new Action(() => {
                this.diskCheck();           
            }));
           
        }

        /// <summary>
        /// Runs on the thread started by UdpReceive when a device needs a newer app. A newer build
        /// starts the updater at once, without asking; otherwise the Tips_Net overlay is removed.
        /// While HttpTool.Post returns false, the request is repeated every second by calling this
        /// method again.
        /// </summary>
        private void checkVersion()
        {
            System.Console.WriteLine("版本检测");
            string url = HttpTool.Service("https://www.vendor-cloud.example/api/vendor/package/obtainapplication");
            Dictionary<String, Object> dic = new Dictionary<string, object>();
            dic.Add("platform", 2);
            dic.Add("packagename", "com.vendor.drataro");
            if (!HttpTool.Post(url, dic, delegate (String result)
            {
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    Dictionary<String, Object> resultDic = (Dictionary<String, Object>)js.DeserializeObject(result);
                    Object codeObj = resultDic["code"];
                    if (codeObj is Int32)
                    {
                        Int32 code = (Int32)codeObj;
                        if (code != 0 && code == 1 && (String)resultDic["msg"] == "success")
                        {
                            Dictionary<String, Object> package = (Dictionary<String, Object>)resultDic["data"];
                            int ov = int.Parse(System.Windows.Forms.Application.ProductVersion.ToString().Replace(".", ""));
                            int nv = int.Parse((String)package["version"]);
                            System.Console.WriteLine("更新");
                            if (ov < nv)
                            {
                                this.Dispatcher.Invoke(new Action(() => {
                                    string vs = string.Format("{0}.{1}.{2}.{3}", nv / 1000, (nv % 1000) / 100, (nv % 100) / 10, nv % 10);
                                    ToUpdateExe("SpinDisplay", vs, (String)package["description"], HttpTool.Service("https://www.vendor-cloud.example/" + (String)package["path"]));
                                }));

                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(() => {
                                    Tips_Net.Visibility = Visibility.Hidden;
                                }));
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("post err:" + ex.Message);
                }

            }))
            {
                Thread.Sleep(1000);
                checkVersion();
            }
        }

        /// <summary>
        /// Redraws the playlist for the device in selectMac and can be called from any thread,
        /// since all work is dispatched to the UI. With refresh true the rows are rebuilt from
        /// tcpServer.Files; with false only the marker, colour and tip of existing rows change.
        /// When selectMac names no known device, such as "root", the rebuild empties the table and
        /// the in-place path does nothing.
        /// </summary>
        private void RefreshFileTable(bool refresh)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                TcpServer tcpServer = null;
                if (UdpServer.TcpHashMap.ContainsKey(selectMac))
                {
                    tcpServer = UdpServer.TcpHashMap[selectMac];
                }


                //更新控制台
                if (tcpServer != null && tcpServer.Info.auto_on_disable == 1)
                {
                    Play_Shade.Visibility = System.Windows.Visibility.Visible;
                    Stop_Shade.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Play_Shade.Visibility = System.Windows.Visibility.Hidden;
                    Stop_Shade.Visibility = System.Windows.Visibility.Hidden;
                }
                // The "No files" label needs a known device with an empty list; with no device it
                // stays hidden even though the table is empty.
                if (tcpServer != null && tcpServer.Files.Count == 0)
                {
                    Label_File_Null.Visibility = Visibility.Visible;
                }
                else
                {
                    Label_File_Null.Visibility = Visibility.Hidden;
                }

                if (refresh)
                {
                    files.Clear();
                    if (tcpServer == null)
                    {
                        return;
                    }
                    // PlayControl packs state and position: the thousands give the state and the
                    // remainder the 1-based playing file. Example: 1003 is state 1 on file 3, so
                    // the third row gets the looping icon; 3 is state 0 on file 3 and gets the
                    // playing icon.
                    int play_index = tcpServer.PlayControl % 1000;
                    int loop = 0;
                    foreach (DeviceFile item in tcpServer.Files)
                    {
                        FileListViewData model = new FileListViewData();
                        model.Index = loop + 1;
                        model.FileName = item.name ?? "";
                        // Only the time of day of this DateTime is used, so item.time seconds show
                        // as mm:ss and whole hours drop out. Example: 125 gives 02:05, and 3725 (1
                        // h 2 min 5 s) also gives 02:05.
                        DateTime ti = new DateTime(2019, 10, 15, (item.time / 60 / 60) % 24, (item.time / 60) % 60, item.time % 60);
                        model.Duration = String.Format("{0:mm:ss}", ti);
                        model.PlayTimes = string.Format("{0}{1}", item.repeating, Application.Current.FindResource("Times"));
                        // Type 2 is shown as video and any other type as a picture; the .ftlv
                        // paths send type 2 for multi-frame files and 0 otherwise.
                        model.FileType = item.type == 2 ? string.Format("{0}", Application.Current.FindResource("Video")) : string.Format("{0}", Application.Current.FindResource("Picture"));
                        model.Regularly = string.Format("{0}", Application.Current.FindResource("AllDay"));
                        if (tcpServer.PlayControl / 1000 == 1 && tcpServer.PlayControl % 1000 == loop + 1)
                        {
                            model.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_looping.png";
                            model.ContentColor = new SolidColorBrush(Color.FromRgb(9, 187, 7));
                            model.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Playing"));
                        }
                        else if (tcpServer.PlayControl / 1000 == 0 && tcpServer.PlayControl % 1000 == loop + 1)
                        {
                            model.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_playing.png";
                            model.ContentColor = new SolidColorBrush(Color.FromRgb(9, 187, 7));
                            model.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Playing"));
                        }
                        else
                        {
                            model.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_transparent.png";
                            model.ContentColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                            model.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Play"));
                        }

                        // isShow 1 and 2 replace the default all-day label; other values keep it.
                        if (item.isShow == 1)
                        {
                            model.Regularly = string.Format("{0}", Application.Current.FindResource("Hidden"));
                        }
                        else if (item.isShow == 2)
                        {
                            model.Regularly = string.Format("{0}", Application.Current.FindResource("Timing"));
                        }

                        //判断文件源是否正常
                        if (item.status > 4)
                        {
                            model.FileStatus = "Strikethrough";
                            model.Tips = string.Format("{0}", Application.Current.FindResource("Tips_FileErr"));
                            model.ContentColor = new SolidColorBrush(Color.FromRgb(200, 0, 0));
                        }
                        else
                        {
                            model.FileStatus = "";
                        }
                        files.Add(model);
                        loop++;
                    }
                    ListView_Files.ItemsSource = files;
                    if (files.Count > 0)
                    {
                        // Selects the playing row, or the first row when play_index is 0. Example:
                        // play_index 3 selects row index 2.
                        if (play_index <= 0)
                        {
                            ListView_Files.SelectedIndex = 0;
                        }
                        else
                        {
                            ListView_Files.SelectedIndex = play_index - 1;
                        }
                    }
                }
                else
                {
                    if (tcpServer == null)
                    {
                        return;
                    }
                    int play_index = tcpServer.PlayControl % 1000;
                    int state = tcpServer.PlayControl / 1000;
                    int loop = 0;
                    // Rows are matched to the 1-based play_index by counting, which relies on
                    // files still mirroring tcpServer.Files from the last rebuild.
                    foreach (FileListViewData item in files)
                    {
                        loop++;
                        if (play_index == loop)
                        {
                            if (state == 1)
                            {
                                item.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_looping.png";
                                item.ContentColor = new SolidColorBrush(Color.FromRgb(9, 187, 7));
                                item.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Playing"));
                            }
                            else
                            {
                                item.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_playing.png";
                                item.ContentColor = new SolidColorBrush(Color.FromRgb(9, 187, 7));
                                item.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Playing"));
                            }
                        }
                        else
                        {
                            item.PlayImage = "pack://application:,,,/VelraZo;component/Resources/ic_transparent.png";
                            item.ContentColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                            item.Tips = string.Format("{0}", Application.Current.FindResource("Tips_Play"));
                        }
                    }
                }
                
            }));
           
        }



        /// <summary>
        /// Places one device's node in the tree, creating it the first time its Mac is seen. Later
        /// calls detach the node from its current parent and reattach it by its current group
        /// number, so moves between groups, renames and connection changes all take the same path.
        /// A group left empty is removed from root and from treeMap; root itself is never removed.
        /// </summary>
        private void RefreshDeviceTable(TcpServer tcpServer)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                //更新上传按钮
                CheckNoDeviceChangeUpdateButton();
                MultiSelOrgTreeItemModel item = null;
                if (treeMap.ContainsKey(tcpServer.Mac))
                {
                    item = treeMap[tcpServer.Mac];
                }
                if (item != null)
                {
                    // The selection flag is read before the node moves and written back
                    // afterwards.
                    bool isSelected = item.IsSelected;
                    MultiSelOrgTreeItemModel oldParentModel = item.Parent;
                    //从组中移除
                    oldParentModel.Nodes.Remove(item);
                    if (!oldParentModel.IsLeaf&&oldParentModel.Key != "root")
                    {
                        if (oldParentModel.Nodes.Count > 0)
                        {
                            // Group captions carry their member count. Example: Prefix "Group 1"
                            // with two remaining members becomes "Group 1(2)".
                            oldParentModel.Name = string.Format("{0}({1})", oldParentModel.Prefix, oldParentModel.Nodes.Count);
                        }
                        else
                        {
                            root.Nodes.Remove(oldParentModel);
                            treeMap.Remove(oldParentModel.Key);
                        }
                      
                    }
                    item.Name = tcpServer.Info.device_name;
                    if (tcpServer.IsConnect)
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device.png";
                    }
                    else
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device_break.png";
                    }

                    // Grouping needs model 2 or above and a group number above 0. Group keys are
                    // "group_<n>" and the caption comes from the resource "Group_<n>"; any other
                    // leaf goes straight under root.
                    if (tcpServer.Version.model >= 2 && tcpServer.Info.group_num > 0 && item.IsLeaf)
                    {
                        string key = string.Format("group_{0}", tcpServer.Info.group_num);
                        string gk = string.Format("{0}", Application.Current.FindResource(string.Format("Group_{0}", tcpServer.Info.group_num)));
                       
                        MultiSelOrgTreeItemModel groupModel = new MultiSelOrgTreeItemModel();
                        // The first device to create a group becomes the group's Mac.
                        if (!treeMap.ContainsKey(key))
                        {
                            groupModel.Name = gk;
                            groupModel.Prefix = gk;
                            groupModel.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                            groupModel.Image = "pack://application:,,,/VelraZo;component/Resources/group_devices.png";
                            groupModel.Parent = root;
                            groupModel.Key = key;
                            groupModel.Mac = tcpServer.Mac;
                            groupModel.IsSelected = false;
                            groupModel.IsLeaf = false;
                            treeMap.Add(key, groupModel);
                            root.Nodes.Add(groupModel);
                            root.Sort();
                        }
                        else
                        {
                            groupModel = treeMap[key];
                            // A later member with sync_flag 1 takes over the group's Mac, so the
                            // group points at its host once the host reports.
                            if (tcpServer.Info.sync_flag == 1)
                            {
                                groupModel.Mac = tcpServer.Mac;
                            }
                        }
                        item.Parent = groupModel;
                        // Host mirrors sync_flag for group members; under root it is 0.
                        item.Host = tcpServer.Info.sync_flag;
                        groupModel.Nodes.Add(item);
                        groupModel.Name = string.Format("{0}({1})", groupModel.Prefix, groupModel.Nodes.Count);
                        groupModel.Sort();
                    }
                    else if(item.IsLeaf)
                    {
                        item.Parent = root;
                        item.Host = 0;
                        root.Nodes.Add(item);
                        root.Sort();
                    }
                    item.IsSelected = isSelected;
                    initLoginDevice();
                }
                else
                {
                    // TcpReceive is attached when the node is first created here; existing nodes
                    // skip this branch, so repeated reports do not attach it again.
                    tcpServer.TcpDelegate += TcpReceive;
                    item = new MultiSelOrgTreeItemModel();
                    item.Name = tcpServer.Info.device_name ?? "";
                    if (tcpServer.IsConnect)
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device.png";
                    }
                    else
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device_break.png";
                    }
                    item.Key = tcpServer.Mac;
                    item.Mac = tcpServer.Mac;
                    item.IsSelected = false;
                    item.IsLeaf = true;

                    if (tcpServer.Version.model >= 2 && tcpServer.Info.group_num > 0)
                    {
                        string key = string.Format("group_{0}", tcpServer.Info.group_num);
                        string gk = string.Format("{0}", Application.Current.FindResource(string.Format("Group_{0}", tcpServer.Info.group_num)));
                        MultiSelOrgTreeItemModel groupModel = new MultiSelOrgTreeItemModel();
                        if (!treeMap.ContainsKey(key))
                        {
                            groupModel.Name = gk;
                            groupModel.Prefix = gk;
                            groupModel.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                            groupModel.Image = "pack://application:,,,/VelraZo;component/Resources/group_devices.png";
                            groupModel.Parent = root;
                            groupModel.Key = key;
                            groupModel.Mac = tcpServer.Mac;
                            groupModel.IsSelected = false;
                            groupModel.IsLeaf = false;
                            treeMap.Add(key, groupModel);
                            root.Nodes.Add(groupModel);
                            root.Sort();
                        }
                        else
                        {
                            groupModel = treeMap[key];
                            if (tcpServer.Info.sync_flag == 1)
                            {
                                groupModel.Mac = tcpServer.Mac;
                            }
                        }
                        item.Parent = groupModel;
                        item.Host = tcpServer.Info.sync_flag;
                        groupModel.Nodes.Add(item);
                        groupModel.Name = string.Format("{0}({1})", groupModel.Prefix, groupModel.Nodes.Count);
                        groupModel.Sort();
                    }
                    else
                    {
                        item.Parent = root;
                        item.Host = 0;
                        root.Nodes.Add(item);
                        root.Sort();
                    }
                    
                    treeMap.Add(item.Key, item);
                    initLoginDevice();
                    // The root caption counts every known TCP device, connected or not, plus
                    // devices waiting for login.
                    root.Name = string.Format("{0}({1})", root.Prefix, UdpServer.TcpHashMap.Count + UdpServer.getInstance().loginDevices.Count);
                }
            }));
        }

        /**
         * 刷新设备列表
         */
        private void InitDeviceTable()
        {
            root.Name = string.Format("{0}", Application.Current.FindResource("AllDevices"));
            root.Prefix = string.Format("{0}", Application.Current.FindResource("AllDevices"));
            // Multi_Tree is loaded from rt, which holds root as its only child.
            root.Parent = rt;
            if(selectKey == "")
            {
                root.IsSelected = true;
            }
            root.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            root.Image = "pack://application:,,,/VelraZo;component/Resources/all_devices.png";
            // root is marked selected whatever selectKey holds.
            root.IsSelected = true;
            root.Key = "root";
            root.Mac = "root";
            rt.Nodes.Add(root);
            treeMap.Add("root", root);

            // Every known server gets TcpReceive attached, but only connected ones get a node in
            // this pass.
            foreach (KeyValuePair<string,TcpServer> kv in UdpServer.TcpHashMap)
            {
                String key = kv.Key;
                TcpServer tcpServer = kv.Value;
                tcpServer.TcpDelegate += TcpReceive;
                if (tcpServer.IsConnect)
                {
                    MultiSelOrgTreeItemModel item = new MultiSelOrgTreeItemModel();
                    item.Name = tcpServer.Info.device_name ?? "";
                    if (tcpServer.IsConnect)
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device.png";
                    }
                    else
                    {
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device_break.png";
                    }
                    item.Key = key;
                    item.Mac = key;
                    item.IsSelected = false;
                    item.IsLeaf = true;
                    // Unlike RefreshDeviceTable, placement here looks only at group_num and not at
                    // Version.model.
                    if (tcpServer.Info.group_num > 0)
                    {
                        string gk = String.Format("group_{0}", tcpServer.Info.group_num);
                        string nn = string.Format("{0}",Application.Current.FindResource(string.Format("Group_{0}", tcpServer.Info.group_num)));
                        MultiSelOrgTreeItemModel groupItem = new MultiSelOrgTreeItemModel();
                        if (!treeMap.ContainsKey(gk))
                        {
                            groupItem.Name = nn;
                            groupItem.Prefix = nn;
                            groupItem.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                            groupItem.Image = "pack://application:,,,/VelraZo;component/Resources/group_devices.png";
                            groupItem.Parent = root;
                            groupItem.Key = gk;
                            groupItem.Mac = key;
                            groupItem.IsSelected = false;
                            groupItem.IsLeaf = false;
                            treeMap.Add(gk, groupItem);
                            root.Nodes.Add(groupItem);
                            root.Sort();
                        }
                        else
                        {
                            groupItem = treeMap[gk];
                            if (tcpServer.Info.sync_flag == 1)
                            {
                                groupItem.Mac = tcpServer.Mac;
                            }
                        }
                        item.Parent = groupItem;
                        item.Host = tcpServer.Info.sync_flag;
                        groupItem.Nodes.Add(item);
                        groupItem.Name = String.Format("{0}({1})", groupItem.Prefix, groupItem.Nodes.Count);
                        groupItem.Sort();
                    }
                    else
                    {
                        item.Parent = root;
                        item.Host = 0;
                        root.Nodes.Add(item);
                        root.Sort();
                    }
                   
                    treeMap.Add(item.Key, item);
                    // Here the root count includes only TCP devices; initLoginDevice below does
                    // not update it.
                    root.Name = string.Format("{0}({1})", root.Prefix, UdpServer.TcpHashMap.Count);
                }
            }

            initLoginDevice();

            this.Dispatcher.Invoke(new Action(() =>
            {
                // Called from the constructor, this is already the UI thread, so Invoke runs the
                // reload straight away.
                Multi_Tree.reLoad(rt);
            }));
        }


        //刷新登录设备
        private void initLoginDevice()
        {
            // Keeps a login group under root that mirrors UdpServer's loginDevices. The group is
            // removed when the dictionary is empty; otherwise its children are rebuilt from
            // scratch on each call, each using the login key as both Key and Mac. The whole tree
            // is reloaded at the end, so any call refreshes what Multi_Tree shows.
            this.Dispatcher.Invoke(new Action(() => {
                string lk = "zzloginDeviceGroupp";
                if (UdpServer.getInstance().loginDevices.Count == 0)
                {
                    if (treeMap.ContainsKey(lk))
                    {
                        MultiSelOrgTreeItemModel lm = treeMap[lk];
                        root.Nodes.Remove(lm);
                        treeMap.Remove(lk);
                    }
                }
                else
                {
                    MultiSelOrgTreeItemModel lm;
                    if (treeMap.ContainsKey("zzloginDeviceGroupp"))
                    {
                        lm = treeMap[lk];
                    }
                    else
                    {
                        Console.WriteLine("更新未登录设备");
                        string gk = lk;
                        lm = new MultiSelOrgTreeItemModel();
                        lm.Name = string.Format("{0}", Application.Current.FindResource("Main_Device_Group"));
                        lm.Prefix = string.Format("{0}", Application.Current.FindResource("Main_Device_Group"));
                        lm.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        lm.Image = "pack://application:,,,/VelraZo;component/Resources/group_devices.png";
                        lm.Parent = root;
                        lm.Key = gk;
                        lm.Mac = gk;
                        lm.IsSelected = false;
                        lm.IsLeaf = false;
                        treeMap.Add(gk, lm);
                        root.Nodes.Add(lm);
                    }
                    lm.Nodes.Clear();
                    foreach (KeyValuePair<string, UdpDevice> kv in UdpServer.getInstance().loginDevices)
                    {
                        String key = kv.Key;
                        UdpDevice udpDevice = kv.Value;
                        MultiSelOrgTreeItemModel item = new MultiSelOrgTreeItemModel();
                        item.Name = udpDevice.name ?? "";
                        item.TextColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        item.Image = "pack://application:,,,/VelraZo;component/Resources/device.png";
                        item.Key = key;
                        item.Mac = key;
                        item.IsSelected = false;
                        item.IsLeaf = true;
                        item.Parent = lm;
                        lm.Nodes.Add(item);
                    }
                }
                Multi_Tree.reLoad(rt);
            }));
         
        }


        private void Click_Splicing(object sender, MouseButtonEventArgs e)
        {
            // Opens the splicing editor for a group. CheckSelectGroup refuses root and single
            // devices; only connected servers whose group number forms the selected "group_<n>"
            // key are passed on.
            if (!CheckNoDevice())
            {
                return;
            }

            if (!CheckSelectGroup(selectKey))
            {
                return;
            }

            MultiSelOrgTreeItemModel model = treeMap[selectKey];
            if (!model.IsLeaf&&selectMac != "root")
            {
                List<TcpServer> list = new List<TcpServer>();
                foreach(TcpServer tcp in UdpServer.TcpHashMap.Values)
                {
                    if(tcp.IsConnect && string.Format("group_{0}",tcp.Info.group_num) == selectKey)
                    {
                        list.Add(tcp);
                    }
                }
                NewJointWindow jointWindow = new NewJointWindow(list);
                jointWindow.Owner = this;
                jointWindow.ShowDialog();
            }
        }



        private void Click_Setting(object sender, MouseButtonEventArgs e)
        {
            if (!CheckNoDevice())
            {
                return;
            }
            // A device opens its own settings dialog if it is in TcpHashMap. Root opens group
            // settings for all connected devices and a group for its connected members, with
            // selectMac passed along; with none connected nothing opens.
            MultiSelOrgTreeItemModel model = treeMap[selectKey];
            if (model.IsLeaf)
            {
                if (UdpServer.TcpHashMap.ContainsKey(selectMac))
                {
                    SettingWindow settingWindow = new SettingWindow(UdpServer.TcpHashMap[selectMac]);
                    settingWindow.Owner = this;
                    settingWindow.ShowDialog();
                }
            }
            else
            {
                
                List<TcpServer> list = new List<TcpServer>();
                if (selectMac == "root")
                {
                    foreach (TcpServer tcp in UdpServer.TcpHashMap.Values)
                    {
                        if (tcp.IsConnect)
                        {
                            list.Add(tcp);
                        }
                    }
                }
                else
                {
                    foreach(MultiSelOrgTreeItemModel m in model.Nodes)
                    {
                        TcpServer tcp = UdpServer.TcpHashMap[m.Mac];
                        if (tcp.IsConnect)
                        {
                            list.Add(tcp);
                        }
                    }
                }
                if(list.Count == 0)
                {
                    return;
                }
                GroupSettingWindow groupSettingWindow = new GroupSettingWindow(list, selectMac);
                groupSettingWindow.CallBack = GroupSettingWindowCallback;
                groupSettingWindow.Owner = this;
                groupSettingWindow.ShowDialog();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system caption (WindowStyle None), so the title bar moves it by
            // hand.
            DragMove();
        }

        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            //关闭确认提示
            if (_workDevice == null)
            {
                Process currentProcess = Process.GetCurrentProcess();
                currentProcess.Kill();
                Application.Current.Shutdown();
            }
            else
            {
                TipBox.Reset();
                TipBox.Message = string.Format("{0}", Application.Current.FindResource("Main_TipBox_IsClose"));
                TipBox.InvoClear();
                TipBox.OkClick += Button_Close_Ok;
                TipBox.Show();
            }
        }

        void Button_Close_Ok(object sender, EventArgs e)
        {
            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Kill();
            Application.Current.Shutdown();
        }

        private void Click_Reduce(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Click_Enlarge(object sender, MouseButtonEventArgs e)
        {
            ImageButton tib = sender as ImageButton;
            // Maximising a borderless window. On the primary screen the maximum size is first
            // capped to SystemParameters' maximized primary-screen size; on another screen the
            // caps are lifted and the size set to that screen's working area. The button icon
            // switches between enlarge and narrow.
            if (WindowState == WindowState.Normal)
            {
                Forms.Screen currentScreen = GetCurrentScreen();
                if (currentScreen != null)
                {
                    if (currentScreen.Primary)
                    {
                        this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                        this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                    }
                    else
                    {
                        this.MaxHeight = double.PositiveInfinity;
                        this.MaxWidth = double.PositiveInfinity;
                        this.Height = currentScreen.WorkingArea.Height;
                        this.Width = currentScreen.WorkingArea.Width;
                    }
                }
                else
                {
                    this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
                }
                WindowState = WindowState.Maximized;
                tib.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_narrow.png"));
            }
            else
            {
                WindowState = WindowState.Normal;
                tib.Image = new BitmapImage(new Uri("pack://application:,,,/VelraZo;component/Resources/ic_enlarge.png"));
            }
        }

        /// <summary>
        /// Lets GetCurrentIndex use the GetPosition method of whichever mouse or drag event called
        /// it.
        /// </summary>
        private delegate Point GetPositionDelegate(IInputElement element);

        private void Button_Click_Loop(object sender, MouseButtonEventArgs e)
        {
            // The button sits inside a row template, so the row is found from the mouse position
            // rather than from sender. Example: a click on the third row gives index 2 and file
            // number 3.
            int index = GetCurrentIndex(e.GetPosition);
            if (index < 0)
            {
                return;
            }
            // Two PlayControl commands go out in order, first with 1 and then with 2, for the same
            // 1-based file. Group members get them without waiting; a single device waits on each
            // send.
            byte[] bytes = Send.PlayControl(2, index + 1);
            MultiSelOrgTreeItemModel model = treeMap[selectKey];
            if(!model.IsLeaf)
            {
                MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                foreach (MultiSelOrgTreeItemModel m in models)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[m.Mac];
                    tcpServer.Command_SendAnsy(Send.PlayControl(1, index + 1));
                    tcpServer.Command_SendAnsy(bytes);
                }
            } else
            {
                TcpServer tcpServer = UdpServer.TcpHashMap[selectMac];
                tcpServer.Command_Send(Send.PlayControl(1, index + 1));
                tcpServer.Command_Send(bytes);
            }
        }

        private void Button_Click_Edit(object sender, MouseButtonEventArgs e)
        {     
            // The file editor receives the zero-based row and the selection's servers: the server
            // of every node under a group or root, or the one device.
            int index = GetCurrentIndex(e.GetPosition);
            if (index < 0)
            {
                return;
            }
            MultiSelOrgTreeItemModel model = treeMap[selectKey];
            List<TcpServer> list = new List<TcpServer>();
            if(!model.IsLeaf)
            {
                MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                foreach (MultiSelOrgTreeItemModel m in models)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[m.Mac];
                    list.Add(tcpServer);
                }
            } else
            {
                list.Add(UdpServer.TcpHashMap[selectMac]);
            }
            FileEditWindow fileEditWindow = new FileEditWindow(list, index);
            fileEditWindow.Owner = this;
            fileEditWindow.ShowDialog();
        }

        private void Button_Click_Delete(object sender, MouseButtonEventArgs e)
        {
            // Deleting is refused while a job runs.
            if (_workDevice != null)
            {
                AlterToast(string.Format("{0}", Application.Current.FindResource("Main_TipBox_NotDelete")));
                return;
            }
            int index = GetCurrentIndex(e.GetPosition);
            if (index > -1)
            {
                // The 1-based file number is kept for Button_Delete_Ok. The prompt names a group
                // by Prefix, without the member count, and a device by Name.
                deleteIndex = index + 1;
                string fileName = files[index].FileName;
                MultiSelOrgTreeItemModel model = treeMap[selectKey];
                string text = "";
                if(!model.IsLeaf)
                {
                    text = string.Format(Application.Current.FindResource("Main_TipBox_FileDeleteGroup").ToString(), model.Prefix, fileName);
                }
                else
                {
                    text = string.Format(Application.Current.FindResource("Main_TipBox_FileDelete").ToString(), model.Name, fileName);
                }
                TipBox.Reset();
                TipBox.Message = text;
                TipBox.InvoClear();
                TipBox.OkClick += Button_Delete_Ok;
                TipBox.Show();
            }
        }

        void Button_Delete_Ok(object sender, EventArgs e)
        {
            // DeleteFile(0, deleteIndex) goes to each member of the selected group without
            // waiting, or to the one device with Command_Send.
            byte[] bytes = Send.DeleteFile(0, deleteIndex);
            MultiSelOrgTreeItemModel model = treeMap[selectKey];
            if(!model.IsLeaf)
            {
                MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                foreach (MultiSelOrgTreeItemModel m in models)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[m.Mac];
                    tcpServer.Command_SendAnsy(bytes);
                }
            } else
            {
                UdpServer.TcpHashMap[selectMac].Command_Send(bytes);
            }
        }

        private ListViewItem GetListViewItem(int index)
        {
            // Returns null until the ListView has generated its containers, and for any row that
            // has no container.
            if (ListView_Files.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return null;

            return ListView_Files.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
        }

        private int GetCurrentIndex(GetPositionDelegate getPosition)
        {
            // Scans rows in order and returns the first whose rendered bounds contain the mouse,
            // measured in that row's own coordinates; -1 when the pointer is over none.
            int index = -1;
            for (int i = 0; i < ListView_Files.Items.Count; i++)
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

        private bool IsMouseOverTarget(System.Windows.Media.Visual target, GetPositionDelegate getPosition)
        {
            System.Windows.Rect bounds = System.Windows.Media.VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = getPosition((IInputElement)target);
            return bounds.Contains(mousePos);
        }

        private Forms.Screen GetCurrentScreen()
        {
            // Finds the screen containing the window's centre; null when the centre is on no
            // screen, and Click_Enlarge then uses the primary-screen caps.
            System.Drawing.Point center = new System.Drawing.Point((int)(this.Left + this.Width / 2), (int)(this.Top + this.Height / 2));
            foreach (Forms.Screen screen in Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Contains(center))
                {
                    return screen;
                }
            }
            return null;
        }

        private void ImageTextButton_ClickEvent_Upload(object sender, MouseButtonEventArgs e)
        {
            // An open send window is brought back instead of starting anything new.
            if (_sendWindow != null && !_sendWindow.IsClose)
            {
                _sendWindow.Show();
                _sendWindow.WindowState = WindowState.Normal;
                return;
            }
            else
            {
                if (_workDevice != null)
                {

                    // During a job the progress dialog opens again and the status-bar progress is
                    // hidden while it shows.
                    if (_progressWindow == null)
                    {
                        return;
                    }
                    Grid_Progress.Visibility = System.Windows.Visibility.Hidden;
                    _progressWindow.ShowDialog();
                    return;
                }
                if (player != null)
                {
                    // Stops any frame extraction still running from an earlier video job.
                    player.CancelGetFrames();
                }
                MultiSelOrgTreeItemModel model = treeMap[selectKey];
                // exportOnline stays true only for a group whose members all have a group number,
                // the same content_type and the same device_model; members count whether connected
                // or not, and root always clears it.
                bool exportOnline = true;


                List<TcpServer> tcpServers = new List<TcpServer>();
                if(model.IsLeaf)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[selectMac];
                    if (tcpServer.IsConnect)
                    {
                        tcpServers.Add(tcpServer);
                    }
                }
                else if (selectMac == "root")
                {                 
                    foreach (TcpServer tcp in UdpServer.TcpHashMap.Values)
                    {
                        if (tcp.IsConnect)
                        {
                            tcpServers.Add(tcp);
                        }
                    }
                    exportOnline = false;
                }
                else
                {
                    int type = -1;
                    String deviceModel = "";
                    foreach (MultiSelOrgTreeItemModel m in model.Nodes)
                    {
                        TcpServer tcpServer = UdpServer.TcpHashMap[m.Mac];
                        if (tcpServer.IsConnect)
                        {
                            tcpServers.Add(tcpServer);
                        }

                        if (tcpServer.Info.group_num == 0)
                        {
                            exportOnline = false;
                        }
                        if (type == -1)
                        {
                            type = tcpServer.Info.content_type;
                        }
                        else if (type != tcpServer.Info.content_type)
                        {
                            exportOnline = false;
                        }
                        if (deviceModel == "")
                        {
                            deviceModel = tcpServer.Info.device_model;
                        }
                        else if (deviceModel != tcpServer.Info.device_model)
                        {
                            exportOnline = false;
                        }
                    }
                }
                // No connected target in the selection means export: the chosen media file goes to
                // ExportWindow, whose result returns through ExportBack.
                if (tcpServers ==null|| tcpServers.Count == 0)
                {
                   
                    string filter = string.Format("{0}|*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv", Application.Current.FindResource("File"));
                    OpenFileDialog op = new OpenFileDialog();
                    op.Multiselect = false;
                    op.Title = string.Format("{0}(*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv)", Application.Current.FindResource("Send_Button_SelectFile"));
                    op.Filter = filter;
                    if (op.ShowDialog() == Forms.DialogResult.OK)
                    {
                        string path = op.FileName;
                        string kzm = Path.GetExtension(path).ToLower();
                        switch (kzm)
                        {
                            case ".jpg":
                            case ".jpeg":
                            case ".png":
                            case ".bmp":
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
                                ExportWindow exportWindow = new ExportWindow(path);
                                exportWindow.CallBack += ExportBack;
                                exportWindow.Owner = this;
                                exportWindow.ShowDialog();
                                break;
                        }
                    }
                    return;
                }
               

                // Sorted by device name so the direct path and DeviceSelectWindow see the same
                // order.
                tcpServers.Sort(delegate (TcpServer d1, TcpServer d2)
                {
                    return d1.Info.device_name.CompareTo(d2.Info.device_name);
                });

                // Several servers go through DeviceSelectWindow unless exportOnline holds; its
                // choice returns through SelectBack.
                if (exportOnline||tcpServers.Count == 1)
                {
                    SelectBack(tcpServers);

                }
                else
                {
                    DeviceSelectWindow deviceSelectWindow = new DeviceSelectWindow(tcpServers);
                    deviceSelectWindow.Owner = this;
                    deviceSelectWindow.CallBack += SelectBack;
                    deviceSelectWindow.ShowDialog();
                }
            }
        }

        private void SelectBack(List<TcpServer> servers)
        {
            // Picks a file for the chosen servers. Several grouped servers must first pass
            // checkSync; media files open SendWindow, while a .ftlv file, offered only for a
            // single server, is checked and sent straight to servers[0].
            if (servers.Count == 0)
            {
                return;
            }
            bool isOnline = true;
            foreach (TcpServer s in servers)
            {
                if (s.Info.group_num == 0)
                {
                    isOnline = false;
                }              
            }
            // The sync check runs only when every server has a group number and there is more than
            // one; a mix with ungrouped servers skips it.
            if (isOnline && servers.Count > 1)
            {
                if (checkSync(servers) != 0)
                {
                    return;
                }
            }
            string filter = string.Format("{0}|*.ftlv;*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv", Application.Current.FindResource("File"));

            OpenFileDialog op = new OpenFileDialog();
            op.Multiselect = false;
            op.Title = string.Format("{0}(*.ftlv;*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv)", Application.Current.FindResource("Send_Button_SelectFile"));
            // .ftlv leaves the filter and title when more than one server is chosen.
            if (servers.Count > 1)
            {
                filter = string.Format("{0}|*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv", Application.Current.FindResource("File"));
                op.Title = string.Format("{0}(*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.avi;*.mov;*.wmv;*.mkv;*.rm;*.rmvb;*.mpg;*.mpeg;*.flv)", Application.Current.FindResource("Send_Button_SelectFile"));
            }
            op.Filter = filter;
            if (op.ShowDialog() == Forms.DialogResult.OK)
            {
                string path = op.FileName;
                string kzm = Path.GetExtension(path).ToLower();
                switch (kzm)
                {
                    case ".jpg":
                    case ".jpeg":
                    case ".png":
                    case ".bmp":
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
                        // The send window is modeless; its result arrives in SendBack.
                        _sendWindow = new SendWindow(servers, path);
                        _sendWindow.CallBack += SendBack;
                        _sendWindow.Owner = this;
                        _sendWindow.Show();
                        break;
                    case ".ftlv":
                        TcpServer server = servers[0];
                        isOffline = false;
                        string fileName = getFileName(path);
                        // Names are compared without the extension and case-sensitively, so
                        // Show.ftlv is refused when the device already lists "Show".
                        if (!checkFileDifference(server.Files, fileName))
                        {
                            this.AlterToast(String.Format("{0}", Application.Current.FindResource("file_repeat")));
                            return;
                        }
                        FileInfo fileInfo = new FileInfo(path);
                        int flen = (int)fileInfo.Length;
                        byte[] _dataInput = new byte[512];
                        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.Read(_dataInput, 0, 512);

                        fs.Close();

                        String head = Encoding.UTF8.GetString(_dataInput.Skip(0).Take(3).ToArray()).Trim('\0');
                        if (!"FTL".Equals(head))
                        {
                            this.AlterToast(String.Format("{0} {1}", fileName, Application.Current.FindResource("file_error")));
                            return;
                        }
                        // Byte 3 holds the file's device type. A mismatch is refused only when
                        // either side is 25 or 26; other mismatches are accepted.
                        int devType = _dataInput[3];
                        if (devType != server.deviceType)
                        {
                            if ((devType == 25 || devType == 26) || (server.deviceType == 25 || server.deviceType == 26))
                            {
                                this.AlterToast(string.Format("{0} {1}", fileName, Application.Current.FindResource("match_type_failed")));
                                return;
                            }
                        }
                        // Header fields as read here: byte 4 is the version, and BitConverter
                        // reads 32-bit integers at offsets 8, 12, 16, 20, 24, 36 and 40 for the
                        // file, header, data, audio and index lengths, the duration and the frame
                        // count. Only the first 512 bytes are read.
                        int version = _dataInput[4];
                        int fileLength = BitConverter.ToInt32(_dataInput, 8);
                        int headerLength = BitConverter.ToInt32(_dataInput, 12);
                        int dataLength = BitConverter.ToInt32(_dataInput, 16);
                        int audioLength = BitConverter.ToInt32(_dataInput, 20);
                        int idxLength = BitConverter.ToInt32(_dataInput, 24);
                        int duration = BitConverter.ToInt32(_dataInput, 36);
                        int frames = BitConverter.ToInt32(_dataInput, 40);
                        FTLVInfo info = new FTLVInfo();
                        info.filePath = path;
                        info.fileName = fileName;
                        info.flen = flen;
                        info.device = server;
                        info.version = version;
                        info.fileLength = fileLength;
                        info.headerLength = headerLength;
                        info.dataLength = dataLength;
                        info.audioLength = audioLength;
                        info.idxLength = idxLength;
                        info.duration = duration;
                        info.frames = frames;

                        Console.WriteLine($"{head}-{version}-{fileLength}-{headerLength}-{dataLength}-{audioLength}-{idxLength}-{duration}-{frames}");

                        // The status bar starts at 0%; the progress dialog is built now but shown
                        // only on request.
                        Grid_Progress.Visibility = Visibility.Visible;
                        Bar_Progress.Value = 0;
                        Label_Progress.Content = "0%";
                        string id = Times.GetHexId();

                        DeviceCircle dc = new DeviceCircle(server.Mac, null, null, 0);
                        dc.ftlvInfo = info;
                        List<DeviceCircle> deviceList = new List<DeviceCircle>();
                        deviceList.Add(dc);
                        _workDevice = new WorkDevice();
                        _workDevice.devices = deviceList;
                        _workDevice.exportPath = "";
                        if (_progressWindow != null)
                        {
                            _progressWindow.Close();
                        }
                        _progressWindow = new ProgressWindow(_workDevice, isOffline);
                        _progressWindow.Owner = this;
                        _progressWindow.CallBack += ProgressWindowCallback;
                        // The header duration is divided by 1000 before sending, and more than one
                        // frame sends type 2, otherwise 0.
                        server.SendFTLVFile(path, flen, fileName, duration / 1000, frames, id, frames > 1 ? 2 : 0);
                        // FTLVProgressWork polls this one-device job; the worker is created on the
                        // UI thread, so its completion handler runs there.
                        ProgressWorker = new BackgroundWorker();
                        ProgressWorker.DoWork += new DoWorkEventHandler(FTLVProgressWork);
                        ProgressWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgressWorkCompleted);
                        ProgressWorker.RunWorkerAsync();
                        break;
                }
            }
           
         }
        private bool checkFileDifference(List<DeviceFile> files, String fileName)
        {
            // Returns true when no listed file has exactly this name; an empty list returns true.
            foreach (DeviceFile file in files)
            {
                if (file.name.Equals(fileName))
                {
                    return false;
                }
            }
            return true;
        }

        private String getFileName(String path)
        {
            // Strips the extension text and keeps the last backslash-separated part. Example:
            // C:\media\Lobby_intro.ftlv gives Lobby_intro.
            string kzm = Path.GetExtension(path);
            String[] fileNames = path.Replace(kzm, "").Split('\\');
            return fileNames[fileNames.Length - 1];
        }

        private int checkSync(List<TcpServer> servers)
        {
            // Returns 0 when the servers are ready for a synced upload. The single server with
            // sync_flag 1 is the host and its list the reference: no host gives 1, several hosts
            // 2, a different file count opens FileTipsWindow and gives 3, a differing time at the
            // same position gives 4. Every non-zero result has already shown its message. Example:
            // host times 10, 20 and member times 10, 25 give 4, naming the host's second file.
            int hostCount = 0;
            List<DeviceFile> files = new List<DeviceFile>();
            foreach (TcpServer ts in servers)
            {
                if (ts.Info.sync_flag == 1)
                {
                    hostCount++;
                    files = ts.Files;
                }
            }
            if (hostCount == 0)
            {
                string tip = string.Format("{0}", Application.Current.FindResource("Main_TipBox_NoHost"));
                AlterToast(tip);
                return 1;
            }
            if (hostCount > 1)
            {
                string tip = string.Format("{0}", Application.Current.FindResource("Main_TipBox_SomeHost"));
                AlterToast(tip);
                return 2;
            }
            foreach (TcpServer ts in servers)
            {
                if (ts.Files.Count != files.Count)
                {
                    new FileTipsWindow(servers)
                    {
                        CallBack = FileTipsWindowCallback,
                        Owner = this
                    }.ShowDialog();
                    return 3;
                }


                for (int i = 0; i < files.Count; i++)
                {
                    if (ts.Files[i].time != files[i].time)
                    {

                        string tip = string.Format(string.Format("{0}", Application.Current.FindResource("Main_TipBox_DefferentFile")), files[i].name);
                        AlterToast(tip);
                        return 4;
                    }
                }

            }
            return 0;
        }


        private Dictionary<string, int> FileNumCheck(List<TcpServer> servers)
        {
            // Finds devices whose playlist length differs from the most common one, as device name
            // to file count; empty when all counts agree. Example: counts 3, 3 and 5 give maxKey 3
            // and one entry for the device with 5. On equal frequencies the count met first while
            // enumerating stays, since only a strictly larger frequency replaces it.
            Dictionary<int, int> fileCountKv = new Dictionary<int, int>();
            foreach (TcpServer ts in servers)
            {
                int fileCount = ts.Files.Count;
                if (!fileCountKv.ContainsKey(fileCount))
                {
                    fileCountKv.Add(fileCount, 1);
                }
                else
                {
                    fileCountKv[fileCount] = fileCountKv[fileCount] + 1;
                }
            }
            Dictionary<string, int> result = new Dictionary<string, int>();
            if (fileCountKv.Count < 2)
            {
                return result;
            }
            int max = -1;
            int maxKey = 0;
            foreach (int loop in fileCountKv.Keys)
            {
                if (max < fileCountKv[loop])
                {
                    max = fileCountKv[loop];
                    maxKey = loop;
                }
            }
            foreach (TcpServer ts in servers)
            {
                if (ts.Files.Count != maxKey)
                {
                    result.Add(ts.Info.device_name, ts.Files.Count);
                }
            }
            return result;
        }

        private void keyCheck(MultiSelOrgTreeItemModel model)
        {
            // Runs before a group's Mac is read into selectMac. With one member, _fileCount takes
            // that member's count and model.Mac is left alone. With more, the member with the most
            // files becomes model.Mac, so the playlist view shows it, and _fileCount takes its
            // count; ties keep the first member found, and if every member has no files model.Mac
            // becomes the empty string. Root, leaves and empty groups are skipped.
            if (model.Key == "root" || model.IsLeaf || model.Nodes.Count == 0)
            {
                return;
            }
            if (!model.IsLeaf && model.Nodes.Count < 2)
            {
                TcpServer tcp = UdpServer.TcpHashMap[model.Nodes[0].Mac];
                _fileCount = tcp.Files.Count;
                return;
            }
            int fileCount = 0;
            string key = "";
            foreach (MultiSelOrgTreeItemModel m in model.Nodes)
            {
                TcpServer tcp = UdpServer.TcpHashMap[m.Mac];
                if (tcp.Files.Count > fileCount)
                {
                    fileCount = tcp.Files.Count;
                    key = m.Mac;
                }
            }
            _fileCount = fileCount;
            model.Mac = key;
        }

        private void SendBack(List<DeviceCircle> devices, SendFile file, bool isSplicing, string exportPath, int quality)
        {

            // Starts an upload chosen in SendWindow: job state is set up on the UI thread, a clip
            // thread converts the source for each device and starts the first transfers, and
            // ProgressWork starts the rest and tracks progress.
            if (devices != null && devices.Count > 0)
            {
                DeviceCircle dc = devices[0];
                TcpServer tcpServer = UdpServer.TcpHashMap[dc.Mac];
                Transcoding deTranscoding = tcpServer.transcoding;
                // A quality of 0 means the first device's own transcoding quality.
                int quality1 = quality == 0 ? tcpServer.transcoding.quality : quality;
                // Content type 3 with transcoding settings gets a JpgBinTool built from the first
                // device's parameters, used for every target; any other case clears the converter.
                if (tcpServer.Info.content_type == 3 && deTranscoding != null)
                {
                    int color = tcpServer.binConfigure == null ? 0 : tcpServer.binConfigure.color;
                    jpgBinTool = new JpgBinTool(tcpServer.deviceType, deTranscoding.ledNum, deTranscoding.rows, deTranscoding.direction, color, deTranscoding.adjustData, deTranscoding.ratioData, deTranscoding.deliveryTimes, deTranscoding.lightBarNum, quality1);
                }
                else
                {
                    jpgBinTool = null;
                }

            }
            else
            {
                jpgBinTool = null;
            }

            isOffline = false;
            _sendWindow = null;
            // Fresh counters so clip counts from an earlier job do not carry over.
            clipFrames = new int[3];

            Grid_Progress.Visibility = Visibility.Visible;
            Bar_Progress.Value = 0;
            Label_Progress.Content = "0%";

            _workDevice = new WorkDevice();
            _workDevice.file = file;
            _workDevice.devices = devices;
            _workDevice.exportPath = exportPath;
            _workDevice.isSplicing = isSplicing;
            if (_progressWindow != null)
            {
                _progressWindow.Close();
            }
            _progressWindow = new ProgressWindow(_workDevice, isOffline);
            _progressWindow.Owner = this;
            _progressWindow.CallBack += ProgressWindowCallback;

            //ReSend
            Dictionary<string, string> kv = new Dictionary<string, string>();
            // Name, time, frames and type are saved as strings under "ReSend_<Mac>" for each
            // device; ReSend reads them back and parses the numbers with int.Parse.
            kv.Add("name", file.name);
            kv.Add("time", string.Format("{0}", file.time));
            kv.Add("frames", string.Format("{0}", file.frames));
            kv.Add("type", string.Format("{0}", file.type));
            JavaScriptSerializer js = new JavaScriptSerializer();
            String fileJson = js.Serialize(kv);

            Thread clipThread = new Thread(() => 
            {
                FileTool.CreateDirectory("/tmp/");
                foreach (DeviceCircle item in devices)
                {
                    FileTool.CreateDirectory("/tmp/" + item.Mac + "/");
                    SharedPreferences.getInstance().put("ReSend_" + item.Mac, fileJson);
                }

                // Templates are generated before any clipping, since clipImage here and every clip
                // thread copy them.
                templates = DrawTool.GenerateTemplate(devices);

                DrawTool.ResetBrightnessStats();
                string id = Times.GetHexId();
                // The same id is stored on the file, so devices started later by the polling loop
                // reuse it.
                file.id = id;
                // Type 0 is clipped once here as frame "1"; a failed clip ends the thread before
                // any device is started. Other types start SendWork, whose clip threads produce
                // frames while transfers run.
                if (file.type == 0)
                {
                    if (!DrawTool.clipImage(devices, file.path, "1", file.width, file.height, isSplicing, templates, jpgBinTool))
                    {
                        return;
                    }
                }
                else
                {
                    FileTool.CreateDirectory("/tmp/video/");
                    SendWorker = new BackgroundWorker();
                    SendWorker.DoWork += new DoWorkEventHandler(SendWork);
                    SendWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendWorkCompleted);
                    SendWorker.RunWorkerAsync();
                }
                _sendOffset = 0;
                _sendCount = 0;
                foreach (DeviceCircle item in devices)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[item.Mac];
                    // At most five devices are started here, in list order; ProgressWork starts
                    // the rest as sendLimit allows.
                    if (_sendOffset < 5)
                    {
                        tcpServer.SendFile(file.name, file.time, file.frames, id, file.type, exportPath);
                        _sendOffset++;
                        _sendCount++;
                    }
                }
            });
            clipThread.Start();



            // The progress worker is created through the Dispatcher, so BackgroundWorker raises
            // RunWorkerCompleted on the UI thread, where ProgressWorkCompleted updates controls.
            this.Dispatcher.Invoke(new Action(() => 
            {
                ProgressWorker = new BackgroundWorker();
                ProgressWorker.DoWork += new DoWorkEventHandler(ProgressWork);
                ProgressWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgressWorkCompleted);
                ProgressWorker.RunWorkerAsync();
            }));
           

        }

        private void ExportBack(List<DeviceCircle> devices, SendFile file, bool isSplicing, String exportPath, JpgBinTool tool, int quality)
        {
            // Writes the converted file to exportPath through TcpServer objects created here
            // instead of those in UdpServer.TcpHashMap. With a JpgBinTool they get content type 3
            // and jpg_size 1280. Conversion mirrors SendBack, except clipImage always gets true
            // for splicing and only the first export is started; ExportProgressWork starts the
            // others.
            jpgBinTool = tool;
            isOffline = true;
            exportServers.Clear();
            clipFrames = new int[3];

            Grid_Progress.Visibility = Visibility.Visible;
            Bar_Progress.Value = 0;
            Label_Progress.Content = "0%";
            foreach (DeviceCircle d in devices)
            {
                TcpServer tcp = new TcpServer();
                if (tool != null)
                {
                    tcp.deviceType = tool.deviceType;
                    tcp.Info.content_type = 3;
                    tcp.Info.jpg_size = 1280;
                }
                tcp.Mac = d.Mac;
                // A Mac of "SELVEREXSingle" gets an empty device name; any other Mac becomes the
                // name.
                tcp.Info.device_name = d.Mac == "SELVEREXSingle" ? "" : d.Mac;
                tcp.ResetSend();
                exportServers.Add(tcp);
            }
            _workDevice = new WorkDevice();
            _workDevice.file = file;
            _workDevice.devices = devices;
            _workDevice.exportPath = exportPath;
            _workDevice.isSplicing = isSplicing;
            if (_progressWindow != null)
            {
                _progressWindow.Close();
            }
            _progressWindow = new ProgressWindow(_workDevice, isOffline);
            _progressWindow.Owner = this;
            _progressWindow.CallBack += ProgressWindowCallback;
            Thread clipThread = new Thread(() =>
            {
                FileTool.CreateDirectory("/tmp/");
                foreach (DeviceCircle item in devices)
                {
                    FileTool.CreateDirectory("/tmp/" + item.Mac + "/");
                }

                templates = DrawTool.GenerateTemplate(devices);
                DrawTool.ResetBrightnessStats();
                string id = Times.GetHexId();
                file.id = id;
                if (file.type == 0)
                {
                    if (!DrawTool.clipImage(devices, file.path, "1", file.width, file.height, true, templates, jpgBinTool))
                    {
                        return;
                    }
                }
                else
                {
                    FileTool.CreateDirectory("/tmp/video/");
                    SendWorker = new BackgroundWorker();
                    SendWorker.DoWork += new DoWorkEventHandler(SendWork);
                    SendWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendWorkCompleted);
                    SendWorker.RunWorkerAsync();
                }
                _sendOffset = 0;
                _sendCount = 0;
                foreach (TcpServer tcp in exportServers)
                {
                    // Only one export starts here; ExportProgressWork continues with the rest.
                    if (_sendOffset < 1)
                    {
                        tcp.SendFile(file.name, file.time, file.frames, id, file.type, exportPath);
                        _sendOffset++;
                        _sendCount++;
                    }
                }
            });
            clipThread.Start();


            this.Dispatcher.Invoke(new Action(() => 
            {
                ProgressWorker = new BackgroundWorker();
                ProgressWorker.DoWork += new DoWorkEventHandler(ExportProgressWork);
                ProgressWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgressWorkCompleted);
                ProgressWorker.RunWorkerAsync();
            }));
           
        }

        private void SendWork(object sender, DoWorkEventArgs e)
        {
            // Worker body for video jobs. player writes frames as numbered jpg files into
            // tmp/video while six clip threads pick them up in parallel; audio is cut afterwards
            // unless the job was cancelled. Example: start 0, end 3 gives count 60 and ranges
            // 1-10, 11-20, 21-30, 31-40, 41-50 and 51-60 with orders 1, 2, 3, 1, 2, 3.
            SendFile file = _workDevice.file;
            List<DeviceCircle> devices = _workDevice.devices;
            player = new FFYTPlayer.YTPlayer(null);
            player.SetVideo(file.path);
            string aPath = System.Windows.Forms.Application.StartupPath + "/tmp/audio.wav";

            // An old audio file is removed first, so a video without audio does not leave the
            // previous job's track in place.
            if (File.Exists(aPath))
                FileTool.DeleteFiles(aPath);

            // count is the last frame number to clip, (end − start) × 20; with end equal to start
            // it is 0 and every clip thread exits at once.
            int count = (file.end - file.start) * 20;

            isCancelClipImage = false;
            // App.isExtractAudioFinish stays false while frames and audio are produced and turns
            // true when this method reaches its end, cancelled or not.
            App.isExtractAudioFinish = false;

            runClipImageThread(1, 1, count / 6, 1);
            runClipImageThread(count / 6 + 1, 1, count * 2 / 6, 2);
            runClipImageThread(count * 2 / 6 + 1, 1, count * 3 / 6, 3);
            runClipImageThread(count * 3 / 6 + 1, 1, count * 4 / 6, 1);
            runClipImageThread(count * 4 / 6 + 1, 1, count * 5 / 6, 2);
            runClipImageThread(count * 5 / 6 + 1, 1, count, 3);

            // step is 1000 divided by file.time in integer arithmetic, so file.time must be above
            // 0. Example: time 20 gives step 50.
            int step = 1000 / file.time;
            player.GetFrames(file.start, file.end, step, "tmp/video/", devices, file.width, file.height);
            if (player.containsAudio && !isCancelClipImage)
                player.cutOutAudio(aPath, file.start, file.end - file.start);
            App.isExtractAudioFinish = true;
        }

        private void SendWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only logs how the video worker ended; the job itself is finished by
            // ProgressWorkCompleted.
            if (e.Cancelled == true)
            {
                Console.WriteLine("Cancelled:");
            }
            else if (e.Error != null)
            {
                Console.WriteLine("Error:" + e.Error.Message);
            }
            else
            {
                Console.WriteLine("result:");
            }
        }

        private void runClipImageThread(int start, int step, int count, int order)
        {
            // Starts a thread that clips frame numbers start through count. Each thread gets its
            // own copies of the template bitmaps, because a System.Drawing Bitmap cannot be used
            // by several threads at once.
            Dictionary<String, Bitmap> tps = new Dictionary<string, Bitmap>();
            foreach (KeyValuePair<string, Bitmap> kv in templates)
            {
                String key = kv.Key;
                Bitmap template = kv.Value;
                tps.Add(key, new Bitmap(template));
            }
            Thread sendThread = new Thread(() => {
                int loop = start;
                List<DeviceCircle> deviceList = _workDevice.devices;
                int _width = _workDevice.file.width;
                int _height = _workDevice.file.height;
                while (loop <= count)
                {

                    try
                    {
                        // A cancelled job stops the thread before its next frame.
                        if (isCancelClipImage)
                        {
                            return;
                        }
                        string imgPath = string.Format("{0}/tmp/video/{1}.jpg", System.Windows.Forms.Application.StartupPath, loop);
                        if (File.Exists(imgPath))
                        {
                            // A frame is clipped only once its file exists and opens exclusively;
                            // otherwise the same frame is tried again after the pause.
                            if (!IsFileInUse(imgPath))
                            {
                                // The counter and position advance only after a successful clip,
                                // so a failed clip or an exception retries the same frame.
                                if (DrawTool.clipImage(deviceList, imgPath, string.Format("{0}", loop), _width, _height, _workDevice.isSplicing, tps, jpgBinTool))
                                {
                                    loop += step;
                                    Interlocked.Increment(ref clipFrames[order - 1]);
                                }
                            } 
                        }


                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    // One-millisecond pause between attempts while waiting for frames that are not
                    // written yet.
                    Thread.Sleep(1);
                }
                tps.Clear();
            });
            // Order 1 threads run at highest priority, the others above normal.
            if (order == 1)
            {
                sendThread.Priority = ThreadPriority.Highest;
            }
            else
            {
                sendThread.Priority = ThreadPriority.AboveNormal;
            }
            sendThread.Start();
        }

        private void FTLVProgressWork(object sender, DoWorkEventArgs e)
        {

            try
            {
                bool workDone = false;
                List<DeviceCircle> devices = _workDevice.devices;
                int deviceCount = devices.Count;

                int limitTimer = 0;
                sendLimit = 2;
                while (!workDone)
                {
                    Thread.Sleep(100);
                    limitTimer++;
                    // Example: five devices start with 2 slots; after 61 passes (about six
                    // seconds) there are 3, then 4, then 5, never more than the device count or
                    // 20.
                    if (sendLimit < 20 && sendLimit < deviceCount && limitTimer > 60)
                    {
                        limitTimer = 0;
                        sendLimit++;
                    }
                    int doneCount = 0;
                    int fileSend = 0;
                    bool isError = false;
                    int cancelCount = 0;
                    double progress = 0;
                    foreach (DeviceCircle item in devices)
                    {
                        TcpServer tcpServer = UdpServer.TcpHashMap[item.Mac];
                        // A device with SendCode 2 adds 99 instead of its measured value, so the
                        // average of finished devices alone stays below 100.
                        if (tcpServer.SendCode == 2)
                        {
                            progress += 99;                           
                        }
                        else
                        {
                            progress += tcpServer.GetProgress(clipFrames, item.ftlvInfo.frames, 0);
                        }

                        // SendCode 2 or a cancel counts the device as done; a cancel also counts
                        // toward stopping when every device is cancelled.
                        if (tcpServer.SendCode == 2 || tcpServer.IsSendCancel)
                        {
                            doneCount++;
                        }
                        if (tcpServer.IsSendCancel)
                        {
                            cancelCount++;
                        }
                        // SendCode 3 or a SendResult from 1 to 5 turns the bar red for this pass
                        // and blocks the normal finish.
                        if (tcpServer.SendCode == 3 || (tcpServer.SendResult > 0 && tcpServer.SendResult < 6))
                        {
                            isError = true;
                        }
                        if (tcpServer.IsFileSend)
                        {
                            fileSend++;
                            // For a device with IsFileSend set at SendCode 1 that has not yet
                            // handed over, while the in-flight count is below sendLimit and this
                            // is the _sendCount-th such device, the device at _sendOffset is
                            // looked at: an idle one (SendCode 0, not cancelled) is started, a
                            // cancelled or already started one is skipped by advancing the offset.
                            // IsFileSendHandle lets each device start at most one successor.
                            if (tcpServer.SendCode == 1 && !tcpServer.IsFileSendHandle && _sendOffset < devices.Count && _sendCount < sendLimit && fileSend == _sendCount)
                            {
                                TcpServer ctcp = UdpServer.TcpHashMap[devices[_sendOffset].Mac];
                                if (!ctcp.IsSendCancel && ctcp.SendCode == 0 && _sendCount < sendLimit)
                                {
                                    tcpServer.IsFileSendHandle = true;
                                    ctcp.ResendFTLVFile();
                                    _sendOffset++;
                                    _sendCount++;
                                }
                                else if (ctcp.IsSendCancel || ctcp.SendCode > 0)
                                {
                                    _sendOffset++;
                                }

                            }
                        }
                        else
                        {
                            if (!tcpServer.IsFileSend)
                            {
                                // A device no longer sending whose SendCode is above 1 also starts
                                // at most one successor, under the same checks.
                                if (tcpServer.SendCode > 1 && !tcpServer.IsFileSendHandle && _sendOffset < devices.Count)
                                {
                                    TcpServer ctcp = UdpServer.TcpHashMap[devices[_sendOffset].Mac];
                                    if (!ctcp.IsSendCancel && ctcp.SendCode == 0 && _sendCount < sendLimit)
                                    {
                                        tcpServer.IsFileSendHandle = true;
                                        ctcp.ResendFTLVFile();
                                        _sendOffset++;
                                    }
                                    else if (ctcp.IsSendCancel || ctcp.SendCode > 0)
                                    {
                                        _sendOffset++;
                                    }

                                }

                                // A connected, uncancelled device at SendCode 3 is resent while
                                // the in-flight count is below sendLimit; this repeats on each
                                // pass until its code changes.
                                if (tcpServer.IsConnect && tcpServer.SendCode == 3 && !tcpServer.IsSendCancel && _sendCount < sendLimit)
                                {
                                    string id = Times.GetHexId();
                                    tcpServer.ResendFTLVFile();
                                }
                            }
                        }

                    }
                    // The in-flight count is recomputed from the flags on every pass, overriding
                    // the increments made above.
                    _sendCount = fileSend;
                    // Finished means all devices done with no error, or all cancelled; in either
                    // case the loop goes on while the progress dialog is open.
                    if (doneCount == devices.Count && !isError)
                    {
                        workDone = true;
                    }
                    if (cancelCount == devices.Count)
                    {
                        workDone = true;
                    }
                    if (IsProgressWindowOpen)
                    {
                        workDone = false;
                    }
                    // Example: two devices at 99 and 50 average 74.5 and show 74%; any average of
                    // 100 or more is held at 99.99.
                    progress = progress / deviceCount;
                    progress = progress >= 100 ? 99.99 : progress;
                    // Controls are updated through Dispatcher.Invoke because this loop runs on the
                    // worker thread; the bar is red on any pass with an error and green otherwise.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Bar_Progress.Value = progress;
                        BrushConverter bc = new BrushConverter();
                        if (isError)
                        {
                            Bar_Progress.Background = (Brush)bc.ConvertFromString("#FF0000");
                        }
                        else
                        {
                            Bar_Progress.Background = (Brush)bc.ConvertFromString("#09BB07");
                        }
                        Label_Progress.Content = string.Format("{0}%", (int)progress);
                    }));
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("progress err1:" + ex.StackTrace.ToString() + ex.Message);
            }
        }

        public bool IsFileInUse(string fileName)
        {
            // Tries to open the file with FileShare.None; any failure, a missing file included,
            // counts as in use, so callers simply try again later.
            bool inUse = true;

            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);

                inUse = false;
            }
            catch
            {
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return inUse;//true表示正在使用,false没有使用
        }

        private void ExportProgressWork(object sender, DoWorkEventArgs e)
        {
            // Polling loop for export jobs over exportServers. Each pass, every server counted as
            // done or cancelled starts the next unstarted export while any remain, so after the
            // first finishes the others start on successive passes, at most one per finished
            // server per pass. Progress uses mode 2 and is capped at 100; unlike the send loops,
            // there is no error colour and no wait for the progress dialog.
            try
            {
                string exportPath = _workDevice.exportPath;
                List<DeviceCircle> devices = _workDevice.devices;
                SendFile file = _workDevice.file;
                int deviceCount = devices.Count;
                bool workDone = false;

                while (!workDone)
                {
                    Thread.Sleep(100);
                    double progress = 0;
                    int doneCount = 0;
                    foreach (TcpServer tcp in exportServers)
                    {
                        progress += tcp.GetProgress(clipFrames, file.frames, 2);
                        if (tcp.SendCode == 2 || tcp.IsSendCancel)
                        {
                            doneCount++;
                            if (_sendOffset < devices.Count)
                            {
                                // Exports keep the id set on the file by ExportBack's clip thread.
                                exportServers[_sendOffset].SendFile(file.name, file.time, file.frames, file.id, file.type, exportPath);
                                _sendOffset++;
                            }
                        }
                    }

                    // The loop ends once every target is done or cancelled.
                    if (doneCount == devices.Count)
                    {
                        workDone = true;
                    }
                    progress = progress / deviceCount;
                    progress = progress > 100 ? 100 : progress;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Bar_Progress.Value = progress;
                        BrushConverter bc = new BrushConverter();

                        Bar_Progress.Background = (Brush)bc.ConvertFromString("#09BB07");
                        Label_Progress.Content = string.Format("{0}%", (int)progress);
                    }));
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("progress err:" + ex.Message);
            }
        }

        private void ProgressWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Polling loop for uploads started by SendBack or ReSend, every 100 ms. Each pass sums
            // every device's progress, starts further devices within sendLimit, restarts failed
            // ones and updates the status bar; it ends when all devices are done without error or
            // all are cancelled, but never while the progress dialog is open.
            try
            {
                string exportPath = _workDevice.exportPath;
                List<DeviceCircle> devices = _workDevice.devices;
                SendFile file = _workDevice.file;
                int deviceCount = devices.Count;
                bool workDone = false;

                int limitTimer = 0;
                sendLimit = 2;
                while (!workDone)
                {
                    Thread.Sleep(100);
                    limitTimer++;
                    if (sendLimit < 20 && sendLimit < deviceCount && limitTimer > 60)
                    {
                        limitTimer = 0;
                        sendLimit++;
                    }
                    int doneCount = 0;
                    int fileSend = 0;
                    bool isError = false;
                    int cancelCount = 0;
                    double progress = 0;
                    foreach (DeviceCircle item in devices)
                    {
                        TcpServer tcpServer = UdpServer.TcpHashMap[item.Mac];
                        if (tcpServer.SendCode == 2)
                        {
                            progress += 99;                          
                        }
                        else
                        {
                            // GetProgress gets the clip counters, the job's frame count and mode
                            // 1.
                            progress += tcpServer.GetProgress(clipFrames, _workDevice.file.frames, 1);
                        }

                        if (tcpServer.SendCode == 2 || tcpServer.IsSendCancel)
                        {
                            doneCount++;
                        }
                        if (tcpServer.IsSendCancel)
                        {
                            cancelCount++;
                        }
                        if (tcpServer.IsFileSend)
                        {
                            fileSend++;
                            // Same hand-over as in FTLVProgressWork: one successor per device at
                            // SendCode 1, started with SendFile and the job's id, or skipped when
                            // cancelled or already started.
                            if (tcpServer.SendCode == 1 && !tcpServer.IsFileSendHandle && _sendOffset < devices.Count && _sendCount < sendLimit && fileSend == _sendCount)
                            {
                                TcpServer ctcp = UdpServer.TcpHashMap[devices[_sendOffset].Mac];
                                if (!ctcp.IsSendCancel && ctcp.SendCode == 0 && _sendCount < sendLimit)
                                {
                                    tcpServer.IsFileSendHandle = true;
                                    ctcp.SendFile(file.name, file.time, file.frames, file.id, file.type, exportPath);
                                    _sendOffset++;
                                    _sendCount++;
                                }
                                else if (ctcp.IsSendCancel || ctcp.SendCode > 0)
                                {
                                    _sendOffset++;
                                }

                            }
                        }
                        else
                        {
                            if (!tcpServer.IsFileSend)
                            {
                                // A device that has stopped sending with SendCode above 1 starts
                                // at most one successor under the same checks.
                                if (tcpServer.SendCode > 1 && !tcpServer.IsFileSendHandle && _sendOffset < devices.Count)
                                {
                                    TcpServer ctcp = UdpServer.TcpHashMap[devices[_sendOffset].Mac];
                                    if (!ctcp.IsSendCancel && ctcp.SendCode == 0 && _sendCount < sendLimit)
                                    {
                                        tcpServer.IsFileSendHandle = true;
                                        ctcp.SendFile(file.name, file.time, file.frames, file.id, file.type, exportPath);
                                        _sendOffset++;
                                    }
                                    else if (ctcp.IsSendCancel || ctcp.SendCode > 0)
                                    {
                                        _sendOffset++;
                                    }

                                }
                                // A connected, uncancelled device at SendCode 3 is reset and sent
                                // again under a new id while there is room under sendLimit; this
                                // repeats each pass until its code changes.
                                if (tcpServer.IsConnect && tcpServer.SendCode == 3 && !tcpServer.IsSendCancel && _sendCount < sendLimit)
                                {
                                    string id = Times.GetHexId();
                                    tcpServer.ResetSend();
                                    tcpServer.SendFile(file.name, file.time, file.frames, id, file.type, exportPath);
                                }
                            }
                        }
                        // SendCode 3 or a SendResult from 1 to 5 turns the bar red for this pass
                        // and keeps the loop from finishing normally.
                        if (tcpServer.SendCode == 3 || (tcpServer.SendResult > 0 && tcpServer.SendResult < 6))
                        {
                            isError = true;
                        }

                    }
                    // The in-flight count is recomputed from IsFileSend on every pass.
                    _sendCount = fileSend;
                    if (doneCount == devices.Count && !isError)
                    {
                        workDone = true;
                    }
                    if (cancelCount == devices.Count)
                    {
                        workDone = true;
                    }
                    if (IsProgressWindowOpen)
                    {
                        workDone = false;
                    }
                    // Example: three devices at 99, 99 and 30 average 76 and show 76%; any average
                    // of 100 or more is held at 99.99.
                    progress = progress / deviceCount;
                    progress = progress >= 100 ? 99.99 : progress;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Bar_Progress.Value = progress;
                        BrushConverter bc = new BrushConverter();
                        if (isError)
                        {
                            Bar_Progress.Background = (Brush)bc.ConvertFromString("#FF0000");
                        }
                        else
                        {
                            Bar_Progress.Background = (Brush)bc.ConvertFromString("#09BB07");
                        }
                        Label_Progress.Content = string.Format("{0}%", (int)progress);
                    }));
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("progress err:" + ex.Message);
            }
        }
        private void ProgressWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Ends every kind of job on the UI thread: after two seconds the bar is hidden and
            // reset, every target still in TcpHashMap is reset, _workDevice is cleared so the
            // job-gated buttons work again, clip threads and frame extraction are told to stop,
            // template bitmaps are disposed and temporary frames and images deleted.
            if (e.Cancelled == true)
            {
                Console.WriteLine("Cancelled:取消");
            }
            else if (e.Error != null)
            {
                Console.WriteLine("Error:" + e.Error.Message);
            }
            else
            {
                Console.WriteLine("result: progress结束");
            }
            // The pause keeps the final progress value on screen before it is cleared.
            Thread.Sleep(2000);
            Grid_Progress.Visibility = Visibility.Hidden;
            Bar_Progress.Value = 0;
            Label_Progress.Content = "0%";

            foreach (DeviceCircle item in _workDevice.devices)
            {
                // Targets not present in TcpHashMap are skipped.
                if (UdpServer.TcpHashMap.Keys.Contains(item.Mac))
                {
                    UdpServer.TcpHashMap[item.Mac].ResetSend();
                }
            }

            // From here on Delete, About, Close and Upload act as idle.
            _workDevice = null;
            isCancelClipImage = true;
            if (player != null)
            {
                player.CancelGetFrames();
            }


            _progressWindow = null;
           
            // Templates are disposed here, after every clip thread has been told to stop; each
            // thread works on its own copies.
            foreach (KeyValuePair<String, Bitmap> kv in templates)
            {
                kv.Value.Dispose();
            }
            templates.Clear();
            FileTool.DeleteDir(System.Windows.Forms.Application.StartupPath + "/tmp/video/");
            FileTool.DeleteFiles(System.Windows.Forms.Application.StartupPath + "/tmp/image1.png", System.Windows.Forms.Application.StartupPath + "/tmp/image2.png", System.Windows.Forms.Application.StartupPath + "/tmp/temp.png");
        }
        private void Progress_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the progress dialog from the status bar while a job exists.
            // IsProgressWindowOpen keeps the send polling loops alive until ProgressWindowCallback
            // clears it as the dialog closes.
            if (_workDevice == null)
            {
                return;
            }
            if (_progressWindow == null)
            {
                return;
            }
            Grid_Progress.Visibility = Visibility.Hidden;
            IsProgressWindowOpen = true;
            _progressWindow.ShowDialog();
        }

        private void Multi_Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {

                // Updates selectKey and selectMac for the new tree selection, shows the password
                // overlay for login devices, redraws the playlist and asks devices for their file
                // lists in the background.
                MultiSelOrgTreeItemModel model = Multi_Tree.selectItem;
                if (model == null)
                {
                    return;
                }
                // Choosing the login group itself acts as choosing its first device.
                if (model.Key == "zzloginDeviceGroupp" && model.Nodes.Count > 0)
                {
                    MultiSelOrgTreeItemModel node0 = model.Nodes[0];
                    selectKey = node0.Key;
                    selectMac = node0.Mac;
                    Device_Login_Title.Text = string.Format(Application.Current.FindResource("Main_Device_Login_Title").ToString(), UdpServer.getInstance().loginDevices[selectKey].name);
                    Device_Login.Visibility = Visibility.Visible;
                    return;
                }
                // keyCheck must run before model.Mac is read, so a group's selectMac names its
                // member with the most files.
                keyCheck(model);
                selectKey = model.Key;
                selectMac = model.Mac;
                // A device waiting for login shows the password overlay and leaves the playlist
                // untouched.
                if (model.Parent != null && model.Parent.Key == "zzloginDeviceGroupp")
                {
                    Device_Login_Title.Text = string.Format(Application.Current.FindResource("Main_Device_Login_Title").ToString(), UdpServer.getInstance().loginDevices[selectKey].name);
                    Device_Login.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    Device_Login.Visibility = Visibility.Collapsed;
                }
                RefreshFileTable(true);
                // The Projection button reads as batch upload for root and groups, where
                // Click_Projection takes one .ftlv file per device.
                if (!model.IsLeaf)
                {
                    Button_Projection.Title = string.Format("{0}", Application.Current.FindResource("Batch_Upload"));

                }
                else
                {
                    Button_Projection.Title = string.Format("{0}", Application.Current.FindResource("Main_Button_Projection"));
                }


                new Thread(() =>
                {
                    MultiSelOrgTreeItemModel omd = treeMap[selectKey];
                    byte[] bytes = Send.QueryFileList();
                    // Root and groups query only connected devices whose list is missing or empty;
                    // a single device is queried whenever it is connected.
                    if (!omd.IsLeaf && selectKey == "root")
                    {

                        foreach (TcpServer tcpServer in UdpServer.TcpHashMap.Values)
                        {
                            if (tcpServer.Files == null || tcpServer.Files.Count == 0)
                            {
                                if (tcpServer.IsConnect)
                                {
                                    tcpServer.Command_SendAnsy(bytes);
                                }
                            }
                        }
                    }
                    else
                    {

                        if (!omd.IsLeaf)
                        {
                            MultiSelOrgTreeItemModel[] models = omd.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                            foreach (MultiSelOrgTreeItemModel m in models)
                            {
                                if (UdpServer.TcpHashMap.Keys.Contains(m.Mac))
                                {
                                    TcpServer tcpServer = UdpServer.TcpHashMap[m.Mac];
                                    if (tcpServer.Files == null || tcpServer.Files.Count == 0)
                                    {
                                        if (tcpServer.IsConnect)
                                        {
                                            tcpServer.Command_SendAnsy(bytes);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            TcpServer tcpServer = UdpServer.TcpHashMap[selectMac];
                            if (tcpServer.IsConnect)
                            {
                                tcpServer.Command_SendAnsy(bytes);
                            }
                        }
                    }
                }).Start();

            }catch(Exception ex)
            {
                System.Console.WriteLine("selected item:"+ ex.Message);
            }
        }

        private void ITB_Play_ClickEvent(object sender, MouseButtonEventArgs e)
        {
            // Sends Switch(1) on a new thread: to every server in TcpHashMap for root, connected
            // or not, to each member of a group, or to the one device.
            if (!CheckNoDevice())
            {
                return;
            }
            new Thread(new ThreadStart(() =>
            {
                MultiSelOrgTreeItemModel model = treeMap[selectKey];
                byte[] bytes = Send.Switch(1);
                if (!model.IsLeaf && selectKey == "root")
                {

                    foreach (TcpServer tcpServer in UdpServer.TcpHashMap.Values)
                    {
                        tcpServer.Command_SendAnsy(bytes);
                    }
                }
                else
                {
                    if (!model.IsLeaf)
                    {
                        MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                        foreach (MultiSelOrgTreeItemModel m in models)
                        {
                            UdpServer.TcpHashMap[m.Mac].Command_SendAnsy(bytes);
                        }
                    }
                    else
                    {
                        UdpServer.TcpHashMap[selectMac].Command_SendAnsy(bytes);
                    }
                }

            })).Start();
        }

        private void ITB_Stop_ClickEvent(object sender, MouseButtonEventArgs e)
        {
            // Same addressing as ITB_Play_ClickEvent with Switch(0); exceptions such as an unknown
            // key are swallowed.
            if (!CheckNoDevice())
            {
                return;
            }
            new Thread(new ThreadStart(() =>
            {
                try
                {
                    MultiSelOrgTreeItemModel model = treeMap[selectKey];
                    byte[] bytes = Send.Switch(0);
                    if (!model.IsLeaf && selectKey == "root")
                    {

                        foreach (TcpServer tcpServer in UdpServer.TcpHashMap.Values)
                        {
                            tcpServer.Command_SendAnsy(Send.Switch(0));
                        }
                    }
                    else
                    {
                        if (!model.IsLeaf)
                        {
                            MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                            foreach (MultiSelOrgTreeItemModel m in models)
                            {
                                UdpServer.TcpHashMap[m.Mac].Command_SendAnsy(bytes);
                            }
                        }
                        else
                        {
                            UdpServer.TcpHashMap[selectMac].Command_SendAnsy(bytes);
                        }
                    }
                }
                catch (Exception)
                {

                }
            })).Start();
        }

        private void ListView_Files_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Plays the double-clicked row: PlayControl(1, n) with the 1-based file number goes to
            // each group member on a new thread, or synchronously to one device. Exceptions are
            // logged.
            try
            {
                int index = GetCurrentIndex(e.GetPosition);
                if (index < 0)
                {
                    return;
                }
                byte[] bytes = Send.PlayControl(1, index + 1);
                MultiSelOrgTreeItemModel model = treeMap[selectKey];
                if (!model.IsLeaf)
                {
                    MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                    new Thread(new ThreadStart(() =>
                    {
                        foreach (MultiSelOrgTreeItemModel m in models)
                        {
                            UdpServer.TcpHashMap[m.Mac].Command_SendAnsy(bytes);
                        }
                    })).Start();
                }
                else
                {
                    UdpServer.TcpHashMap[selectMac].Command_Send(bytes);
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("file doubleclick:" + ex.Message);
            }
        }

        private void listView_MouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Preview handler, so it runs before the ListView acts on the press; a press outside
            // any row clears isMouseDown and prevents a drag.
            int index = GetCurrentIndex(e.GetPosition);
            if (index > -1)
            {
                isMouseDown = true;
            }
            else
            {
                isMouseDown = false;
            }

        }

        private void listView_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Starts a move drag carrying SelectedItems as an IList while the left button stays
            // down after a press on a row; DoDragDrop does not return until the drop ends.
            System.Windows.Controls.ListView lv = sender as System.Windows.Controls.ListView;
            if (e.LeftButton == MouseButtonState.Pressed && isMouseDown == true)
            {
                IList itemsList = lv.SelectedItems;
                DataObject data = new DataObject(typeof(IList), itemsList);
                if (itemsList.Count > 0)
                {
                    DragDrop.DoDragDrop(lv, data, DragDropEffects.Move);
                }
            }
        }

        private void listView_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Moves the dragged row to the row under the pointer and tells the devices. Example:
            // dragging row 1 onto row 4 calls Move(0, 3) and sends SortFile(1, 4). A drop on its
            // own row or outside any row sends nothing.
            isMouseDown = false;
            if (e.Data.GetDataPresent(typeof(IList)))
            {
                IList selectedItems = e.Data.GetData(typeof(IList)) as IList;
                if (selectedItems.Count < 1)
                {
                    return;
                }
                int index = GetCurrentIndex(e.GetPosition);
                if (index > -1)
                {
                    FileListViewData item = selectedItems[0] as FileListViewData;
                    int from = files.IndexOf(item);
                    // The loop runs once per selected item; SelectionMode is Single, so that is
                    // once.
                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        files.Move(from, index);
                    }
                    //relocate
                    ListView_Files.SelectedItems.Clear();
                    ListView_Files.SelectedIndex = index;
                    if (from == index)
                    {
                        return;
                    }
                    byte[] bytes = Send.SortFile(from + 1, index + 1);
                    MultiSelOrgTreeItemModel model = treeMap[selectKey];
                    if (!model.IsLeaf)
                    {
                        MultiSelOrgTreeItemModel[] models = model.Nodes.ToArray<MultiSelOrgTreeItemModel>();
                        new Thread(new ThreadStart(() =>
                        {
                            foreach (MultiSelOrgTreeItemModel m in models)
                            {
                                UdpServer.TcpHashMap[m.Mac].Command_Send(bytes);
                            }
                        })).Start();
                    }
                    else
                    {
                        UdpServer.TcpHashMap[selectMac].Command_Send(bytes);
                    }
                }
            }
        }

        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            // Maps H, M and L to brightness 0, 1 and 2 and sends BrightControl on a new thread: to
            // connected devices for root or to each group member. A single selected device
            // receives nothing from this handler.
            RadioButton rd = sender as RadioButton;
            int light = 0;
            if (rd.Name == "Radio_H")
            {
                light = 0;
            }
            else if (rd.Name == "Radio_M")
            {
                light = 1;
            }
            else if (rd.Name == "Radio_L")
            {
                light = 2;
            }
            new Thread(new ThreadStart(() =>
            {

                byte[] bytes = Send.BrightControl(light);
                MultiSelOrgTreeItemModel model = treeMap[selectKey];
                if (!model.IsLeaf && selectKey == "root")
                {
                    foreach (TcpServer tcpServer in UdpServer.TcpHashMap.Values)
                    {
                        if (tcpServer.IsConnect)
                        {
                            tcpServer.Command_Send(bytes);
                        }
                    }

                }
                else if (!model.IsLeaf)
                {

                    foreach (MultiSelOrgTreeItemModel m in model.Nodes)
                    {
                        UdpServer.TcpHashMap[m.Mac].Command_Send(bytes);
                    }
                }
            })).Start();
        }

        /////////////////////Window callback////////////////
        private void ProgressWindowCallback()
        {
            // Runs when the progress dialog closes. If the job ended or was cancelled meanwhile,
            // _workDevice is null, the bar stays hidden and clip threads and frame extraction are
            // stopped; a running job gets the status-bar progress back. Clearing
            // IsProgressWindowOpen lets the polling loop finish.
            if (_workDevice == null)
            {
                Grid_Progress.Visibility = Visibility.Hidden;
                isCancelClipImage = true;
                if (player != null)
                {
                    player.CancelGetFrames();
                }
            }
            else
            {
                Grid_Progress.Visibility = Visibility.Visible;
            }
            IsProgressWindowOpen = false;
        }

        private void GroupSettingWindowCallback(List<TcpServer> servers)
        {
            // Called from GroupSettingWindow: refuses while a job runs, otherwise reports the
            // group as in sync when checkSync returns 0; other results have shown their own
            // message.
            if (_workDevice != null)
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("Main_TipBox_FileSend")));
                return;
            }
            if (checkSync(servers) != 0)
            {
                return;
            }
            this.AlterToast(String.Format("{0}", Application.Current.FindResource("Main_TipBox_IsSyn")));
        }

        private void FileTipsWindowCallback(List<TcpServer> servers, int fileCount, int status)
        {
            // Choice from FileTipsWindow: status 0 resends the last uploaded file to these
            // servers, anything else trims their lists to fileCount.
            if (status == 0)
            {
                ReSend(servers);
            }
            else
            {
                DeleteExtraFile(servers, fileCount);
            }
        }

        private void DeleteExtraFile(List<TcpServer> servers,int fileCount)
        {
            // Trims each server's playlist to fileCount on a new thread. With fileCount 0 each
            // server gets one DeleteFile(1, 0); otherwise the 1-based position fileCount + 1 is
            // deleted once per extra file, 100 ms apart. Example: 7 files, keep 4, deletes
            // position 5 three times. After two seconds the group is reported in sync only if
            // every server's count equals _fileCount from keyCheck.
            System.Console.WriteLine($"filecount:{fileCount}");
            Thread deleteThread = new Thread(() => {
                if (fileCount == 0)
                {
                    foreach (TcpServer ts in servers)
                    {
                        ts.Command_Send(Send.DeleteFile(1, 0));
                    }
                }
                else
                {
                    foreach (TcpServer ts in servers)
                    {
                        System.Console.WriteLine($"server :{ts.Files.Count}");
                        int fileCount0 = ts.Files.Count;
                        for (int i = 0; i < fileCount0-fileCount; i++)
                        {
                            ts.Command_Send(Send.DeleteFile(0, fileCount + 1));
                            if (i + 1 < fileCount0 - fileCount)
                            {
                                Thread.Sleep(100);
                            }

                        }
                    }
                }
                Thread.Sleep(2000);

                this.Dispatcher.Invoke(new Action(() => {
                    foreach (TcpServer ts in servers)
                    {
                        if (ts.Files.Count != _fileCount)
                        {
                            return;
                        }
                    }
                    this.AlterToast(String.Format("{0}", Application.Current.FindResource("Main_TipBox_IsSyn")));
                }));
            });
            deleteThread.Start();
        }

        private void ReSend(List<TcpServer> servers)
        {
            // Resends the file last uploaded to servers[0], read from its "ReSend_<Mac>" record
            // written by SendBack, to every given server under a new id. No conversion runs; up to
            // five devices start at once and ProgressWork handles the rest. A missing record, read
            // back as "null", does nothing.
            if (servers.Count == 0)
            {
                return;
            }
            isOffline = false;
            string json = SharedPreferences.getInstance().get("ReSend_" + servers[0].Mac);
            if (json == "null")
            {
                return;
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<String, Object> resultDic = (Dictionary<String, Object>)js.DeserializeObject(json);
            SendFile file = new SendFile();
            file.name = (String)resultDic["name"];
            // The record stores every value as a string, so the numbers are parsed back here.
            file.frames = int.Parse((String)resultDic["frames"]);
            file.time = int.Parse((String)resultDic["time"]);
            file.type = int.Parse((String)resultDic["type"]);
            file.id = Times.GetHexId();
            List<DeviceCircle> devices = new List<DeviceCircle>();
            foreach (TcpServer ts in servers)
            {
                DeviceCircle dc = new DeviceCircle(ts.Mac, null, null, 0);
                devices.Add(dc);
            }

            _sendWindow = null;

            Grid_Progress.Visibility = Visibility.Visible;
            Bar_Progress.Value = 0;
            Label_Progress.Content = "0%";
            _workDevice = new WorkDevice();
            _workDevice.file = file;
            _workDevice.devices = devices;
            _workDevice.exportPath = "";
            if (_progressWindow != null)
            {
                _progressWindow.Close();
            }
            _progressWindow = new ProgressWindow(_workDevice, isOffline);
            _progressWindow.Owner = this;
            _progressWindow.CallBack += ProgressWindowCallback;
            Thread sendThread = new Thread(() => {
                _sendOffset = 0;
                foreach (DeviceCircle item in devices)
                {
                    TcpServer tcpServer = UdpServer.TcpHashMap[item.Mac];
                    if (_sendOffset < 5)
                    {
                        tcpServer.SendFile(file.name, file.time, file.frames, file.id, file.type, "");
                        _sendOffset++;
                    }
                }
                this.Dispatcher.Invoke(new Action(() => 
                {
                    ProgressWorker = new BackgroundWorker();
                    ProgressWorker.DoWork += new DoWorkEventHandler(ProgressWork);
                    ProgressWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgressWorkCompleted);
                    ProgressWorker.RunWorkerAsync();
                }));
               
            });
            sendThread.Start();
        }

        private void ToUpdateExe(string appName, string appVersion, string desc, string path)
        {

            // Launches AppUpdate.exe from the current directory and shuts the app down. The
            // arguments are "update" followed by the Base64 of the UTF-8 text of the json
            // directory, resource directory, app name, version, download path and description, in
            // that order; Base64 contains no spaces, so each value stays one argument.
            string spath = Environment.CurrentDirectory + "\\AppUpdate.exe";
            string jsonFilePath = Environment.CurrentDirectory;
            string resourceFilePath = Environment.CurrentDirectory;
            ProcessStartInfo startInfo = new ProcessStartInfo(spath);
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = spath.Substring(0, spath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            startInfo.Arguments = "update "+ Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonFilePath))+" "+ Convert.ToBase64String(Encoding.UTF8.GetBytes(resourceFilePath)) +" "+ Convert.ToBase64String(Encoding.UTF8.GetBytes(appName)) + " "+ Convert.ToBase64String(Encoding.UTF8.GetBytes(appVersion.ToString()))+ " "+ (String.IsNullOrEmpty(path) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(path))) +" "+ (String.IsNullOrEmpty(desc) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(desc)));
            Process.Start(startInfo);
            Application.Current.Shutdown();

        }

        ///////////////////////////
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // About is ignored while a job runs.
            if (_workDevice != null)
            {
                return;
            }
            AboutWindow aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        private void Label_MouseDown_Test(object sender, MouseButtonEventArgs e)
        {
            // TestWindow gets the selected device, or null when nothing or root is selected; for a
            // group selectMac is the member keyCheck picked.
            TcpServer tcpServer = null;
            if (selectMac != "" && selectMac != "root")
            {
                tcpServer = UdpServer.TcpHashMap[selectMac];
            }

            TestWindow testWindow = new TestWindow(tcpServer);
            testWindow.Owner = this;
            testWindow.ShowDialog();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Activating the window while it is minimised restores it.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
        }

        private void Button_Click_DeviceLogin(object sender, RoutedEventArgs e)
        {
            // Sends the typed password for the login device in selectKey; any exception is
            // ignored. onEvent rebuilds the login group when a "udpcheckpassword" event arrives.
            try
            {
                String pwd = Device_Login_Pwd.Text;
                UdpServer.getInstance().loginCheck(selectKey, pwd);
            }
            catch
            {
            }
        }

        private bool CheckNoDevice()
        {
            // True when at least one known device is connected; otherwise a message is shown and
            // false returned.
            List<TcpServer> tcpList = new List<TcpServer>();
            foreach (TcpServer tcp in UdpServer.TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    tcpList.Add(tcp);
                }
            }
            if (tcpList.Count == 0)
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_device")));
                return false;
            }
            return true;
        }

        private bool CheckNoDeviceChangeUpdateButton()
        {
            // Labels the upload button Export when no device is connected and Upload otherwise;
            // ImageTextButton_ClickEvent_Upload opens the export dialog when the selection has no
            // connected target.
            System.Console.WriteLine("更新上传按钮");
            List<TcpServer> tcpList = new List<TcpServer>();
            foreach (TcpServer tcp in UdpServer.TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    tcpList.Add(tcp);
                }
            }
            if (tcpList.Count == 0)
            {
                ITB_Update.Title = string.Format("{0}", Application.Current.FindResource("Send_Button_Export"));
                return false;
            }
            else
            {
                ITB_Update.Title = string.Format("{0}", Application.Current.FindResource("Main_Button_Upload"));
            }
            return true;
        }
        private bool CheckSelectGroup(string key)
        {
            // False, with a message, for root or a single device; true for any other node in
            // treeMap.
            if (key == "root")
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_select_group")));
                return false;
            }
            MultiSelOrgTreeItemModel model = treeMap[key];
            if (model.IsLeaf)
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_select_group")));
                return false;
            }
            return true;
        }
        private bool CheckSelectDevice(string key)
        {
            // Same tests as CheckSelectGroup, with a different message.
            if (key == "root")
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_select_device")));
                return false;
            }
            MultiSelOrgTreeItemModel model = treeMap[key];
            if (model.IsLeaf)
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_select_device")));
                return false;
            }
            return true;
        }
        private bool CheckSelectGroupDevice(string key)
        {
            // Refuses root only; every other key passes.
            if (key == "root")
            {
                this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_select_groupdevice")));
                return false;
            }
            return true;
        }

        private void AlterToast(string message)
        {
            // Shows a message box with only the Close button, replacing any message already in
            // TipBox. It goes through Dispatcher.Invoke, so it can be called from network and
            // worker threads.
            this.Dispatcher.Invoke(new Action(() =>
            {
                TipBox.Reset();
                TipBox.Message = message;
                TipBox.InvoClear();
                TipBox.Button_Ok.Visibility = Visibility.Hidden;
                TipBox.Cancel = string.Format("{0}", Application.Current.FindResource("Close"));
                TipBox.Show();
            }));
        }

        private void ToastShow(string message)
        {
            // Puts a message in the status line and clears it 30 seconds later. The previous timer
            // is stopped and disposed first, so an older timer cannot clear a newer message early.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (toastTimer != null)
                {
                    toastTimer.Stop();
                    toastTimer.Dispose();
                }
                TextBox_Tip.Text = message;
                toastTimer = new System.Timers.Timer(30000);
                toastTimer.AutoReset = false;
                toastTimer.Enabled = true;
                toastTimer.Elapsed += new ElapsedEventHandler(ToastClose);
                toastTimer.Start();
            }));          
        }

        private void ToastClose(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, hence the Dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
            {
                TextBox_Tip.Text = "";
            }));
        }

        private void Click_Projection(object sender, MouseButtonEventArgs e)
        {

            // For root or a group this uploads ready .ftlv files, one per device; for a single
            // device it opens ProjectionWindow. Each chosen file must begin with a connected
            // device's name before the first underscore, must not repeat a name already on that
            // device and must pass the header checks; the first failure aborts the whole batch
            // before anything is sent.
            MultiSelOrgTreeItemModel omd = treeMap[selectKey];
            if (!omd.IsLeaf)
            {
                List<TcpServer> tcpServers = new List<TcpServer>();
                if(selectMac =="root")
                {
                    foreach(TcpServer item in UdpServer.TcpHashMap.Values)
                    {
                        if (item.IsConnect)
                        {
                            tcpServers.Add(item);
                        }
                    }
                }
                else
                {
                    foreach(MultiSelOrgTreeItemModel m in omd.Nodes)
                    {
                        TcpServer tcp = UdpServer.TcpHashMap[m.Mac];
                        if (tcp.IsConnect)
                        {
                            tcpServers.Add(tcp);
                        }
                    }
                }
                if(tcpServers.Count == 0)
                {
                    this.AlterToast(String.Format("{0}", Application.Current.FindResource("no_device")));
                    return;
                }
                string filter = string.Format("{0}|*.ftlv", Application.Current.FindResource("File"));

                OpenFileDialog op = new OpenFileDialog();
                op.Multiselect = true;
                op.Title = string.Format("{0}(*.ftlv)", Application.Current.FindResource("Send_Button_SelectFile"));
                op.Filter = filter;
                if (op.ShowDialog() == Forms.DialogResult.OK)
                {
                    string[] paths = op.FileNames;
                    List<FTLVInfo> list = new List<FTLVInfo>();
                    foreach (String path in paths)
                    {
                        string fileName = getFileName(path);
                        string[] names = fileName.Split('_');
                        // Example: Lobby_intro.ftlv matches the device named Lobby. A matched
                        // device leaves the candidates, so a second file for it finds no match and
                        // aborts the batch.
                        string deviceName = names.First();
                        TcpServer t = null;
                        try
                        {
                            t = tcpServers.Find(delegate (TcpServer t1)
                            {
                                return t1.Info.device_name == deviceName;
                            });
                            tcpServers.Remove(t);
                        }catch(Exception)
                        {

                        }
                        if (t == null)
                        {
                            this.AlterToast(String.Format("{0}{1}", fileName, Application.Current.FindResource("match_device_failed")));
                            return;
                        }
                        if (!checkFileDifference(t.Files, fileName))
                        {
                            this.AlterToast(String.Format("{0}", Application.Current.FindResource("file_repeat")));
                            return;
                        }
                        FileInfo fileInfo = new FileInfo(path);
                        int flen = (int)fileInfo.Length;
                        byte[] _dataInput = new byte[512];
                        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.Read(_dataInput, 0, 512);
                        fs.Close();

                        String head = Encoding.UTF8.GetString(_dataInput.Skip(0).Take(3).ToArray()).Trim('\0');
                        if (!"FTL".Equals(head))
                        {
                            this.AlterToast(String.Format("{0}", Application.Current.FindResource("file_error")));
                            return;
                        }
                        int devType = _dataInput[3];
                        // As in SelectBack, a type mismatch is refused only when either side is 25
                        // or 26.
                        if (devType != t.deviceType)
                        {
                            if ((devType == 25 || devType == 26) || (t.deviceType == 25 || t.deviceType == 26))
                            {
                                this.AlterToast(string.Format("{0} {1}", fileName, Application.Current.FindResource("match_type_failed")));
                                return;
                            }
                        }
                        int version = _dataInput[4];
                        int fileLength = BitConverter.ToInt32(_dataInput, 8);
                        int headerLength = BitConverter.ToInt32(_dataInput, 12);
                        int dataLength = BitConverter.ToInt32(_dataInput, 16);
                        int audioLength = BitConverter.ToInt32(_dataInput, 20);
                        int idxLength = BitConverter.ToInt32(_dataInput, 24);
                        int duration = BitConverter.ToInt32(_dataInput, 36);
                        int frames = BitConverter.ToInt32(_dataInput, 40);
                        FTLVInfo info = new FTLVInfo();
                        info.filePath = path;
                        info.fileName = fileName;
                        info.flen = flen;
                        info.device = t;
                        info.version = version;
                        info.fileLength = fileLength;
                        info.headerLength = headerLength;
                        info.dataLength = dataLength;
                        info.audioLength = audioLength;
                        info.idxLength = idxLength;
                        info.duration = duration;
                        info.frames = frames;
                        list.Add(info);
                    }
                    // Every transfer starts here at once, with no sendLimit; FTLVProgressWork then
                    // follows each device's own frame count.
                    foreach (FTLVInfo device in list)
                    {
                        string id = Times.GetHexId();
                        device.device.SendFTLVFile(device.filePath, device.flen, device.fileName, device.duration / 1000, device.frames, id, device.frames > 1 ? 2 : 0);
                    }
                    Grid_Progress.Visibility = Visibility.Visible;
                    Bar_Progress.Value = 0;
                    Label_Progress.Content = "0%";
                    List<DeviceCircle> deviceList = new List<DeviceCircle>();
                    foreach (FTLVInfo f in list)
                    {
                        DeviceCircle dc = new DeviceCircle(f.device.Mac, null, null, 0);
                        dc.ftlvInfo = f;
                        deviceList.Add(dc);
                    }
                    _workDevice = new WorkDevice();
                    _workDevice.devices = deviceList;
                    _workDevice.exportPath = "";
                    if (_progressWindow != null)
                    {
                        _progressWindow.Close();
                    }
                    _progressWindow = new ProgressWindow(_workDevice, isOffline);
                    _progressWindow.Owner = this;
                    _progressWindow.CallBack += ProgressWindowCallback;
                    ProgressWorker = new BackgroundWorker();
                    ProgressWorker.DoWork += new DoWorkEventHandler(FTLVProgressWork);
                    ProgressWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProgressWorkCompleted);
                    ProgressWorker.RunWorkerAsync();
                }
                return;
            }
            // A single device needs at least one connected device anywhere, then gets the modeless
            // ProjectionWindow.
            if (!CheckNoDevice())
            {
                return;
            }
            ProjectionWindow projectionWindow = new ProjectionWindow();
            projectionWindow.Owner = this;
            projectionWindow.Show();
        }

        private void Course_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Modeless, so the main window stays usable while it is open.
            CourseWindow courseWindow = new CourseWindow();
            courseWindow.Owner = this;
            courseWindow.Show();
        }


        private void Login_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Modeless; LoginBack refreshes the Login label after a login.
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.CallBack += LoginBack;
            loginWindow.Owner = this;
            loginWindow.Show();

        }

        private void LoginBack()
        {
            RefreshClient();
        }

        private void RefreshClient()
        {
            // Shows the stored "deviceid" on the Login label; null, empty or the string "null"
            // leave the label unchanged.
            string userid = SharedPreferences.getInstance().get("deviceid");
            if (userid == "null" || userid == "" || userid == null)
            {
                return;
            }
            Label_Login.Content = userid;
        }
    }
}
