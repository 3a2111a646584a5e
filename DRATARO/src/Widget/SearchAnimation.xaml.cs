/*
 * Waiting indicator: a centered horizontal row of six gray 8x8 squares defined in markup, which
 * the code-behind only loads.
 */
using System.Windows.Controls;
using System.Windows.Threading;

namespace DRATARO.Widget {
    /// <summary>
    /// SearchAnimation.xaml 的交互逻辑
    /// </summary>
    public partial class SearchAnimation : UserControl {

        public SearchAnimation()
        {
            InitializeComponent();
        }
    }
}
