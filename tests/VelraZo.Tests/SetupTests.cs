using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VelraZo.Tests
{
    /// <summary>
    /// Drives the installer's own form, as Main creates it, under Mono and Xvfb.
    /// </summary>
    public class SetupTests
    {
        private static readonly Assembly Installer = Assembly.Load("Setup");

        private static Form NewSetup()
        {
            var type = Installer.GetType("Setup");
            return (Form)Activator.CreateInstance(type, true);
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void OpensInUserLanguageAndSwitchesLanguage()
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ko-KR");
            using (var setup = NewSetup())
            {
                Assert.Equal("VelraZo 설치", setup.Text);
                var languages = Field<ComboBox>(setup, "languages");
                languages.SelectedIndex = 1;
                var install = Field<Button>(setup, "install");
                Assert.Equal("Install", install.Text);
                languages.SelectedIndex = languages.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == "日本語");
                Assert.Equal("VelraZo セットアップ", setup.Text);
                Assert.Equal("インストール", install.Text);
            }
        }
    }
}
