/*
 * Holds one row of a file list view. Index, name, duration, play count, type, schedule and status
 * are plain auto-properties that raise no notification. PlayImage, ContentColor and Tips raise
 * PropertyChanged when set. As a result, only changes to those three properties are picked up by a
 * WPF binding after the row is displayed.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace DRATARO
{
    public class FileListViewData : INotifyPropertyChanged
    {
        private string playImage;
        private SolidColorBrush contentColor;
        private string tips;

        public int Index { get; set; }
        public string FileName { get; set; }
        public string Duration { get; set; }
        public string PlayTimes { get; set; }
        public string PlayImage 
        { 
            get 
            {
                return playImage; 
            }
            set 
            { 
                playImage = value;
                // The null check skips raising the event when no binding has subscribed. The
                // string passed must match the property name exactly, or bindings on that property
                // are not refreshed.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("PlayImage"));
            }
        }
        public string FileType { get; set; }
        public SolidColorBrush ContentColor 
        {
            get 
            {
                return contentColor;
            }
            set 
            {
                contentColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ContentColor"));
            }
        }
        public string Regularly { get; set; }
        public string FileStatus { get; set; }
        public string Tips { get
            {
                return tips;
            }
            set 
            {
                tips = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Tips"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
