/*
 * Checks that network failures passed to ErrorLog.log become classified one-line entries in
 * connection.log, and that the log moves to connection.previous.log once it reaches 512 KiB. The
 * constructor deletes the folder, so each test starts without a log.
 */
using System;
using System.IO;
using System.Net.Sockets;
using DRATARO.Utils;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// The app reports network failures through ErrorLog.log, which hands them to Diagnostics.
    /// </summary>
    [Collection("Network")]
    public class DiagnosticsTests
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "VelraZoDiagnostics");
        private static readonly string LogFile = Path.Combine(Folder, "connection.log");

        public DiagnosticsTests()
        {
            // The recursive delete also removes the connection.previous.log that the rotation test
            // leaves behind.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        // ErrorLog.log reads the stack of an exception that was thrown, as the app's catch blocks give it.
        private static void Log(string title, Exception error)
        {
            try { throw error; }
            catch (Exception thrown) { ErrorLog.log(title, thrown); }
        }

        [Fact]
        public void RecordsClassifiedLinesAndSkipsUnknownTitles()
        {
            Log("connect", new SocketException((int)SocketError.ConnectionRefused));
            Log("设备1 建立数据通道失败", new IOException());
            Log("command Ansysend", new InvalidOperationException());
            Log("something else", new IOException());
            // Of these five calls only the first three write lines. The unknown title and the
            // legacy call with a null exception add nothing.
            Diagnostics.RecordLegacyNetworkError("connect", null);
            var lines = File.ReadAllLines(LogFile);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith(" control-connect SocketException/ConnectionRefused", lines[0]);
            Assert.EndsWith(" upload-data-connect IOException", lines[1]);
            Assert.EndsWith(" control-send InvalidOperationException", lines[2]);
            // Each line starts with a timestamp that parses as a DateTimeOffset, followed by a
            // space.
            Assert.True(DateTimeOffset.TryParse(lines[0].Split(' ')[0], out _));
        }

        [Fact]
        public void RotatesTheLogPast512KiB()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(LogFile, new string('x', 512 * 1024));
            Log("send image", new IOException());
            // One line is left, so the full 524288-byte file was moved aside before the new entry
            // was written, not after it.
            Assert.Single(File.ReadAllLines(LogFile));
            File.AppendAllText(LogFile, new string('y', 512 * 1024));
            Log("send video", new IOException());
            Assert.Single(File.ReadAllLines(LogFile));
            // The second rotation replaces the previous log with the file that held the image
            // entry.
            Assert.Contains("upload-image", File.ReadAllText(Path.Combine(Folder, "connection.previous.log")));
        }
    }
}
