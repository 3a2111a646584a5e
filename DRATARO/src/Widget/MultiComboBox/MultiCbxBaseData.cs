/*
 * One entry of the windows' combo boxes: the ID that SelectedValuePath names, the text that
 * DisplayMemberPath shows, and the object it stands for.
 */
namespace DRATARO.Widget.MultiComboBox
{
    public class MultiCbxBaseData
    {
        public int ID { get; set; }

        public string ViewName { get; set; }

        public object Entity { get; set; }
    }
}
