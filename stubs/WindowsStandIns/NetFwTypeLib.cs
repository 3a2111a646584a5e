/*
 * Stand-in for NetFwTypeLib, the COM interop of the Windows Firewall (HNetCfg.FwMgr). A plain
 * stand-in, not a firewall: FwMgr keeps the open ports and authorized applications it is asked for
 * in memory for the run, so the app's firewall helpers can add, list and remove them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    /// <summary>
    /// One FwMgr object serves as manager, policy and profile at once, and every instance shares
    /// the same two static lists, so a port or application added through one instance is listed
    /// through any other until the process ends. Adding drops an earlier entry for the same port
    /// and protocol, or for the same path compared without regard to case. Enumeration walks a copy
    /// taken under the list's lock.
    /// </summary>
    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6, NET_FW_IP_PROTOCOL_UDP = 17, NET_FW_IP_PROTOCOL_ANY = 256 }

    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0, NET_FW_SCOPE_LOCAL_SUBNET = 1, NET_FW_SCOPE_CUSTOM = 2 }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
    }

    public interface INetFwAuthorizedApplications : IEnumerable
    {
        void Add(INetFwAuthorizedApplication app);
        void Remove(string imageFileName);
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    [ProgId("HNetCfg.FWOpenPort")]
    public class FwOpenPort : INetFwOpenPort
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; } = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
        public NET_FW_SCOPE_ Scope { get; set; }
        public bool Enabled { get; set; } = true;
    }

    [ProgId("HNetCfg.FwAuthorizedApplication")]
    public class FwAuthorizedApplication : INetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
        public bool Enabled { get; set; } = true;
    }

    [ProgId("HNetCfg.FwMgr")]
    public class FwMgr : INetFwMgr, INetFwPolicy, INetFwProfile
    {
        private static readonly OpenPortList Ports = new OpenPortList();
        private static readonly ApplicationList Applications = new ApplicationList();

        public INetFwPolicy LocalPolicy { get { return this; } }
        public INetFwProfile CurrentProfile { get { return this; } }
        public INetFwOpenPorts GloballyOpenPorts { get { return Ports; } }
        public INetFwAuthorizedApplications AuthorizedApplications { get { return Applications; } }

        // Windows keeps one rule per port and protocol.
        private sealed class OpenPortList : INetFwOpenPorts
        {
            private readonly List<INetFwOpenPort> ports = new List<INetFwOpenPort>();

            public void Add(INetFwOpenPort port)
            {
                lock (ports) { Remove(port.Port, port.Protocol); ports.Add(port); }
            }

            public void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol)
            {
                lock (ports) ports.RemoveAll(port => port.Port == portNumber && port.Protocol == ipProtocol);
            }

            public IEnumerator GetEnumerator()
            {
                lock (ports) return ports.ToList().GetEnumerator();
            }
        }

        // Windows keeps one rule per application path.
        private sealed class ApplicationList : INetFwAuthorizedApplications
        {
            private readonly List<INetFwAuthorizedApplication> applications = new List<INetFwAuthorizedApplication>();

            public void Add(INetFwAuthorizedApplication app)
            {
                lock (applications) { Remove(app.ProcessImageFileName); applications.Add(app); }
            }

            public void Remove(string imageFileName)
            {
                lock (applications) applications.RemoveAll(app => string.Equals(app.ProcessImageFileName, imageFileName,
                    System.StringComparison.OrdinalIgnoreCase));
            }

            public IEnumerator GetEnumerator()
            {
                lock (applications) return applications.ToList().GetEnumerator();
            }
        }
    }
}
