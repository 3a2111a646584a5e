/*
 * Appends one timestamped line per recognised network failure to connection.log in a per-user
 * folder, and moves off-thread disconnect notices onto a window's dispatcher. Both paths write
 * through Write, which serialises access with a lock and rotates the file once it passes 512 KiB.
 * I/O and access errors while logging are swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace VelraZo
{
    public static class Diagnostics
    {
        // Kept under the user's local application data.
        private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "VelraZoDiagnostics");
        /// <summary>
        /// Guards the size check, rotation and append together, so concurrent writers neither
        /// interleave lines nor rotate twice.
        /// </summary>
        private static readonly object Gate = new object();

        // Maps the title of a network error to a connection stage and records
        // the exception type, with the socket error code when there is one.
        public static void RecordLegacyNetworkError(string title, Exception error)
        {
            // A null error or an empty title records nothing.
            if (error == null || string.IsNullOrEmpty(title)) return;
            string stage;
            // The substring test runs before the exact-match switch, so any title containing this
            // text maps here; titles matching no case return without writing.
            if (title.IndexOf("建立数据通道失败", StringComparison.Ordinal) >= 0) stage = "upload-data-connect";
            else switch (title)
            {
                case "connect": stage = "control-connect"; break;
                case "receive": stage = "control-receive"; break;
                case "command Ansysend": case "command send": stage = "control-send"; break;
                case "data send": stage = "upload-data-send"; break;
                case "send video": stage = "upload-video"; break;
                case "send image": stage = "upload-image"; break;
                default: return;
            }
            var socket = error as SocketException;
            // A SocketException with ConnectionRefused records
            // "SocketException/ConnectionRefused"; other exceptions record only the type name.
            Write(stage, error.GetType().Name + (socket == null ? "" : "/" + socket.SocketErrorCode));
        }

        private static void Write(string stage, string result)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(DirectoryPath);
                    string path = Path.Combine(DirectoryPath, "connection.log");
                    // Round-trip "o" format keeps the UTC offset and is culture-independent.
                    string line = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture)
                        + " " + stage + " " + result + Environment.NewLine;
                    // Past 524288 bytes, the log is copied over any earlier backup and restarted
                    // with the new line, so at most two files exist.
                    if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    {
                        File.Copy(path, Path.Combine(DirectoryPath, "connection.previous.log"), true);
                        File.WriteAllText(path, line);
                    }
                    else File.AppendAllText(path, line);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // A disconnect (code -1) seen off the window's thread is handed to the
        // window's TcpReceive on its dispatcher.
        public static bool QueueDisconnect(Window owner, string key, int code, byte[] data)
        {
            // False tells the caller to handle the notice itself: not a disconnect, already on the
            // window's thread, or no handler found. True means it was queued, or dropped because
            // the dispatcher is shutting down.
            if (code != -1) return false;
            if (owner.Dispatcher.CheckAccess()) return false;
            if (owner.Dispatcher.HasShutdownStarted) return true;
            // Looks up a non-public instance method on the window's runtime type; its parameters
            // must accept (string, int, byte[]) or Invoke throws on the dispatcher thread.
            var handler = owner.GetType().GetMethod("TcpReceive",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (handler == null) return false;

            // Returns at once; the log line is written on the window's thread just before the
            // handler runs.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Write("control-disconnected", "ui-update-dispatched");
                handler.Invoke(owner, new object[] { key, code, data });
            }));
            return true;
        }
    }
}
