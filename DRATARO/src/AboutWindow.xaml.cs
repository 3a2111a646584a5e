/*
 * Shows the product version and a language picker filled from App.LGArr. Picking a language other
 * than App.Language saves it under the "language" preference, calls Utils.HttpTool.DestroyReq,
 * restarts the process and shuts down the running application.
 */
using DRATARO.Widget.MultiComboBox;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : Window
    {

        private ObservableCollection<MultiCbxBaseData> LGComboData = new ObservableCollection<MultiCbxBaseData>();

        public AboutWindow()
        {
            InitializeComponent();
            Label_Version.Content = string.Format("{0}{1}", Application.Current.FindResource("About_Label_Version"), System.Windows.Forms.Application.ProductVersion.ToString());

            initLanguage();
        }

        private void initLanguage()
        {
            // i gives each entry a 1-based ID, and j keeps the ID of the current language. If
            // App.Language is not in App.LGArr, j stays 0, which matches no ID, so nothing is
            // preselected; three names with the current one second give j = 2.
            int i = 0;
            int j = 0;
            foreach (string name in App.LGArr)
            {
                i++;
                MultiCbxBaseData data = new MultiCbxBaseData();
                data.ID = i;
                data.ViewName = string.Format("{0}", Application.Current.FindResource(name));
                data.Entity = name;

                LGComboData.Add(data);

                if (name == App.Language)
                {
                    j = i;
                }
            }

            this.ComboBox_Language.ItemsSource = LGComboData;
            this.ComboBox_Language.SelectedValuePath = "ID";
            this.ComboBox_Language.DisplayMemberPath = "ViewName";
            this.ComboBox_Language.SelectedValue = j;
        }


        private void Click_Close(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void ComboBox_Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var now = e.AddedItems[0] as MultiCbxBaseData;

            // Setting SelectedValue in initLanguage raises this handler for the current language,
            // so this return keeps opening the window from restarting the program.
            if (App.Language == (string)now.Entity) { return; }

            // The choice is saved before Restart and Shutdown so it is stored before this process
            // ends.
            DRATARO.DataBase.SharedPreferences.getInstance().put("language", (string)now.Entity);
            Utils.HttpTool.DestroyReq();
            // The new instance is told that it restarts this one, so its single-instance check
            // waits for this process to end instead of giving way to it.
            System.Diagnostics.Process.Start(System.Windows.Forms.Application.ExecutablePath, "restart");
            Application.Current.Shutdown();
        }
    }
}
