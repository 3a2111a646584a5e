using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace VelraZo.Tests
{
    public class DiagnosticsTests
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "VelraZoDiagnostics");
        private static readonly string Log = Path.Combine(Folder, "connection.log");

        public DiagnosticsTests()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        [Fact]
        public void RecordsClassifiedLinesAndSkipsUnknownTitles()
        {
            Diagnostics.RecordLegacyNetworkError("connect", new SocketException((int)SocketError.ConnectionRefused));
            Diagnostics.RecordLegacyNetworkError("设备1 建立数据通道失败", new IOException());
            Diagnostics.RecordLegacyNetworkError("command Ansysend", new InvalidOperationException());
            Diagnostics.RecordLegacyNetworkError("something else", new IOException());
            Diagnostics.RecordLegacyNetworkError("connect", null);
            var lines = File.ReadAllLines(Log);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith(" control-connect SocketException/ConnectionRefused", lines[0]);
            Assert.EndsWith(" upload-data-connect IOException", lines[1]);
            Assert.EndsWith(" control-send InvalidOperationException", lines[2]);
            Assert.True(DateTimeOffset.TryParse(lines[0].Split(' ')[0], out _));
        }

        [Fact]
        public void RotatesTheLogPast512KiB()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Log, new string('x', 512 * 1024));
            Diagnostics.RecordLegacyNetworkError("send image", new IOException());
            Assert.Single(File.ReadAllLines(Log));
            File.AppendAllText(Log, new string('y', 512 * 1024));
            Diagnostics.RecordLegacyNetworkError("send video", new IOException());
            Assert.Single(File.ReadAllLines(Log));
            Assert.Contains("upload-image", File.ReadAllText(Path.Combine(Folder, "connection.previous.log")));
        }
    }
}
