using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DRATARO.Connect;
using DRATARO.Entity;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Starts the device stand-in (stubs/device) with two devices on the test network namespace's
    /// 10.77.1.2 and 10.77.1.3 and one that a phone holds on 10.77.1.4, and the app's UdpServer as
    /// MainWindow starts it.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public const string FanA = "A1-B2-C3-D4-E5-F1", FanB = "A1-B2-C3-D4-E5-F2";
        private readonly Process device;
        /// <summary>
        /// The app's own static map, read live, so its count and entries change as connections come
        /// and go.
        /// </summary>
        public readonly IDictionary Servers;
        // What the device stand-in printed, a line per command it took.
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Printed = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Toasts = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public DeviceFixture()
        {
            string folder = Path.GetDirectoryName(typeof(DeviceFixture).Assembly.Location);
            string program = Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "..", "..", "stubs", "device", "bin", "Release", "net48", "device.exe"));
            // Each argument reads name@address@MAC; a fourth field, android, marks Fan-C as held
            // by a phone.
            device = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" Fan-A@10.77.1.2@A1B2C3D4E5F1 Fan-B@10.77.1.3@A1B2C3D4E5F2 Fan-C@10.77.1.4@A1B2C3D4E5F3@android")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Assert.Equal("ready", device.StandardOutput.ReadLine());
            new Thread(() => { string line; while ((line = device.StandardOutput.ReadLine()) != null) Printed.Enqueue(line); }) { IsBackground = true }.Start();
            var udp = typeof(TcpServer).Assembly.GetType("DRATARO.Connect.UdpServer");
            // getInstance is static, hence the null target; it returns the server object the app
            // itself uses.
            object server = udp.GetMethod("getInstance").Invoke(null, null);
            // MainWindow shows these notices as toasts.
            udp.GetEvent("onEvent").AddEventHandler(server, new PostEvent<object>((name, code, key, data) => Toasts.Enqueue(name + ": " + data)));
            // The handler is subscribed before ServiceStart, so no notice raised at start-up is
            // missed.
            udp.GetMethod("ServiceStart").Invoke(server, null);
            // TcpHashMap is a static field, hence the null target; it is cast to the non-generic
            // IDictionary.
            Servers = (IDictionary)udp.GetField("TcpHashMap").GetValue(null);
        }

        public TcpServer Connected(string mac)
        {
            // Waits up to Until's default 15 seconds for the MAC to be in the map and its
            // TcpServer connected; the failure message names the MAC.
            Assert.True(Until(() => Servers.Contains(mac) && ((TcpServer)Servers[mac]).IsConnect), mac + " did not connect");
            return (TcpServer)Servers[mac];
        }

        // The app fills its maps on its own threads, so a look that meets one being changed
        // counts as not yet.
        public static bool Until(Func<bool> done, int seconds = 15)
        {
            // With seconds = 3 and 50 ms sleeps, done runs about 60 times before false is
            // returned; it always runs at least once, because the deadline is checked after it.
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                // Only the three exception kinds named in the filter count as not yet; any other
                // exception fails the test at once.
                try { if (done()) return true; }
                catch (Exception failure) when (failure is NullReferenceException || failure is InvalidOperationException || failure is ArgumentException) { }
                if (DateTime.Now > deadline) return false;
                Thread.Sleep(50);
            }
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
            // The device that a phone holds is announced once and not connected.
            Assert.True(DeviceFixture.Until(() => devices.Toasts.Contains("toast: Fan-C connected (Android)")));
            Assert.Equal(1, devices.Toasts.Count(toast => toast.Contains("Fan-C")));
            // Two entries, Fan-A and Fan-B: the phone-held Fan-C is announced but has no entry.
            Assert.Equal(2, devices.Servers.Count);
        }

        /// <summary>
        /// A relay on loopback between a TcpServer of the test's own and the phone-held Fan-C, so
        /// that a test can count the transfer requests the app sends, silence the device's
        /// replies, or end the connection as the device would.
        /// </summary>
        private sealed class Relay : IDisposable
        {
            private readonly System.Net.Sockets.TcpListener commands = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 50110);
            private readonly System.Net.Sockets.TcpListener data = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 50115);
            /// <summary>
            /// app is the accepted connection from the relay's TcpServer; fan is the relay's own
            /// connection to Fan-C.
            /// </summary>
            private readonly System.Net.Sockets.TcpClient app, fan;
            public readonly TcpServer Server = new TcpServer();
            /// <summary>
            /// Incremented by a pump thread with Interlocked and read by the test thread.
            /// </summary>
            public int FileRequests;
            /// <summary>
            /// volatile, so a change the test makes is seen by the pump threads.
            /// </summary>
            public volatile bool Silent;

            public Relay()
            {
                // Both listeners are up before Connect runs, so its connections find a listening
                // port.
                commands.Start();
                data.Start();
                // The accept starts first but is awaited only after Connect has started, since
                // Connect is what it waits for.
                var accepted = commands.AcceptTcpClientAsync();
                int result = 0;
                // Connect runs on its own thread because it waits for the fan's answers, which can
                // only flow once the pumps below are running.
                var connecting = new Thread(() => result = Server.Connect(2, "127.0.0.1", "127.0.0.1", "A1-B2-C3-D4-E5-F3"));
                connecting.Start();
                app = accepted.Result;
                fan = new System.Net.Sockets.TcpClient("10.77.1.4", 50110);
                Pump(app.GetStream(), fan.GetStream(), true);
                Pump(fan.GetStream(), app.GetStream(), false);
                // Joining first means result is read only after Connect returned, and 1 is the
                // value the test takes as connected.
                connecting.Join();
                Assert.Equal(1, result);
            }

            private void Pump(Stream from, Stream to, bool fromApp)
            {
                new Thread(() =>
                {
                    var buffer = new byte[65536];
                    int read;
                    try
                    {
                        while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Counts each read from the app whose second byte is the FileSend
                            // command; a read of a single byte has no second byte and is not
                            // counted.
                            if (fromApp && read > 1 && buffer[1] == Protocol.FileSend) Interlocked.Increment(ref FileRequests);
                            // Bytes from the app always pass, while the fan's replies are dropped
                            // for as long as Silent is set.
                            if (fromApp || !Silent) to.Write(buffer, 0, read);
                        }
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Closing the sockets ends both pumps through the exceptions they catch, and the
                // app sees its command connection end as it would if the device closed it.
                app.Close();
                fan.Close();
                commands.Stop();
                data.Stop();
            }
        }

        /// <summary>
        /// A device that ends the command connection is seen as gone at once.
        /// </summary>
        [Fact]
        public void NoticesADeviceThatClosesTheConnection()
        {
            TcpServer tcp;
            using (var relay = new Relay())
            {
                tcp = relay.Server;
                // Fan-C's name came through the relay, which shows the app spoke with the device.
                Assert.Equal("Fan-C", tcp.Info.device_name);
            }
            // After the relay is disposed, the app has 3 seconds to mark the connection down.
            Assert.True(DeviceFixture.Until(() => !tcp.IsConnect, 3));
        }

        /// <summary>
        /// A transfer that the device leaves unanswered is requested once a second until the user
        /// cancels it.
        /// </summary>
        [Fact]
        public void StopsRequestingATransferOnceCancelled()
        {
            using (var relay = new Relay())
            {
                // Silent is set before SendFile, so no answer to the transfer ever reaches the
                // app.
                relay.Silent = true;
                relay.Server.SendFile("quiet.jpg", 1000, 1, (string)Call("Times", "GetHexId"), 0, "");
                // Two requests within 5 seconds show that the request is repeated.
                Assert.True(DeviceFixture.Until(() => relay.FileRequests >= 2, 5));
                relay.Server.SendCancel();
                // The 1.5 seconds let a request already under way at cancel time be counted in the
                // baseline.
                Thread.Sleep(1500);
                int requests = relay.FileRequests;
                // 2.5 seconds covers two of the one-second repeats, so an unchanged count shows
                // that requesting stopped.
                Thread.Sleep(2500);
                Assert.Equal(requests, relay.FileRequests);
                relay.Server.Close();
            }
        }

        [Fact]
        public void ChangesTheDeviceSettings()
        {
            var fan = devices.Connected(DeviceFixture.FanB);
            var toasts = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Replacing postEvent routes this fan's notices to a queue that only this test reads.
            fan.postEvent = (name, code, key, data) => toasts.Enqueue(name + ": " + data);

            fan.Command_Send(Send.BrightControl(35));
            fan.Command_Send(Send.AngleControl(90));
            // Both values must show in Info, which the app fills from the fan's answers.
            Assert.True(DeviceFixture.Until(() => fan.Info.brightness == 35 && fan.Info.angle == 90));

            fan.Command_Send(Send.DeviceNameSetting("Hall", false));
            Assert.True(DeviceFixture.Until(() => toasts.Contains("settingwindow_devicename_toast: Device name changed.")));
            // An empty name is refused, and the app reports the failure as a toast.
            fan.Command_Send(Send.DeviceNameSetting("", false));
            Assert.True(DeviceFixture.Until(() => toasts.Contains("settingwindow_devicename_toast: The device name could not be changed.")));

            fan.SyncTime();
            // The clock toast carries a date, and only its current-year prefix is checked.
            Assert.True(DeviceFixture.Until(() => toasts.Any(toast => toast.StartsWith("settingwindow_toast: Clock synchronized: " + DateTime.Now.Year + "-"))));

            fan.Command_Send(Send.Switch(0));
            // QueryParameter asks for the settings again, so Info picks up the new name and
            // switch, while brightness keeps the 35 set above.
            fan.Command_Send(Send.QueryParameter());
            Assert.True(DeviceFixture.Until(() => fan.Info.device_name == "Hall" && fan.Info.device_switch == 0));
            Assert.Equal(35, fan.Info.brightness);
        }

        [Fact]
        public void ChangesModesNetworkAndPairingAndResets()
        {
            var fan = devices.Connected(DeviceFixture.FanA);
            var toasts = new System.Collections.Concurrent.ConcurrentQueue<string>();
            fan.postEvent = (name, code, key, data) => toasts.Enqueue(name + ": " + data);
            fan.Command_Send(Send.DisplayModeSetting(1));
            fan.Command_Send(Send.BleVolumeSetting((int)UartInstruct.BleVolume, 20));
            fan.Command_Send(Send.GestureControl((int)GestureControl.Enable));
            fan.Command_Send(Send.MatchCode(1));
            fan.Command_Send(Send.LanChange(0, "Office", "secret-1"));
            // Exactly one display-mode success toast may have arrived at this point.
            Assert.True(DeviceFixture.Until(() => toasts.Count(toast => toast == "settingwindow_toast_success: Display mode changed.") == 1
                && toasts.Contains("settingwindow_toast_success: Bluetooth setting saved.")
                && toasts.Contains("settingwindow_toast: Setting applied.")
                && toasts.Contains("settingwindow_toast_matchcode: Pairing set.")));
            // A mode the device does not have is refused, and no toast follows.
            fan.Command_Send(Send.DisplayModeSetting(5));
            // Waiting for this query's answer gives the refused mode command time to be handled
            // before the toast count below.
            fan.Command_Send(Send.QueryParameter());
            Assert.True(DeviceFixture.Until(() => fan.Info.lan_name == "Office" && fan.Info.volume == 20 && fan.Info.display_mode == 1
                && fan.Info.gesture_control == (int)GestureControl.Enable));
            Assert.Equal("secret-1", fan.Info.lan_password);
            // Still a single toast naming the display mode, so the refused mode 5 added none.
            Assert.Equal(1, toasts.Count(toast => toast.Contains("Display mode")));

            fan.Command_Send(Send.Reset(false));
            Assert.True(DeviceFixture.Until(() => toasts.Contains("settingwindow_toast: Device reset.")));
            fan.Command_Send(Send.QueryParameter());
            // A reset brings the display mode back to 0 and the volume to 10, replacing the 1 and
            // 20 set above.
            Assert.True(DeviceFixture.Until(() => fan.Info.display_mode == 0 && fan.Info.volume == 10));
        }

        // A static method of one of the app's internal DRATARO.Utils classes.
        private static object Call(string type, string method, params object[] args)
        {
            // Searches public and non-public static methods and takes the first with the given
            // name and parameter count; parameter types are not compared, so overloads of equal
            // length resolve to whichever is found first.
            return typeof(TcpServer).Assembly.GetType("DRATARO.Utils." + type)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(found => found.Name == method && found.GetParameters().Length == args.Length).Invoke(null, args);
        }

        // Cuts the picture for the device and sends it, as MainWindow's SendBack does for one
        // device, then waits for the transfer to end.
        private static int Upload(TcpServer fan, string name)
        {
            // Cut prepares the picture and resets the send state before the transfer starts.
            Cut(fan, name);
            fan.SendFile(name, 1000, 1, (string)Call("Times", "GetHexId"), 0, "");
            // SendCode 2 and 4 both end the wait; the tests expect 2 for a stored file and 4 for a
            // refused one.
            Assert.True(DeviceFixture.Until(() => fan.SendCode == 2 || fan.SendCode == 4, 30), "the upload of " + name + " did not end");
            return fan.SendCode;
        }

        private static void Cut(TcpServer fan, string name)
        {
            // A 320 by 320 picture in a single colour, saved as PNG in the temp folder.
            string picture = Path.Combine(Path.GetTempPath(), name + ".png");
            using (var bitmap = new System.Drawing.Bitmap(320, 320))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.OrangeRed);
                bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The per-fan folder under /tmp, named by the MAC, is created before clipImage runs.
            Call("FileTool", "CreateDirectory", "/tmp/" + fan.Mac + "/");
            var circle = new DeviceCircle(fan.Mac, new CirclePosition(0, 0, 320), new CirclePosition(0, 0, 320), 1);
            // One DeviceCircle for this fan, with the same CirclePosition(0, 0, 320) given twice;
            // clipImage must return true for the test to go on.
            Assert.True((bool)Call("DrawTool", "clipImage", new System.Collections.Generic.List<DeviceCircle> { circle }, picture, "1", 320, 320, false,
                new System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap>(), null));
            // ResetSend runs before each transfer, because Upload's wait ends on the first
            // SendCode of 2 or 4 it sees.
            fan.ResetSend();
        }

        [Fact]
        public void DarkensAPictureAndKeepsItsAlpha()
        {
            using (var bitmap = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                bitmap.SetPixel(0, 0, System.Drawing.Color.FromArgb(200, 100, 50, 20));
                Call("DrawTool", "setBrightness", bitmap, 30);
                // Each colour channel drops by 30 and stops at 0, so 100, 50 and 20 become 70, 20
                // and 0, while alpha stays 200.
                Assert.Equal(System.Drawing.Color.FromArgb(200, 70, 20, 0).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void UploadsAPicture()
        {
            var fan = devices.Connected(DeviceFixture.FanA);
            // The device stores a file only once picture bytes came over the data channel.
            Assert.Equal(2, Upload(fan, "sunrise.jpg"));
            // A picture shows in the list with type 0, unlike the converted files sent with type 2
            // further down.
            Assert.True(DeviceFixture.Until(() => fan.Files.Any(file => file.name == "sunrise.jpg" && file.type == 0)));
            // The device refuses a second file of the same name, and the transfer ends as failed.
            Assert.Equal(4, Upload(fan, "sunrise.jpg"));
            // The refused upload leaves a single entry of that name.
            Assert.Equal(1, fan.Files.Count(file => file.name == "sunrise.jpg"));
        }

        [Fact]
        public void ReadsPlaysMovesAndDeletesTheFileList()
        {
            var fan = devices.Connected(DeviceFixture.FanB);
            // DeleteFile(1, 0) empties the list, as the wait below shows, so the order checks
            // start from nothing.
            fan.Command_Send(Send.DeleteFile(1, 0));
            Assert.True(DeviceFixture.Until(() => fan.Files.Count == 0));
            Assert.Equal(2, Upload(fan, "first.jpg"));
            Assert.Equal(2, Upload(fan, "second.jpg"));
            // The list keeps the order in which the files were uploaded.
            Assert.True(DeviceFixture.Until(() => fan.Files.Select(file => file.name).SequenceEqual(new[] { "first.jpg", "second.jpg" })));

            fan.Command_Send(Send.PlayControl(1, 2));
            // PlayControl(1, 2) is expected to read back as 2, and PlayControl(2, 1) as 1001.
            Assert.True(DeviceFixture.Until(() => fan.PlayControl == 2));
            fan.Command_Send(Send.PlayControl(2, 1));
            Assert.True(DeviceFixture.Until(() => fan.PlayControl == 1001));

            fan.Command_Send(Send.SortFile(2, 1));
            // SortFile(2, 1) swaps the two entries.
            Assert.True(DeviceFixture.Until(() => fan.Files.Select(file => file.name).SequenceEqual(new[] { "second.jpg", "first.jpg" })));
            fan.Command_Send(Send.DeleteFile(0, 9));
            fan.Command_Send(Send.DeleteFile(0, 1));
            // After both deletions only first.jpg is left, so second.jpg, which the sort moved to
            // the front, is the entry removed.
            Assert.True(DeviceFixture.Until(() => fan.Files.Select(file => file.name).SequenceEqual(new[] { "first.jpg" })));
        }

        [Fact]
        public void UpdatesTheFirmwareFromAPackage()
        {
            var fan = devices.Connected(DeviceFixture.FanA);
            // A package that does not exist is passed first; the Printed check below shows that it
            // sent nothing.
            fan.updatePackage(Path.Combine(System.Windows.Forms.Application.StartupPath, "package", "missing.POVC"));
            // A package: an 8-byte header (0xFF, model, version 2.22) and the image that the device takes.
            string package = Path.Combine(System.Windows.Forms.Application.StartupPath, "package", "2.POVC");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            // 5008 bytes on disk: the 8-byte header followed by 5000 image bytes.
            File.WriteAllBytes(package, new byte[] { 0xFF, 2, 2, 22, 0, 0, 0, 0 }.Concat(Enumerable.Range(0, 5000).Select(i => (byte)i)).ToArray());
            fan.updatePackage(package);
            Assert.True(DeviceFixture.Until(() => fan.IsUpgrade));
            // Exactly one firmware line, with 5000 bytes, so only the image past the header
            // reached the device, and the missing package caused no transfer.
            Assert.Equal(new[] { "Fan-A firmware 5000 bytes" }, devices.Printed.Where(line => line.Contains("firmware")));
        }

        [Fact]
        public void ProjectsFramesUntilCancelled()
        {
            var fan = devices.Connected(DeviceFixture.FanA);
            // A device that is switched off refuses to project; StartProjection asks again every
            // two seconds, and the device takes it once it is on.
            fan.Command_Send(Send.Switch(0));
            // The fan must be off before projection is asked for.
            Assert.True(DeviceFixture.Until(() => fan.Info.device_switch == 0));
            fan.StartProjection();
            Assert.True(DeviceFixture.Until(() => devices.Printed.Count(line => line == "Fan-A 21") >= 1));
            // The refused request leaves projection off.
            Assert.False(fan.getProjectionState());
            fan.Command_Send(Send.Switch(1));
            Assert.True(DeviceFixture.Until(() => fan.Info.device_switch == 1 && fan.getProjectionState()));
            // Lets StartProjection's loop see the answer before anything else changes the flag it reads.
            Thread.Sleep(2500);
            using (var frame = new System.Drawing.Bitmap(64, 64))
            {
                // Each 64 by 64 frame is encoded by the app's own JPEG code before it is sent.
                fan.ProjectionSend((byte[])Call("TurboLibjpeg", "BitmapToJpeg", frame));
                fan.ProjectionSend((byte[])Call("TurboLibjpeg", "BitmapToJpeg", frame));
            }
            // Two frames sent, two frame lines printed.
            Assert.True(DeviceFixture.Until(() => devices.Printed.Count(line => line == "Fan-A projection JPEG frame") == 2));
            // Counted before cancelling, so the line that the cancel adds can be told apart from
            // the earlier requests.
            int asked = devices.Printed.Count(line => line == "Fan-A 21");
            fan.CancelProjection();
            // CancelProjection sends one more command of the same kind, and the projection state
            // reads false again.
            Assert.True(DeviceFixture.Until(() => devices.Printed.Count(line => line == "Fan-A 21") == asked + 1));
            Assert.False(fan.getProjectionState());
            // CancelProjection closes the data channel on a thread of its own a moment later.
            Thread.Sleep(500);
        }

        [Fact]
        public void PlacesSplicedDevices()
        {
            var fans = new[] { devices.Connected(DeviceFixture.FanA), devices.Connected(DeviceFixture.FanB) };
            // As NewJointWindow places each unit: joint model on, then its position and tier.
            for (int i = 0; i < fans.Length; i++)
            {
                fans[i].Command_Send(Send.JointModel(1));
                // Fan 0 goes to x 100 on tier 0 and fan 1 to x 300 on tier 1, both at y -50.
                fans[i].Command_Send(Send.SetCoord(100 + 200 * i, -50, i, 1));
            }
            Assert.True(DeviceFixture.Until(() => fans[0].Info.coordinate_x == 100 && fans[1].Info.coordinate_x == 300));
            Assert.Equal(-50, fans[1].Info.coordinate_y);
            Assert.Equal(1, fans[1].Info.coordinate_level);
            // isset shows that each fan took its position.
            Assert.True(fans[0].Info.isset && fans[1].Info.isset);
            Assert.Equal(1, fans[0].Info.joint_model);
        }

        [Fact]
        public void ExportsConvertedFilesToAFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            foreach (var fan in new[] { devices.Connected(DeviceFixture.FanA), devices.Connected(DeviceFixture.FanB) })
            {
                Cut(fan, "poster.jpg");
                fan.SendFile("poster.jpg", 1000, 1, (string)Call("Times", "GetHexId"), 0, folder);
                // The export is named after the fan's device name plus the picture name and .ftlv,
                // so two fans give two files in one folder.
                string exported = Path.Combine(folder, fan.Info.device_name + "_poster.jpg.ftlv");
                Assert.True(DeviceFixture.Until(() => fan.SendCode == 2 && File.Exists(exported)));
                byte[] file = File.ReadAllBytes(exported);
                // An exported file starts with the ASCII tag FTLV.
                Assert.Equal("FTLV", System.Text.Encoding.ASCII.GetString(file, 0, 4));
                // The 512-byte header, then the JPEG frame.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, file.Skip(512).Take(2));
            }
            // One file per fan and nothing else in the folder.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void SendsAConvertedFileWithProgressAndCancels()
        {
            var fan = devices.Connected(DeviceFixture.FanB);
            string folder = Path.Combine(Path.GetTempPath(), "ftlv-" + Guid.NewGuid().ToString("N"));
            Cut(fan, "clip.jpg");
            // Given a folder, SendFile writes the converted file there, and the path below is
            // where the test waits for it.
            fan.SendFile("clip.jpg", 1000, 1, (string)Call("Times", "GetHexId"), 0, folder);
            string clip = Path.Combine(folder, fan.Info.device_name + "_clip.jpg.ftlv");
            Assert.True(DeviceFixture.Until(() => fan.SendCode == 2 && File.Exists(clip)));
            // The exported file is then sent as file type 2 under a new name, with its length on
            // disk.
            fan.SendFTLVFile(clip, (int)new FileInfo(clip).Length, "clip.ftlv", 1000, 1, (string)Call("Times", "GetHexId"), 2);
            // The transfer must succeed and the list must show the new name with type 2.
            Assert.True(DeviceFixture.Until(() => fan.SendCode == 2 && fan.Files.Any(file => file.name == "clip.ftlv" && file.type == 2), 30));

            // A long file, cancelled part of the way through.
            string longer = Path.Combine(folder, "long.ftlv");
            // The clip's 512-byte header plus 12 MiB of zeros makes 12,583,424 bytes, long enough
            // to cancel part of the way through.
            File.WriteAllBytes(longer, File.ReadAllBytes(clip).Take(512).Concat(new byte[12 * 1024 * 1024]).ToArray());
            fan.SendFTLVFile(longer, (int)new FileInfo(longer).Length, "long.ftlv", 40, 300, (string)Call("Times", "GetHexId"), 2);
            // GetProgress gives a percentage.
            Assert.True(DeviceFixture.Until(() => fan.GetProgress(null, 0, 0) > 5, 30));
            fan.SendCancel();
            // Read right after the cancel; a value between 5 and 90 percent shows that the cancel
            // came part of the way through.
            double cancelled = fan.GetProgress(null, 0, 0);
            Thread.Sleep(1500);
            Assert.InRange(cancelled, 5, 90);
            // SendCode 3 marks the cancelled transfer.
            Assert.Equal(3, fan.SendCode);
            fan.Command_Send(Send.QueryFileList());
            Thread.Sleep(500);
            // The refreshed list must not show the cancelled file.
            Assert.DoesNotContain(fan.Files, file => file.name == "long.ftlv");
        }
    }
}
