/*
 * Builds a tree view of access controlled objects from a rights manager and rebuilds it on every
 * change of the registered objects between Start and Stop. Build splits the flat list into roots
 * and per-parent child lists, remembers which objects were expanded and selected, and recreates
 * all nodes inside BeginUpdate/EndUpdate. AddNodes sorts and adds each level recursively, while
 * CollectExpanded and FindNode walk the old and new trees by object id. Start must be called
 * before the tree fills, and Stop ends the updates.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Fills a tree view with the registered access controlled objects of a rights manager, each
	/// node tagged with its AcoInfo, children in their sort order, and keeps it up to date while
	/// started. The objects of a node that does not show its children are left out.
	/// </summary>
	public class AcoTreeBuilder
	{
		private TreeView treeView;
		private IRightsManager rightsManager;
		/// <summary>
		/// Guards Start and Stop so the handler is added once and removed once; the change handler
		/// also checks it so no rebuild runs after Stop.
		/// </summary>
		private bool started;

		public AcoTreeBuilder(TreeView treeView, IRightsManager rightsManager)
		{
			this.treeView = treeView;
			this.rightsManager = rightsManager;
		}

		public void Start()
		{
			if(started)
				return;
			started = true;
			// The handler is added before the first Build, so a change raised after that build
			// still triggers a rebuild.
			rightsManager.RegisteredObjectsChanged.AddMainThread(
				new RegisteredObjectsChangedEventHandler(rightsManager_RegisteredObjectsChanged));
			Build();
		}

		public void Stop()
		{
			if(!started)
				return;
			started = false;
			// A new delegate to the same method on the same instance compares equal, so this
			// removes the handler added in Start.
			rightsManager.RegisteredObjectsChanged.Remove(
				new RegisteredObjectsChangedEventHandler(rightsManager_RegisteredObjectsChanged));
		}

		private void rightsManager_RegisteredObjectsChanged(object source, RegisteredObjectsChangedEventArgs e)
		{
			// A change that arrives after the tree view is disposed is ignored.
			if(started && !treeView.IsDisposed)
				Build();
		}

		/// <summary>
		/// Orders by SortOrder ascending, then by name ignoring case in the current culture; for
		/// example (1,"b") comes before (2,"a"), and (1,"A") before (1,"b").
		/// </summary>
		private sealed class SortOrderComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				AcoInfo a = (AcoInfo)x;
				AcoInfo b = (AcoInfo)y;
				if(a.SortOrder != b.SortOrder)
					return a.SortOrder < b.SortOrder ? -1 : 1;
				return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
			}
		}

		/// <summary>
		/// Rebuilds the tree, keeping the selected and the expanded objects.
		/// </summary>
		private void Build()
		{
			AcoInfo[] acos = rightsManager.GetRegisteredObjects();
			// Maps each id to its object; if two objects share an id, the later one wins.
			Hashtable known = new Hashtable();
			foreach(AcoInfo aco in acos)
				known[aco.Id] = aco;

			Hashtable children = new Hashtable();
			ArrayList roots = new ArrayList();
			foreach(AcoInfo aco in acos)
			{
				// An object with no parent, or whose parent is not registered, becomes a root so
				// it is still shown; for example, with parent 7 missing, object 8 (parent 7) is a
				// root.
				if(aco.ParentId == AcoId.Empty || !known.Contains(aco.ParentId))
					roots.Add(aco);
				else
				{
					ArrayList list = (ArrayList)children[aco.ParentId];
					if(list == null)
						children[aco.ParentId] = list = new ArrayList();
					list.Add(aco);
				}
			}

			Hashtable expanded = new Hashtable();
			// Expanded ids are read from the old nodes before they are cleared; only the keys
			// matter, so the values are null.
			CollectExpanded(treeView.Nodes, expanded);
			// The selection is kept as its AcoInfo and later found again by Id, because the
			// rebuilt nodes are new objects.
			AcoInfo selected = treeView.SelectedNode != null ? treeView.SelectedNode.Tag as AcoInfo : null;

			treeView.BeginUpdate();
			try
			{
				treeView.Nodes.Clear();
				AddNodes(treeView.Nodes, roots, children, expanded);
				// When nothing was expanded, as on the first build, every root is expanded.
				if(expanded.Count == 0)
				{
					foreach(TreeNode root in treeView.Nodes)
						root.Expand();
				}
				if(selected != null)
				{
					TreeNode node = FindNode(treeView.Nodes, selected.Id);
					if(node != null)
						treeView.SelectedNode = node;
				}
			}
			finally
			{
				// In finally, so drawing resumes even when the rebuild throws.
				treeView.EndUpdate();
			}
		}

		private static void AddNodes(TreeNodeCollection nodes, ArrayList acos, Hashtable children, Hashtable expanded)
		{
			// Sorts the given list in place before its nodes are added.
			acos.Sort(new SortOrderComparer());
			foreach(AcoInfo aco in acos)
			{
				TreeNode node = new TreeNode(aco.Name);
				node.Tag = aco;
				nodes.Add(node);
				ArrayList childAcos = (ArrayList)children[aco.Id];
				// When ShowChildren is false, the whole subtree under the node is left out, not
				// only its direct children.
				if(childAcos != null && aco.ShowChildren)
					AddNodes(node.Nodes, childAcos, children, expanded);
				// Expand is called after the children are added, so the node has something to
				// show.
				if(expanded.Contains(aco.Id))
					node.Expand();
			}
		}

		private static void CollectExpanded(TreeNodeCollection nodes, Hashtable expanded)
		{
			foreach(TreeNode node in nodes)
			{
				AcoInfo aco = node.Tag as AcoInfo;
				if(aco != null && node.IsExpanded)
					expanded[aco.Id] = null;
				CollectExpanded(node.Nodes, expanded);
			}
		}

		/// <summary>
		/// Searches depth first and returns the first node whose object has the id, or null.
		/// </summary>
		private static TreeNode FindNode(TreeNodeCollection nodes, AcoId id)
		{
			foreach(TreeNode node in nodes)
			{
				AcoInfo aco = node.Tag as AcoInfo;
				if(aco != null && aco.Id == id)
					return node;
				TreeNode found = FindNode(node.Nodes, id);
				if(found != null)
					return found;
			}
			return null;
		}
	}
}
