// Stand-in for Syncfusion's TreeViewNode (Syncfusion.TreeView.Engine): one item of an SfTreeView with its
// level, parent, children and expanded state; PopulateChildNodes gives it the children that were loaded on demand.
using System.Collections;
using System.Collections.Generic;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;

namespace Syncfusion.TreeView.Engine
{
    public class TreeViewNode : BindableObject
    {
        public object Content { get; set; }
        public int Level { get; set; }
        public bool IsExpanded { get; set; }
        public TreeViewNode ParentNode { get; set; }
        public List<TreeViewNode> ChildNodes { get; } = new List<TreeViewNode>();
        internal SfTreeView TreeView { get; set; }

        public void PopulateChildNodes(IEnumerable childItems) => TreeView?.PopulateChildNodes(this, childItems);
    }

    public enum TreeNodePopulationMode
    {
        OnDemand,
        Instant
    }

    [System.Flags]
    public enum NotificationSubscriptionMode
    {
        None = 0,
        CollectionChange = 1,
        PropertyChange = 2
    }
}
