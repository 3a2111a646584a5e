/*
 * Adds and removes Windows Firewall exceptions through the HNetCfg COM objects. Ports are handled
 * as globally open ports by number and protocol, and applications as authorized applications by
 * executable path. Each method creates its own firewall manager and works on the current profile
 * only. NetFwAddApps and NetFwCheck catch and print errors, while the other methods let COM
 * exceptions reach the caller. NetFwCheck leaves an enabled matching rule alone and removes one
 * that is disabled.
 */
using System;
using NetFwTypeLib;
using System.Windows.Forms;
namespace DRATARO.Utils {
    class FireWallHelp {
        /// <summary>
        /// 添加端口----将【本机】上的某个端口在连接穿过防火墙（测试没发现需要的功能）
        /// </summary>
        /// <param name="name">应用程序的名，用来在列表中识别该应用程序</param>
        /// <param name="port">端口号</param>
        /// <param name="protocol">协议(TCP或UDP)</param>
        public static void NetFwAddPorts(string name, int port, string protocol) {
            Type netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");//取得标识符为 HNetCfg.FwMgr 的COM对象的类型，如果该函数执行失败，则返回空引用（Visual Basic 中为 Nothing）
            Type openPortType = Type.GetTypeFromProgID("HNetCfg.FwOpenPort");
            INetFwMgr netFwMgr = (INetFwMgr)Activator.CreateInstance(netFwMgrType);//创建类型的实例，并将参数传递给该实例的构造函数
            INetFwOpenPort openPort = (INetFwOpenPort)Activator.CreateInstance(openPortType);
            //将【本机】上的某个端口在连接穿过防火墙
            openPort.Name = name;
            openPort.Port = port;
            // The protocol is matched here without regard to case; anything other than TCP is
            // treated as UDP.
            if (protocol.ToUpper() == "TCP") {
                openPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            } else {
                openPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
            }
            openPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
            openPort.Enabled = true;
            //检查端口
            bool exist = false;
            foreach (INetFwOpenPort mPort in netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts) {
                if (openPort.Port == mPort.Port && openPort.Protocol == mPort.Protocol) {
                    exist = true;
                    break;
                }
            }
            if (exist) {
                MessageBox.Show("exist");
            } //否则添加该端口
            if (!exist) {
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort);
            }
        }
        /// <summary>
        /// 添加程序执行
        /// </summary>
        /// <param name="name"></param>
        /// <param name="executablePath"></param>
        public static void NetFwAddApps(string name, string executablePath) {
            try {
                Type netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                Type appType = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
                INetFwMgr netFwMgr = (INetFwMgr)Activator.CreateInstance(netFwMgrType);
                INetFwAuthorizedApplication app = (INetFwAuthorizedApplication)Activator.CreateInstance(appType);
                app.Name = name;
                app.ProcessImageFileName = executablePath;
                app.Enabled = true;
                // The application is added first. The loop below then looks for an entry with the
                // same name and path, and adds again only if none is found.
                netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(app);
                //检查添加是否成功
                bool exist = false;
                foreach (INetFwAuthorizedApplication mApp in netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications) {
                    Console.WriteLine("mApp:" + mApp.Name);
                    // Name and path are compared with case-sensitive equality here, unlike
                    // NetFwCheck, which ignores case in the path.
                    if (app.Name == mApp.Name && app.ProcessImageFileName == mApp.ProcessImageFileName) {
                        exist = true;
                        break;
                    }
                }
                Console.WriteLine(string.Format("exist:{0}", exist));
                if (!exist) {
                    netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(app);
                }
            } catch (Exception e) {
                Console.WriteLine("firewall err:" + e.Message);
            }
        }

        /// <summary>
        /// 删除端口
        /// </summary>
        /// <param name="port"></param>
        /// <param name="protocol"></param>
        public static void NetFwDelApps(int port, string protocol) {
            Type netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            INetFwMgr netFwMgr = (INetFwMgr)Activator.CreateInstance(netFwMgrType);
            // This match is case-sensitive, so "tcp" falls through to the UDP branch.
            if (protocol == "TCP") {
                // An open port is removed by its number and protocol, so the name given when it
                // was added plays no part.
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
            } else {
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
        }

        public static void NetFwDelApps(string executablePath) {
            Type netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            INetFwMgr netFwMgr = (INetFwMgr)Activator.CreateInstance(netFwMgrType);
            // Authorized applications are removed by executable path alone.
            netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(executablePath);
        }

        public static void NetFwCheck(string name, string executablePath) {
            try {
                Type netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                INetFwMgr netFwMgr = (INetFwMgr)Activator.CreateInstance(netFwMgrType);
                foreach (INetFwAuthorizedApplication mApp in netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications) {
                    //防火墙存在并且可执行文件路径一致
                    if (name == mApp.Name && string.Equals(mApp.ProcessImageFileName, executablePath, StringComparison.OrdinalIgnoreCase)) {
                        // An enabled match needs no change, so the method returns at once.
                        if (mApp.Enabled) return;
                        //防火墙规则存在但未启用，删除该规则
                        netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(executablePath);
                        break;
                    }
                }
            } catch (Exception e) {
                Console.WriteLine("firewall err:" + e.Message);
            }
        }
    }
}
