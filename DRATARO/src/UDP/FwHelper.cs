/*
 * Edits the Windows Firewall through the COM firewall manager created from its ProgID, always on
 * the current profile's policy. Rules can open a UDP port globally, remove an open port by number
 * and protocol, or authorize an executable. AddFireWall takes the executable route.
 */
using System;
using System.Security.Principal;
using NetFwTypeLib;

namespace DRATARO.UDP
{
    /***
    * 防火墙帮助类
    */

    class FwHelper
    {
        public static void SetPortRule(string ruleName, int portsNumber)
        {
            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws; no method here catches that.
            Type tNetFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            INetFwMgr netFwMgr = (INetFwMgr) Activator.CreateInstance(tNetFwMgr);

            Type tOpenPort = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
            INetFwOpenPort newPorts = (INetFwOpenPort) Activator.CreateInstance(tOpenPort);

            newPorts.Name = ruleName;
            newPorts.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
            newPorts.Port = portsNumber;

            // The port is opened for the current profile only.
            netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(newPorts);
        }

        public static void DeletePortRule(int port, int portProtocol)
        {
            Type tNetFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            INetFwMgr netFwMgr = (INetFwMgr) Activator.CreateInstance(tNetFwMgr);
            // portProtocol is the numeric protocol value cast to the enum, e.g. 17 for UDP or 6
            // for TCP.
            netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port,
                (NET_FW_IP_PROTOCOL_) Enum.ToObject(typeof (NET_FW_IP_PROTOCOL_), portProtocol));
        }

        public static void SetAppRule(string ruleName, string exeLocation)
        {
            Type tNetFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            INetFwMgr netFwMgr = (INetFwMgr) Activator.CreateInstance(tNetFwMgr);

            Type tFwApp = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
            INetFwAuthorizedApplication newApp = (INetFwAuthorizedApplication) Activator.CreateInstance(tFwApp);

            newApp.Name = ruleName;
            newApp.ProcessImageFileName = exeLocation;

            // Authorizes the program at exeLocation on the current profile, with ruleName as its
            // display name.
            netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(newApp);
        }

        /**
        * 设置防防火墙规则
        * ruleName:规则名称
        * exeLocation：规则文件路径
        */

        public static void AddFireWall(String ruleName, String exeLocation)
        {
            SetAppRule(ruleName, exeLocation);
        }
    }
}
