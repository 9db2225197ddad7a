/*
 * Extends TreeView with right-click selection, expand and collapse hooks for TreeNodeEx, and an
 * optional multi-selection kept apart from the native SelectedNode. The multi-selection lives in
 * _nodes and is shown only by node colours. OnBeforeSelect records the Shift anchor or cancels a
 * Ctrl toggle-off; OnAfterSelect then adds to or replaces the set. Selecting a node also selects
 * all its descendants, and expanding a selected node adds its children.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvetec.Core;

namespace Renvetec.Controls
{
	public class TreeViewEx : TreeView
	{
		/// <summary>
		/// Multi-selected nodes; AddSelectedNode's Contains check keeps out duplicates.
		/// </summary>
		protected ArrayList _nodes = new ArrayList();
		/// <summary>
		/// Anchor for Shift ranges; it moves on plain and Ctrl clicks, and to the clicked node
		/// after each Shift range.
		/// </summary>
		protected TreeNode _firstNode;
		protected TreeNode _lastNode;
		private bool _multiSelect;

		public TreeViewEx()
		{
			HideSelection = false;
		}

		protected override void OnMouseDown( MouseEventArgs e )
		{
			// Right-click moves the selection to the node under the pointer before the base
			// MouseDown handlers run.
			if ( e.Button == MouseButtons.Right )
			{
				TreeNode node = GetNodeAt( e.X, e.Y );
				if ( node != null )
					SelectedNode = node;
			}
			base.OnMouseDown( e );
		}

		protected override void OnAfterExpand( TreeViewEventArgs e )
		{
			BeginUpdate();
			base.OnAfterExpand( e );

			// OnExpanded runs before the multi-select step, so children created on expand are
			// included.
			var tn = e.Node as TreeNodeEx;
			if ( tn != null )
				tn.OnExpanded();

			if ( _multiSelect && _nodes.Contains( e.Node ) )
			{
				foreach ( TreeNode n in e.Node.Nodes )
					AddSelectedNode( n );
			}
			EndUpdate();
		}

		protected override void OnAfterCollapse( TreeViewEventArgs e )
		{
			base.OnAfterCollapse( e );

			var tn = e.Node as TreeNodeEx;
			// A load-on-demand node drops its children here, so the next expand loads them fresh.
			// A selected child hands the selection to the collapsed node first, so its removal
			// moves nothing.
			if ( tn != null ) {
				if ( IsParent( SelectedNode, e.Node ) )
					SelectedNode = e.Node;
				tn.OnCollapsed();
			}
		}

		[Category( "Behavior" ), DefaultValue( false )]
		public bool MultiSelect
		{
			get { return _multiSelect; }
			set { _multiSelect = value; }
		}

		public TreeNode[] SelectedNodes
		{
			get
			{
				if ( !_multiSelect )
					throw new InvalidOperationException( "You must enable the MultiSelect option." );
				return (TreeNode[])Utilities.ToArray( _nodes, typeof ( TreeNode ) );
			}
		}

		/// <summary>
		/// Adds the node and its descendants with highlight colours; a node already in the set
		/// stops the descent there.
		/// </summary>
		private void AddSelectedNode( TreeNode n ) {
			if ( _nodes.Contains( n ) )
				return;

			_nodes.Add( n );
			n.BackColor = SystemColors.Highlight;
			n.ForeColor = SystemColors.HighlightText;
			foreach ( TreeNode nn in n.Nodes )
				AddSelectedNode( nn );
		}

		/// <summary>
		/// Restores the tree's own colours recursively; removing a node not in the list changes
		/// nothing in it.
		/// </summary>
		private void RemoveSelectedNode( TreeNode n )
		{
			_nodes.Remove( n );
			n.BackColor = BackColor;
			n.ForeColor = ForeColor;
			foreach ( TreeNode nn in n.Nodes )
				RemoveSelectedNode( nn );
		}

		protected override void OnBeforeSelect( TreeViewCancelEventArgs e )
		{
			base.OnBeforeSelect( e );

			if ( !_multiSelect )
				return;

			// These are exact comparisons, so Ctrl+Shift counts as neither key.
			bool isCtrl = ( ModifierKeys == Keys.Control );
			bool isShift = ( ModifierKeys == Keys.Shift );

			// Cancelling stops the native selection, and with it OnAfterSelect, so the node only
			// leaves the set.
			if ( isCtrl && _nodes.Contains( e.Node ) )
			{
				e.Cancel = true;
				RemoveSelectedNode( e.Node );
			}
			else
			{
				_lastNode = e.Node;
				if ( !isShift )
					_firstNode = e.Node;
			}
		}

		protected override void OnAfterSelect( TreeViewEventArgs e )
		{
			base.OnAfterSelect( e );

			if ( !_multiSelect ) return;

			var isCtrl = ModifierKeys == Keys.Control;
			var isShift = ModifierKeys == Keys.Shift;

		    if (isCtrl)
			{
                if (!_nodes.Contains(e.Node))
                    AddSelectedNode(e.Node);
                else
                    RemoveSelectedNode(e.Node);
            }
			else if (isShift)
			{
				var startNode = _firstNode;
				var endNode = e.Node;

				// The first IsParent test covers a clicked node below the anchor; the second
				// covers the reverse, and the swap keeps endNode the lower one. With anchor A and
				// a click on C in A→B→C, the loop adds C, B and A, then stops at A's parent.
				var selected = IsParent(endNode, startNode);
			    if (!selected)
			    {
			        selected = IsParent(startNode, endNode);
                    if (selected)
                        Swap(ref startNode, ref endNode);
                }

				if (selected)
				{
					for (var node = endNode; node != startNode.Parent; node = node.Parent)
					{
						AddSelectedNode(node);
					}
				}
				else
				{
                    // Top-level nodes have no Parent and so are handled separately. With the
                    // anchor at index 5 and a click at index 2, SwapIfReversed makes the range
                    // 2..5, and the loop adds four nodes through NextNode.
                    if ((startNode.Parent == null && endNode.Parent == null) || AreSiblingNodes(startNode, endNode))
                    {
						SwapIfReversed(ref endNode, ref startNode);

                        for (var i = startNode.Index; i <= endNode.Index; i++)
                        {
                            AddSelectedNode(startNode);
                            startNode = startNode.NextNode;
                        }
                    }
                    else
				    {
				        // Nodes in different branches add only the two ends, not a range.
				        AddSelectedNode(startNode);
				        AddSelectedNode(endNode);
                    }
                }

				_firstNode = e.Node;
			}
			else
			{
                ClearSelectedNodes();
				AddSelectedNode(e.Node);
			}
        }

        /// <summary>
        /// Swaps so that first holds the lower index.
        /// </summary>
        private static void SwapIfReversed(ref TreeNode last, ref TreeNode first)
        {
            if (last.Index >= first.Index)
                return;

            Swap(ref first, ref last);
        }

	    private static void Swap( ref TreeNode a, ref TreeNode b )
	    {
	        var temp = a;
	        a = b;
	        b = temp;
	    }

        private static bool AreSiblingNodes(TreeNode first, TreeNode last)
        {
			return first.Parent != null && first.Parent.Nodes.Contains(last);
        }

        private void ClearSelectedNodes()
        {
            // Each call also removes that node's descendants, so the loop ends once the list is
            // empty.
            while ( _nodes.Count > 0)
                RemoveSelectedNode((TreeNode)_nodes[0]);
        }

	    /// <summary>
	    /// Returns true if possibleParent is any ancestor, not only the direct parent. A null
	    /// possibleParent matches at the top, because a top-level node's Parent is null.
	    /// </summary>
	    private static bool IsParent( TreeNode firstNode, TreeNode possibleParent )
	    {
	        while (true)
	        {
	            if ( firstNode == null )
	                return false;
	            if ( firstNode.Parent == possibleParent)
	                return true;
	            firstNode = firstNode.Parent;
	        }
	    }

	}
}
