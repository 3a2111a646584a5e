/*
 * Stand-in for the parts of WPF's PresentationFramework that the app's window-free classes touch,
 * for driving them under Mono, which has no WPF; the tests copy it beside the app. It is not a
 * window system. Application.Current.FindResource answers the app's string keys from the en-US
 * language dictionary (Resources/StringResource.en-US.xaml beside this assembly), MessageBox.Show
 * writes its message to the error output and answers OK, Window is there for the type of
 * UdpServer.window, and OnStartup for the app's App class, which overrides it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Windows
{
    public class Window
    {
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public class Application
    {
        private static readonly Application current = new Application();
        private readonly Lazy<Dictionary<string, string>> strings = new Lazy<Dictionary<string, string>>(() =>
        {
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            string path = Path.Combine(Path.GetDirectoryName(typeof(Application).Assembly.Location), "Resources", "StringResource.en-US.xaml");
            return XDocument.Load(path).Root.Elements().ToDictionary(item => (string)item.Attribute(xaml + "Key"), item => item.Value);
        });

        public static Application Current { get { return current; } }

        protected virtual void OnStartup(StartupEventArgs e)
        {
        }

        // WPF throws for a key that no dictionary holds.
        public object FindResource(object resourceKey)
        {
            if (strings.Value.TryGetValue(resourceKey as string ?? "", out string value)) return value;
            throw new KeyNotFoundException("'" + resourceKey + "' resource not found.");
        }
    }
}
