/*
 * Shows a tree of MultiSelOrgTreeItemModel nodes in a WPF TreeView and reports which node is
 * selected. reLoad hands the control a root, and that root's Nodes become the top-level items. The
 * XAML template then follows each node's Nodes recursively and shows Name in TextColor. Selecting
 * an item expands it, stores its model in selectItem and re-raises SelectedItemChanged. Each model
 * raises PropertyChanged from its property setters so bound text and children refresh, and Sort
 * reorders one level of children in place.
 */
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows;

namespace DRATARO.Widget {
    /// <summary>
    /// MultiTree.xaml 的交互逻辑
    /// </summary>
    public partial class MultiTree : UserControl {
        /// <summary>
        /// Re-raised after selectItem is updated. The sender is the TreeView and the arguments are
        /// the original ones, so NewValue holds the selected model.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;

        public MultiTree()
        {
            InitializeComponent();
            // _collection already exists here because field initializers run before the
            // constructor body, so the tree starts bound to an empty list.
            this.orgTree.ItemsSource = _collection;
        }

        /// <summary>
        /// Holds the last selected model, or null when the new selection is not a
        /// MultiSelOrgTreeItemModel; only the selection handler writes it.
        /// </summary>
        public MultiSelOrgTreeItemModel selectItem = null;

        /// <summary>
        /// Handles the bubbling TreeViewItem.Selected event: the selected item opens its children,
        /// and marking the event handled stops it from being processed again further up.
        /// </summary>
        public
            void TreeItem_Selected(object sender, RoutedEventArgs e) {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item == null || e.Handled)
                return;
            item.IsExpanded = true;
            e.Handled = true;
        }

        /// <summary>
        /// The root itself is not shown, because its children become the top-level items. The root
        /// is also appended to _collection, which keeps every root passed in even though the tree
        /// stops displaying that collection after this call.
        /// </summary>
        public void reLoad(MultiSelOrgTreeItemModel root) {
            this._collection.Add(root);
            this.orgTree.ItemsSource = root.Nodes;
        }

        ObservableCollection<MultiSelOrgTreeItemModel> _collection = new ObservableCollection<MultiSelOrgTreeItemModel>();

        private void OrgTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            MultiSelOrgTreeItemModel si = e.NewValue as MultiSelOrgTreeItemModel;
            // Stored before subscribers are notified, so a handler reading selectItem already sees
            // the new node.
            this.selectItem = si;
            if (this.SelectedItemChanged != null)
                this.SelectedItemChanged(sender, e);
        }
    }

    /// <summary>
    /// Bindable tree node whose property setters raise PropertyChanged. Writing the public
    /// underscore fields directly changes a value without notifying bound views, and Key and Mac
    /// are auto-properties that never notify.
    /// </summary>
    public class MultiSelOrgTreeItemModel : INotifyPropertyChanged {
        private ObservableCollection<MultiSelOrgTreeItemModel> _nodes;
        private MultiSelOrgTreeItemModel _parent;

        public string _name;
        public SolidColorBrush _textColor;
        public string _image;
        public bool _isLeaf;
        public bool _isSelected;

        public int _host;
        public string Prefix;

        public MultiSelOrgTreeItemModel() {
            // Children start empty, so Nodes is non-null unless a caller assigns null. Adding a
            // node to Nodes does not set its Parent.
            this._nodes = new ObservableCollection<MultiSelOrgTreeItemModel>();
            this._parent = null;
        }

        public ObservableCollection<MultiSelOrgTreeItemModel> Nodes {
            get {
                return this._nodes;
            }
            set {
                // Replacing the whole collection raises Nodes, so the template rebinds to the new
                // children.
                this._nodes = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Nodes"));
            }
        }

        /// <summary>
        /// Reorders only this node's direct children, in place, so bound views see moves rather
        /// than a new collection. The result puts non-leaf nodes first and then leaves, each group
        /// in name order. Example: a(leaf), d(group), b(group), c(leaf) sorts by name to a,b,c,d;
        /// the second pass moves b to 0 and d to 1, giving b,d,a,c.
        /// </summary>
        public void Sort() {
            // Compares the _name field with the default string comparer, so a null name sorts
            // first.
            var nodes = _nodes.OrderBy(x => x._name).ToList();
            int index = 0;
            for (int i = 0; i < nodes.Count(); i++) {
                var item = nodes[i];
                // IndexOf finds the node by reference because the model does not override Equals,
                // so nodes with equal names are still each placed once.
                _nodes.Move(_nodes.IndexOf(item), i);
            }
            for (int i = 0; i < nodes.Count(); i++) {
                var item = nodes[i];
                if (!item.IsLeaf) {
                    // Moving each group into the next front slot keeps the groups in name order
                    // and leaves the leaves behind them, also in name order.
                    _nodes.Move(_nodes.IndexOf(item), index);
                    index++;
                }
            }
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs("Nodes"));
        }

        public MultiSelOrgTreeItemModel Parent {
            get {
                return this._parent;
            }
            set {
                this._parent = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Parent"));
            }
        }

        public string Name {
            get {
                return this._name;
            }
            set {
                this._name = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Name"));
            }
        }
        public SolidColorBrush TextColor {
            get {
                return this._textColor;
            }
            set {
                this._textColor = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("TextColor"));
            }
        }
        public string Image {
            get {
                return this._image;
            }
            set {
                this._image = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Image"));
            }
        }

        public bool IsLeaf {
            get {
                return this._isLeaf;
            }
            set {
                this._isLeaf = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsLeaf"));
            }
        }

        public bool IsSelected {
            get {
                return this._isSelected;
            }
            set {
                this._isSelected = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public int Host {
            get {
                return this._host;
            }
            set {
                this._host = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Host"));
            }
        }
        public string Key { set; get; }

        public string Mac { set; get; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
