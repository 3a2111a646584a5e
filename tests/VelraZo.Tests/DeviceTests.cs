using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DRATARO.Connect;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Starts the device stand-in (stubs/device) with two devices on the test network namespace's
    /// 10.77.1.2 and 10.77.1.3, and the app's UdpServer as MainWindow starts it.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public const string FanA = "A1-B2-C3-D4-E5-F1", FanB = "A1-B2-C3-D4-E5-F2";
        private readonly Process device;
        public readonly IDictionary Servers;

        public DeviceFixture()
        {
            string folder = Path.GetDirectoryName(typeof(DeviceFixture).Assembly.Location);
            string program = Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "..", "..", "stubs", "device", "bin", "Release", "net48", "device.exe"));
            device = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" Fan-A@10.77.1.2@A1B2C3D4E5F1 Fan-B@10.77.1.3@A1B2C3D4E5F2")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Assert.Equal("ready", device.StandardOutput.ReadLine());
            new Thread(() => { while (device.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
            var udp = typeof(TcpServer).Assembly.GetType("DRATARO.Connect.UdpServer");
            object server = udp.GetMethod("getInstance").Invoke(null, null);
            udp.GetMethod("ServiceStart").Invoke(server, null);
            Servers = (IDictionary)udp.GetField("TcpHashMap").GetValue(null);
        }

        public TcpServer Connected(string mac)
        {
            Assert.True(Until(() => Servers.Contains(mac) && ((TcpServer)Servers[mac]).IsConnect), mac + " did not connect");
            return (TcpServer)Servers[mac];
        }

        public static bool Until(Func<bool> done, int seconds = 15)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!done()) { if (DateTime.Now > deadline) return false; Thread.Sleep(50); }
            return true;
        }

        public void Dispose()
        {
            if (!device.HasExited) device.Kill();
        }
    }

    /// <summary>
    /// The tests that share the network namespace's adapters and the diagnostics log run one at a
    /// time, with the devices up for all of them.
    /// </summary>
    [CollectionDefinition("Network")]
    public class NetworkCollection : ICollectionFixture<DeviceFixture>
    {
    }

    [Collection("Network")]
    public class DeviceTests
    {
        private readonly DeviceFixture devices;

        public DeviceTests(DeviceFixture devices)
        {
            this.devices = devices;
        }

        [Fact]
        public void FindsAndConnectsEveryDevice()
        {
            var fanA = devices.Connected(DeviceFixture.FanA);
            var fanB = devices.Connected(DeviceFixture.FanB);
            Assert.Equal("Fan-A", fanA.Info.device_name);
            Assert.Equal("Fan-B", fanB.Info.device_name);
            Assert.Equal("A1-B2-C3-D4-E5-F2", fanB.Info.sn);
            Assert.Equal(215, fanA.Version.firmware);
            Assert.Equal(2, fanA.Version.agreement);
            Assert.Equal(2, devices.Servers.Count);
        }

        [Fact]
        public void ChangesTheDeviceSettings()
        {
            var fan = devices.Connected(DeviceFixture.FanB);
            string toast = null;
            fan.postEvent = (name, code, key, data) => toast = name + ": " + data;

            fan.Command_Send(Send.BrightControl(35));
            fan.Command_Send(Send.AngleControl(90));
            Assert.True(DeviceFixture.Until(() => fan.Info.brightness == 35 && fan.Info.angle == 90));

            fan.Command_Send(Send.DeviceNameSetting("Hall", false));
            Assert.True(DeviceFixture.Until(() => toast == "settingwindow_devicename_toast: Device name changed."));
            fan.Command_Send(Send.DeviceNameSetting("", false));
            Assert.True(DeviceFixture.Until(() => toast == "settingwindow_devicename_toast: The device name could not be changed."));

            fan.SyncTime();
            Assert.True(DeviceFixture.Until(() => toast != null && toast.StartsWith("settingwindow_toast: Clock synchronized: " + DateTime.Now.Year + "-")));

            fan.Command_Send(Send.Switch(0));
            fan.Command_Send(Send.QueryParameter());
            Assert.True(DeviceFixture.Until(() => fan.Info.device_name == "Hall" && fan.Info.device_switch == 0));
            Assert.Equal(35, fan.Info.brightness);
        }
    }
}
