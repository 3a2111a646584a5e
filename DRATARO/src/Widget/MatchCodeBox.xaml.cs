/*
 * Displays wrapped text below a close button. Clicking that button only raises CancelClick with
 * the button as sender, and the subscriber decides what happens next.
 */
using System.Windows;

namespace DRATARO.Widget
{
    /// <summary>
    /// MatchCodeBox.xaml 的交互逻辑
    /// </summary>
    public partial class MatchCodeBox
    {
        public event System.EventHandler CancelClick;
        public MatchCodeBox()
        {
            InitializeComponent();
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            if (CancelClick != null)
                CancelClick(sender, e);
        }
    }
}
