/*
 * Declares the callback types that windows use to hand results back: plain notifications, lists of
 * sessions, and send or export requests carrying devices, file, splicing flag, output path and
 * quality.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using DRATARO.Connect;
using DRATARO.Entity;

namespace DRATARO
{
    public delegate void BindDeviceWindowDelegate();

    public delegate void CallBackWindowDelegate();

    public delegate void DeviceSelectWindowDelegate(List<TcpServer> servers);

    /// <summary>
    /// Same parameters as SendWindowDelegate, plus the JpgBinTool used for the export.
    /// </summary>
    public delegate void ExportWindowDelegate(
            List<DeviceCircle> devices, SendFile file,
            bool isSplicing, string exportPath, DRATARO.Connect.JpgBinTool tool,int quality);

    public delegate void FileTipsWindowDelegate(List<TcpServer> servers, int fileCount, int status);

    public delegate void GroupSettingWindowDelegate(List<TcpServer> servers);

    public delegate void ProgressWindowDelegate();

    public delegate void SendWindowDelegate(List<DeviceCircle> devices, SendFile file, bool isSplicing, string exportPath,int quality);
}
