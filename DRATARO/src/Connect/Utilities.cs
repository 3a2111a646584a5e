/*
 * Declares shared delegate types for TCP, UDP and player events. It also declares a frame record
 * that pairs a presentation timestamp with its image, and an enum that tags a stream as audio or
 * video.
 */
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DRATARO.FFYTPlayer;
using FFmpeg.AutoGen;
using NetFwTypeLib;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;

namespace DRATARO.Connect
{
    /// <summary>
    /// Shape of UdpServer.onEvent: an event name, a code, a device key and a payload.
    /// </summary>
    public delegate void PostEvent<T>(string name, int code, string key, T data);

    public delegate void TcpReceive(string key, int code, byte[] data);

    public delegate void UdpReceive(TcpServer tcpServer);
}

namespace DRATARO.FFYTPlayer
{
    public delegate void EventHandler(int code, string msg);

    public struct avFrame
    {
        public int pts;
        public BitmapImage image;
    }
}

namespace DRATARO.Utils
{
    public enum AVFlag
    {
        Audio = 17,
        Video = 34,
    }

    public delegate void Response(string data);

    public delegate void ScanCallback(List<WIFISSID> ssids);
}
