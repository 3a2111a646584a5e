/*
 * Declares the callback types that windows use to hand results back: plain notifications, lists of
 * sessions, and send or export requests carrying devices, file, splicing flag, output path and
 * quality.
 */
using System.Collections.Generic;
using DRATARO.Connect;
using DRATARO.Entity;

namespace DRATARO
{
    public delegate void BindDeviceWindowDelegate();

    public delegate void CallBackWindowDelegate();

    public delegate void DeviceSelectWindowDelegate(List<TcpServer> servers);

    public delegate void FileTipsWindowDelegate(List<TcpServer> servers, int fileCount, int status);

    public delegate void GroupSettingWindowDelegate(List<TcpServer> servers);

    public delegate void ProgressWindowDelegate();

    public delegate void SendWindowDelegate(List<DeviceCircle> devices, SendFile file, bool isSplicing, string exportPath,int quality);

    /// <summary>
    /// Which button's command SettingWindow awaits a reply to; Normal gets the success toast.
    /// </summary>
    public enum ToastEvent
    {
        Sync = 0,
        Normal = 1,
    }
}
