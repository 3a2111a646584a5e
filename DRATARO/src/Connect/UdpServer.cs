/*
 * Discovers display devices over UDP and turns them into TCP sessions, then drives playback across
 * those sessions. ServiceStart binds the receive socket and starts a BackgroundWorker running
 * Observer, plus two timers: one broadcasts a discovery packet each second, the other sends
 * heartbeats every two seconds. Observer handles device announcements and login replies. Devices
 * that need a password wait in loginDevices until a stored or user-entered password is accepted.
 * connectClient then opens or reuses a TcpServer in the static TcpHashMap keyed by MAC. The play,
 * stop and status methods read and command every connected session in that map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using DRATARO.DataBase;
using DRATARO.Utils;
using VelraZo;
using Timer = System.Timers.Timer;

namespace DRATARO.Connect
{
    /// <summary>
    /// Device announcement decoded from a type-1 packet. address is the sender's IP taken from the
    /// socket, while connectClient replaces ip with the result of Lan.FindLocal.
    /// </summary>
    public class UdpDevice
    {
        /// <summary>
        /// -1 means the packet could not be used and 255 means the device is free to connect. 1, 2
        /// or 3 mean another client already holds it, which Observer names PC, Android or Iphone.
        /// </summary>
        public int connectStatus;
        /// <summary>
        /// 1 means the device must pass a password check before connectClient is called.
        /// </summary>
        public int isPassword;
        public String name;
        public String mac;
        public int type;
        public int ver;
        public String ip;
        public string address;
    }

    class UdpServer
    {
        private static UdpServer _server;
        private static readonly object locker = new object();

        /// <summary>
        /// Discovery broadcasts and password checks are both sent to devices on this port.
        /// </summary>
        private int broadcastPort = 50100; //协议广播端口
        /// <summary>
        /// Local port the receive socket binds; device replies arrive here.
        /// </summary>
        private int udpPort = 50105; //UDP端口

        private BackgroundWorker udpworker;
        private UdpClient udpClient;
        private Timer heartTimer;
        private Timer broadcastTimer;
        /// <summary>
        /// MACs already announced by a "connected elsewhere" toast; entries are only ever added, so
        /// each MAC is toasted once per run.
        /// </summary>
        private List<String> connectDevices = new List<string>();
        /// <summary>
        /// Devices waiting for login, keyed by IP address. An entry stops further login attempts
        /// for that address until a successful connect or the 10-second check timer removes it.
        /// </summary>
        public Dictionary<string, UdpDevice> loginDevices = new Dictionary<string, UdpDevice>();
        /// <summary>
        /// Addresses whose pending password came from loginCheck; a rejection of such a password
        /// raises no new prompt.
        /// </summary>
        public List<string> pwdList = new List<string>();

        /// <summary>
        /// While an entry exists for an address, Observer and loginCheck send no further check to
        /// it; a type-2 reply removes the entry.
        /// </summary>
        private Dictionary<string, Timer>
            timeOutTimers = new Dictionary<string, Timer>(); //设备在线时间检测,超时会断开

        /// <summary>
        /// Session value drawn once per run and included in every discovery broadcast and password
        /// check.
        /// </summary>
        private int random;
        /// <summary>
        /// Lets only one announcement at a time run the login block.
        /// </summary>
        private bool isDeviceLogin;

        /// <summary>
        /// Must be set before play, whose delayed commands run through this window's Dispatcher.
        /// </summary>
        public static System.Windows.Window window;
        private bool isDestroy;
        /// <summary>
        /// Index passed to the last successful play call; it is -1 until play first runs.
        /// </summary>
        public int lastPlay = -1;
        /// <summary>
        /// Static and keyed by the MAC that each TcpServer reports.
        /// </summary>
        public static Dictionary<string, TcpServer> TcpHashMap = new Dictionary<string, TcpServer>();
        private static Dictionary<string, int> BroadCasts = new Dictionary<string, int>();

        /// <summary>
        /// Raised with the TcpServer after each successful connect or reconnect.
        /// </summary>
        public event UdpReceive UdpDelegate;

        /// <summary>
        /// Raised with the names "toast" and "udpcheckpassword"; Observer invokes it directly, so
        /// it must have a subscriber before devices announce themselves.
        /// </summary>
        public event PostEvent<Object> onEvent;

        /***
        *   初始化所有变量并设置默认值
        */

        private UdpServer()
        {
            using (RandomNumberGenerator ro = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                ro.GetBytes(bytes);
                // Masking the sign bit gives 0..int.MaxValue, and int.MaxValue is then mapped to
                // 0, leaving 0..2147483646; e.g. bytes reading as -5 (0xFFFFFFFB) become
                // 0x7FFFFFFB = 2147483643.
                random = BitConverter.ToInt32(bytes, 0) & 0x7FFFFFFF;
                if (random == int.MaxValue) random = 0;
            }
        }

        /***
        *   获取UDP单例
        */

        public static UdpServer getInstance()
        {
            // Double-checked lock: the outer test skips locking once the instance exists, and the
            // inner test stops two threads that both saw null from each building one.
            if (_server == null)
            {
                lock (locker)
                {
                    if (_server == null)
                    {
                        _server = new UdpServer();
                    }
                }
            }
            return _server;
        }

        /**
         * 开启服务器
         */

        public void ServiceStart()
        {
            try
            {
                // Binds every local interface on udpPort; if the port is taken this throws, the
                // error is only logged, and neither the worker nor the timers start.
                IPEndPoint ip = new IPEndPoint(IPAddress.Any, udpPort);
                udpClient = new UdpClient(ip);
                udpClient.Client.ReceiveBufferSize = 32;
                udpworker = new BackgroundWorker();
                // Observer runs on a pool thread, and ObserverCompleted restarts it whenever it
                // ends.
                udpworker.DoWork += new DoWorkEventHandler(Observer);
                udpworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ObserverCompleted);
                udpworker.RunWorkerAsync();

                // System.Timers raises Elapsed on pool threads, so heartCheck and broadcastSend
                // run concurrently with Observer.
                heartTimer = new Timer(2000);
                heartTimer.AutoReset = true;
                heartTimer.Enabled = true;
                heartTimer.Elapsed += new ElapsedEventHandler(heartCheck);
                heartTimer.Start();

                broadcastTimer = new Timer(1000); //1秒广播一次
                broadcastTimer.AutoReset = true;
                broadcastTimer.Enabled = true;
                broadcastTimer.Elapsed += new ElapsedEventHandler(broadcastSend);
                broadcastTimer.Start();
            }
            catch (Exception e)
            {
                ErrorLog.log("udp error", e);
            }
        }

        private void broadcastSend(object sender, ElapsedEventArgs e)
        {
            // The broadcast carries the same session value that password checks use.
            Lan.Broadcast(Send.UdpBroadcast(random), broadcastPort);
        }

        /***
        *   监听
        */

        private void Observer(object sender, DoWorkEventArgs e)
        {
            // Each Receive overwrites this with the sender, whose address becomes the device's
            // key.
            var localEP = new IPEndPoint(IPAddress.Any, 0);
            while (!isDestroy)
            {
                try
                {
                    // Blocks until a datagram arrives, so isDestroy is rechecked only after a
                    // packet.
                    var buffer = udpClient.Receive(ref localEP);
                    Console.WriteLine("udp receive: " + BitConverter.ToString(buffer));
                    // Packets shorter than 7 bytes or not starting with Protocol.Head are ignored;
                    // byte 1 selects the message type.
                    if (buffer.Length >= 7 && buffer[0] == Protocol.Head)
                    {
                        switch (buffer[1])
                        {
                            case 1: //设备发过来的心跳
                                var device = Receive.UdpConnect(buffer);

                                if (device.connectStatus == -1) break; //链接失败

                                // The sender's address, not a field of the packet, identifies the
                                // device from here on.
                                device.address = localEP.Address.ToString();
                                // Any status other than 255 means another client holds the device,
                                // so it is announced once and not connected.
                                if (device.connectStatus != 255)
                                {
                                    // Skips devices that already have a TCP session or were
                                    // already toasted.
                                    if (false == TcpHashMap.Keys.Contains(device.mac) &&
                                        false == connectDevices.Contains(device.mac))
                                    {
                                        // Statuses other than 1, 2 and 3 keep this localized
                                        // fallback.
                                        String type = Application.Current.FindResource("unkown").ToString();
                                        switch (device.connectStatus)
                                        {
                                            case 1:
                                                type = "PC";
                                                break;
                                            case 2:
                                                type = "Android";
                                                break;
                                            case 3:
                                                type = "Iphone";
                                                break;
                                            default:
                                                type = Application.Current.FindResource("unkown").ToString();
                                                break;
                                        }

                                        onEvent("toast", 0, device.mac,
                                            String.Format(Application.Current.FindResource("device_connected").ToString(),
                                                device.name, type));
                                        connectDevices.Add(device.mac);
                                    }
                                }
                                else
                                {
                                    if (device.isPassword == 1) //是否需要密码
                                    {
                                        // Runs only when no other login is in progress, the
                                        // address is not already pending and the MAC has no
                                        // connected session, so per-second announcements do not
                                        // resend checks.
                                        if (false == isDeviceLogin && false == loginDevices.Keys.Contains(device.address) &&
                                            !(TcpHashMap.Keys.Contains(device.mac) && TcpHashMap[device.mac].IsConnect))
                                        {
                                            isDeviceLogin = true;
                                            // Stored before the password lookup so later
                                            // announcements from this address skip this block.
                                            loginDevices.Add(device.address, device); //保存待登录设备
                                            String password = SharedPreferences.getInstance()
                                                .get("login_" + device.mac); //获取设备密码

                                            // get returns the string "null" for a missing key; the
                                            // UI is asked for a password, and the device stays
                                            // pending until loginCheck sends one.
                                            if (password == "null")
                                            {
                                                onEvent("udpcheckpassword", 0, device.mac, device);
                                                isDeviceLogin = false;
                                                break;
                                            }

                                            try
                                            {
                                                // An entry here means a check for this address is
                                                // already waiting for its reply.
                                                if (timeOutTimers.Keys.Contains(device.address))
                                                {
                                                    isDeviceLogin = false;
                                                    return;
                                                }

                                                // Sends the stored password with the session value
                                                // to the device's broadcastPort, then allows 10 s
                                                // for a type-2 reply.
                                                var pBytes = Send.UdpCheck(password, random);
                                                var point = new IPEndPoint(IPAddress.Parse(device.address), broadcastPort);
                                                udpClient.Send(pBytes, pBytes.Length, point);
                                                Timer timer = new Timer(10000);
                                                timer.AutoReset = false;
                                                timer.Enabled = true;
                                                // On timeout the pending entry and this timer are
                                                // dropped, so the next announcement can retry with
                                                // the stored password.
                                                timer.Elapsed += delegate(object s, ElapsedEventArgs ev)
                                                {
                                                    timeOutTimers.Remove(device.address);
                                                    if (loginDevices.ContainsKey(device.address))
                                                    {
                                                        loginDevices.Remove(device.address);
                                                    }
                                                };
                                                timer.Start();
                                                timeOutTimers.Add(device.address, timer);
                                            }
                                            catch (Exception error)
                                            {
                                                ErrorLog.log("check password err", error);
                                            }

                                            // Released so another device's announcement can enter
                                            // the login block.
                                            isDeviceLogin = false;
                                        }
                                    }
                                    else
                                    {
                                        // Devices without a password connect on each announcement;
                                        // connectClient reuses the session of a known MAC.
                                        connectClient(device);
                                    }
                                }

                                break;
                            case 2: //设备登录验证
                                // The reply is matched to its pending device by sender address; an
                                // unknown sender makes the indexer throw KeyNotFoundException,
                                // which the loop's catch logs.
                                UdpDevice device1 = loginDevices[localEP.Address.ToString()];
                                if (device1 != null)
                                {
                                    // Stopping the timer here keeps it from removing the pending
                                    // entry after the reply.
                                    Timer t = timeOutTimers[device1.address];
                                    if (t != null)
                                    {
                                        t.Stop();
                                        t.Dispose();
                                        timeOutTimers.Remove(device1.address);
                                    }
                                    if (Receive.UdpCheck(buffer))
                                    {
                                        connectClient(device1);
                                        onEvent("toast", 2, device1.mac,
                                            String.Format(
                                                Application.Current.FindResource("device_login_success").ToString(),
                                                device1.name));
                                    }
                                    else
                                    {
                                        onEvent("toast", 2, device1.mac,
                                            String.Format(
                                                Application.Current.FindResource("device_login_failed").ToString(),
                                                device1.name));
                                        // The stored password is deleted. If it was typed through
                                        // loginCheck, its pwdList mark is dropped without a
                                        // prompt; a rejected stored password prompts the user at
                                        // once.
                                        SharedPreferences.getInstance().remove("login_" + device1.mac);
                                        if (pwdList.Contains(device1.address))
                                        {
                                            pwdList.Remove(device1.address);
                                        }
                                        else
                                        {
                                            onEvent("udpcheckpassword", 0, device1.mac, device1);
                                        }
                                    }
                                }

                                break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any failure in handling a packet is logged, and the loop goes on.
                    ErrorLog.log("udp error1", exception);
                }

                // Short pause between receives.
                Thread.Sleep(2);
            }
        }

        /***
        *   连接一台端装设备
        */

        void connectClient(UdpDevice udpDevice)
        {
            // Lan.FindLocal's result replaces ip and is passed to Connect; null aborts this
            // attempt until the device's next announcement.
            var ip = Lan.FindLocal(udpDevice.ip, udpDevice.address);
            if (ip == null) return;
            udpDevice.ip = ip;
            if (!TcpHashMap.ContainsKey(udpDevice.mac))
            {
                TcpServer tcpServer = new TcpServer();
                // Only a result of 1 counts as connected; any other result leaves the map
                // unchanged and the device pending.
                int result = tcpServer.Connect(udpDevice.type, udpDevice.ip, udpDevice.address, udpDevice.mac);
                if (result == 1)
                {
                    tcpServer.isFirstConnect = false;
                    Console.WriteLine("bradario " + udpDevice.name + "已连接，mac:" + tcpServer.Mac);
                    TcpHashMap.Add(tcpServer.Mac, tcpServer);
                    loginDevices.Remove(udpDevice.address);

                    if (UdpDelegate != null)
                    {
                        UdpDelegate(tcpServer);
                    }
                }
            }
            else
            {
                // A known MAC reconnects its existing TcpServer, so the map never holds two
                // entries for it.
                var tcpServer = TcpHashMap[udpDevice.mac];
                int result = tcpServer.Connect(udpDevice.type, udpDevice.ip, udpDevice.address, udpDevice.mac);
                if (result == 1)
                {
                    loginDevices.Remove(udpDevice.address);

                    if (UdpDelegate != null)
                    {
                        UdpDelegate(tcpServer);
                    }
                }
            }
        }

        /***
        *   登录验证
        */

        public void loginCheck(string key, string password)
        {
            // key is the device address used by loginDevices; nothing happens unless that device
            // is pending, e.g. after a udpcheckpassword event.
            if (loginDevices.ContainsKey(key))
            {
                UdpDevice device = loginDevices[key];
                if (device != null)
                {
                    // Does nothing while an earlier check for this address is still waiting.
                    if (timeOutTimers.Keys.Contains(key)) return;
                    if (!pwdList.Contains(key))
                    {
                        // Marks the password as user-entered, so a rejection does not prompt
                        // again.
                        pwdList.Add(key);
                    }

                    // Stored before the device answers; Observer deletes it if the reply rejects
                    // it, otherwise later logins reuse it.
                    SharedPreferences.getInstance().put("login_" + device.mac, password);
                    var pBytes = Send.UdpCheck(password, random);
                    var point = new IPEndPoint(IPAddress.Parse(device.address), broadcastPort);
                    udpClient.Send(pBytes, pBytes.Length, point);
                    Timer timer = new Timer(10000);
                    timer.AutoReset = false;
                    timer.Enabled = true;
                    // On timeout the pending entry and this timer are dropped, as in Observer.
                    timer.Elapsed += delegate(object sender, ElapsedEventArgs e)
                    {
                        timeOutTimers.Remove(device.address);
                        if (loginDevices.ContainsKey(device.address))
                        {
                            loginDevices.Remove(device.address);
                        }
                    };
                    timer.Start();
                    timeOutTimers.Add(device.address, timer);
                }
            }
        }

        /***
        *   监听完成
        */

        private void ObserverCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 第二种执行情况:
            // 按了Cancel按键或调用CancelAsync,调用CancelAsync,
            // 在DoWork()中的cancellationPending设置为True时,
            // e参数在Cancelled为True
            if (e.Cancelled == true)
            {
                Console.WriteLine("udp Cancelled:");
            }
            // 第三种执行情况
            // 如果后台线程内部产生Exception，e.Error中保存的就是这个Exception
            else if (e.Error != null)
            {
                Console.WriteLine("udp Error:" + e.Error.Message);
            }
            // 第一种情况:
            // 如果线程正常执行完毕,e参数的Cancelled为False,Error为null, reslut为DoWork()的返回值.
            else
            {
                Console.WriteLine("udp result:");
            }

            // Restarts the worker after every completion, whether cancelled, failed or normal,
            // until destroy.
            if (!isDestroy)
            {
                udpworker.RunWorkerAsync();
            }
        }

        /***
        *   设备的心跳检测
        */

        private void heartCheck(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Iterates over a copy, so changes to TcpHashMap from other threads during the
                // loop do not break the enumeration.
                foreach (var tcp in TcpHashMap.Values.ToArray())
                {
                    if (tcp.IsConnect)
                    {
                        // During a file send no heartbeats are sent and the counter restarts at 0.
                        if (!tcp.IsFileSend)
                        {
                            // timing counts heartbeats sent since the last check. From 0, ticks
                            // one to ten send and bring it to 10, and the eleventh tick (about 20
                            // s on) checks _heart: false closes the session, true resets both and
                            // starts a new cycle.
                            if (tcp.timing == 10)
                            {
                                if (!tcp._heart)
                                {
                                    Console.WriteLine(Times.GetTimeStamp() + ":" + tcp.Info.device_name + "-heart timeout!-" +
                                                      tcp.hearttime);
                                    tcp.Close();
                                    continue;
                                }
                                else
                                {
                                    tcp.timing = 0;
                                    tcp._heart = false;
                                }
                            }

                            var temp = Send.HeartSend();
                            tcp.Command_SendAnsy(temp);
                            tcp.timing++;
                        }
                        else
                        {
                            tcp.timing = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.log("heartcheck", ex);
            }
        }

        public bool play(int index, int id)
        {
            // Needs at least one connected session and no playback of lastPlay already running;
            // otherwise it returns false.
            if (TcpHashMap.Count < 1) return false;
            bool isConnected = false;
            foreach (var tcp in TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    isConnected = true;
                }
            }

            ErrorLog.Write("connect:" + isConnected);
            if (isConnected == false) return false;
            ErrorLog.Write("isPlay:");
            if (isPlay()) //正在播放
            {
                return false;
            }

            ErrorLog.Write("isPlay:true");
            Console.WriteLine(string.Format("play {0}", id));

            // If any session is off or disconnected, switch command 1 is first sent to every
            // connected session.
            if (!isSwitchOn())
            {
                foreach (var tcp in TcpHashMap.Values)
                {
                    if (tcp.IsConnect)
                    {
                        tcp.Command_Send(Send.Switch(1));
                    }
                }
            }

            ErrorLog.Write("play");
            // e.g. play(3, 7) plays audio/7.wav at once; 5 s later, on the UI thread, it sends
            // PlayControl(1, 3) to each connected session and plays paudio/3.wav.
            AudioPlayer.play("audio/" + id + ".wav");
            new Thread(delegate()
            {
                Thread.Sleep(5000);
                window.Dispatcher.Invoke(delegate()
                {
                    foreach (var tcp in TcpHashMap.Values)
                    {
                        if (tcp.IsConnect)
                        {
                            tcp.Command_Send(Send.PlayControl(1, index));
                        }
                    }

                    AudioPlayer2.play("paudio/" + index + ".wav");
                });
            }).Start();
            // Set before the delayed command runs, so true means playback was scheduled, not that
            // the devices have confirmed it.
            lastPlay = index;
            ErrorLog.Write("play:" + index);
            return true;
        }

        public bool isSwitchOn()
        {
            // True only if every session in the map is connected with a non-zero switch; an empty
            // map yields true.
            bool result = true;
            foreach (var tcp in TcpHashMap.Values)
            {
                if (!tcp.IsConnect || tcp.Info.device_switch == 0)
                {
                    result = false;
                }
            }

            return result;
        }

        public bool isPlay()
        {
            bool result = false;
            foreach (var tcp in TcpHashMap.Values)
            {
                // The device's PlayControl % 1000 is compared with lastPlay; e.g. a reported 2003
                // matches lastPlay 3.
                if (tcp.IsConnect && tcp.PlayControl % 1000 == lastPlay)
                {
                    result = true;
                }
            }

            return result;
        }

        public int getPlayIndex()
        {
            // Returns the first connected session's index other than 1. If every connected session
            // reports 1 the result is 1; with none connected it is -1.
            int index = -1;
            foreach (var tcp in TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    index = tcp.PlayControl % 1000;
                    if (index != 1)
                    {
                        return index;
                    }
                }
            }

            return index;
        }

        public void stopPlay()
        {
            foreach (var tcp in TcpHashMap.Values)
            {
                if (tcp.IsConnect)
                {
                    // Sends index 1 with both command values, 1 and 2, to each connected session.
                    tcp.Command_Send(Send.PlayControl(1, 1));
                    tcp.Command_Send(Send.PlayControl(2, 1));
                }
            }
        }

        /**
         * 退出
         */

        public void destroy()
        {
            // Closing the socket ends the blocking Receive, so the receive loop sees this flag.
            isDestroy = true;
            heartTimer?.Stop();
            broadcastTimer?.Stop();
            udpClient?.Close();
            foreach (var tcp in TcpHashMap.Values)
            {
                tcp.Close();
            }
        }

        /// <summary>
        /// 获取网卡广播地址
        /// </summary>
        public Dictionary<string, string> getNetCard()
        {
            Dictionary<string, string> netCards = new Dictionary<string, string>();
            IPAddress[] addressList = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ipa in addressList)
            {
                // "InterNetwork" is the AddressFamily name for IPv4.
                if (ipa.AddressFamily.ToString() == "InterNetwork")
                {
                    string[] s = ipa.ToString().Split('.');
                    if (s.Length == 4)
                    {
                        string ip = s[0] + "." + s[1] + "." + s[2] + "." + s[3];
                        if (!netCards.Keys.Contains(ip))
                        {
                            netCards.Add(ip, s[0] + "." + s[1] + "." + s[2] + ".255");
                        }
                    }
                }
            }

            return netCards;
        }

        public List<string> getGateway()
        {
            List<string> gates = new List<string>();

            System.Net.NetworkInformation.NetworkInterface[] fNetworkInterfaces =
                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (System.Net.NetworkInformation.NetworkInterface n in fNetworkInterfaces)
            {
                // The first IPv4 gateway of each interface becomes x.y.z.255. IPv6 gateways do not
                // split into four parts and are passed over, and interfaces sharing a gateway give
                // repeated entries.
                foreach (System.Net.NetworkInformation.GatewayIPAddressInformation g in
                    n.GetIPProperties().GatewayAddresses)
                {
                    if (g.Address.ToString().Length > 0)
                    {
                        string[] s = g.Address.ToString().Split('.');
                        if (s.Length == 4)
                        {
                            gates.Add(s[0] + "." + s[1] + "." + s[2] + ".255");
                            break;
                        }
                    }
                }
            }

            return gates;
        }
    }
}
