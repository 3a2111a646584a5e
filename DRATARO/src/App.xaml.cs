/*
 * Starts the WPF application, keeps it to one running instance, and keeps a local firmware
 * catalogue in step with package files on disk and a remote list. Main builds the App, whose
 * constructor runs a firewall check, opens the database, registers FFmpeg and starts one
 * background thread; OnStartup then runs inside Run and shuts this copy down if an older instance
 * is still alive. The background thread first prunes catalogue rows whose file is gone or whose
 * header disagrees, then records package files found in the package folder. It then fetches the
 * remote list, downloads newer packages one at a time, and finally pushes firmware to connected
 * devices that run an older version. All catalogue reads and writes go through the PackageManager
 * singleton.
 */
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

namespace DRATARO
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public static String Language;
        public static int Agreement = 3;
        /// <summary>
        /// Win32 call that OnStartup uses to bring the earlier instance's window to the front
        /// before this copy exits.
        /// </summary>
        [DllImport("user32")]
        private static extern int SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Runs after the constructor, so the firewall check, database open and background thread
        /// have already started even in a copy that shuts down here.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            Process current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    // With a "restart" argument, each other instance gets up to 10 seconds to exit
                    // before it is judged, so a restarting copy is not blocked by the one it
                    // replaces.
                    if (Array.IndexOf(e.Args, "restart") >= 0)
                    {
                        process.WaitForExit(10000);
                    }
                    // Only an instance that is still running and started at or before this one
                    // wins; a younger duplicate is ignored, so two copies starting together do not
                    // both exit.
                    if (!process.HasExited && (process.StartTime - current.StartTime).TotalMilliseconds <= 0)
                    {
                        IntPtr hWnd = ProcessHelper.GetProcessHandle(process.Id);
                        SetForegroundWindow(hWnd);
                        App.Current.Shutdown();
                        return;
                    }
                }
            }
            base.OnStartup(e);
        }

        public App()
        {
            // Module file name without ".exe", e.g. "Tool.exe" becomes "Tool"; Replace strips
            // every occurrence, not just a trailing one. It is passed with the full path to the
            // firewall check.
            string name = Process.GetCurrentProcess().MainModule.ModuleName.Replace(".exe", "");
            string path = Process.GetCurrentProcess().MainModule.FileName;
            FireWallHelp.NetFwCheck(name, path);

            // Opened on the calling thread before the background thread below starts.
            SQLiteManager.getInstance().openDB();

            // 注册ffmpeg组件
            FFmpegBinariesHelper.RegisterFFmpegBinaries();

            // The three firmware steps run in this fixed order on one thread: pruning stale rows
            // first lets initPackage re-add files from disk, and both finish before the remote
            // versions are compared against the catalogue.
            Thread threadDelayFunc = new Thread(() =>
            {
                // 释放PDFBinaries
                PDFBinariesHelper.RegisterBinariesPDF();
                //获取本地固件版本
                checkFirmware();
                //获取目录下固件
                initPackage();
                //获取云端固件版本
                PackageCheck();

            });
            threadDelayFunc.Start();
        }

        //获取模块最新固件
        private void PackageCheck()
        {
            // The request body carries only platform 1; the reply is handled asynchronously in the
            // callback.
            string path = HttpTool.Service("https://updates.example/api/device/package/obtainfirmwarelist");
            Dictionary<String, Object> obj = new Dictionary<string, object>();
            obj.Add("platform", 1);
            HttpTool.Post(path, obj, (result) =>
            {
                try
                {
                    Console.WriteLine("result:" + result);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    var response = serializer.Deserialize<Response<List<FirmwarePackage>>>(result);
                    // Only code 1 with msg "success" is acted on; code 0 and any other code leave
                    // the catalogue untouched.
                    switch (response.code)
                    {
                        case 0:
                            break;
                        case 1:
                            if (response.msg == "success")
                            {
                                List<FirmwarePackage> lstFirm = response.data;
                                // dealCount counts processed entries so UpdateFirmware runs once,
                                // after the last one; an empty list never reaches it, so no device
                                // update is started.
                                int dealCount = 0; int packCount = lstFirm.Count;
                                foreach (FirmwarePackage package in lstFirm)
                                {
                                    dealCount++;
                                    // The remote type is a string parsed as the catalogue key; a
                                    // non-numeric type throws and is caught below, which stops
                                    // processing the remaining entries.
                                    PackageEntity pe = PackageManager.getInstance().getFirmware(int.Parse(package.type));
                                    int nv = package.version;
                                    // A package is downloaded when no local row exists for its
                                    // type or the remote version is higher; an equal or lower
                                    // version is skipped.
                                    if (pe == null || pe.version < nv)
                                    {
                                        Console.WriteLine(String.Format("下载固件：{0}", dealCount));
                                        //新增或升级固件
                                        Thread threadDown = new Thread(() =>
                                        {
                                            // 下载固件包到本地
                                            HttpTool.HttpDownloadFile(HttpTool.Service("https://updates.example/" + package.path), 
                                                System.Windows.Forms.Application.StartupPath + "/package/" + package.type + ".POVC",
                                            (res) =>
                                               {
                                                   // The new row records the file path the package was
                                                   // downloaded to and the remote version, so the next
                                                   // startup's checks compare against it.
                                                   if (pe == null)
                                                   {
                                                       PackageEntity np = new PackageEntity();
                                                       np.device = "stm32";
                                                       np.packagename = "";
                                                       np.version = nv;
                                                       np.type = int.Parse(package.type);
                                                       np.size = 0;
                                                       np.path = System.Windows.Forms.Application.StartupPath + "/package/" + package.type + ".POVC";
                                                       np.description = "";
                                                       PackageManager.getInstance().insertFirmware(np);
                                                   }
                                                   else
                                                   {
                                                       // Checked again because the row is only changed
                                                       // after the download callback fires.
                                                       if (pe.version < nv)
                                                       {
                                                           pe.version = nv;
                                                           pe.path = System.Windows.Forms.Application.StartupPath + "/package/" + package.type + ".POVC";
                                                           PackageManager.getInstance().updateFirmware(pe);
                                                       }
                                                   }
                                               }
                                                );
                                        });
                                        threadDown.Start();
                                        // The devices are updated only once every newer
                                        // package is saved and recorded.
                                        threadDown.Join();
                                    }
                                    // Sits outside the download branch so the count advances for
                                    // skipped packages too.
                                    if (dealCount == packCount)
                                    {
                                        UpdateFirmware();
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("post err:" + ex.Message);
                }
            });
        }

        //获取当前目录下固件，并同步进本地数据库
        private void initPackage()
        {
            // Every file in the package folder is read, whatever its extension; the first 8 bytes
            // form the header.
            Console.WriteLine("update firm initpackage");
            try
            {
                string path = System.Windows.Forms.Application.StartupPath + "/package/";
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                foreach (FileInfo fn in dirInfo.GetFiles())
                {
                    string filevar = fn.FullName;
                    byte[] dr = new byte[8];
                    FileStream fsForRead = new FileStream(filevar, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    fsForRead.Seek(0, SeekOrigin.Begin);
                    fsForRead.Read(dr, 0, 8);
                    fsForRead.Close();
                    // Files whose first byte is not 0xff are ignored.
                    if (dr[0] == 0xff)
                    {
                        // Version is byte 2 times 100 plus byte 3, e.g. bytes 2 and 10 give 210.
                        int version = dr[2] * 100 + dr[3];
                        int type = 0;
                        // A type byte of 0xaa is recorded as type 1; any other value is used as
                        // is, so a file with bytes ff 03 02 0a becomes type 3, version 210.
                        if (dr[1] == 0xaa)
                        {
                            type = 1;
                        }
                        else
                        {
                            type = dr[1];
                        }
                        // A short file leaves unread header bytes at 0, so a type of 0 is skipped
                        // rather than stored.
                        if (type != 0)
                        {
                            PackageEntity packageEntity = PackageManager.getInstance().getFirmware(type);
                            if (packageEntity == null)
                            {
                                packageEntity = new PackageEntity();
                                packageEntity.device = "stm32";
                                packageEntity.packagename = "";
                                packageEntity.version = version;
                                packageEntity.type = type;
                                packageEntity.size = 0;
                                packageEntity.path = filevar;
                                packageEntity.description = "";
                                PackageManager.getInstance().insertFirmware(packageEntity);
                            }
                            else
                            {
                                // An existing row only moves to a higher version; a lower or equal
                                // file on disk leaves it pointing at its current path.
                                if (packageEntity.version < version)
                                {
                                    packageEntity.version = version;
                                    packageEntity.path = filevar;

                                    PackageManager.getInstance().updateFirmware(packageEntity);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error on any file ends the scan, so files after it in the listing are not
                // recorded this run.
                Console.WriteLine("package err:" + ex.Message);
            }
        }
        /// <summary>
        /// Removes catalogue rows whose file is gone or whose header no longer matches the stored
        /// type and version; unlike initPackage, the first header byte is not checked here.
        /// </summary>
        private void checkFirmware()
        {
            List<PackageEntity> firmware = PackageManager.getInstance().getAllFirmware();
            if (firmware == null)
                return;
            foreach (PackageEntity entity in firmware)
            {
                if (!System.IO.File.Exists(entity.path))
                {
                    PackageManager.getInstance().deleteFirmware(entity.id);
                    continue;
                }
                byte[] dr = new byte[8];
                FileStream fsForRead = new FileStream(entity.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fsForRead.Seek(0, SeekOrigin.Begin);
                fsForRead.Read(dr, 0, 8);
                fsForRead.Close();
                // Same header decoding as initPackage, so a row written from a header only stays
                // when its file still decodes to the same values.
                int ver = dr[2] * 100 + dr[3];
                int type = 0;
                if (dr[1] == 0xaa)
                {
                    type = 1;
                }
                else
                {
                    type = dr[1];
                }
                if (entity.type != type || entity.version != ver)
                {
                    PackageManager.getInstance().deleteFirmware(entity.id);
                }
            }
        }

        private void UpdateFirmware()
        {
            // Walks every device connection; only devices that are connected and not already
            // receiving a file are considered.
            foreach (TcpServer tcpServer in UdpServer.TcpHashMap.Values)
            {
                if (tcpServer.IsConnect)
                {
                    //获取固件
                    if (!tcpServer.IsFileSend)
                    {
                        // The device model selects the catalogue row, and a push happens only when
                        // the stored version is strictly higher than the device's firmware.
                        PackageEntity entity = PackageManager.getInstance().getFirmware(tcpServer.Version.model);
                        if (entity != null && entity.version > tcpServer.Version.firmware)
                        {
                            // Pushes run one after another on this thread, so each is preceded by
                            // a 500 ms pause.
                            System.Threading.Thread.Sleep(500);
                            tcpServer.updatePackage(entity.path);
                        }
                    }
                }
            }
        }

        [STAThread]
        public static void Main()
        {
            VelraZo.Theme.SetWorkingDirectory(); //开启后程序路径会被修改，日志等依赖路径的会出错
            // Constructing the App runs the startup work in its constructor before the XAML
            // resources are loaded and Run triggers OnStartup.
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Shape of the remote JSON reply; properties are matched to JSON keys by name, so they
        /// keep the lower-case spellings.
        /// </summary>
        class Response<T>
        {
            public int code { get; set; }
            public string msg { get; set; }
            public T data { get; set; }
        }
        /// <summary>
        /// One entry of the remote firmware list; type arrives as a string and is parsed to an int,
        /// while version is compared directly with the catalogue version.
        /// </summary>
        class FirmwarePackage
        {
            public int id { get; set; }
            public int platform_id { get; set; }
            public String name { get; set; }
            public String packagename { get; set; }
            public String type { get; set; }
            public int version { get; set; }
            public String path { get; set; }
            public String description { get; set; }
            public String update_time { get; set; }

        }

        //多语言配置
        public static string[] LGArr = { "en-US", "zh-CN", "ja-JP","ko-KR","de-DE" ,"fr-FR","es-ES","it-IT"};
        public static bool isExtractAudioFinish = false;
    }
}
