// Stand-in for Syncfusion's SfTreeView (Syncfusion.SfTreeView.XForms): builds TreeViewNodes from ItemsSource
// (children from the ChildPropertyName property of each item), shows one view per visible node made from
// ItemTemplate and indented by level, expands (a node not yet expanded) and collapses nodes (raising NodeExpanding/NodeCollapsed and running
// ExpandCommand/CollapseCommand with the node; a node without children that LoadOnDemandCommand can load is handed
// to it, and its PopulateChildNodes shows them), and raises ItemTapped and sets SelectedItem on a tap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace Syncfusion.XForms.TreeView
{
    public class SfTreeView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeView), propertyChanged: OnItemsSourceChanged);
        public static readonly BindableProperty ChildPropertyNameProperty =
            BindableProperty.Create(nameof(ChildPropertyName), typeof(string), typeof(SfTreeView), propertyChanged: (b, o, n) => ((SfTreeView)b).BuildNodes());
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfTreeView), propertyChanged: (b, o, n) => ((SfTreeView)b).ShowNodes());
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfTreeView), defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty IndentationProperty =
            BindableProperty.Create(nameof(Indentation), typeof(double), typeof(SfTreeView), 40d);
        /// <summary>
        /// This stub only stores NodeSizeMode, NodePopulationMode and SelectionBackgroundColor.
        /// Rows keep the template's own size, and every child node is built at once from
        /// ItemsSource. A selected row gets no background colour. Syncfusion's control uses all
        /// three values.
        /// </summary>
        public static readonly BindableProperty NodeSizeModeProperty =
            BindableProperty.Create(nameof(NodeSizeMode), typeof(NodeSizeMode), typeof(SfTreeView), NodeSizeMode.Fixed);
        public static readonly BindableProperty NodePopulationModeProperty =
            BindableProperty.Create(nameof(NodePopulationMode), typeof(TreeNodePopulationMode), typeof(SfTreeView), TreeNodePopulationMode.OnDemand);
        public static readonly BindableProperty ExpandCommandProperty =
            BindableProperty.Create(nameof(ExpandCommand), typeof(ICommand), typeof(SfTreeView));
        public static readonly BindableProperty CollapseCommandProperty =
            BindableProperty.Create(nameof(CollapseCommand), typeof(ICommand), typeof(SfTreeView));
        public static readonly BindableProperty LoadOnDemandCommandProperty =
            BindableProperty.Create(nameof(LoadOnDemandCommand), typeof(ICommand), typeof(SfTreeView));
        public static readonly BindableProperty SelectionBackgroundColorProperty =
            BindableProperty.Create(nameof(SelectionBackgroundColor), typeof(Color), typeof(SfTreeView), Color.Default);

        private readonly StackLayout _rows = new StackLayout { Spacing = 0 };

        public SfTreeView()
        {
            Content = _rows;
        }

        public event EventHandler<NodeExpandingCollapsingEventArgs> NodeExpanding;
        public event EventHandler<NodeExpandedCollapsedEventArgs> NodeCollapsed;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string ChildPropertyName { get => (string)GetValue(ChildPropertyNameProperty); set => SetValue(ChildPropertyNameProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public double Indentation { get => (double)GetValue(IndentationProperty); set => SetValue(IndentationProperty, value); }
        public NodeSizeMode NodeSizeMode { get => (NodeSizeMode)GetValue(NodeSizeModeProperty); set => SetValue(NodeSizeModeProperty, value); }
        public TreeNodePopulationMode NodePopulationMode { get => (TreeNodePopulationMode)GetValue(NodePopulationModeProperty); set => SetValue(NodePopulationModeProperty, value); }
        public ICommand ExpandCommand { get => (ICommand)GetValue(ExpandCommandProperty); set => SetValue(ExpandCommandProperty, value); }
        public ICommand CollapseCommand { get => (ICommand)GetValue(CollapseCommandProperty); set => SetValue(CollapseCommandProperty, value); }
        public ICommand LoadOnDemandCommand { get => (ICommand)GetValue(LoadOnDemandCommandProperty); set => SetValue(LoadOnDemandCommandProperty, value); }
        public Color SelectionBackgroundColor { get => (Color)GetValue(SelectionBackgroundColorProperty); set => SetValue(SelectionBackgroundColorProperty, value); }
        public NotificationSubscriptionMode NotificationSubscriptionMode { get; set; }

        public List<TreeViewNode> Nodes { get; } = new List<TreeViewNode>();

        public void ExpandNode(TreeViewNode node)
        {
            if (node.IsExpanded)
                return;
            var args = new NodeExpandingCollapsingEventArgs(node);
            NodeExpanding?.Invoke(this, args);
            if (args.Cancel)
                return;
            if (node.ChildNodes.Count == 0 && LoadOnDemandCommand?.CanExecute(node) == true)
                LoadOnDemandCommand.Execute(node);
            node.IsExpanded = true;
            if (ExpandCommand?.CanExecute(node) == true)
                ExpandCommand.Execute(node);
            ShowNodes();
        }

        /// <summary>
        /// Collapsing cannot be cancelled here because no NodeCollapsing event is raised, and
        /// ExpandNode raises no NodeExpanded either; Syncfusion's control raises both events.
        /// </summary>
        public void CollapseNode(TreeViewNode node)
        {
            node.IsExpanded = false;
            if (CollapseCommand?.CanExecute(node) == true)
                CollapseCommand.Execute(node);
            NodeCollapsed?.Invoke(this, new NodeExpandedCollapsedEventArgs(node));
            ShowNodes();
        }

        // A tap on a node's row: selects its item and raises ItemTapped.
        public void TapNode(TreeViewNode node)
        {
            SelectedItem = node.Content;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, node.Content, -1));
        }

        internal void PopulateChildNodes(TreeViewNode node, IEnumerable childItems)
        {
            node.ChildNodes.Clear();
            node.ChildNodes.AddRange(CreateNodes(childItems, node, node.Level + 1));
            ShowNodes();
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tree = (SfTreeView)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= tree.OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += tree.OnItemsChanged;
            tree.BuildNodes();
        }

        /// <summary>
        /// Any change to the collection rebuilds every node, so all nodes come back collapsed;
        /// Syncfusion's control adds or removes only the nodes that changed.
        /// </summary>
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (NotificationSubscriptionMode.HasFlag(NotificationSubscriptionMode.CollectionChange))
                BuildNodes();
        }

        private void BuildNodes()
        {
            Nodes.Clear();
            if (ItemsSource != null)
                Nodes.AddRange(CreateNodes(ItemsSource, null, 0));
            ShowNodes();
        }

        private IEnumerable<TreeViewNode> CreateNodes(IEnumerable items, TreeViewNode parent, int level)
        {
            foreach (var item in items)
            {
                var node = new TreeViewNode { Content = item, Level = level, ParentNode = parent, TreeView = this };
                var children = ChildPropertyName == null ? null : item?.GetType().GetProperty(ChildPropertyName)?.GetValue(item) as IEnumerable;
                if (children != null)
                    node.ChildNodes.AddRange(CreateNodes(children, node, level + 1));
                yield return node;
            }
        }

        private void ShowNodes()
        {
            _rows.Children.Clear();
            foreach (var node in Nodes)
                ShowNode(node);
        }

        private void ShowNode(TreeViewNode node)
        {
            var content = ItemTemplate?.CreateContent() ?? new Label { Text = node.Content?.ToString() };
            var view = content is ViewCell cell ? cell.View : (View)content;
            view.BindingContext = node.Content;
            var row = new ContentView { Content = view, Padding = new Thickness(node.Level * Indentation, 0, 0, 0) };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => TapNode(node);
            row.GestureRecognizers.Add(tap);
            _rows.Children.Add(row);
            if (node.IsExpanded)
                foreach (var child in node.ChildNodes)
                    ShowNode(child);
        }
    }

    public enum NodeSizeMode
    {
        Fixed,
        Dynamic
    }

    public class NodeExpandingCollapsingEventArgs : EventArgs
    {
        public NodeExpandingCollapsingEventArgs(TreeViewNode node) => Node = node;

        public TreeViewNode Node { get; }
        public bool Cancel { get; set; }
    }

    public class NodeExpandedCollapsedEventArgs : EventArgs
    {
        public NodeExpandedCollapsedEventArgs(TreeViewNode node) => Node = node;

        public TreeViewNode Node { get; }
    }
}
