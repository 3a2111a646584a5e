using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.Utils;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Starts the web service stand-in (stubs/cloud) on loopback with a folder of files to offer,
    /// and points the app's ServiceBaseAddress setting in VelraZo.exe.config at it.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public readonly string Files = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
        public readonly string Address;
        /// <summary>
        /// Four header bytes, then 3000 bytes of i * 7 cut down to a byte, so 0, 7, 14 and so on,
        /// with i = 37 giving 259, which wraps to 3. The header's last two bytes, 2 and 10, are
        /// what the download test reads back as version 210.
        /// </summary>
        public readonly byte[] Firmware = new byte[] { 0xFF, 2, 2, 10 }.Concat(Enumerable.Range(0, 3000).Select(i => (byte)(i * 7))).ToArray();
        private readonly Process cloud;

        public CloudFixture()
        {
            Directory.CreateDirectory(Path.Combine(Files, "firmware"));
            Directory.CreateDirectory(Path.Combine(Files, "document"));
            Directory.CreateDirectory(Path.Combine(Files, "app"));
            File.WriteAllBytes(Path.Combine(Files, "firmware", "2.POVC"), Firmware);
            File.WriteAllText(Path.Combine(Files, "document", "help-2.pdf"), "%PDF-1.4 old");
            File.WriteAllText(Path.Combine(Files, "document", "help-3.pdf"), "%PDF-1.4 course");
            File.WriteAllText(Path.Combine(Files, "app", "VelraZo-2026.msi"), "package");
            File.WriteAllText(Path.Combine(Files, "devices.txt"), "FAN0001 4821\nFAN0002 48+2&1\n");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            string folder = Path.GetDirectoryName(typeof(CloudFixture).Assembly.Location);
            string program = Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "..", "..", "stubs", "cloud", "bin", "Release", "net48", "cloud.exe"));
            cloud = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" " + Address + " \"" + Files + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Assert.Equal("ready", cloud.StandardOutput.ReadLine());
            new System.Threading.Thread(() => { while (cloud.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
            string config = Path.Combine(folder, "VelraZo.exe.config");
            // Replace fills in the setting only where its value is still empty; a config that
            // already names an address keeps that address.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"ServiceBaseAddress\" value=\"\"", "key=\"ServiceBaseAddress\" value=\"" + Address + "\""));
        }

        public void Dispose()
        {
            if (!cloud.HasExited) cloud.Kill();
        }
    }

    /// <summary>
    /// Shares the Network collection with the device tests, so none of these runs at the same time
    /// as they do.
    /// </summary>
    [Collection("Network")]
    public class CloudTests : IClassFixture<CloudFixture>
    {
        private readonly CloudFixture cloud;

        public CloudTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// HttpTool.Post reports success as its result and hands the body to the callback; a false
        /// result fails the test before any parsing. JavaScriptSerializer turns JSON objects into
        /// Dictionary&lt;string, object&gt;, which is why the nested data is cast the same way.
        /// </summary>
        private static Dictionary<string, object> Post(string url, Dictionary<string, object> form)
        {
            string reply = null;
            Assert.True(HttpTool.Post(HttpTool.Service(url), form, result => reply = result));
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reply);
        }

        /// <summary>
        /// App's start opens the database and, on its own thread, checks the firmware list,
        /// downloads the newer package into the program folder's package folder and records it.
        /// </summary>
        [Fact]
        public void FirmwareListCheckDownloadsThePackage()
        {
            // Deleting an earlier package means that the file existing later proves a fresh
            // download.
            string package = Path.Combine(System.Windows.Forms.Application.StartupPath, "package", "2.POVC");
            if (File.Exists(package)) File.Delete(package);
            // Constructing DRATARO.App, found by name, runs the start-up work this test checks.
            Activator.CreateInstance(typeof(TcpServer).Assembly.GetType("DRATARO.App"));
            // The check runs on the app's own thread, so the test polls for up to 30 seconds until
            // both the file and the package record exist.
            Assert.True(DeviceFixture.Until(() => File.Exists(package) && PackageManager.getInstance().getFirmware(2) != null, 30));
            PackageEntity recorded = PackageManager.getInstance().getFirmware(2);
            // The served file's header bytes 2 and 10 are expected to be recorded as version 210.
            Assert.Equal(210, recorded.version);
            Assert.Equal(Path.GetFullPath(package), Path.GetFullPath(recorded.path));
            Assert.Equal(cloud.Firmware, File.ReadAllBytes(package));
        }

        /// <summary>
        /// A statement that fails leaves the shared connection closed, so the settings and
        /// firmware records that follow it are still stored.
        /// </summary>
        [Fact]
        public void AFailedStatementLeavesTheDatabaseUsable()
        {
            Assert.True(SQLiteManager.getInstance().openDB());
            // Both the write and the read against a table that does not exist must throw before
            // the settings are tried.
            Assert.ThrowsAny<Exception>(() => SQLiteManager.getInstance().execSQL("INSERT INTO missing_table VALUES (1)"));
            Assert.ThrowsAny<Exception>(() => SQLiteManager.getInstance().query("SELECT * FROM missing_table"));
            Assert.True(SharedPreferences.getInstance().put("after_failure", "kept"));
            Assert.Equal("kept", SharedPreferences.getInstance().get("after_failure"));
        }

        /// <summary>
        /// MainWindow's document and update checks: the newest offer, then its download.
        /// </summary>
        [Fact]
        public void ChecksAndDownloadsTheDocumentAndTheUpdate()
        {
            var form = new Dictionary<string, object> { { "platform", 2 }, { "packagename", "com.vendor.drataro" } };
            var document = (Dictionary<string, object>)Post("https://www.vendor-cloud.example/api/vendor/app/getdocument", form)["data"];
            // Two help documents are served, and version 3, the newer one, must be the one
            // offered.
            Assert.Equal("3", document["version"]);
            string help = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-help.pdf");
            string status = null;
            // The document's path goes to the download as it comes back, unlike the update's path
            // below, which is joined to the service root and passed through HttpTool.Service.
            HttpTool.HttpDownloadFile((string)document["path"], help, result => status = result);
            Assert.Equal("success", status);
            Assert.Equal("%PDF-1.4 course", File.ReadAllText(help));

            var update = (Dictionary<string, object>)Post("https://www.vendor-cloud.example/api/vendor/package/obtainapplication", form)["data"];
            Assert.Equal("2026", update["version"]);
            string installer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msi");
            HttpTool.HttpDownloadFile(HttpTool.Service("https://www.vendor-cloud.example/" + update["path"]), installer, result => status = result);
            Assert.Equal("success", status);
            Assert.Equal("package", File.ReadAllText(installer));
            HttpTool.HttpDownloadFile(HttpTool.Service("https://www.vendor-cloud.example/app/missing.msi"), installer, result => status = result);
            Assert.Equal("failed", status);
        }

        /// <summary>
        /// LoginWindow's bind: the service answers success only for an ID and code it knows.
        /// </summary>
        [Fact]
        public void BindsADevice()
        {
            var bound = Post("https://device-service.example/api.php/ftl/device/binddevice",
                new Dictionary<string, object> { { "deviceid", "FAN0001" }, { "code", "4821" } });
            // JavaScriptSerializer gives small JSON numbers as int, so the code compares equal to
            // 1.
            Assert.Equal(1, bound["code"]);
            Assert.Equal("success", bound["msg"]);
            var wrong = Post("https://device-service.example/api.php/ftl/device/binddevice",
                new Dictionary<string, object> { { "deviceid", "FAN0001" }, { "code", "0000" } });
            Assert.NotEqual("success", wrong["msg"]);
            // The form is URL-encoded, so a code with + and & reaches the service whole.
            var encoded = Post("https://device-service.example/api.php/ftl/device/binddevice",
                new Dictionary<string, object> { { "deviceid", "FAN0002" }, { "code", "48+2&1" } });
            Assert.Equal("success", encoded["msg"]);
            Assert.Equal(new[] { "FAN0001 4821", "FAN0001 0000", "FAN0002 48+2&1" }, File.ReadAllLines(Path.Combine(cloud.Files, "binds.txt")));
        }
    }
}
