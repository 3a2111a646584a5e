using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Drives the installer's own form, as Main creates it, under Mono and Xvfb, with the
    /// msiexec, msi.dll and kernel32.dll stand-ins of stubs/. Each test keeps the stand-in's
    /// product records in a folder of its own. Folders are typed as a user types them on Windows
    /// ("C:/…"); Mono makes them relative to the working folder.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private static readonly Assembly Installer = Assembly.Load("Setup");
        private readonly string state = Path.Combine(Path.GetTempPath(), "msi-state-" + Guid.NewGuid().ToString("N"));
        private readonly string folder = "C:/Apps-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public SetupTests()
        {
            Environment.SetEnvironmentVariable("MSI_STANDIN_STATE", state);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSI_STANDIN_STATE", null);
        }

        private static Form NewSetup()
        {
            return (Form)Activator.CreateInstance(Installer.GetType("Setup"), true);
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static string Copy(string name, params object[] values)
        {
            var english = ((Array)Installer.GetType("SetupLanguage").GetField("Options").GetValue(null)).GetValue(1);
            var key = Enum.Parse(Installer.GetType("Copy"), name);
            return (string)english.GetType().GetMethod("Get").Invoke(english, new[] { key, values });
        }

        // Clicks Install with the given folder and desktop choice, and waits for the run to end.
        private static string Install(Form setup, string path, bool desktop = true)
        {
            Field<TextBox>(setup, "folder").Text = path;
            Field<CheckBox>(setup, "desktop").Checked = desktop;
            var run = (Task)setup.GetType().GetMethod("Install", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(setup, null);
            var deadline = DateTime.Now.AddMinutes(1);
            while (!run.IsCompleted && DateTime.Now < deadline) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(run.IsCompleted);
            return Field<Label>(setup, "status").Text;
        }

        private static string Log()
        {
            return File.ReadAllText(Path.Combine(Path.GetTempPath(), "VelraZo-Setup.log"));
        }

        [Fact]
        public void OpensInUserLanguageAndSwitchesLanguage()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ko-KR");
            using (var setup = NewSetup())
            {
                Assert.Equal("VelraZo 설치", setup.Text);
                var languages = Field<ComboBox>(setup, "languages");
                var install = Field<Button>(setup, "install");
                languages.SelectedIndex = 1;
                Assert.Equal("VelraZo Setup", setup.Text);
                languages.SelectedIndex = languages.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == "日本語");
                Assert.Equal("VelraZo セットアップ", setup.Text);
                Assert.Equal("インストール", install.Text);
            }
        }

        [Fact]
        public void BrowseTakesTheFolderPicked()
        {
            string picked = Path.GetFullPath("Picked");
            Directory.CreateDirectory(picked);
            using (var setup = NewSetup())
            using (var accept = new System.Windows.Forms.Timer { Interval = 500 })
            {
                setup.Show();
                var box = Field<TextBox>(setup, "folder");
                box.Text = picked;
                string prompt = null;
                accept.Tick += delegate
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != setup && form.Visible);
                    if (dialog == null) return;
                    accept.Stop();
                    prompt = string.Join(" ", dialog.Controls.Cast<Control>().Select(control => control.Text));
                    box.Text = "";
                    dialog.AcceptButton.PerformClick();
                };
                accept.Start();
                Field<Button>(setup, "browse").PerformClick();
                Assert.Contains(Copy("BrowsePrompt"), prompt);
                Assert.Equal(picked, box.Text);
            }
        }

        [Fact]
        public void RefusesBadFolders()
        {
            Directory.CreateDirectory("C:/Other");
            File.WriteAllText("C:/Other/SpinDisplay.exe", "");
            using (var setup = NewSetup())
            {
                Assert.Equal(Copy("InvalidPath"), Install(setup, ""));
                Assert.Equal(Copy("InvalidPath"), Install(setup, "Apps/VelraZo"));
                Assert.Equal(Copy("InvalidPath"), Install(setup, "C:/\"Apps\""));
                Assert.Equal(Copy("OtherApp"), Install(setup, " C:/Other/ "));
                Assert.False(File.Exists(Path.Combine(state, "{605AF400-EA9F-4CAD-A730-CFC8918B04F4}")));
            }
        }

        /// <summary>
        /// The files and shortcuts land, but Setup's shortcut check needs the WScript.Shell COM
        /// object, which Mono cannot create, so the run ends with the unexpected-failure text.
        /// </summary>
        [Fact]
        public void InstallsThePackageIntoTheChosenFolder()
        {
            string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VelraZo.lnk");
            File.Delete(desktopLink);
            using (var setup = NewSetup())
            {
                string status = Install(setup, folder, false);
                string target = Path.GetFullPath(folder);
                Assert.True(File.Exists(Path.Combine(target, "VelraZo.exe")));
                Assert.True(File.Exists(Path.Combine(target, "VelraZo.UI.dll")));
                Assert.True(File.Exists(Path.Combine(target, "x86", "avcodec-58.dll")));
                Assert.True(File.Exists("VelraZo.lnk"));
                Assert.False(File.Exists(desktopLink));
                Assert.Contains("INSTALLDIR=" + target + " DESKTOPSHORTCUT=0", Log());
                Assert.Equal(Copy("Unexpected") + " " + Copy("Log", "%TEMP%\\VelraZo-Setup.log"), status);
            }
            using (var setup = NewSetup())
            {
                Install(setup, folder + "-desktop", true);
                Assert.True(File.Exists(desktopLink));
            }
        }

        /// <summary>
        /// The installed folder comes back from the package's registry value as the full path
        /// that Setup passed; on Linux that path has no drive letter, so Setup's folder check
        /// refuses the repair run here.
        /// </summary>
        [Fact]
        public void OpensInRepairModeOnceInstalled()
        {
            using (var setup = NewSetup()) Install(setup, folder);
            using (var setup = NewSetup())
            {
                Assert.Equal(Copy("Reinstall"), Field<Button>(setup, "install").Text);
                Assert.Equal(Copy("ReinstallReady"), Field<Label>(setup, "status").Text);
                var box = Field<TextBox>(setup, "folder");
                Assert.True(box.ReadOnly);
                Assert.False(Field<Button>(setup, "browse").Enabled);
                // Mono's registry keeps a key as the process first read it, so in this test
                // process the value may be that of an earlier test's install.
                Assert.EndsWith("/", box.Text);
                Assert.True(File.Exists(Path.Combine(box.Text, "VelraZo.exe")));
                Assert.Equal(Copy("InvalidPath"), Install(setup, box.Text));
            }
        }

        /// <summary>
        /// A Linux exit status keeps only the low byte of msiexec's code, so 1618 and 1603 reach
        /// Setup as 82 and 67, and 1618 gets the generic text rather than its own.
        /// </summary>
        [Fact]
        public void ReportsInstallerFailures()
        {
            using (var setup = NewSetup())
            {
                Directory.CreateDirectory(state);
                using (var running = new FileStream(Path.Combine(state, "msiexec.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    running.Lock(0, 1);
                    Assert.StartsWith(Copy("Error", 1618 & 0xFF), Install(setup, folder));
                    Assert.Contains("Error 1618", Log());
                }

                Directory.CreateDirectory("C:");
                File.WriteAllText("C:/Blocked", "");
                Assert.StartsWith(Copy("Rollback"), Install(setup, "C:/Blocked/VelraZo"));
                Assert.Contains("Error 1926", Log());

                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(entry => entry.Contains("msiexec"))));
                try { Assert.StartsWith(Copy("Error", 1603 & 0xFF), Install(setup, folder)); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
                Assert.True(Field<Button>(setup, "install").Enabled);
            }
        }
    }
}
