/*
 * Keeps one display device connected over two TCP sockets. The command channel on port 50110
 * carries the handshake, queries, settings replies and heartbeats. The data channel on port 50115
 * is opened again for each transfer and carries frames, audio, firmware and projection data.
 * ReceiveMessage and AnalyticCommand rebuild incoming bytes into length-prefixed frames, update
 * the shared device state from them and move transfers forward. Each transfer repeats its request
 * until the device answers, then a worker streams the payload while SendCode, _offset and
 * _sendCount report progress to GetProgress and callers. Close tears down both sockets and raises
 * TcpDelegate with -1.
 */
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace DRATARO.Connect
{
    /// <summary>
    /// Inherits getString, which supplies the localized toast texts for the settings replies, from
    /// MultiLanguage.
    /// </summary>
    public class TcpServer : MultiLanguage
    {
        /// <summary>
        /// Device model code set by Connect and passed to the FTLV and JpgBinTool constructors, so
        /// it must be set before any transfer starts.
        /// </summary>
        public int deviceType = 0;
        /// <summary>
        /// Optional callback used to raise the settings toasts. Each call passes an event key, the
        /// command byte, the device Mac and the localized message, and a null callback simply
        /// suppresses them.
        /// </summary>
        public PostEvent<object> postEvent;
        /// <summary>
        /// Set by the handshake sender thread in Connect when a send fails, so that the blocking
        /// receive loop there gives up and returns -1.
        /// </summary>
        public bool isConnectErr = false;
        /// <summary>
        /// Local adapter address that both sockets bind to, so the traffic leaves through the
        /// chosen network card; port 0 lets the system pick the local port.
        /// </summary>
        public IPAddress netcard;
        /// <summary>
        /// Command socket, created once per Connect and shared by every command send and by both
        /// the synchronous and asynchronous receive paths.
        /// </summary>
        private Socket _commandClient;
        /// <summary>
        /// Data socket, replaced at the start of each transfer, projection or upgrade, and set to
        /// null whenever a transfer ends or fails.
        /// </summary>
        private Socket _dataClient;

        public event TcpReceive TcpDelegate;
        public string Mac { get; set; }
        public IPAddress IpAddress { get; set; }

        /// <summary>
        /// Starts as true and is not changed anywhere in this class.
        /// </summary>
        public bool isFirstConnect = true;

        public DeviceVersion Version { get; set; }
        public int PlayControl { get; set; }
        private int _commandPort = 50110;
        private int _dataPort = 50115;
        /// <summary>
        /// Liveness flag. It is set to true whenever any bytes arrive on the command socket or a
        /// transfer ends, and sendHeart clears it every tenth beat; if it is still false at the
        /// next check, the connection is closed.
        /// </summary>
        public bool _heart = true;
        private BackgroundWorker Thread_Heart;
        private bool _isConnect = false;
        public bool IsConnect
        {
            get { return _isConnect; }
        }
        private bool _isFileSend = false;
        public bool IsFileSend
        {
            get { return _isFileSend; }
        }
        private int _sendType;
        /// <summary>
        /// Single 1024-byte receive buffer used both by the synchronous reads in Connect,
        /// QueryVersion and QueryInfo and by the asynchronous BeginReceive loop. That is why the
        /// asynchronous receive is only armed after the synchronous queries finish.
        /// </summary>
        private byte[] _buffer = new byte[1024];
        /// <summary>
        /// Accumulates received bytes until a whole frame, as announced by its length field, can be
        /// cut off the front by AnalyticCommand.
        /// </summary>
        private List<byte> _bufferList = new List<byte> { };
        /// <summary>
        /// Collects the payloads of a multi-packet play list until the last packet arrives, then is
        /// parsed in one go by Receive.AnalyticFiles.
        /// </summary>
        private List<byte> _fileList = new List<byte> { };

        public DeviceInfo Info = new DeviceInfo();
        public Transcoding transcoding = new Transcoding();
        public List<DeviceFile> Files = new List<DeviceFile>();

        private BackgroundWorker SendVideoWorker;
        /// <summary>
        /// Transfer state as set in this class: 0 after ResetSend, 1 while a worker is streaming, 2
        /// after the device confirms or an export ends, 3 on timeout, cancel or a Close during a
        /// transfer, and 4 while a streamed transfer waits for confirmation or after the device
        /// rejects it.
        /// </summary>
        public int SendCode = 0;
        public bool IsFileSendHandle = false;
        /// <summary>
        /// Last result code from a FileSend or BinSend reply. GetProgress freezes the bar while it
        /// is between 1 and 5.
        /// </summary>
        public int SendResult = 0;
        private bool _isUpgrade = false;

        /// <summary>
        /// Timestamp of the most recent bytes received on the command socket, as returned by
        /// Times.GetTimeStamp.
        /// </summary>
        public string hearttime = "0";
        /// <summary>
        /// Reset to 0 by Connect; sendHeart counts with its own local variable of the same name,
        /// not with this field.
        /// </summary>
        public int timing = 0;
        private int _heartStatus = 0;
        public int HeartStatus
        {
            get
            {
                return _heartStatus;
            }
        }
        /// <summary>
        /// One-shot heartbeat sender thread. Connect creates it without starting it, and
        /// Command_Heart replaces it because a Thread object cannot be started twice.
        /// </summary>
        private Thread sendHeartThread;
        /// <summary>
        /// Shared by two timeouts: the 60-second wait for the device to accept a transfer
        /// (OutOfTime) and the 80-second wait for its final confirmation (SendOutOfTime). The reply
        /// handlers stop whichever one is currently running.
        /// </summary>
        private System.Timers.Timer SendFileTimer;
        /// <summary>
        /// When not empty, SendFile writes an FTLV file into this folder instead of sending
        /// anything to the device.
        /// </summary>
        private string exportPath = "";
        private string fileName = "";
        private string ftlvPath = "";
        private string ftlvName = "";
        /// <summary>
        /// Ends the handshake loops in Connect once a reply with the Connect command byte is seen.
        /// </summary>
        private bool pingStatus = false;
        /// <summary>
        /// Path of the firmware package chosen by updatePackage and read back by sendPackage when
        /// the device accepts the upgrade.
        /// </summary>
        private string _package = "";
        private bool projectionState = false;
        public BinConfigure binConfigure;
        /// <summary>
        /// Last value returned by GetProgress as a fraction, used to keep the mode 1 estimate from
        /// moving backwards.
        /// </summary>
        private double lastprogress = 0f;
        /// <summary>
        /// Set by the first accepting reply to a transfer, projection or upgrade request; it stops
        /// the thread that keeps repeating that request.
        /// </summary>
        private bool isDataConnected = false;
        private int _lastFileCount = 0;
        /// <summary>
        /// Frames per second derived as 1000 / time, for example time 40 gives 25. It is used for
        /// the audio length and the audio frame time.
        /// </summary>
        private int sendFileFps = 0;
        private int ftlvType = 0;
        /// <summary>
        /// Makes the FileSend and BinSend accept handler stream the FTLV file at ftlvPath instead
        /// of the JPG frames in the tmp folder.
        /// </summary>
        public bool isFTLVFile = false;
        /// <summary>
        /// Byte totals for FTLV streaming. sendFTLVLen starts at 512 because the header is sent
        /// separately, and GetProgress divides one by the other in mode 0.
        /// </summary>
        public int sendFTLVTotalLen = 0;
        public int sendFTLVLen = 0;
        /// <summary>
        /// Number of frames expected for the current transfer. The FTLV bin workers overwrite it
        /// with the count read from the file header.
        /// </summary>
        private int frameCount = 0;
        /// <summary>
        /// Static, so Close calls on different devices are serialized against each other as well as
        /// repeated calls on the same device.
        /// </summary>
        private static readonly object locker = new object();
        public bool getProjectionState()
        {
            return projectionState;
        }
        public bool IsUpgrade
        {
            get
            {
                return _isUpgrade;
            }
        }
        /// <summary>
        /// Returns 1 once the handshake, version and parameter queries succeed, or -1 if any step
        /// throws or the handshake sender fails. ip and netcard must be dotted addresses, otherwise
        /// IPAddress.Parse throws before the try block.
        /// </summary>
        public int Connect(int deviceType, string netcard, string ip, string mac)
        {
            this.deviceType = deviceType;
            _isFileSend = false;
            isConnectErr = false;
            this.netcard = IPAddress.Parse(netcard);
            IpAddress = IPAddress.Parse(ip);
            Mac = mac;
            try
            {
                _commandClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Small send buffer with a 10-second send timeout, so a stalled device makes
                // Command_Send throw and trigger Close instead of blocking indefinitely.
                _commandClient.SendBufferSize = 1024;
                _commandClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
                _commandClient.Bind(new IPEndPoint(this.netcard, 0));
                _commandClient.Connect(new IPEndPoint(IpAddress, _commandPort));
                pingStatus = false;
                // Handshake: this thread resends the Connect command every 200 ms while the loop
                // below waits for the reply. The device may need several attempts before it
                // answers.
                new Thread(() =>
                {
                    try
                    {
                        while (!pingStatus)
                        {
                            _commandClient.Send(Send.CommandConnect());
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("command connect:" + e.Message);
                        isConnectErr = true;
                    }
                }).Start();
                while (!pingStatus)
                {
                    if (isConnectErr)
                    {
                        socketSafeClose(_commandClient);
                        return -1;
                    }
                    // Each read overwrites _buffer and is checked only at byte 1, so any other
                    // reply that arrives during the handshake is discarded.
                    _commandClient.Receive(_buffer, _buffer.Length, SocketFlags.None);
                    if (_buffer[1] == Protocol.Connect)
                    {
                        pingStatus = true;
                    }
                    

                }
                // The version and parameter queries run synchronously, before BeginReceive is
                // armed, so their replies are read here and not consumed by ReceiveMessage.
                QueryVersion();
                QueryInfo();
                _commandClient.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveMessage), _commandClient);
                Command_Send(Send.QueryFileList());
                // Created but not started; Command_Heart decides when to start a heartbeat thread.
                sendHeartThread = new Thread(() =>
                {
                    Command_Send(Send.HeartSend());
                });
                // Devices with content_type 3 also need the transcoding parameters, because
                // SendBinWork1 and SendFTLVBinWork1 build their JpgBinTool from them.
                if (Info.content_type == 3)
                {
                    Command_Send(Send.QueryTranscodingParameter());
                }
                // The clock is synced on a separate thread after a 100 ms delay, so the call
                // returns without waiting for it.
                Thread thread = new Thread(() =>
                {
                    Thread.Sleep(100);
                    SyncTime();
                });
                thread.Start();

                _isUpgrade = false;
                _isConnect = true;
                timing = 0;
                _heart = true;
                return 1;
            }
            catch (Exception e)
            {
                ErrorLog.log("connect", e);
                _isConnect = false;
                socketSafeClose(_commandClient);
            }
            return -1;
        }
        /// <summary>
        /// Sends the parameter query and reads one chunk. If byte 1 is not the QueryParameter
        /// reply, it recurses and sends the query again, so it only returns once a matching reply
        /// arrives or the socket throws.
        /// </summary>
        private void QueryInfo()
        {
            Command_Send(Send.QueryParameter());
            int len = _commandClient.Receive(_buffer, _buffer.Length, SocketFlags.None);
            if (_buffer[1] == Protocol.QueryParameter)
            {
                byte[] data = new byte[len];
                Array.Copy(_buffer, data, len);
                Info = Receive.AnalyticInfo(data);
            }
            else
            {
                QueryInfo();
            }
        }
        /// <summary>
        /// Same send-read-retry pattern as QueryInfo, but for the version reply, whose content goes
        /// into Version.
        /// </summary>
        private void QueryVersion()
        {
            Command_Send(Send.QueryVersion());
            int len = _commandClient.Receive(_buffer, _buffer.Length, SocketFlags.None);
            if (_buffer[1] == Protocol.QueryVersion)
            {
                byte[] data = new byte[len];
                Array.Copy(_buffer, data, len);
                Version = Receive.AnalyticVersion(data);
            }
            else
            {
                QueryVersion();
            }
        }

        /// <summary>
        /// Asynchronous receive callback. It copies the bytes just received, records liveness,
        /// appends them to _bufferList, parses whatever whole frames are present and then re-arms
        /// itself while the device is connected. Any exception closes the connection.
        /// </summary>
        private void ReceiveMessage(IAsyncResult ar)
        {
            try
            {
                var socket = ar.AsyncState as Socket;
                int length = socket.EndReceive(ar);
                if (length == 0)
                {
                    Close();
                    return;
                }
                byte[] data = new byte[length];
                Array.Copy(_buffer, data, length);
                // The heartbeat status is read from the raw chunk, so it is only seen when the
                // heartbeat reply is at the start of a chunk.
                if (length > 1 && data[1] == Protocol.Heart)
                {
                    _heartStatus = Receive.HeartVerify(data);
                }
                hearttime = Times.GetTimeStamp();
                // Any received bytes count as proof of life for sendHeart, not only heartbeat
                // replies.
                _heart = true;
                Console.WriteLine("receive:" + BitConverter.ToString(data));
                _bufferList.AddRange(data);
                // Resynchronizes: if the buffered bytes do not start with Protocol.Head,
                // everything buffered is dropped rather than searched for the next header.
                if (_bufferList.Count > 0 && _bufferList[0] != Protocol.Head)
                {
                    _bufferList.Clear();
                }
                AnalyticCommand();
                // A 2 ms pause before the next receive is armed.
                Thread.Sleep(2);
                if (IsConnect)
                {
                    _commandClient.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveMessage), _commandClient);
                }
            }
            catch (Exception e)
            {
                ErrorLog.log("receive", e);
                Close();
            }
        }

        /// <summary>
        /// Cuts complete frames from the front of _bufferList and acts on each one by its command
        /// byte at index 1. Bytes 2 and 3 hold a little-endian 16-bit payload length, and 6 bytes
        /// of framing are added to it. For example, bytes 0x0A 0x00 give 10 + 6 = 16, so a frame is
        /// taken only once at least 16 bytes are buffered. It recurses while 6 or more bytes
        /// remain.
        /// </summary>
        private void AnalyticCommand()
        {
            if (_bufferList.Count > 0 && _bufferList[0] != Protocol.Head)
            {
                _bufferList.Clear();
            }
            int buflen = 0;
            if (_bufferList.Count > 3)
            {
                // Padding with two zero bytes lets ToInt32 read a 16-bit length, so buflen ranges
                // from 6 to 65541.
                buflen = BitConverter.ToInt32(new byte[] { _bufferList[2], _bufferList[3], 0, 0 }, 0) + 6;
            }
            if (buflen >= 6 && _bufferList.Count >= buflen)
            {
                byte[] data = new byte[buflen];
                Array.Copy(_bufferList.ToArray(), 0, data, 0, buflen);
                _bufferList.RemoveRange(0, buflen);
                if (data[1] != Protocol.Heart)
                {
                    // For content_type 1 devices, the first play-control reply also requests the
                    // bin parameters once. Every bin conversion needs binConfigure, and it stays
                    // null until this reply is handled.
                    if (data[1] == Protocol.PlayControl)
                    {
                        PlayControl = Receive.PlayControl(data);
                        if (Info != null && Info.content_type == 1 && binConfigure == null)
                        {
                            Command_Send(Send.GetBinParam());
                        }
                    }
                    else if (data[1] == Protocol.OnOff)
                    {
                        Info.device_switch = Receive.AnalyticSwitch(data);
                        // When the device reports a switch state other than 1, PlayControl is
                        // forced to 0x0100; otherwise the last play state is kept.
                        PlayControl = Info.device_switch == 1 ? PlayControl : 0x0100;
                    }
                    else if (data[1] == Protocol.Brightness)
                    {
                        Info.brightness = Receive.AnalyticBright(data);
                    }
                    else if (data[1] == Protocol.PlayList)
                    {
                        AnalyticFiles(data);
                    }
                    else if (data[1] == Protocol.GetBinParam)
                    {
                        binConfigure = Receive.GetBinParam(data);
                    }
                    else if (data[1] == Protocol.FileSend)
                    {
                        Console.WriteLine(String.Format("{0} file send{1}:{2}", Info.device_name, _sendType, BitConverter.ToString(data)));
                        int resultSend = Receive.AnalyticFileSend(data);
                        SendResult = resultSend;
                        if (resultSend != 6)
                        {
                            if (!isDataConnected)
                            {
                                isDataConnected = true;
                            }
                            if (resultSend == 0)
                            {
                                _isFileSend = true;
                                if (SendFileTimer != null)
                                {
                                    SendFileTimer.Stop();
                                    SendFileTimer = null;
                                }
                                // Chooses the streamer for the accepted transfer: the FTLV file, a
                                // single image when _sendType is 0, or video frames otherwise.
                                // SendImage runs inline on this receive thread, including its
                                // 1-second pause, while the others start BackgroundWorkers.
                                if (isFTLVFile)
                                {
                                    SendFTVL();
                                }
                                else
                                {
                                    if (_sendType == 0)
                                    {
                                        SendImage();
                                    }
                                    else
                                    {
                                        SendVideo();
                                    }
                                }
                            }
                            else
                            {
                                // 255 marks completion: the pending timer is stopped, the state
                                // becomes 2, the play list is requested again, the stored ReSend_
                                // entry for this Mac is removed and the cached frames are deleted.
                                if (resultSend == 255)
                                {
                                    if (SendFileTimer != null)
                                    {
                                        SendFileTimer.Stop();
                                        SendFileTimer = null;
                                    }
                                    SendCode = 2;
                                    Command_Send(Send.QueryFileList());
                                    SharedPreferences.getInstance().remove("ReSend_" + Mac);
                                    ClearCache();
                                }
                                else
                                {
                                    SendCode = 4;
                                }
                                _heart = true;
                                _isFileSend = false;
                                if (_dataClient != null)
                                {
                                    socketSafeClose(_dataClient);
                                }
                                _dataClient = null;
                            }
                        }
                    }
                    else if (data[1] == Protocol.BinSend)
                    {
                        Console.WriteLine(String.Format("{0} bin send{1}:{2}", Info.device_name, _sendType, BitConverter.ToString(data)));
                        int resultSend = Receive.AnalyticBinSend(data);
                        SendResult = resultSend;
                        if (resultSend != 6)
                        {
                            if (!isDataConnected)
                            {
                                isDataConnected = true;
                            }
                            if (resultSend == 0)
                            {
                                _isFileSend = true;
                                if (SendFileTimer != null)
                                {
                                    SendFileTimer.Stop();
                                    SendFileTimer = null;
                                }
                                if (isFTLVFile)
                                {
                                    SendFTVL();
                                }
                                else
                                {
                                    if (_sendType == 5)
                                    {
                                        SendBin();
                                    }
                                    else
                                    {
                                        SendBin();
                                    }
                                }
                            }
                            else
                            {
                                if (resultSend == 255)
                                {
                                    if (SendFileTimer != null)
                                    {
                                        SendFileTimer.Stop();
                                        SendFileTimer = null;
                                    }
                                    SendCode = 2;
                                    Command_Send(Send.QueryFileList());
                                    SharedPreferences.getInstance().remove("ReSend_" + Mac);
                                    ClearCache();
                                }
                                else
                                {
                                    SendCode = 4;
                                }
                                _heart = true;
                                _isFileSend = false;
                                if (_dataClient != null)
                                {
                                    socketSafeClose(_dataClient);
                                }
                                _dataClient = null;
                            }
                        }
                    }
                    else if (data[1] == Protocol.QueryVersion)
                    {
                        Version = Receive.AnalyticVersion(data);
                    }
                    else if (data[1] == Protocol.QueryParameter)
                    {
                        Info = Receive.AnalyticInfo(data);
                    }
                    else if (data[1] == Protocol.Angle)
                    {
                        Info.angle = Receive.AnalyticAngle(data);
                    }
                    else if (data[1] == Protocol.Transcoding)
                    {
                        transcoding = Receive.AnalyticTranscoding(data);
                    }
                    else if (data[1] == Protocol.FirmwareUpdate)
                    {
                        int result = Receive.FOTA(data);
                        Console.WriteLine(String.Format("固件升级：{0}", result));
                        if (result == 0)
                        {
                            isDataConnected = true;
                            sendPackage();
                        }
                        else if (result == 2)
                        {
                            _isUpgrade = true;
                        }
                    }
                    else if (data[1] == Protocol.SetCoord)
                    {
                        Command_Send(Send.QueryParameter());
                    }
                    else if (data[1] == Protocol.DeleteFile || data[1] == Protocol.MoveFile || data[1] == Protocol.ChangeFile)
                    {
                        Command_Send(Send.QueryFileList());
                    }
                    else if (data[1] == Protocol.UdpPasswordChange)
                    {
                        string str = Receive.UdpCheckChange(data) ? getString("logincheck_setting_success") : getString("logincheck_setting_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.UdpPasswordChange, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.DeviceName)
                    {
                        string str = Receive.DeviceNameSetting(data) ? getString("devicename_change_success") : getString("devicename_change_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_devicename_toast", Protocol.DeviceName, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.Group)
                    {
                        string str = Receive.SetGroup(data) ? getString("setting_success") : getString("setting_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.DeviceName, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.ClockSet)
                    {
                        DeviceTime dTime = Receive.ClockSet(data);
                        string str = dTime.status == 0 ? getString("Setting_SynTime_Success") + " " + dTime.toString() : getString("Setting_SynTime_Fail");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.DeviceName, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.SwitchParameter)
                    {
                        string str = Receive.SwitchParameterSetting(data) == 0 ? getString("setting_success") : getString("setting_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.DeviceName, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.MatchCode)
                    {
                        int result = Receive.MatchCode(data);
                        if (result == 2)
                        {
                            string str = getString("Setting_MatchCode_Success");
                            if (postEvent != null)
                            {
                                postEvent("settingwindow_toast_matchcode", Protocol.DeviceName, Mac, str);
                            }
                        }
                    }
                    else if (data[1] == Protocol.Projection)
                    {
                        int result = Receive.Projection(data);
                        this.projectionState = result == 0 ? true : false;
                        isDataConnected = projectionState;
                    }
                    else if (data[1] == Protocol.BleVolume)
                    {
                        int result = Receive.BleVolumeSetting(data);
                        if (result == 0)
                        {
                            string str = getString("Setting_Ble_Success");
                            if (postEvent != null)
                            {
                                postEvent("settingwindow_toast_success", Protocol.DeviceName, Mac, str);
                            }
                        }
                    }
                    else if (data[1] == Protocol.DisplayMode)
                    {
                        int result = Receive.DisplayModeSetting(data);
                        if (result == 0)
                        {
                            string str = getString("Setting_DisplayMode_Success");
                            if (postEvent != null)
                            {
                                postEvent("settingwindow_toast_success", Protocol.DeviceName, Mac, str);
                            }
                        }
                    }
                    else if (data[1] == Protocol.GestureControl)
                    {
                        string str = Receive.GestureControlSetting(data) == 0 ? getString("setting_success") : getString("setting_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.GestureControl, Mac, str);
                        }
                    }
                    else if (data[1] == Protocol.Reset)
                    {
                        bool result = Receive.Reset(data);
                        if (result)
                        {
                            string str = getString("Setting_Reset_Success");
                            if (postEvent != null)
                            {
                                postEvent("settingwindow_toast", Protocol.Reset, Mac, str);
                            }
                        }
                    }
                    else if (data[1] == Protocol.OtherControl)
                    {
                        string str = Receive.OtherControl(data) ? getString("setting_success") : getString("setting_failer");
                        if (postEvent != null)
                        {
                            postEvent("settingwindow_toast", Protocol.DeviceName, Mac, str);
                        }
                    }
                }

                // Every handled frame except heartbeats and play-list packets is passed on to
                // listeners whole. Play lists are reported once by AnalyticFiles after the last
                // packet, with null data.
                if (data[1] != Protocol.Heart && TcpDelegate != null && data[1] != Protocol.PlayList)
                {
                    TcpDelegate(this.Mac, data[1], data);
                }
                if (_bufferList.Count >= 6)
                {
                    AnalyticCommand();
                }
            }

        }
        /// <summary>
        /// Byte 4 of each play-list packet holds the packet count and byte 5 the zero-based packet
        /// index. The payload runs from offset 6 up to the last 2 bytes, so a 20-byte packet
        /// contributes 12 bytes. Packet 0 clears the collected bytes, and the packet whose index +
        /// 1 equals the count triggers parsing.
        /// </summary>
        private void AnalyticFiles(byte[] data)
        {
            if (data == null || data.Length < 8)
            {
                return;
            }
            if (data[5] == 0)
            {
                _fileList.Clear();
            }
            byte[] _temp = new byte[data.Length - 8];
            Array.Copy(data, 6, _temp, 0, data.Length - 8);
            _fileList.AddRange(_temp);
            if (data[5] + 1 == data[4])
            {
                Console.WriteLine(Info.device_name + ":解析文件列表");
                Files = Receive.AnalyticFiles(_fileList.ToArray());
                if (TcpDelegate != null)
                {
                    TcpDelegate(this.Mac, Protocol.PlayList, null);
                }
                // After the file list is parsed, play control is requested with (0, 0).
                Command_Send(Send.PlayControl(0, 0));
            }
        }
        /// <summary>
        /// 启动心跳包线程
        /// </summary>
        private void startHeartPkg()
        {
            // Runs sendHeart on a BackgroundWorker whose completion handler starts a new one while
            // the device stays connected.
            _heart = true;
            Thread_Heart = new BackgroundWorker();
            Thread_Heart.DoWork += new DoWorkEventHandler(sendHeart);
            Thread_Heart.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            Thread_Heart.RunWorkerAsync();
            Console.WriteLine(Times.GetTimeStamp() + "-" + Mac + ":start send heart1");
        }
        /// <summary>
        /// Logs how the heartbeat worker ended and restarts the heartbeat if IsConnect is still
        /// true. A worker that ended because of a timeout has already called Close, so it is not
        /// restarted.
        /// </summary>
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Console.WriteLine("Cancelled:" + Mac);
            }
            else if (e.Error != null)
            {
                Console.WriteLine("Error:" + Mac + "-" + e.Error.Message);
            }
            else
            {
                Console.WriteLine(String.Format("heart result:{0};IsConnect:{1}", Mac, IsConnect));
            }
            if (IsConnect)
            {
                startHeartPkg();
            }
        }
        /// <summary>
        /// Sends a heartbeat every 2 seconds while connected. Every tenth beat, about 20 seconds,
        /// it checks _heart: if nothing arrived since the previous check, it closes the connection;
        /// otherwise it clears the flag and counts again. During a file transfer, beats are skipped
        /// and the counter stays at 0, so a long transfer cannot trigger the timeout.
        /// </summary>
        private void sendHeart(object sender, DoWorkEventArgs e)
        {
            Console.WriteLine(Times.GetTimeStamp() + "-" + Mac + ":start send heart2");
            int timing = 0;
            while (IsConnect)
            {
                if (!_isFileSend)
                {
                    if (timing == 10)
                    {
                        if (!_heart)
                        {
                            Console.WriteLine("heart timeout!");
                            Close();
                            return;
                        }
                        else
                        {
                            timing = 0;
                            _heart = false;
                        }
                    }

                    Console.WriteLine(Times.GetTimeStamp() + "-" + Mac + ":send heart");
                    byte[] heartdata = Send.HeartSend();
                    Command_Send(heartdata);
                    timing++;
                }
                else
                {
                    timing = 0;
                }
                Thread.Sleep(2000);
            }
        }
        /// <summary>
        /// Sends one heartbeat on a background thread, unless the previous heartbeat thread is
        /// still running. Connect must run first, because sendHeartThread is created there.
        /// </summary>
        public void Command_Heart()
        {
            if (sendHeartThread.ThreadState == ThreadState.Running)
            {
                return;
            }
            else
            {
                sendHeartThread = new Thread(() =>
                {
                    Command_Send(Send.HeartSend());
                });
            }
            sendHeartThread.Start();
        }
        /// <summary>
        /// Fire-and-forget send on the command socket with no completion callback. Only exceptions
        /// thrown while starting the send are caught, and they close the connection.
        /// </summary>
        public void Command_SendAnsy(byte[] data)
        {
            try
            {
                _commandClient.BeginSend(data, 0, data.Length, SocketFlags.None, null, null);
            }
            catch (Exception e)
            {
                ErrorLog.log("command Ansysend", e);
                Close();
            }
        }
        /// <summary>
        /// Returns the number of bytes sent, or -1 after logging and calling Close. Callers in the
        /// worker loops treat a non-positive result as a lost connection.
        /// </summary>
        public int Command_Send(byte[] data)
        {
            Console.WriteLine("data:" + BitConverter.ToString(data));
            int result = 0;
            try
            {
                result = _commandClient.Send(data);
                return result;
            }
            catch (Exception e)
            {
                ErrorLog.log("command send", e);
                Close();
            }
            return -1;
        }
        /// <summary>
        /// Same contract as Command_Send but on the data socket. A failure closes the whole device
        /// connection, not only the data channel, and a null _dataClient also ends up in the
        /// catch.
        /// </summary>
        public int Data_Send(byte[] data)
        {
            int result = 0;
            try
            {
                result = _dataClient.Send(data);
                return result;
            }
            catch (Exception e)
            {
                ErrorLog.log("data send", e);
                Close();
            }
            return -1;
        }

        /// <summary>
        /// Marks the device disconnected, closes both sockets, turns an active transfer into
        /// SendCode 3 and notifies listeners with command -1 and null data. It can run several
        /// times, from the heartbeat, receive and send paths, and each call raises the notification
        /// again.
        /// </summary>
        public void Close()
        {
            lock (locker)
            {
                Console.WriteLine(string.Format("Close:{0}-ip:{1}", Mac, IpAddress));
                _isConnect = false;
                socketSafeClose(_commandClient);
                socketSafeClose(_dataClient);
                if (_isFileSend)
                {
                    SendCode = 3;
                    _isFileSend = false;
                }
                if (TcpDelegate != null)
                    TcpDelegate(this.Mac, -1, null);
            }

        }
        /// <summary>
        /// Sends the PC's local time as two-digit year, month, day, weekday, hour, minute and
        /// second. The weekday runs from 1 for Monday to 7, because .NET's Sunday 0 is mapped to 7.
        /// For example, Sunday 2024-03-10 gives year 24 and weekday 7.
        /// </summary>
        public void SyncTime()
        {
            var cyear = DateTime.Now.Year % 2000;
            var month = DateTime.Now.Month;
            var day = DateTime.Now.Day;
            int week = (int)DateTime.Now.DayOfWeek;
            week = week == 0 ? 7 : week;
            int hour = DateTime.Now.Hour;
            int min = DateTime.Now.Minute;
            int second = DateTime.Now.Second;
            byte[] SyncTimeCommand = Send.ClockSet(1, cyear, month, day, week, hour, min, second);
            Command_Send(SyncTimeCommand);
        }

        /// <summary>
        /// Returns transfer progress as a percentage capped at 99. Mode 0 uses bytes for FTLV
        /// streaming, or frames sent over frameCount on content_type 1 devices. Mode 1 is a
        /// weighted estimate that never falls below the last value. Mode 2 adds up the per-part
        /// frame counts in frames and divides by totalFrames.
        /// </summary>
        public double GetProgress(int[] frames, int totalFrames, int mode)
        {
            double progress = 0f;
            if (mode == 0 && Info.content_type != 1)
            {
                progress = (double)sendFTLVLen / (sendFTLVTotalLen < 1 ? 1 : sendFTLVTotalLen);
            }
            else if (mode == 0 && Info.content_type == 1)
            {
                progress = (double)_offset / frameCount;
            }
            else if (mode == 1)
            {
                // While the transfer has timed out or the device reported a result from 1 to 5,
                // the bar holds its last value instead of moving.
                if (SendCode == 3 || (SendResult > 0 && SendResult < 6))
                    progress = lastprogress;
                else
                {
                    if (SendCode == 0)
                        progress = 0;
                    // The weight shrinks as frames[0] grows past thirds of totalFrames /
                    // frames.Length. For example, with totalFrames 300 and 2 parts the limits are
                    // 50, 100 and 150. frames[0] = 40 with _offset 60 gives 60 × 1.7 / 300 = 0.34.
                    // frames.Length must be non-zero.
                    if (frames[0] < totalFrames / (frames.Length * 3))
                    {
                        progress = (_offset * 1.7) / totalFrames;
                    }
                    else if (frames[0] < (totalFrames * 2) / (frames.Length * 3))
                    {
                        progress = (_offset * 1.5) / totalFrames;
                    }
                    else if (frames[0] < totalFrames / frames.Length)
                    {
                        progress = (_offset * 1.2) / totalFrames;
                    }
                    else
                    {
                        progress = (_offset * 1.1) / totalFrames;
                    }

                    progress = lastprogress > progress ? lastprogress : progress;
                }
            }
            else if (mode == 2)
            {
                int offset = 0;
                for (int i = 0; i < frames.Length; i++)
                {
                    offset += frames[i];
                }
                progress = (double)offset / totalFrames;
            }
            // Capped at 0.99, so 100 % is never reported here; completion has to be read from
            // SendCode.
            progress = progress > 0.99 ? 0.99 : progress;
            lastprogress = progress;
            return progress * 100;
        }

        /// <summary>
        /// Starts a transfer of the JPG frames prepared in tmp/&lt;Mac&gt;/. It exports to
        /// exportPath when one is given, hands off to SendBinFile on content_type 1 devices, and
        /// otherwise opens the data channel and repeats the FileSending request until the device
        /// answers. time is milliseconds per frame; 0 throws on the division, and values above 1000
        /// give 0 fps.
        /// </summary>
        public void SendFile(string filename, int time, int frames, string fileid, int type, string exportPath)
        {
            isFTLVFile = false;
            _lastFileCount = Files.Count;
            fileName = filename;
            this.exportPath = exportPath;
            _sendType = type;
            frameCount = frames;
            sendFileFps = 1000 / time;
            _offset = 0;
            _sendCount = 0;
            _isSendCancel = false;
            lastprogress = 0f;
            if (this.exportPath != "")
            {
                ExportVideo();
                return;
            }
            if (Info.content_type == 1)
            {
                SendBinFile(fileName, time, frames, fileid, 4);
                return;
            }
            // The 60-second OutOfTime timer sets SendCode 3 unless an accepting reply stops it
            // first.
            SendFileTimer = new System.Timers.Timer(60000);
            SendFileTimer.AutoReset = false;
            SendFileTimer.Enabled = true;
            SendFileTimer.Elapsed += new ElapsedEventHandler(OutOfTime);
            SendFileTimer.Start();
            isDataConnected = false;
            if (_dataClient != null)
            {
                socketSafeClose(_dataClient);
            }
            _dataClient = null;
            try
            {
                // Data socket with a 1 MiB send buffer. If connecting fails, the whole device
                // connection is closed, and the request loop below then ends because _isConnect is
                // false.
                _dataClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _dataClient.SendBufferSize = 1048576;
                _dataClient.Bind(new IPEndPoint(netcard, 0));

                _dataClient.Connect(IpAddress, _dataPort);
            }
            catch (Exception e)
            {
                ErrorLog.log(Info.device_name + " 建立数据通道失败", e);
                Close();
            }

            byte[] sendFileData = Send.FileSending(filename, 1, fileid, type, 512);
            // Repeats the request every second, after a 200 ms head start, until any non-6
            // FileSend reply sets isDataConnected, the connection drops, or the transfer is
            // cancelled or times out.
            new Thread(() =>
            {
                Thread.Sleep(200);
                while (_isConnect && !isDataConnected && !_isSendCancel && SendFileTimer != null)
                {
                    Command_Send(sendFileData);
                    Thread.Sleep(1000);
                }
            }).Start();

        }
        /// <summary>
        /// Bin-device version of SendFile. It resets the send counters, opens the data channel and
        /// repeats BinSending with the frame time multiplied by 1000 and the frame count until a
        /// BinSend reply arrives. type 4 means JPG frames from the tmp folder and type 5 means
        /// frames taken from the FTLV file.
        /// </summary>
        public void SendBinFile(string filename, int time, int frames, string fileid, int type)
        {
            isFTLVFile = false;
            _lastFileCount = Files.Count;
            fileName = filename;
            _sendType = type;
            frameCount = frames;
            sendFileFps = 1000 / time;
            _offset = 0;
            _sendCount = 0;
            _isSendCancel = false;
            lastprogress = 0f;

            SendFileTimer = new System.Timers.Timer(60000);
            SendFileTimer.AutoReset = false;
            SendFileTimer.Enabled = true;
            SendFileTimer.Elapsed += new ElapsedEventHandler(OutOfTime);
            SendFileTimer.Start();
            isDataConnected = false;
            if (_dataClient != null)
            {
                socketSafeClose(_dataClient);
            }
            _dataClient = null;
            try
            {
                _dataClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _dataClient.SendBufferSize = 1048576;
                _dataClient.Bind(new IPEndPoint(netcard, 0));

                _dataClient.Connect(IpAddress, _dataPort);

            }
            catch (Exception e)
            {
                ErrorLog.log(Info.device_name + " 建立数据通道失败", e);
                Close();
            }

            byte[] sendFileData = Send.BinSending(filename, time * 1000, frames, false);
            new Thread(() =>
            {
                Thread.Sleep(200);
                while (_isConnect && !isDataConnected && !_isSendCancel && SendFileTimer != null)
                {
                    Command_Send(sendFileData);
                    Thread.Sleep(1000);
                }
            }).Start();

        }
        /// <summary>
        /// Starts the bin streaming worker. _sendType 5 reads frames from the FTLV file and other
        /// types read tmp JPGs; content_type 3 converts with JpgBinTool and the others with
        /// BinTool. All four variants need binConfigure to be set.
        /// </summary>
        private void SendBin()
        {
            SendCode = 1;
            SendResult = 0;
            SendVideoWorker = new BackgroundWorker();
            if (_sendType == 5)
            {
                if (Info.content_type == 3)
                {
                    SendVideoWorker.DoWork += new DoWorkEventHandler(SendFTLVBinWork1);
                }
                else
                {
                    SendVideoWorker.DoWork += new DoWorkEventHandler(SendFTLVBinWork);
                }
            }
            else
            {
                if (Info.content_type == 3)
                {
                    SendVideoWorker.DoWork += new DoWorkEventHandler(SendBinWork1);
                }
                else
                {
                    SendVideoWorker.DoWork += new DoWorkEventHandler(SendBinWork);
                }
            }
            SendVideoWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendVideoCompleted);
            SendVideoWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Converts each tmp frame to the device's bin format with BinTool and streams it, then
        /// sends the extracted audio. Frames are 1-based files named &lt;n&gt;.jpg; a missing or
        /// locked file is polled again after 1 ms, so the loop waits for the producer. A frame that
        /// fails to decode is logged and retried, and a failed send ends the loop.
        /// </summary>
        public void SendBinWork(object sender, DoWorkEventArgs e)
        {
            Console.WriteLine("send Bin");
            BinTool binTool = new BinTool();
            binTool.setConfigure(binConfigure);
            binTool.takeMold(DrawTool.imageWidth, DrawTool.imageWidth);
            while (_offset < frameCount && !_isSendCancel && _isConnect && SendCode == 1)
            {
                string path = String.Format(@"{0}/tmp/{1}/{2}.jpg", Application.StartupPath, Mac, _offset + 1);
                if (File.Exists(path) && !IsFileInUse(path))
                {
                    try
                    {
                        Bitmap imgBitmap = new Bitmap(path);
                        byte[] data = binTool.toBin(imgBitmap);
                        imgBitmap.Dispose();

                        int len = Data_Send(data);
                        if (len > 0)
                        {
                            _sendCount += len;
                            _offset ++;
                        }
                        else
                        {
                             break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.log("send video", ex);

                    }

                }
                Thread.Sleep(1);
            }
            // An incomplete run, because of cancel, disconnect, a state change or a failed send,
            // drops the data socket and skips the audio.
            if (_isSendCancel || _offset < frameCount)
            {
                _heart = true;
                _isFileSend = false;
                if (_dataClient != null)
                {
                    socketSafeClose(_dataClient);
                }
                _dataClient = null;
                return;
            }
            // Audio follows the frames only when voice is enabled and there is more than one
            // frame. The wait for App.isExtractAudioFinish has no timeout.
            if (Info.voice_disable == 0 && frameCount > 1)
            {
                while (!App.isExtractAudioFinish)
                {
                    Thread.Sleep(100);
                }
                string path_1 = Application.StartupPath + "/tmp/audio.wav";
                if (File.Exists(path_1))
                {
                    FileInfo fileInfo = new FileInfo(path_1);
                    // The first 44 bytes of the WAV file, the canonical header, are skipped.
                    // frameAudioLen is 44100 bytes per second of video: 250 frames at 25 fps give
                    // 441000 bytes. The buffer always has that size, so a shorter WAV leaves zeros
                    // at the end.
                    int audioDataLen = (int)fileInfo.Length - 44;
                    int frameAudioLen = 44100 * frameCount / sendFileFps;
                    byte[] temp = new byte[frameAudioLen];
                    FileStream fs = new FileStream(path_1, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fs.Seek(44, SeekOrigin.Begin);
                    fs.Read(temp, 0, Math.Min(audioDataLen, frameAudioLen));
                    fs.Close();
                    int chunkLength = 1048576;
                    int sentLength = 0;
                    // Sends the audio in chunks of at most 1 MiB with 100 ms pauses. For example,
                    // 2,500,000 bytes go out as 1048576, 1048576 and 402848. These sends use the
                    // socket directly, so a failure throws out of the worker and appears as
                    // e.Error in SendVideoCompleted.
                    while (sentLength < temp.Length)
                    {

                        chunkLength = (sentLength + chunkLength <= temp.Length) ? chunkLength : temp.Length - sentLength;
                        _dataClient.Send(temp, sentLength, chunkLength, SocketFlags.None);
                        sentLength += chunkLength;

                        Thread.Sleep(100);
                    }

                }
                else
                {
                    Command_Send(Send.NoticeAudio());
                }

            }
            Thread.Sleep(1000);
            _isFileSend = false;
        }

        /// <summary>
        /// Same flow as SendBinWork, but each frame is converted by a JpgBinTool built from the
        /// device type, the transcoding parameters and binConfigure.color.
        /// </summary>
        public void SendBinWork1(object sender, DoWorkEventArgs e)
        {
            Console.WriteLine("send Bin");
            JpgBinTool jpgBinTool = new JpgBinTool(deviceType, transcoding.ledNum, transcoding.rows, transcoding.direction, binConfigure.color,
                    transcoding.adjustData, transcoding.ratioData,
                    transcoding.deliveryTimes, transcoding.lightBarNum, transcoding.quality);
            while (_offset < frameCount && !_isSendCancel && _isConnect && SendCode == 1)
            {
                string path = String.Format(@"{0}/tmp/{1}/{2}.jpg", Application.StartupPath, Mac, _offset + 1);
                if (File.Exists(path) && !IsFileInUse(path))
                {
                    try
                    {
                        Bitmap imgBitmap = new Bitmap(path);
                        byte[] data = jpgBinTool.toBin(imgBitmap);
                        imgBitmap.Dispose();

                        int len = Data_Send(data);
                        if (len > 0)
                        {
                            _sendCount += len;
                            _offset ++;
                        }
                        else
                        {
                             break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.log("send video", ex);

                    }

                }
                Thread.Sleep(1);
            }
            if (_isSendCancel || _offset < frameCount)
            {
                _heart = true;
                _isFileSend = false;
                if (_dataClient != null)
                {
                    socketSafeClose(_dataClient);
                }
                _dataClient = null;
                return;
            }
            if (Info.voice_disable == 0 && frameCount > 1)
            {
                while (!App.isExtractAudioFinish)
                {
                    Thread.Sleep(100);
                }
                string path_1 = Application.StartupPath + "/tmp/audio.wav";
                if (File.Exists(path_1))
                {
                    FileInfo fileInfo = new FileInfo(path_1);
                    int audioDataLen = (int)fileInfo.Length - 44;
                    int frameAudioLen = 44100 * frameCount / sendFileFps;
                    byte[] temp = new byte[frameAudioLen];
                    FileStream fs = new FileStream(path_1, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fs.Seek(44, SeekOrigin.Begin);
                    fs.Read(temp, 0, Math.Min(audioDataLen, frameAudioLen));
                    fs.Close();
                    int chunkLength = 1048576;
                    int sentLength = 0;
                    while (sentLength < temp.Length)
                    {

                        chunkLength = (sentLength + chunkLength <= temp.Length) ? chunkLength : temp.Length - sentLength;
                        _dataClient.Send(temp, sentLength, chunkLength, SocketFlags.None);
                        sentLength += chunkLength;

                        Thread.Sleep(100);
                    }

                }
                else
                {
                    Command_Send(Send.NoticeAudio());
                }

            }
            Thread.Sleep(1000);
            _isFileSend = false;
        }
        /// <summary>
        /// Streams the frames of a prepared FTLV file to a bin device through BinTool. The 512-byte
        /// header holds little-endian int32 values at 16 (video_len), 20 (audio_len), 24
        /// (idx2_len), 36 (frame_time) and 40 (frame count). The index starts at video_len +
        /// audio_len + 512 + 8: for example, 100000 and 20000 put it at 120520.
        /// </summary>
        public void SendFTLVBinWork(object sender, DoWorkEventArgs e)
        {
            string filePath2 = ftlvPath;
            byte[] header = new byte[512];
            FileStream fileStream = new FileStream(filePath2, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            fileStream.Seek(0, SeekOrigin.Begin);
            fileStream.Read(header, 0, 512);
            int video_len = BitConverter.ToInt32(header, 16);
            int audio_len = BitConverter.ToInt32(header, 20);
            int idx2_len = BitConverter.ToInt32(header, 24);
            int frame_time = BitConverter.ToInt32(header, 36);
            frameCount = BitConverter.ToInt32(header, 40);
            IdxItem[] idxItems;
            int audio_start = video_len + audio_len + 512 + 8;
            idx2_len -= 8;
            byte[] idx2 = new byte[idx2_len];
            fileStream.Seek(audio_start, SeekOrigin.Begin);
            fileStream.Read(idx2, 0, idx2_len);
            // Each 8-byte index entry is an int32 offset followed by an int32 length. Frames come
            // first, and the last entry is read later as the audio item.
            idxItems = new IdxItem[idx2_len / 8];
            for (int i = 0; i < idxItems.Length; i++)
            {
                IdxItem item = new IdxItem();
                item.offset = BitConverter.ToInt32(idx2, i * 8);
                item.length = BitConverter.ToInt32(idx2, i * 8 + 4);
                idxItems[i] = item;
            }
            byte[] idata;
            idata = new byte[idxItems[0].length];
            fileStream.Seek(idxItems[0].offset, SeekOrigin.Begin);
            fileStream.Read(idata, 0, idata.Length);
            // The first frame is decoded only to size the BinTool mold to the real frame
            // dimensions.
            Bitmap map1 = new Bitmap(new MemoryStream(idata));
            int dper_width = map1.Width;
            int dper_height = map1.Height;
            map1.Dispose();
            BinTool binTool = new BinTool();
            binTool.setConfigure(binConfigure);
            binTool.takeMold(dper_width, dper_height);
            // Runs exactly once; the do-while(false) block lets the cancel path return from the
            // middle.
            do
            {
                _offset = 0;
                double deviceFrameTime = 1000f / Info.max_fps;
                int frameTime = frame_time / 1000;
                int framesToSend = frameCount;
                double threshold = 1f;
                // Resamples when the device's frame interval, 1000 / max_fps, is longer than
                // frame_time / 1000. For example, frame_time 40000 gives 40, max_fps 10 gives 100,
                // and 250 frames give blocks 25, count 10, framesToSend 100 and threshold 2.5.
                // Source frames 0, 2, 5, 7 and so on are then sent.
                if (deviceFrameTime > frameTime)
                {
                    int blocks = 1000 / frameTime;
                    int count = frameCount / blocks;
                    framesToSend = Info.max_fps * count;
                    threshold = (double)frameCount / framesToSend;
                }
                int k = 0;
                while (k < framesToSend && !_isSendCancel && _isConnect && SendCode == 1)
                {
                    try
                    {
                        idata = new byte[idxItems[_offset].length];
                        fileStream.Seek(idxItems[_offset].offset, SeekOrigin.Begin);
                        fileStream.Read(idata, 0, idata.Length);
                        Bitmap imgBitmap = new Bitmap(new MemoryStream(idata));

                        byte[] data = binTool.toBin(imgBitmap);
                        imgBitmap.Dispose();
                        int len = Data_Send(data);
                        if (len > 0)
                        {
                            _sendCount += len;
                            k++;
                            // Maps the k-th sent frame back to a source frame and clamps it to the
                            // last one, so rounding can never index past the file's frames.
                            _offset = (int)(k * threshold);
                            if (_offset >= frameCount)
                            {
                                _offset = frameCount - 1;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.log("send video", ex);

                    }
                    Thread.Sleep(1);
                }
                if (_isSendCancel || k < framesToSend)
                {
                    _heart = true;
                    _isFileSend = false;
                    if (_dataClient != null)
                    {
                        socketSafeClose(_dataClient);
                    }
                    _dataClient = null;
                    fileStream.Close();
                    return;
                }
                if (Info.voice_disable == 0 && frameCount > 1)
                {
                    if (audio_len > 0)
                    {
                        // The audio size uses whole seconds of the frames sent at the device's rate,
                        // because framesToSend / sendFileFps is integer division: 260 frames at 25
                        // fps give 10 × 44100 = 441000 bytes. The read also stops at audio_len.
                        int afFrameLen = 44100 * (framesToSend / sendFileFps);
                        byte[] afByte = new byte[afFrameLen];
                        fileStream.Seek(idxItems[idxItems.Length - 1].offset, SeekOrigin.Begin);
                        fileStream.Read(afByte, 0, Math.Min(audio_len, afFrameLen));
                        int chunkLength = 1048576;
                        int sentLength = 0;
                        while (sentLength < afByte.Length)
                        {

                            chunkLength = (sentLength + chunkLength <= afByte.Length) ? chunkLength : afByte.Length - sentLength;
                            _dataClient.Send(afByte, sentLength, chunkLength, SocketFlags.None);
                            sentLength += chunkLength;

                            Thread.Sleep(100);

                        }
                    }
                    else
                    {
                        Command_Send(Send.NoticeAudio());
                    }
                }
                fileStream.Close();
                Thread.Sleep(1000);
            } while (false);


            _isFileSend = false;
        }
        /// <summary>
        /// Same flow as SendFTLVBinWork, but converts frames with a JpgBinTool built from the
        /// transcoding parameters; the first frame is decoded before the loop.
        /// </summary>
        public void SendFTLVBinWork1(object sender, DoWorkEventArgs e)
        {
            string filePath2 = ftlvPath;
            byte[] header = new byte[512];
            FileStream fileStream = new FileStream(filePath2, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            fileStream.Seek(0, SeekOrigin.Begin);
            fileStream.Read(header, 0, 512);
            int video_len = BitConverter.ToInt32(header, 16);
            int audio_len = BitConverter.ToInt32(header, 20);
            int idx2_len = BitConverter.ToInt32(header, 24);
            int frame_time = BitConverter.ToInt32(header, 36);
            frameCount = BitConverter.ToInt32(header, 40);
            IdxItem[] idxItems;
            int audio_start = video_len + audio_len + 512 + 8;
            idx2_len -= 8;
            byte[] idx2 = new byte[idx2_len];
            fileStream.Seek(audio_start, SeekOrigin.Begin);
            fileStream.Read(idx2, 0, idx2_len);
            idxItems = new IdxItem[idx2_len / 8];
            for (int i = 0; i < idxItems.Length; i++)
            {
                IdxItem item = new IdxItem();
                item.offset = BitConverter.ToInt32(idx2, i * 8);
                item.length = BitConverter.ToInt32(idx2, i * 8 + 4);
                idxItems[i] = item;
            }
            byte[] idata;
            idata = new byte[idxItems[0].length];
            fileStream.Seek(idxItems[0].offset, SeekOrigin.Begin);
            fileStream.Read(idata, 0, idata.Length);
            Bitmap map1 = new Bitmap(new MemoryStream(idata));
            map1.Dispose();
            JpgBinTool jpgBinTool = new JpgBinTool(deviceType, transcoding.ledNum, transcoding.rows, transcoding.direction, binConfigure.color,
                    transcoding.adjustData, transcoding.ratioData,
                    transcoding.deliveryTimes, transcoding.lightBarNum, transcoding.quality);
            do
            {
                _offset = 0;
                double deviceFrameTime = 1000f / Info.max_fps;
                int frameTime = frame_time / 1000;
                int framesToSend = frameCount;
                double threshold = 1f;
                if (deviceFrameTime > frameTime)
                {
                    int blocks = 1000 / frameTime;
                    int count = frameCount / blocks;
                    framesToSend = Info.max_fps * count;
                    threshold = (double)frameCount / framesToSend;
                }
                int k = 0;
                while (k < framesToSend && !_isSendCancel && _isConnect && SendCode == 1)
                {
                    try
                    {
                        idata = new byte[idxItems[_offset].length];
                        fileStream.Seek(idxItems[_offset].offset, SeekOrigin.Begin);
                        fileStream.Read(idata, 0, idata.Length);
                        Bitmap imgBitmap = new Bitmap(new MemoryStream(idata));

                        byte[] data = jpgBinTool.toBin(imgBitmap);
                        imgBitmap.Dispose();
                        int len = Data_Send(data);
                        if (len > 0)
                        {
                            _sendCount += len;
                            k++;
                            _offset = (int)(k * threshold);
                            if (_offset >= frameCount)
                            {
                                _offset = frameCount - 1;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.log("send video", ex);

                    }

                    Thread.Sleep(1);
                }
                if (_isSendCancel || k < framesToSend)
                {
                    _heart = true;
                    _isFileSend = false;
                    if (_dataClient != null)
                    {
                        socketSafeClose(_dataClient);
                    }                   
                    _dataClient = null;
                    fileStream.Close();
                    return;
                }
                if (Info.voice_disable == 0 && frameCount > 1)
                {
                    if (audio_len > 0)
                    {
                        int afFrameLen = 44100 * (framesToSend / sendFileFps);
                        byte[] afByte = new byte[afFrameLen];
                        fileStream.Seek(idxItems[idxItems.Length - 1].offset, SeekOrigin.Begin);
                        fileStream.Read(afByte, 0, Math.Min(audio_len, afFrameLen));
                        int chunkLength = 1048576;
                        int sentLength = 0;
                        while (sentLength < afByte.Length)
                        {

                            chunkLength = (sentLength + chunkLength <= afByte.Length) ? chunkLength : afByte.Length - sentLength;
                            _dataClient.Send(afByte, sentLength, chunkLength, SocketFlags.None);
                            sentLength += chunkLength;

                            Thread.Sleep(100);

                        }
                    }
                    else
                    {
                        Command_Send(Send.NoticeAudio());
                    }
                }
                fileStream.Close();
                Thread.Sleep(1000);
            } while (false);


            _isFileSend = false;
        }
        /// <summary>
        /// Sends the last FTLV file again under a fresh id. The frame time is rebuilt from the fps,
        /// so 1000 / 25 gives back 40, but an original time of 33 gives 30 fps, which comes back as
        /// 33.
        /// </summary>
        public void ResendFTLVFile()
        {
            string fileId = Times.GetHexId();
            SendFTLVFile(ftlvPath, sendFTLVTotalLen, ftlvName, 1000 / sendFileFps, frameCount, fileId, ftlvType);
        }
        /// <summary>
        /// Starts sending a prepared FTLV file. Bin devices are routed to SendBinFile with type 5:
        /// a single-frame file goes as is, and otherwise the frame count and frame time are first
        /// reduced to the device's max_fps. Other devices get the same data-channel request loop as
        /// SendFile, and the accept reply then runs SendFTLVWork.
        /// </summary>
        public void SendFTLVFile(string filePath, int fileLength, string name, int time, int frames, string id, int type)
        {
            isFTLVFile = true;
            ftlvPath = filePath;
            ftlvName = name;
            sendFileFps = 1000 / time;
            frameCount = frames;
            ftlvType = type;
            sendFTLVTotalLen = fileLength;
            sendFTLVLen = 0;
            SendCode = 1;
            _isSendCancel = false;
            lastprogress = 0f;
            if (Info.content_type == 1)
            {
                if (frames == 1)
                {
                    SendBinFile(name, time, frames, id, 5);
                    return;
                }
                double deviceFrameTime = 1000f / Info.max_fps;
                int time2 = time;
                int frames2 = frames;
                // For example, time 40 with max_fps 10 gives 100 > 40, so blocks = 25. For 250
                // frames, count = 10, so the device is told 100 frames at 100 each. This matches
                // the resampling SendFTLVBinWork applies later.
                if (deviceFrameTime > time)
                {
                    int blocks = 1000 / time;
                    int count = frameCount / blocks;
                    time2 = (int)deviceFrameTime;
                    frames2 = Info.max_fps * count;
                }
                SendBinFile(name, time2, frames2, id, 5);
                return;
            }
            SendFileTimer = new System.Timers.Timer(60000);
            SendFileTimer.AutoReset = false;
            SendFileTimer.Enabled = true;
            SendFileTimer.Elapsed += new ElapsedEventHandler(OutOfTime);
            SendFileTimer.Start();
            isDataConnected = false;
            if (_dataClient != null)
            {
                socketSafeClose(_dataClient);
            }
            _dataClient = null;
            try
            {
                _dataClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _dataClient.SendBufferSize = 1048576;
                _dataClient.Bind(new IPEndPoint(netcard, 0));

                _dataClient.Connect(IpAddress, _dataPort);
            }
            catch (Exception e)
            {
                ErrorLog.log(Info.device_name + " 建立数据通道失败", e);
                Close();
            }

            byte[] sendFileData = Send.FileSending(name, 1, id, type, 512);
            new Thread(() =>
            {
                Thread.Sleep(200);
                while (_isConnect && !isDataConnected && !_isSendCancel && SendFileTimer != null)
                {
                    Command_Send(sendFileData);
                    Thread.Sleep(1000);
                }
            }).Start();
        }
        /// <summary>
        /// Runs once, 60 seconds after a transfer request, unless an accepting reply stopped the
        /// timer first, and marks the transfer as timed out.
        /// </summary>
        private void OutOfTime(object sender, ElapsedEventArgs e)
        {
            if (sender != SendFileTimer)
            {
                return;
            }
            Console.WriteLine(Info.device_name + ":out of time");
            SendCode = 3;
            SendFileTimer = null;
        }
        /// <summary>
        /// Starts SendFTLVWork on a worker whose completion goes through SendVideoCompleted.
        /// </summary>
        private void SendFTVL()
        {
            SendCode = 1;
            SendResult = 0;
            SendVideoWorker = new BackgroundWorker();
            SendVideoWorker.DoWork += new DoWorkEventHandler(SendFTLVWork);
            SendVideoWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendVideoCompleted);
            SendVideoWorker.RunWorkerAsync();
        }
        /// <summary>
        /// 发送FTLV文件
        /// </summary>
        public void SendFTLVWork(object sender, DoWorkEventArgs e)
        {
            // Streams the FTLV file from byte 512 onward in 1024-byte chunks, then sends the first
            // 48 header bytes through the command channel. A missing file sends nothing, and
            // SendVideoCompleted then moves SendCode 1 to 4. A failed Data_Send closes the
            // connection, which clears _isConnect and ends the loop.
            string filePath = ftlvPath;
            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                int total = (int)fileInfo.Length;
                FileStream fileStream = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                fileStream.Seek(0, SeekOrigin.Begin);
                byte[] header = new byte[48];
                fileStream.Read(header, 0, 48);
                fileStream.Seek(512, SeekOrigin.Begin);
                sendFTLVLen = 512;
                int addition = 1024;
                while (sendFTLVLen < total && !_isSendCancel && _isConnect && SendCode == 1)
                {
                    byte[] temp = new byte[addition];
                    int slen = fileStream.Read(temp, 0, addition);
                    if (slen == addition)
                    {
                        Data_Send(temp);
                    }
                    else if (slen < addition)
                    {
                        byte[] t2 = new byte[slen];
                        Array.Copy(temp, t2, slen);
                        Data_Send(t2);
                    }
                    sendFTLVLen += slen;
                }
                fileStream.Close();
                // Only a cancel tears down the data socket here; a disconnect has already been
                // handled by Close.
                if (_isSendCancel)
                {
                    _heart = true;
                    _isFileSend = false;
                    if (_dataClient != null)
                    {
                        socketSafeClose(_dataClient);
                    } 
                    _dataClient = null;
                    return;
                }
                Thread.Sleep(1000);
                Command_Send(Send.GetFileHeader(header));
                _isFileSend = false;
            }

        }
        /// <summary>
        /// 发送图片
        /// </summary>
        public void SendImage()
        {
            SendCode = 1;
            SendResult = 0;
            FTLV fTLV = new FTLV(frameCount, 10000000, true);
            fTLV.fileType = Info.content_type;
            string path = String.Format(@"{0}/tmp/{1}/{2}.jpg", Application.StartupPath, Mac, _offset + 1);
            if (File.Exists(path) && !IsFileInUse(path))
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(path);
                    int len = (int)fileInfo.Length;
                    // Rounds the byte count up to a multiple of 4, keeping the extra bytes zero:
                    // 10 becomes 12, and 12 stays 12 because 16 - 12 equals 4. appendFrame records
                    // the real length and the padding separately.
                    int fillLen = (len / 4 + 1) * 4 - len != 4 ? (len / 4 + 1) * 4 : len;
                    byte[] buffer = new byte[fillLen];
                    FileStream fileStream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.Read(buffer, 0, len);
                    fileStream.Close();
                    fTLV.appendFrame(AVFlag.Video, 10000000, len, fillLen - len);
                    int l = Data_Send(buffer);
                    if (l > 0)
                    {
                        _sendCount += l;
                        _offset++;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.log("send image", ex);

                }
            }
            byte[] idxData = fTLV.getIdxsData();
            Data_Send(idxData);
            Thread.Sleep(1000);
            byte[] header = BuildFileHeaderWithBrightness(fTLV);
            Command_Send(Send.GetFileHeader(header));
            _isFileSend = false;
        }

        /// <summary>
        /// Frames sent or written so far in the current transfer, read by GetProgress.
        /// </summary>
        private int _offset = 0;
        public int Offset
        {
            get { return _offset; }
        }
        /// <summary>
        /// Bytes sent or written so far in the current transfer.
        /// </summary>
        private int _sendCount = 0;
        public int SendCount
        {
            get { return _sendCount; }
        }

        /// <summary>
        /// 发送视频
        /// </summary>

        public void SendVideo()
        {
            SendCode = 1;
            SendResult = 0;
            SendVideoWorker = new BackgroundWorker();
            SendVideoWorker.DoWork += new DoWorkEventHandler(SendVideoWork);
            SendVideoWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendVideoCompleted);
            SendVideoWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Exports the tmp frames to an FTLV file on disk instead of sending them. The completion
        /// handler only logs, and the worker itself sets SendCode 2.
        /// </summary>
        public void ExportVideo()
        {
            SendCode = 1;
            SendResult = 0;
            SendVideoWorker = new BackgroundWorker();
            SendVideoWorker.DoWork += new DoWorkEventHandler(ConvertToFTLVWork);
            SendVideoWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Cancelled)
                {
                    Console.WriteLine("Cancelled:取消导出");
                }
                else if (e.Error != null)
                {
                    Console.WriteLine("导出错误:" + e.Error.Message);
                }
                else
                {
                    Console.WriteLine("result: 导出结束");
                }
            };
            SendVideoWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Builds &lt;device_name&gt;_&lt;fileName&gt;.ftlv in exportPath. For the "DMZSingle" Mac
        /// the device name is left out. A 512-byte zero header is reserved and the padded frames
        /// and audio are appended, then the index. Finally the real header is written back over the
        /// reserved bytes. The frame loop has no cancel check, so it waits until every frame file
        /// exists.
        /// </summary>
        public void ConvertToFTLVWork(object sender, DoWorkEventArgs e)
        {
            Directory.CreateDirectory(exportPath);
            string filename = Info.device_name + "_" + fileName + ".ftlv";
            if (Mac == "DMZSingle")
            {
                filename = fileName + ".ftlv";
            }
            string filePath = System.IO.Path.Combine(exportPath, filename);
            FTLV fTLV;
            if (_sendType == 0)
            {
                fTLV = new FTLV(deviceType, frameCount);
            }
            else
            {
                fTLV = new FTLV(deviceType, frameCount, sendFileFps);
            }
            fTLV.fileType = Info.content_type;
            int offset2 = 0;
            FileStream fileStream = new FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            byte[] header = new byte[512];
            fileStream.Seek(offset2, SeekOrigin.Begin);
            fileStream.Write(header, 0, header.Length);
            offset2 += header.Length;
            // A still image (_sendType 0) uses 10000000 as its frame time, and video uses the
            // FTLV's computed frame time.
            int frameRate = _sendType == 0 ? 10000000 : fTLV.getFrametime();
            while (_offset < frameCount)
            {
                string path = String.Format(@"{0}/tmp/{1}/{2}.jpg", Application.StartupPath, Mac, _offset + 1);
                if (File.Exists(path) && !IsFileInUse(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    int len = (int)fileInfo.Length;
                    int fillLen = (len / 4 + 1) * 4 - len != 4 ? (len / 4 + 1) * 4 : len;
                    byte[] buffer = new byte[fillLen];
                    FileStream fileStream1 = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fileStream1.Seek(0, SeekOrigin.Begin);
                    fileStream1.Read(buffer, 0, len);
                    fileStream1.Close();
                    byte[] idx = fTLV.appendFrame(AVFlag.Video, frameRate, len, fillLen - len);
                    fileStream.Write(buffer, 0, buffer.Length);
                    offset2 = offset2 + buffer.Length + idx.Length;
                    _sendCount = offset2;
                    _offset++;
                }
                Thread.Sleep(0);
            }
            string eAudio = Application.StartupPath + "/tmp/audio.wav";
            // Unlike the device paths, the export includes audio whenever there is more than one
            // frame, whatever voice_disable says.
            if (frameCount > 1)
            {
                while (!App.isExtractAudioFinish)
                {
                    Thread.Sleep(100);
                }
                if (File.Exists(eAudio))
                {
                    FileInfo fileInfo = new FileInfo(eAudio);
                    int len = (int)fileInfo.Length - 44;
                    int fillLen = (len / 4 + 1) * 4 - len != 4 ? (len / 4 + 1) * 4 : len;
                    byte[] buffer = new byte[fillLen];
                    FileStream fileStream1 = new FileStream(eAudio, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fileStream1.Seek(44, SeekOrigin.Begin);
                    fileStream1.Read(buffer, 0, len);
                    fileStream1.Close();
                    // The audio frame time is frameCount × 1,000,000 / fps: 250 frames at 25 fps
                    // give 10,000,000. The product is int arithmetic, so it is exact only up to
                    // 2147 frames.
                    byte[] idx = fTLV.appendFrame(AVFlag.Audio, frameCount * 1000 * 1000 / sendFileFps, len, fillLen - len);
                    fileStream.Write(buffer, 0, buffer.Length);
                    _sendCount += idx.Length + buffer.Length;
                }
            }

            byte[] idxData = fTLV.getIdxsData();
            fileStream.Write(idxData, 0, idxData.Length);
            byte[] header2 = BuildFileHeaderWithBrightness(fTLV);
            fileStream.Seek(0, SeekOrigin.Begin);
            fileStream.Write(header2, 0, header2.Length);
            fileStream.Close();
            _sendCount += header2.Length;
            _isFileSend = false;
            SendCode = 2;
        }

        /// <summary>
        /// Reports whether the file cannot be opened with exclusive read access. Any failure,
        /// including a missing file, counts as in use, so callers check File.Exists first.
        /// </summary>
        public bool IsFileInUse(string fileName)
        {
            bool inUse = true;

            FileStream fs = null;
            try
            {

                fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.None);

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
            return inUse;
        }

        /// <summary>
        /// Streams the padded tmp JPG frames over the data socket while building the FTLV index,
        /// then sends the audio and the index. After a 1-second pause the header goes through the
        /// command channel. This ordering means the device receives the header only after all the
        /// data. Unlike the bin workers, it always waits for audio extraction, whatever
        /// voice_disable and the frame count are.
        /// </summary>
        public void SendVideoWork(object sender, DoWorkEventArgs e)
        {
            FTLV fTLV = new FTLV(deviceType, frameCount, sendFileFps);
            fTLV.fileType = Info.content_type;
            while (_offset < frameCount && !_isSendCancel && _isConnect && SendCode == 1)
            {
                string path = String.Format(@"{0}/tmp/{1}/{2}.jpg", Application.StartupPath, Mac, _offset + 1);
                if (File.Exists(path) && !IsFileInUse(path))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(path);
                        int len = (int)fileInfo.Length;
                        int fillLen = (len / 4 + 1) * 4 - len != 4 ? (len / 4 + 1) * 4 : len;
                        byte[] buffer = new byte[fillLen];
                        FileStream fileStream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                        fileStream.Seek(0, SeekOrigin.Begin);
                        fileStream.Read(buffer, 0, len);
                        fileStream.Close();
                        fTLV.appendFrame(AVFlag.Video, fTLV.getFrametime(), len, fillLen - len);
                        int l = Data_Send(buffer);
                        if (l > 0)
                        {
                            _sendCount += l;
                            _offset++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.log("send video", ex);

                    }
                }
                Thread.Sleep(1);
            }
            if (_isSendCancel || _offset < frameCount)
            {
                _heart = true;
                _isFileSend = false;
                if (_dataClient != null)
                {
                    socketSafeClose(_dataClient);
                } 
                _dataClient = null;
                return;
            }
            while (!App.isExtractAudioFinish)
            {
                Thread.Sleep(100);
            }
            string path1 = Application.StartupPath + "/tmp/audio.wav";
            if (File.Exists(path1))
            {
                FileInfo fileInfo = new FileInfo(path1);
                int len = (int)fileInfo.Length - 44;
                int fillLen = (len / 4 + 1) * 4 - len != 4 ? (len / 4 + 1) * 4 : len;
                byte[] buffer = new byte[fillLen];
                FileStream fileStream = new FileStream(path1, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                fileStream.Seek(44, SeekOrigin.Begin);
                fileStream.Read(buffer, 0, len);
                fileStream.Close();
                fTLV.appendFrame(AVFlag.Audio, frameCount * 1000 * 1000 / sendFileFps, len, fillLen - len);
                int chunkLength = 1048576;
                int sentLength = 0;
                while (sentLength < buffer.Length)
                {

                    chunkLength = (sentLength + chunkLength <= buffer.Length) ? chunkLength : buffer.Length - sentLength;
                    // Audio goes out in chunks of at most 1 MiB with 100 ms pauses, straight
                    // through the socket, so a failure throws out of the worker.
                    _dataClient.Send(buffer, sentLength, chunkLength, SocketFlags.None);
                    sentLength += chunkLength;

                    Thread.Sleep(100);

                }

            }
            byte[] idxData = fTLV.getIdxsData();

            Data_Send(idxData);
            Thread.Sleep(1000);

            byte[] header = BuildFileHeaderWithBrightness(fTLV);
            Console.WriteLine("xyz header " + Info.device_name + ":" + BitConverter.ToString(header));
            Command_Send(Send.GetFileHeader(header));
            _isFileSend = false;
        }
        //在发送前获取配置并调节亮度
        private byte[] BuildFileHeaderWithBrightness(FTLV ftlv)
        {
            int max, max1;
            DrawTool.GetMaxBrightness(Mac, out max, out max1);
            ftlv.setMaxBrightness(max);
            ftlv.setMaxBrightness1(max1);
            Console.WriteLine(string.Format("xyz brightness max Mac:{0} brightness:{1} brightness1:{2}", Mac, max, max1));
            return ftlv.getHeaderData();
        }
        private bool _isSendCancel = false;
        public bool IsSendCancel { get { return _isSendCancel; } }
        /// <summary>
        /// Runs after each streaming worker. If the worker left SendCode at 1, it becomes 4 and an
        /// 80-second SendOutOfTime timer starts; the device's 255 reply stops that timer and sets
        /// 2. Clearing _isFileSend and setting _heart restarts the heartbeat count without an
        /// immediate timeout.
        /// </summary>
        public void SendVideoCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Console.WriteLine("Cancelled:取消发送");
            }
            else if (e.Error != null)
            {
                Console.WriteLine("Error:" + e.Error.Message);
            }
            else
            {
                Console.WriteLine("result: 发送结束");
            }
            if (SendCode == 1)
            {
                SendCode = 4;
                SendFileTimer = new System.Timers.Timer(80000);
                SendFileTimer.AutoReset = false;
                SendFileTimer.Enabled = true;
                SendFileTimer.Elapsed += new ElapsedEventHandler(SendOutOfTime);
                SendFileTimer.Start();
            }
            _heart = true;
            _isFileSend = false;

        }
        /// <summary>
        /// Drops the data socket 80 seconds after streaming ended. It only turns state 4 into 3, so
        /// a transfer the device has already confirmed keeps state 2.
        /// </summary>
        private void SendOutOfTime(object sender, ElapsedEventArgs e)
        {
            if (sender != SendFileTimer)
            {
                return;
            }
            Console.WriteLine(string.Format("{0} send finish:out of time:{1}", Info.device_name, SendCode));
            if (_dataClient != null)
            {
                socketSafeClose(_dataClient);
            } 
            _dataClient = null;
            if (SendCode == 4)
            {
                SendCode = 3;
            }
            SendFileTimer = null;
        }
        /// <summary>
        /// The streaming loops check _isSendCancel and SendCode on every iteration, so they stop
        /// after the current frame and drop the data socket.
        /// </summary>
        public void SendCancel()
        {
            _heart = true;
            _isFileSend = false;
            _isSendCancel = true;
            SendCode = 3;
        }
        /// <summary>
        /// Clears all transfer counters and flags so the next GetProgress call starts from zero.
        /// </summary>
        public void ResetSend()
        {
            _offset = 0;
            frameCount = 0;
            sendFTLVLen = 0;
            sendFTLVTotalLen = 0;
            _sendCount = 0;
            SendCode = 0;
            _isSendCancel = false;
            IsFileSendHandle = false;
            SendResult = 0;
            lastprogress = 0f;
        }
        /// <summary>
        /// Opens a data socket with a 100 KiB buffer and a 2-second send timeout on a background
        /// thread. It then repeats Projection(1) every 2 seconds until a Projection reply of 0 sets
        /// isDataConnected. If connecting fails, Close ends the loop.
        /// </summary>
        public void StartProjection()
        {
            projectionState = false;
            isDataConnected = false;
            new Thread(() =>
            {
                if (_dataClient != null)
                {
                    socketSafeClose(_dataClient);
                }
                _dataClient = null;
                try
                {
                    _dataClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _dataClient.SendBufferSize = 1024 * 100;
                    _dataClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 2000);
                    _dataClient.Bind(new IPEndPoint(netcard, 0));
                    _dataClient.Connect(IpAddress, _dataPort);
                }
                catch (Exception e)
                {
                    ErrorLog.log(Info.device_name + " 建立数据通道失败", e);
                    Close();
                }
                byte[] projectionData = Send.Projection(1);
                while (_isConnect && !isDataConnected)
                {
                    Command_Send(projectionData);
                    Thread.Sleep(2000);
                }
            }).Start();
        }
        /// <summary>
        /// Clears the projection state at once, then sends Projection(0) without waiting for it and
        /// drops the data socket on a background thread.
        /// </summary>
        public void CancelProjection()
        {
            projectionState = false;
            isDataConnected = false;
            new Thread(() =>
            {
                byte[] projectionData = Send.Projection(0);
                Command_SendAnsy(projectionData);
                if (_dataClient != null)
                {
                    socketSafeClose(_dataClient);
                }
                _dataClient = null;
            }).Start();
        }
        /// <summary>
        /// Prefixes each projection packet with Protocol.ProHeader and the first three bytes that
        /// TypeConversion.GetBytes produces for its length, so 1000 payload bytes go out as 1004. A
        /// send failure only clears projectionState and leaves the connection open.
        /// </summary>
        public void ProjectionSend(byte[] data)
        {
            byte[] len = TypeConversion.GetBytes(data.Length, true);
            IEnumerable<byte> comdata = new byte[] { Protocol.ProHeader, len[0], len[1], len[2] }.Concat(data);
            try
            {
                if (_dataClient != null)
                {
                    _dataClient.Send(comdata.ToArray());
                }
            }
            catch (Exception)
            {
                projectionState = false;
            }
        }
        //升级相关
        public void updatePackage(string path)
        {
            try
            {
                _package = path;
                if (File.Exists(path))
                {
                    isDataConnected = false;
                    if (_dataClient != null)
                    {
                        socketSafeClose(_dataClient);
                    } 
                    _dataClient = null;
                    try
                    {
                        _dataClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        _dataClient.SendBufferSize = 1048576;
                        _dataClient.Bind(new IPEndPoint(netcard, 0));
                        _dataClient.Connect(IpAddress, _dataPort);
                    }
                    catch (Exception e)
                    {
                        ErrorLog.log(Info.device_name + " 建立数据通道失败", e);
                        Close();
                    }
                    Console.WriteLine("固件升级:" + Mac);
                    FileInfo fileInfo = new FileInfo(_package);
                    new Thread(() =>
                    {
                        Thread.Sleep(200);
                        while (_isConnect && !isDataConnected)
                        {
                            Command_Send(Send.FOTA((int)fileInfo.Length - 8));
                            Thread.Sleep(1000);
                        }
                    }).Start();

                }
            }
            catch (Exception e5)
            {
                System.Windows.Forms.MessageBox.Show(e5.Message);
            }
        }
        /// <summary>
        /// Reads the whole package except its first 8 bytes into memory and sends it in one
        /// Data_Send. It runs on the receive thread from the FirmwareUpdate reply handler.
        /// </summary>
        public void sendPackage()
        {
            Console.WriteLine("发送固件包:" + Mac);
            FileInfo fileInfo = new FileInfo(_package);
            byte[] data = new byte[fileInfo.Length - 8];
            FileStream fileStream = new FileStream(_package, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            fileStream.Seek(8, SeekOrigin.Begin);
            fileStream.Read(data, 0, (int)fileInfo.Length - 8);
            fileStream.Close();
            Data_Send(data);
        }
        /// <summary>
        /// Shuts down, disconnects and closes a socket, each step in its own try, so a failure in
        /// one step does not skip the next. Null sockets and sockets that report not connected
        /// return at once.
        /// </summary>
        private void socketSafeClose(Socket socket)
        {
            if (socket == null)
            {
                return;
            }
            if (!socket.Connected)
            {
                socket.Close();
                return;
            }


            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                socket.Disconnect(true);
            }
            catch
            {
            }

            try
            {
                socket.Close();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// 删除设备本地文件夹中的tmp文件夹
        /// </summary>
        private void ClearCache()
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    string path = Application.StartupPath + "/tmp/" + Mac + "/";
                    Console.WriteLine("清除缓存：" + path);
                    FileTool.DeleteDir(path);
                }
                catch 
                {
                    
                }
                
            });
            thread.Start();
        }
    }
}
