/*
 * Stand-in for the holographic fan (POV) display devices that the app controls, for running its
 * device jobs on this machine. Each device given on the command line as name@address@mac (mac as
 * 12 hex digits; name@address@mac@android for one that an Android phone holds) answers the app's
 * protocol as Connect/Receive.cs parses it:
 * - UDP 50100: a discovery broadcast (message 1) is answered from the device's own address to the
 *   sender's port 50105 with an announcement (message 1) that names the device, its MAC and the
 *   address that the broadcast came from, with status 255 while it is free and 1 (held by a PC)
 *   while a client is connected;
 * - TCP 50110 on the device's address: the framed commands of Connect/Send.cs, each answered from
 *   the device's state (name, brightness, angle, switch, clock, Wi-Fi, display mode, volume,
 *   gesture control, timed switching, group, file list, play state, firmware version), which each
 *   setting command changes;
 * - TCP 50115: the data channel of an upload, whose bytes it counts; an upload that the file
 *   header ends is added to the file list, and one whose name the list holds already is refused.
 *   A firmware image announced by its length is reported as being installed (2) once that many
 *   bytes came; the device keeps its version, which the image does not carry. While projecting,
 *   it reads the channel as projection packets (0xAA, a 3-byte length, a JPEG) and prints each.
 * It prints one line per command it takes, and runs until it is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRATARO.Connect;
using DRATARO.Utils;

internal sealed class Device
{
    public string Name;
    public IPAddress Address;
    public byte[] Mac;
    public int Brightness = 80, Angle, Switch = 1, DisplayMode, Volume = 10, Ble, Gesture, Group, Sync, OtherControl;
    public int AutoOn, TimeShutdown, TimeBoot, ShutdownHour, ShutdownMinute, BootHour, BootMinute;
    public string WifiName = "", WifiPassword = "", LanName = "", LanPassword = "";
    public int Firmware = 215, Model = 2, Agreement = 2;
    public DateTime Clock = DateTime.Now;
    public int PlayState, PlayIndex;
    public int CoordinateX, CoordinateY, CoordinateLevel = 2, JointModel, Selected;
    public bool Projecting;
    // Held by an Android phone: announced with status 2, and not to be connected.
    public bool HeldByPhone;
    // Set by the connect command, cleared when that command connection ends.
    public Stream Client;
    public readonly List<string> Files = new List<string>();
    public readonly List<int> Types = new List<int>();
    public string Upload;
    public int UploadType;
    public long DataBytes;
    // A firmware image that the data channel is to bring, and the command channel to report on.
    public long FirmwareLength = -1;
    public Stream CommandStream;
    public readonly object Gate = new object();
}

internal static class Program
{
    private const int BroadcastPort = 50100, ReplyPort = 50105, CommandPort = 50110, DataPort = 50115;

    private static int Main(string[] args)
    {
        var devices = new List<Device>();
        foreach (string arg in args)
        {
            string[] parts = arg.Split('@');
            if (parts.Length < 3 || parts[2].Length != 12 || parts.Length == 4 && parts[3] != "android" || parts.Length > 4)
            {
                Console.Error.WriteLine("usage: device name@address@mac[@android] ...");
                return 2;
            }
            devices.Add(new Device
            {
                Name = parts[0], Address = IPAddress.Parse(parts[1]), HeldByPhone = parts.Length == 4,
                Mac = Enumerable.Range(0, 6).Select(i => Convert.ToByte(parts[2].Substring(i * 2, 2), 16)).ToArray()
            });
        }
        foreach (var device in devices)
        {
            Listen(device, CommandPort, Commands);
            Listen(device, DataPort, Data);
        }
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, BroadcastPort)) { EnableBroadcast = true };
        Console.WriteLine("ready");
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] packet = udp.Receive(ref from);
            if (packet.Length < 2 || packet[0] != Protocol.Head || packet[1] != Protocol.UdpBroadcast) continue;
            foreach (var device in devices)
            {
                using (var reply = new UdpClient(new IPEndPoint(device.Address, 0)))
                {
                    byte[] announcement = Announcement(device, from.Address);
                    reply.Send(announcement, announcement.Length, new IPEndPoint(from.Address, ReplyPort));
                }
            }
        }
    }

    private static void Listen(Device device, int port, Action<Device, NetworkStream> serve)
    {
        var listener = new TcpListener(device.Address, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try { using (client) serve(device, client.GetStream()); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // [Head, command, payload length (low byte first), payload, CRC-16].
    private static byte[] Frame(byte command, params byte[] payload)
    {
        var frame = new byte[payload.Length + 6];
        frame[0] = Protocol.Head;
        frame[1] = command;
        frame[2] = (byte)(payload.Length & 0xFF);
        frame[3] = (byte)(payload.Length >> 8);
        Array.Copy(payload, 0, frame, 4, payload.Length);
        byte[] crc = Crc16.GetCrc16Bytes(frame, 0, frame.Length - 2);
        frame[frame.Length - 2] = crc[0];
        frame[frame.Length - 1] = crc[1];
        return frame;
    }

    private static byte[] Text(string text, int length)
    {
        return TypeConversion.GetBytes(text, length);
    }

    // Status 255: the device is free, 1: a PC holds it, 2: a phone does; it needs no password.
    private static byte[] Announcement(Device device, IPAddress client)
    {
        var payload = new byte[39];
        lock (device.Gate) payload[0] = (byte)(device.HeldByPhone ? 2 : device.Client == null ? 255 : 1);
        payload[1] = 0;
        Array.Copy(Text(device.Name, 24), 0, payload, 2, 24);
        Array.Copy(device.Mac, 0, payload, 27, 6);
        payload[33] = (byte)device.Model;
        payload[34] = (byte)device.Agreement;
        Array.Copy(client.GetAddressBytes(), 0, payload, 35, 4);
        return Frame(Protocol.UdpConnect, payload);
    }

    // The device stores what comes at about 2 MB/s, as a device writing to its card does.
    private static void Data(Device device, NetworkStream stream)
    {
        var buffer = new byte[4096];
        var packets = new List<byte>();
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            Thread.Sleep(2);
            lock (device.Gate)
            {
                device.DataBytes += read;
                if (device.Projecting)
                {
                    packets.AddRange(buffer.Take(read));
                    while (packets.Count >= 4 && packets[0] == Protocol.ProHeader)
                    {
                        int length = packets[1] | packets[2] << 8 | packets[3] << 16;
                        if (packets.Count < length + 4) break;
                        bool jpeg = packets[4] == 0xFF && packets[5] == 0xD8;
                        packets.RemoveRange(0, length + 4);
                        Console.WriteLine(device.Name + " projection " + (jpeg ? "JPEG" : "data") + " frame");
                    }
                }
                if (device.FirmwareLength < 0 || device.DataBytes < device.FirmwareLength) continue;
                Console.WriteLine(device.Name + " firmware " + device.DataBytes + " bytes");
                device.FirmwareLength = -1;
                byte[] installing = Frame(Protocol.FirmwareUpdate, 2);
                device.CommandStream.Write(installing, 0, installing.Length);
            }
        }
    }

    private static void Commands(Device device, NetworkStream stream)
    {
        lock (device.Gate) device.CommandStream = stream;
        var pending = new List<byte>();
        var buffer = new byte[4096];
        int read;
        try
        {
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(read));
                while (pending.Count >= 6)
                {
                    if (pending[0] != Protocol.Head) { pending.Clear(); break; }
                    int length = pending[2] | pending[3] << 8;
                    if (pending.Count < length + 6) break;
                    byte[] request = pending.Take(length + 6).ToArray();
                    pending.RemoveRange(0, length + 6);
                    byte[][] replies;
                    lock (device.Gate) replies = Answer(device, request);
                    Console.WriteLine(device.Name + " " + BitConverter.ToString(request, 1, 1));
                    lock (device.Gate)
                    {
                        if (request[1] == Protocol.Connect) device.Client = request[4] == 1 ? stream : null;
                        foreach (byte[] reply in replies) stream.Write(reply, 0, reply.Length);
                    }
                }
            }
        }
        finally
        {
            lock (device.Gate) if (device.Client == stream) device.Client = null;
        }
    }

    private static byte[][] One(byte command, params byte[] payload)
    {
        return new[] { Frame(command, payload) };
    }

    private static byte[][] Answer(Device device, byte[] request)
    {
        byte command = request[1];
        switch (command)
        {
            case Protocol.Connect: return One(command, 1);
            case Protocol.Heart: return One(command, 0);
            case Protocol.QueryVersion: return One(command, (byte)(device.Firmware / 100), (byte)(device.Firmware % 100), (byte)device.Model, (byte)device.Agreement);
            case Protocol.QueryParameter: return One(command, Info(device));
            case Protocol.Brightness: device.Brightness = request[4]; return One(command, (byte)device.Brightness);
            case Protocol.OnOff:
                device.Switch = request[4];
                return One(command, (byte)device.Switch);
            case Protocol.Angle:
                device.Angle = (short)(request[4] | request[5] << 8);
                return One(command, request[4], request[5]);
            case Protocol.DeviceName:
                string name = Encoding.UTF8.GetString(request, 4, 24).Trim('\0');
                if (name.Length == 0) return One(command, 1);
                device.Name = name;
                return One(command, 0);
            case Protocol.ClockSet:
                // Status 1 sets the clock; the reply carries the clock as the device now keeps it.
                if (request[4] == 1)
                    device.Clock = new DateTime(2000 + request[5], request[6], request[7], request[9], request[10], request[11]);
                var clock = device.Clock;
                return One(command, 0, (byte)(clock.Year - 2000), (byte)clock.Month, (byte)clock.Day,
                    (byte)(clock.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)clock.DayOfWeek), (byte)clock.Hour, (byte)clock.Minute, (byte)clock.Second, 0, 0);
            case Protocol.SwitchParameter:
                device.AutoOn = request[4]; device.TimeShutdown = request[5]; device.TimeBoot = request[6];
                device.ShutdownHour = request[7]; device.ShutdownMinute = request[8]; device.BootHour = request[9]; device.BootMinute = request[10];
                return One(command, 0);
            case Protocol.DisplayMode:
                if (request[4] > 1) return One(command, 1);
                device.DisplayMode = request[4];
                return One(command, 0);
            case Protocol.BleVolume:
                // 0 and 1 switch Bluetooth, 3 sets the volume (0 to 31), 2 starts pairing.
                if (request[4] <= 1) device.Ble = request[4];
                else if (request[4] == 3) { if (request[5] > 31) return One(command, 1); device.Volume = request[5]; }
                return One(command, 0);
            case Protocol.GestureControl: device.Gesture = request[4]; return One(command, 0);
            case Protocol.OtherControl: device.OtherControl = request[4]; return One(command, 0);
            case Protocol.Group: device.Group = request[4]; device.Sync = request[5]; return One(command, 0);
            case Protocol.MatchCode: return One(command, 2);
            case Protocol.LanChange:
                device.LanName = Encoding.UTF8.GetString(request, 5, 32).Trim('\0');
                device.LanPassword = Encoding.UTF8.GetString(request, 38, 64).Trim('\0');
                return One(command, 0);
            case Protocol.Reset:
                // 0x58 also clears the files; 0x55 keeps them.
                if (request[4] == 0x58) { device.Files.Clear(); device.Types.Clear(); }
                device.Brightness = 80; device.Angle = 0; device.DisplayMode = 0; device.Volume = 10;
                return One(command, 0);
            case Protocol.FileSend:
                // 0 accepts the upload, 1 refuses a name that the list holds already.
                string upload = Encoding.UTF8.GetString(request, 4, 100).Trim('\0');
                if (device.Files.Contains(upload)) return One(command, 1);
                device.Upload = upload;
                device.UploadType = request[115] == 0 ? 0 : 2;
                device.DataBytes = 0;
                return One(command, 0);
            case Protocol.FileHeaderSend:
                // The header ends the upload; 255 tells the app that the file is stored.
                if (device.Upload == null || device.DataBytes == 0) return One(Protocol.FileSend, 1);
                device.Files.Add(device.Upload);
                device.Types.Add(device.UploadType);
                device.Upload = null;
                return One(Protocol.FileSend, 255);
            case Protocol.FirmwareUpdate:
                // 0: ready for an image of the given length on the data channel.
                device.FirmwareLength = BitConverter.ToInt32(request, 4);
                device.DataBytes = 0;
                return One(command, 0);
            case Protocol.Projection:
                // 1 starts and 0 ends; a device switched off refuses. The reply is 0 while it projects.
                device.Projecting = request[4] == 1 && device.Switch == 1;
                return One(command, (byte)(device.Projecting ? 0 : 1));
            case Protocol.SetCoord:
                device.CoordinateX = (short)(request[4] | request[5] << 8);
                device.CoordinateY = (short)(request[6] | request[7] << 8);
                device.CoordinateLevel = request[8];
                return One(command, 0);
            case Protocol.JointModel: device.JointModel = request[4]; return One(command, request[4]);
            case Protocol.SelectDevice: device.Selected = request[4]; return One(command, request[4]);
            case Protocol.PlayList: return FileList(device);
            case Protocol.DeleteFile:
                // (1, 0) deletes every file, (0, n) the n-th.
                if (request[4] == 1) { device.Files.Clear(); device.Types.Clear(); }
                else if (request[5] >= 1 && request[5] <= device.Files.Count) { device.Files.RemoveAt(request[5] - 1); device.Types.RemoveAt(request[5] - 1); }
                else return One(command, 1);
                return One(command, 0);
            case Protocol.MoveFile:
                int from = request[4], to = request[5];
                if (from < 1 || to < 1 || from > device.Files.Count || to > device.Files.Count) return One(command, 1);
                string moved = device.Files[from - 1];
                int movedType = device.Types[from - 1];
                device.Files.RemoveAt(from - 1);
                device.Types.RemoveAt(from - 1);
                device.Files.Insert(to - 1, moved);
                device.Types.Insert(to - 1, movedType);
                return One(command, 0);
            case Protocol.PlayControl:
                // 1 plays the n-th file, 2 loops it; the reply is the state and the 1-based file.
                if ((request[4] == 1 || request[4] == 2) && request[5] >= 1 && request[5] <= device.Files.Count)
                {
                    device.PlayState = request[4] == 2 ? 1 : 0;
                    device.PlayIndex = request[5];
                }
                return One(command, (byte)device.PlayState, (byte)device.PlayIndex);
            default:
                return new byte[0][];
        }
    }

    // The file list in one packet of one: 180 bytes per file, name first.
    private static byte[][] FileList(Device device)
    {
        var payload = new byte[2 + 180 * device.Files.Count];
        payload[0] = 1;
        payload[1] = 0;
        for (int i = 0; i < device.Files.Count; i++)
        {
            int at = 2 + 180 * i;
            Array.Copy(Text(device.Files[i], 100), 0, payload, at, 100);
            payload[at + 101] = (byte)device.Types[i];
            payload[at + 106] = 1;
        }
        return One(Protocol.PlayList, payload);
    }

    /// <summary>
    /// The parameter reply at the offsets that Receive.AnalyticInfo reads, 324 payload bytes.
    /// </summary>
    private static byte[] Info(Device device)
    {
        var info = new byte[324];
        Action<int, byte[]> put = (offset, bytes) => Array.Copy(bytes, 0, info, offset - 4, bytes.Length);
        put(4, BitConverter.GetBytes(32 * 1024));
        put(8, BitConverter.GetBytes(16 * 1024));
        put(12, device.Mac);
        put(18, Text(device.Name, 24));
        put(43, Text("POV-" + device.Model, 24));
        info[68 - 4] = (byte)device.Switch;
        info[69 - 4] = 26; info[70 - 4] = 1; info[71 - 4] = 1;
        info[72 - 4] = 20;
        put(74, BitConverter.GetBytes((short)42));
        put(92, Text(device.WifiName, 24));
        put(117, Text(device.WifiPassword, 24));
        put(142, Text(device.LanName, 32));
        put(175, Text(device.LanPassword, 64));
        info[252 - 4] = (byte)device.OtherControl;
        info[268 - 4] = (byte)device.TimeShutdown; info[269 - 4] = (byte)device.TimeBoot;
        info[270 - 4] = (byte)device.ShutdownHour; info[271 - 4] = (byte)device.ShutdownMinute;
        info[272 - 4] = (byte)device.BootHour; info[273 - 4] = (byte)device.BootMinute;
        info[274 - 4] = (byte)device.AutoOn;
        info[275 - 4] = (byte)device.Gesture;
        info[276 - 4] = (byte)(device.Ble << 7 | device.Volume & 0x1F);
        put(292, BitConverter.GetBytes((short)device.Angle));
        info[294 - 4] = (byte)device.Brightness;
        info[295 - 4] = (byte)device.DisplayMode;
        put(316, BitConverter.GetBytes((short)device.CoordinateX));
        put(318, BitConverter.GetBytes((short)device.CoordinateY));
        info[320 - 4] = (byte)device.CoordinateLevel;
        info[321 - 4] = (byte)device.Sync;
        info[322 - 4] = (byte)device.Group;
        info[323 - 4] = (byte)device.JointModel;
        return info;
    }
}
