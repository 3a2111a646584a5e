/*
 * Holds two small binding models. JointName is a plain ID and display-name pair. JointIntelligent
 * raises PropertyChanged only for Name and SelectedId, so bound controls refresh when those two
 * change but not when Mac or JTag change.
 */
using System.ComponentModel;

namespace DRATARO
{
    public class JointName
    {
        private int id;
        public int ID
        {
            set { id = value; }
            get { return id; }
        }
        private string viewName;
        public string ViewName
        {
            set { viewName = value; }
            get { return viewName; }
        }
    }

    public class JointIntelligent : INotifyPropertyChanged
    {
        public string Mac { get; set; }
        private string name;
        public string Name { get { return name; } set { name = value; OnPropertyChanged(new PropertyChangedEventArgs("Name")); } }
        private int selectedId;

        public int SelectedId { get { return selectedId; } set { selectedId = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedId")); } }
        public int JTag { get; set; }
        /// <summary>
        /// Raises PropertyChanged with the given arguments and does nothing when no handler is
        /// attached.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null) PropertyChanged(this, e);
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
