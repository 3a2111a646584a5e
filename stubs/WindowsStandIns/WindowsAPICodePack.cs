/*
 * Stand-in for Microsoft.WindowsAPICodePack.Dialogs, which is not served as a package.
 * CommonOpenFileDialog as a folder picker hands on to Windows Forms' FolderBrowserDialog, and as a
 * file picker to OpenFileDialog.
 */
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var picker = new FolderBrowserDialog())
                {
                    if (picker.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    FileName = picker.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }
            using (var picker = new OpenFileDialog { Multiselect = Multiselect })
            {
                if (picker.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                FileName = picker.FileName;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
