/*
 * Stand-in for Windows Installer's msiexec.exe, for running Setup.exe under Mono. It takes
 * "/i package PROPERTY=value ... /qn /norestart /l*v log", reads the real package with msitools
 * (msiinfo for its tables, msiextract for its files) and installs it:
 * - the files of the INSTALLDIR tree into the INSTALLDIR property's folder, rolled back when one
 *   cannot be written (the log then holds "Error 1926" and the exit code is 1603);
 * - the features whose Condition rows (PROPERTY = "v" or PROPERTY <> "v") do not switch them off,
 *   with their registry values (HKCU, in Mono's registry) and shortcuts (minimal Shell Link files
 *   in the folders that Mono gives for the Start menu and the desktop);
 * - a record of the product in its state folder (MSI_STANDIN_STATE, else
 *   ~/.local/share/msi-standin), named by the ProductCode and holding INSTALLDIR, which
 *   stubs/winapi answers MsiQueryProductState from.
 * A second run while one holds the state folder's lock returns 1618; a package or command line
 * it cannot read returns 1620 or 1639, and a tool that fails 1603.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Program
{
    private const int Success = 0, Fatal = 1603, AlreadyRunning = 1618, BadPackage = 1620, BadCommandLine = 1639;
    private static StreamWriter log;

    private static int Main(string[] args)
    {
        string package = null, logPath = null;
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.Equals("/i", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) package = args[++i];
            else if (arg.StartsWith("/l", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) logPath = args[++i];
            else if (arg.StartsWith("/")) continue;
            else if (arg.Contains("=")) properties[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            else return BadCommandLine;
        }
        if (logPath != null) log = new StreamWriter(logPath, false, Encoding.UTF8) { AutoFlush = true };
        try
        {
            Log("=== Verbose logging started: " + DateTime.Now + " Command line: " + string.Join(" ", args) + " ===");
            if (package == null || !File.Exists(package)) { Log("Error 1620. The installation package could not be opened."); return BadPackage; }
            string state = Environment.GetEnvironmentVariable("MSI_STANDIN_STATE");
            if (string.IsNullOrEmpty(state))
                state = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share", "msi-standin");
            Directory.CreateDirectory(state);
            // A record lock on the state folder's lock file, which other processes see.
            using (var running = new FileStream(Path.Combine(state, "msiexec.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try { running.Lock(0, 1); }
                catch (IOException)
                {
                    Log("Error 1618. Another installation is already in progress.");
                    return AlreadyRunning;
                }
                int result = Install(package, properties, state);
                Log("=== Logging stopped: " + DateTime.Now + " === MainEngineThread is returning " + result);
                return result;
            }
        }
        catch (ToolException failure)
        {
            Log("Error 2350. " + failure.Message);
            return Fatal;
        }
        finally
        {
            log?.Dispose();
        }
    }

    private static void Log(string line)
    {
        log?.WriteLine(line);
    }

    private sealed class ToolException : Exception
    {
        public ToolException(string message) : base(message) { }
    }

    // A tool's standard output; a tool that cannot start or fails throws ToolException.
    private static string Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool, string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        try
        {
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new ToolException(tool + " returned " + process.ExitCode);
                return output;
            }
        }
        catch (System.ComponentModel.Win32Exception failure)
        {
            throw new ToolException(tool + ": " + failure.Message);
        }
    }

    // The rows of one table, from msiinfo's IDT export (three header lines, then tab-separated rows).
    private static List<string[]> Table(string package, string table)
    {
        return Run("msiinfo", "export", package, table).Split('\n').Skip(3).Where(line => line.Length > 0)
            .Select(line => line.TrimEnd('\r').Split('\t')).ToList();
    }

    private static int Install(string package, Dictionary<string, string> properties, string state)
    {
        foreach (var row in Table(package, "Property"))
            if (!properties.ContainsKey(row[0])) properties[row[0]] = row[1];
        if (!properties.TryGetValue("ProductCode", out string productCode)) { Log("Error 1620. The package has no ProductCode."); return BadPackage; }
        Log("Property(S): ProductCode = " + productCode);

        // Each directory's path inside the package: "." keeps the parent's, "short|long" takes the long name.
        var directories = Table(package, "Directory").ToDictionary(row => row[0], row => row);
        Func<string, string> relative = null;
        relative = id =>
        {
            var row = directories[id];
            string name = row[2].Contains("|") ? row[2].Split('|')[1] : row[2];
            string parent = row[1].Length == 0 ? "" : relative(row[1]);
            return name == "." || name == "SourceDir" ? parent : Path.Combine(parent, name);
        };
        string target = properties.TryGetValue("INSTALLDIR", out string installDir) && installDir.Length > 0
            ? installDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relative("INSTALLDIR"));
        properties["INSTALLDIR"] = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        string extracted = Path.Combine(Path.GetTempPath(), "msi-standin-" + Guid.NewGuid().ToString("N"));
        Run("msiextract", "-C", extracted, package);
        var written = new List<string>();
        try
        {
            string source = Path.Combine(extracted, relative("INSTALLDIR"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, file.Substring(source.Length + 1));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination, true);
                    written.Add(destination);
                    Log("Executing op: FileCopy(Name=" + destination + ")");
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                {
                    Log("Error 1926. Could not write the file '" + destination + "' or its rollback copy: " + failure.Message);
                    foreach (string done in written) File.Delete(done);
                    Log("Product: " + properties["ProductName"] + " -- Installation failed.");
                    return Fatal;
                }
            }
        }
        finally
        {
            Directory.Delete(extracted, true);
        }

        // Features switched off by their conditions, and the components that stay.
        var off = Table(package, "Condition").Where(row => row[1] == "0" && Holds(row[2], properties)).Select(row => row[0]).ToList();
        var components = Table(package, "FeatureComponents").Where(row => !off.Contains(row[0])).Select(row => row[1]).ToList();
        foreach (var row in Table(package, "Registry").Where(row => components.Contains(row[5])))
        {
            object value = row[4].StartsWith("#") ? (object)int.Parse(row[4].Substring(1)) : Format(row[4], properties);
            Registry.SetValue(@"HKEY_CURRENT_USER\" + row[2], row[3], value);
        }
        var keyFiles = Table(package, "Component").ToDictionary(row => row[0], row => row[5]);
        var fileNames = Table(package, "File").ToDictionary(row => row[0], row => row[2].Contains("|") ? row[2].Split('|')[1] : row[2]);
        foreach (var row in Table(package, "Shortcut").Where(row => components.Contains(row[3])))
        {
            // An advertised shortcut names a feature and points at its component's key file.
            string linkTarget = row[4].StartsWith("[") ? Format(row[4], properties)
                : Path.Combine(target, fileNames[keyFiles[row[3]]]);
            string folder = row[1] == "DesktopFolder" ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : row[1] == "ProgramMenuFolder" ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Format("[" + row[1] + "]", properties);
            string name = (row[2].Contains("|") ? row[2].Split('|')[1] : row[2]) + ".lnk";
            if (folder.Length > 0) Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), ShellLink(linkTarget));
            Log("Executing op: ShortcutCreate(Name=" + Path.Combine(folder, name) + ", Target=" + linkTarget + ")");
        }
        File.WriteAllText(Path.Combine(state, productCode), target);
        Log("Product: " + properties["ProductName"] + " -- Installation completed successfully.");
        return Success;
    }

    // [PROPERTY] references replaced by their values.
    private static string Format(string value, Dictionary<string, string> properties)
    {
        return Regex.Replace(value, @"\[([A-Za-z_][A-Za-z0-9_.]*)\]",
            match => properties.TryGetValue(match.Groups[1].Value, out string found) ? found : "");
    }

    private static bool Holds(string condition, Dictionary<string, string> properties)
    {
        var match = Regex.Match(condition, "^\\s*([A-Za-z_][A-Za-z0-9_.]*)\\s*(<>|=)\\s*\"([^\"]*)\"\\s*$");
        if (!match.Success) return false;
        properties.TryGetValue(match.Groups[1].Value, out string value);
        bool equal = (value ?? "") == match.Groups[3].Value;
        return match.Groups[2].Value == "=" ? equal : !equal;
    }

    /// <summary>
    /// A Shell Link (.lnk) file with only a LinkInfo structure that holds the target's local
    /// path: the header with its CLSID and the HasLinkInfo flag, then LinkInfo with its local base
    /// path and an empty common path suffix.
    /// </summary>
    private static byte[] ShellLink(string target)
    {
        byte[] path = Encoding.Default.GetBytes(target + "\0");
        var link = new MemoryStream();
        var writer = new BinaryWriter(link);
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02); // HasLinkInfo
        writer.Write(0x20); // FILE_ATTRIBUTE_ARCHIVE
        writer.Write(new byte[24 + 4 + 4 + 4 + 2 + 2 + 4 + 4]);
        int headerSize = 0x1C, volumeSize = 0x11;
        writer.Write(headerSize + volumeSize + path.Length + 1); // LinkInfoSize
        writer.Write(headerSize);
        writer.Write(0x01); // VolumeIDAndLocalBasePath
        writer.Write(headerSize); // VolumeIDOffset
        writer.Write(headerSize + volumeSize); // LocalBasePathOffset
        writer.Write(0); // CommonNetworkRelativeLinkOffset
        writer.Write(headerSize + volumeSize + path.Length); // CommonPathSuffixOffset
        writer.Write(volumeSize);
        writer.Write(3); // DRIVE_FIXED
        writer.Write(0); // serial number
        writer.Write(0x10); // VolumeLabelOffset
        writer.Write((byte)0);
        writer.Write(path);
        writer.Write((byte)0);
        writer.Write(0); // terminal block
        return link.ToArray();
    }
}
