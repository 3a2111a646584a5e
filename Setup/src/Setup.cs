/*
 * A wizard form that extracts an MSI embedded in its own assembly and runs msiexec silently into a
 * folder the user chooses, then checks the result on disk. Install validates the folder and runs
 * the installer on a worker thread. It then checks that the key files exist and that the Start
 * menu shortcut, and the desktop shortcut if one was requested, resolve to the installed
 * executable. Outcomes are kept in fields (installedPath, lastFailure, busy), and UpdateCopy turns
 * them into localized text. Because of that, switching language at any point re-renders the
 * current state rather than resetting it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Setup : Form {
    private const string PackageVersion = "2.0.25";
    private const string ProductCode = "{605AF400-EA9F-4CAD-A730-CFC8918B04F4}";
    private const string InstallKey = @"HKEY_CURRENT_USER\Software\VelraZo\Install";
    private readonly Label status, subtitle, version, result;
    private readonly ComboBox languages;
    private readonly Button install, browse, done;
    private readonly TextBox folder;
    private readonly CheckBox desktop;
    private readonly Label location;
    private SetupLanguage language = SetupLanguage.Default();
    private string installedPath;
    private bool installedDesktop, restartNeeded;
    private readonly bool reinstall;
    /// <summary>
    /// Null means no failure. Negative values are local check failures (-1 exception, -2 missing
    /// files, -3 shortcut mismatch), and positive values are msiexec exit codes.
    /// </summary>
    private int? lastFailure;
    /// <summary>
    /// Blocks a second Install call while one is running, for example from Enter via AcceptButton,
    /// and makes FormClosing cancel the close.
    /// </summary>
    private bool busy;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string productCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint capacity);

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Setup());
    }

    private Setup() {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(615, 352);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Color.FromArgb(243, 247, 252);
        ForeColor = Color.FromArgb(20, 34, 57);
        var icon = new PictureBox {
            Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(22, 24, 52, 52)
        };
        var brand = new Label {
            Text = "VelraZo", Font = new Font(Font.FontFamily, 21, FontStyle.Bold),
            Bounds = new Rectangle(90, 24, 342, 43)
        };
        subtitle = new Label { Bounds = new Rectangle(93, 75, 500, 45), ForeColor = Color.FromArgb(62, 80, 106) };
        languages = new ComboBox {
            Bounds = new Rectangle(470, 25, 122, 27), DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Language / 语言"
        };
        languages.Items.AddRange(SetupLanguage.Options);
        languages.SelectedItem = language;
        version = new Label {
            Bounds = new Rectangle(432, 55, 160, 19), TextAlign = ContentAlignment.MiddleRight,
            ForeColor = subtitle.ForeColor
        };
        location = new Label { Bounds = new Rectangle(23, 129, 230, 23) };
        folder = new TextBox {
            Bounds = new Rectangle(23, 155, 465, 26), BackColor = Color.White, ForeColor = ForeColor,
            Text = DefaultInstallFolder()
        };
        browse = new Button {
            Bounds = new Rectangle(497, 153, 95, 29), FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false, ForeColor = ForeColor,
            BackColor = Color.FromArgb(225, 235, 249)
        };
        browse.Click += delegate {
            using (var picker = new FolderBrowserDialog {
                Description = language.Get(Copy.BrowsePrompt), SelectedPath = folder.Text,
                ShowNewFolderButton = true }) { if (picker.ShowDialog(this) == DialogResult.OK)
                    folder.Text = picker.SelectedPath; }
        };
        desktop = new CheckBox { Checked = true, ForeColor = ForeColor, Bounds = new Rectangle(23, 194, 570, 25) };
        status = new Label { Bounds = new Rectangle(23, 231, 569, 58) };
        // Shares its top-left corner with the folder label, so it stays hidden until ShowInstalled
        // swaps it in for the folder controls.
        result = new Label { Bounds = new Rectangle(23, 129, 569, 95), Visible = false };
        install = new Button {
            Bounds = new Rectangle(472, 297, 120, 34), FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 }, BackColor = Color.FromArgb(22, 65, 113),
            ForeColor = Color.White, UseVisualStyleBackColor = false
        };
        install.Click += async delegate { await Install(); };
        done = new Button {
            Bounds = install.Bounds, FlatStyle = FlatStyle.Flat, BackColor = install.BackColor,
            ForeColor = install.ForeColor, UseVisualStyleBackColor = false, Visible = false
        };
        done.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { icon, brand, subtitle, version, languages, location, folder,
            browse, desktop, status, result, install, done });
        languages.SelectedIndexChanged += delegate { language = (SetupLanguage)languages.SelectedItem;
            UpdateCopy(); };
        AcceptButton = install;
        // When the product is already installed, the run becomes a repair. The folder is locked,
        // and the checkbox starts from whether a desktop shortcut currently exists.
        reinstall = MsiQueryProductState(ProductCode) == 5; // MSIINSTALLSTATE_DEFAULT: package is installed.
        if (reinstall) { folder.ReadOnly = true; browse.Enabled = false;
            desktop.Checked = File.Exists(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory), "VelraZo.lnk")); }
        UpdateCopy();
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// Rewrites all visible text in the selected language and picks the status by priority: a
    /// recorded success first, then a recorded failure, otherwise busy, repair-ready or ready. It
    /// runs on each language change and after each state change.
    /// </summary>
    private void UpdateCopy() {
        Text = language.Get(Copy.Title);
        subtitle.Text = language.Get(Copy.Brand);
        version.Text = language.Get(Copy.Version, PackageVersion);
        location.Text = language.Get(Copy.Folder);
        folder.AccessibleName = location.Text;
        browse.Text = language.Get(Copy.Browse);
        desktop.Text = language.Get(Copy.Desktop);
        install.Text = language.Get(reinstall ? Copy.Reinstall : Copy.Install);
        done.Text = language.Get(Copy.Finish);
        if (installedPath != null) {
            result.Text = language.Get(Copy.FolderResult, installedPath) + Environment.NewLine + Environment.NewLine
                + language.Get(Copy.DesktopResult, language.Get(installedDesktop ? Copy.Created : Copy.Skipped));
            status.Text = language.Get(restartNeeded ? Copy.Restart :
                installedDesktop ? Copy.CompleteDesktop : Copy.Complete);
        } else if (lastFailure.HasValue) ShowFailure(lastFailure.Value);
        else status.Text = language.Get(busy ? Copy.Working : reinstall ? Copy.ReinstallReady : Copy.Ready);
    }

    /// <summary>
    /// Only records the outcome and swaps the visible controls; the text comes from the UpdateCopy
    /// call in Install's finally block.
    /// </summary>
    private void ShowInstalled(string path, bool shortcut, bool restart) {
        installedPath = path; installedDesktop = shortcut; restartNeeded = restart;
        install.Visible = desktop.Visible = browse.Visible = folder.Visible = location.Visible = false;
        result.Visible = done.Visible = true; AcceptButton = done;
    }

    private void ShowFailure(int code) {
        // Codes -2 and -3 get their own messages, and any other negative code gets the generic
        // one. Non-negative codes are msiexec exit codes handled by DescribeInstallFailure. The
        // log location is always appended.
        status.Text = (code == -2 ? language.Get(Copy.MissingFiles)
            : code == -3 ? language.Get(Copy.ShortcutMismatch)
            : code < 0 ? language.Get(Copy.Unexpected)
            : DescribeInstallFailure(code, InstallationLog, language))
            + " " + language.Get(Copy.Log, "%TEMP%\\VelraZo-Setup.log");
    }

    private async Task Install() {
        if (busy) return;
        string target;
        // An ArgumentException from NormalizeFolder already carries localized text. A
        // NotSupportedException comes from Path.GetFullPath on malformed input.
        try { target = NormalizeFolder(folder.Text, language); }
        catch (ArgumentException failure) { status.Text = failure.Message; return; }
        catch (NotSupportedException) { status.Text = language.Get(Copy.InvalidPath); return; }
        // The checkbox is read here on the UI thread because the installer lambda runs on a pool
        // thread and must not touch controls. busy is set before UpdateCopy so that the status
        // shows the installing text.
        bool addDesktop = desktop.Checked; busy = true; lastFailure = null;
        install.Enabled = folder.Enabled = browse.Enabled = desktop.Enabled = languages.Enabled = false;
        UpdateCopy();
        try {
            var exitCode = await Task.Run(() => RunWindowsInstaller(target, addDesktop, reinstall));
            // 0 is success and 3010 is success with a reboot required, which becomes
            // restartNeeded. Either way the files and shortcuts are verified before success is
            // shown.
            if (exitCode == 0 || exitCode == 3010) {
                var app = Path.Combine(target, "VelraZo.exe");
                if (!HasAppFiles(target)) lastFailure = -2;
                else {
                    bool desktopOk = ShortcutPointsTo(Environment.SpecialFolder.DesktopDirectory, app);
                    // A shortcut counts only if it resolves to the new executable. If the desktop
                    // result differs from the request in either direction, the run fails with -3.
                    if (!ShortcutPointsTo(Environment.SpecialFolder.Programs, app) || desktopOk != addDesktop)
                        lastFailure = -3;
                    else ShowInstalled(target, desktopOk, exitCode == 3010);
                }
            } else lastFailure = exitCode;
        } catch (Exception) { lastFailure = -1; }
        finally {
            busy = false; languages.Enabled = true;
            // After a failure, the form is unlocked for another try. After success the input
            // controls stay disabled and are hidden by ShowInstalled.
            if (lastFailure.HasValue) install.Enabled = folder.Enabled = desktop.Enabled = true;
            if (lastFailure.HasValue) browse.Enabled = !reinstall;
            UpdateCopy();
        }
    }

    /// <summary>
    /// All three files must exist; the one under the x86 subfolder is included as well.
    /// </summary>
    private static bool HasAppFiles(string path) {
        return File.Exists(Path.Combine(path, "VelraZo.exe"))
            && File.Exists(Path.Combine(path, "VelraZo.UI.dll"))
            && File.Exists(Path.Combine(path, @"x86\avcodec-58.dll"));
    }

    /// <summary>
    /// Opens an existing .lnk through the WScript.Shell COM object by late binding and reads its
    /// TargetPath. It returns false if the shortcut is missing, its target is absent, or COM fails.
    /// </summary>
    private static bool ShortcutPointsTo(Environment.SpecialFolder folder, string target) {
        string shortcut = Path.Combine(Environment.GetFolderPath(folder), "VelraZo.lnk");
        if (!File.Exists(shortcut)) return false;
        object shell = null, link = null;
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null,
                shell, new object[] { shortcut });
            var actual = link.GetType().InvokeMember("TargetPath",
                BindingFlags.GetProperty, null, link, null) as string;
            return !string.IsNullOrEmpty(actual) && File.Exists(actual)
                && string.Equals(CanonicalPath(actual), CanonicalPath(target), StringComparison.OrdinalIgnoreCase);
        } catch (COMException) { return false; }
        catch (TargetInvocationException) { return false; }
        finally {
            // Releases the COM objects eagerly so that the shortcut file is not held by a wrapper
            // waiting for garbage collection.
            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    private static string CanonicalPath(string path) {
        var result = new StringBuilder(512);
        // When the buffer is too small, GetLongPathName returns the size needed including the
        // terminator. For example, a 600-character result with capacity 512 returns 601, so
        // capacity grows to at least 602 and the call repeats.
        uint length = GetLongPathName(path, result, (uint)result.Capacity);
        if (length >= (uint)result.Capacity) {
            result.EnsureCapacity((int)length + 1);
            length = GetLongPathName(path, result, (uint)result.Capacity);
        }
        // 0 means the call failed, for example because the path does not exist, so the path is
        // only made absolute.
        return length == 0 ? Path.GetFullPath(path) : result.ToString();
    }

    private static string DefaultInstallFolder()
    {
        string fallback = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "VelraZo");
        // Reuses the location stored by a previous install, if any. Registry.GetValue yields null
        // when the key is absent, which leads to the per-user AppData fallback.
        string existing = Registry.GetValue(InstallKey, "Location", null) as string;
        return !string.IsNullOrEmpty(existing) ? existing : fallback;
    }

    private static string DescribeInstallFailure(int code, string log, SetupLanguage copy)
    {
        // 1618 is msiexec's code for another installation already in progress.
        if (code == 1618) return copy.Get(Copy.Busy);
        // Scans the verbose log for a line containing that error text and reports the rollback
        // message if one is found. A log that cannot be read is ignored, and the generic message
        // with the code is used.
        try { if (File.Exists(log)) foreach (var line in File.ReadLines(log)) if (line.IndexOf("Error 1926",
            StringComparison.OrdinalIgnoreCase) >= 0) return copy.Get(Copy.Rollback); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return copy.Get(Copy.Error, code);
    }

    private static string NormalizeFolder(string value, SetupLanguage copy) {
        string trimmed = value.Trim();
        // Only drive-absolute paths pass, so relative, drive-relative and UNC forms fail here. For
        // example, "D:Apps" fails at index 2, and quotes are refused because the path is embedded
        // in the msiexec command line.
        if (trimmed.Length < 3 || trimmed[1] != ':' || trimmed[2] != Path.DirectorySeparatorChar ||
            trimmed.IndexOf('"') >= 0) throw new ArgumentException(copy.Get(Copy.InvalidPath));
        // For example, " D:\Apps\ " becomes "D:\Apps". "C:\" trims to "C:", which is shorter than
        // three characters and is rejected as a drive root on the next line.
        try { trimmed = Path.GetFullPath(trimmed).TrimEnd(Path.DirectorySeparatorChar); }
        catch (ArgumentException) { throw new ArgumentException(copy.Get(Copy.InvalidPath)); }
        if (trimmed.Length < 3) throw new ArgumentException(copy.Get(Copy.RootPath));
        // Refuses a folder that already holds SpinDisplay.exe.
        if (File.Exists(Path.Combine(trimmed, "SpinDisplay.exe"))) throw new ArgumentException(copy.Get(Copy.OtherApp));
        return trimmed;
    }

    private static string InstallationLog {
        get { return Path.Combine(Path.GetTempPath(), "VelraZo-Setup.log"); }
    }

    /// <summary>
    /// Blocks until msiexec exits, which is why Install calls it through Task.Run. It returns
    /// msiexec's exit code, and it throws if extraction or process start fails.
    /// </summary>
    private static int RunWindowsInstaller(string target, bool addDesktop, bool reinstall) {
        var packageDirectory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "VelraZoInstaller", PackageVersion);
        Directory.CreateDirectory(packageDirectory);
        string msi = Path.Combine(packageDirectory, "VelraZo.msi");
        // A unique temporary name means a crashed or concurrent extraction cannot leave a partial
        // file at the MSI path itself.
        string temporaryMsi = Path.Combine(packageDirectory, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("VelraZo.msi"))
            using (var output = File.Create(temporaryMsi)) {
                if (embedded == null) throw new InvalidOperationException("Missing embedded MSI.");
                embedded.CopyTo(output);
            }
            // Move only after the extracted MSI is completely written.
            if (File.Exists(msi)) File.Replace(temporaryMsi, msi, null); else File.Move(temporaryMsi, msi);
            // The command runs a silent install (/qn) with no automatic reboot and a verbose log.
            // The install folder and the desktop-shortcut flag go in as public properties. A
            // repair adds REINSTALL=ALL with the v mode so that the package is re-cached from the
            // extracted file.
            var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                "/i \"" + msi + "\" INSTALLDIR=\"" + target + "\" DESKTOPSHORTCUT=" +
                    (addDesktop ? "1" : "0") + (reinstall
                        ? " REINSTALL=ALL REINSTALLMODE=vamus" : " REINSTALLMODE=amus")
                    + " /qn /norestart /l*v \"" + InstallationLog + "\"") { UseShellExecute = false });
            // The finally block below removes the temporary file whenever extraction or the move
            // did not consume it.
            using (process) { process.WaitForExit(); return process.ExitCode; }
        } finally { try { if (File.Exists(temporaryMsi)) File.Delete(temporaryMsi); }
            catch (IOException) { } }
    }
}
