using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renvetec.Controls;

/// <summary>
/// Base for tree nodes that can defer creating their children until first expanded, showing a
/// placeholder child meanwhile so the expand glyph appears.
/// </summary>
public abstract class TreeNodeEx : TreeNode
{
    PlaceHolderNode _placeHolder;
    bool _hasChildren;
    bool _loadOnDemand;
    bool _childNodesCreated;

    public static void ClearChildNodes(TreeNode node)
    {
        // Children are removed one at a time through RemoveRecursive so every TreeNodeEx
        // descendant gets OnRemoved before leaving the tree.
        while (node.Nodes.Count > 0)
            RemoveRecursive(node.Nodes[0]);
        node.Nodes.Clear();
    }
    
    public static void RemoveRecursive(TreeNode node)
    {
        // Depth-first: descendants are removed and notified before this node, so OnRemoved never
        // sees a parent already detached.
        while (node.Nodes.Count > 0)
            RemoveRecursive(node.Nodes[0]);

        TreeNodeEx nodeEx = node as TreeNodeEx;
        if (nodeEx != null) {
            nodeEx.OnRemoved();
            // Reset so that a node added back later rebuilds its children instead of treating the
            // cleared collection as loaded.
            nodeEx.ChildNodesCreated = false;
        }
        node.Remove();
        node.Nodes.Clear();
    }

    public void SetForeColorAllNodes(Color color)
    {
        ForeColor = color;
        foreach (TreeNodeEx node in Nodes.OfType<TreeNodeEx>())
            node.SetForeColorAllNodes(color);
    }

    public virtual void Remove()
    {
        RemoveRecursive(this);
    }

    public virtual void RefreshChildren()
    {
        RefreshChildren(true);
    }

    public virtual void RefreshChildren(bool recurse)
    {
        // A load-on-demand node whose children were never built has only the placeholder, so there
        // is nothing to refresh.
        if (LoadOnDemand && !ChildNodesCreated)
            return;

        // Refresh subnodes that may be live
        if (Nodes.Count > 1)
        {
            // Add and remove to force refresh by TreeView control
            var nodes = new TreeNode[Nodes.Count];
            Nodes.CopyTo(nodes, 0);
            // Clearing and re-adding the same nodes makes the TreeView redraw them; with one child
            // or none this step is skipped.
            Nodes.Clear();
            Nodes.AddRange(nodes);
        }

        if (!recurse)
            return;
        foreach (TreeNode tn in Nodes) {
            if (tn is TreeNodeEx) {
                (tn as TreeNodeEx).RefreshChildren();
            }
        }
    }

    public virtual void EnsureChildNodesCreated()
    {
        // Non-lazy nodes manage their own children, and lazy nodes that already built them must
        // not build duplicates.
        if (!LoadOnDemand || ChildNodesCreated)
            return;

        CreateChildNodes();
        RemovePlaceHolderNode();
    }

    public class PlaceHolderNode : TreeNode
    {
    }

    public void OnChanged()
    {
        TreeView treeView = TreeView;
        if (treeView != null)
        {
            if (treeView.IsDisposed)
                return;
            // Node events may be raised from worker threads; the handler is posted to the
            // TreeView's thread instead of running there directly.
            if (treeView.InvokeRequired)
                TreeView.BeginInvoke(new System.EventHandler(OnChanged), this, System.EventArgs.Empty);
            else
                OnChanged(this, System.EventArgs.Empty);
        }
        else OnChanged(this, System.EventArgs.Empty);
    }
    
    /// <summary>
    /// Called on the TreeView's thread when the node is in a tree, otherwise on the caller's
    /// thread.
    /// </summary>
    protected abstract void OnChanged(object sender, System.EventArgs e);
    
    protected virtual void OnRemoved()
    {
    }

    /// <summary>
    /// Collection of child nodes, which will be empty if ChildNodesCreated is false
    /// </summary>
    public ICollection ChildNodes => ChildNodesCreated ? Nodes : new ArrayList();

    /// <summary>
    /// Whether this node has child nodes to show
    /// </summary>
    protected bool HasChildren
    {
        get => _hasChildren;
        set => _hasChildren = value;
    }

    /// <summary>
    /// Whether this node creates its child nodes on demand
    /// </summary>
    protected bool LoadOnDemand
    {
        get => _loadOnDemand;
        set => _loadOnDemand = value;
    }

    /// <summary>
    /// Whether the child nodes have been created
    /// </summary>
    protected bool ChildNodesCreated
    {
        get => _childNodesCreated;
        set => _childNodesCreated = value;
    }

    /// <summary>
    /// Place holder shown until the child nodes are created
    /// </summary>
    public PlaceHolderNode PlaceHolder => _placeHolder ?? (_placeHolder = new PlaceHolderNode());


    protected virtual void EnsurePlaceHolderNode()
    {
        // Only the first call inserts; the lazy getter creates the placeholder and stores it, so
        // later calls see it set and add nothing.
        if (_placeHolder == null)
            Nodes.Insert(0, PlaceHolder);
    }

    protected virtual void RemovePlaceHolderNode()
    {
        if (_placeHolder == null)
            return;
            
        _placeHolder.Remove();
        // Cleared so EnsurePlaceHolderNode can insert a new placeholder after a collapse.
        _placeHolder = null;
    }
    
    protected internal virtual void OnExpanded()
    {
        if (!LoadOnDemand)
            return;

        // A node without children keeps no placeholder, and one already loaded must not load
        // twice.
        if (!HasChildren || ChildNodesCreated)
            return;

        CreateChildNodes();

        // The placeholder is removed only when CreateChildNodes marked the children built; an
        // override that skips this keeps the placeholder showing.
        if (ChildNodesCreated)
            RemovePlaceHolderNode();
    }
    
    protected internal virtual void OnCollapsed()
    {
        if (LoadOnDemand) {
            // Lazy nodes drop their children when collapsed so the next expand loads them fresh.
            ClearChildNodes();
        }
    }
    
    protected virtual void CreateChildNodes()
    {
        ChildNodesCreated = true;
    }
    
    protected virtual void ClearChildNodes()
    {
        ChildNodesCreated = false;
        // The old placeholder is let go, and the children leave through RemoveRecursive, so each
        // runs OnRemoved and drops its handlers.
        RemovePlaceHolderNode();
        ClearChildNodes(this);
        // The placeholder comes back only when there is something to expand.
        if (HasChildren)
            EnsurePlaceHolderNode();
    }
}
