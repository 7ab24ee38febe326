/*
 * Lets a tree implementation report node changes through four protected fire methods. Each packs
 * the kind of change, the node and its former parent into one TreeChange and hands it to a shared
 * multicaster. The multicaster calls callListener once for each registered listener, which unpacks
 * the change and calls the matching ITreeListener method.
 */
using GaltaVan.Util.Event;

namespace GaltaVan.Util.Trees
{
	/// <summary>
	/// A tree that tells its <see cref="ITreeListener"/>s of each node created, removed, moved or changed;
	/// a tree implementation calls the fire methods as its nodes change.
	/// </summary>
	public abstract class MulticastingTree : ITree
	{
		private enum Change { Created, Removed, Moved, Changed }

		/// <summary>
		/// fromParent is set only for removals and moves; it is null for creations and changes.
		/// </summary>
		private sealed class TreeChange
		{
			internal Change change;
			internal ITreeNode node;
			internal ITreeNode fromParent;
		}

		private sealed class Multicaster : EventMulticaster
		{
			protected override object callListener(IEventListener listener, object _event)
			{
				TreeChange e = (TreeChange)_event;
				ITreeListener treeListener = (ITreeListener)listener;
				// Changed falls to the default branch, so any Change value not listed here also
				// reaches nodeChanged.
				switch (e.change)
				{
					case Change.Created: treeListener.nodeCreated(e.node); break;
					case Change.Removed: treeListener.nodeRemoved(e.node, e.fromParent); break;
					case Change.Moved: treeListener.nodeMoved(e.node, e.fromParent); break;
					default: treeListener.nodeChanged(e.node); break;
				}
				// Listeners return nothing, so there is no result to pass back.
				return null;
			}
		}

		private readonly Multicaster multicaster = new Multicaster();

		public abstract ITreeNode getRoot();

		/// <summary>Adds an <see cref="ITreeListener"/>, or a <see cref="MainThreadListener"/> around one.</summary>
		public void addListener(IEventListener listener)
		{
			multicaster.addListener(listener);
		}

		public void removeListener(IEventListener listener)
		{
			multicaster.removeListener(listener);
		}

		protected void fireNodeCreated(ITreeNode node)
		{
			Fire(Change.Created, node, null);
		}

		protected void fireNodeRemoved(ITreeNode node, ITreeNode fromParent)
		{
			Fire(Change.Removed, node, fromParent);
		}

		protected void fireNodeMoved(ITreeNode node, ITreeNode fromParent)
		{
			Fire(Change.Moved, node, fromParent);
		}

		protected void fireNodeChanged(ITreeNode node)
		{
			Fire(Change.Changed, node, null);
		}

		private void Fire(Change change, ITreeNode node, ITreeNode fromParent)
		{
			TreeChange e = new TreeChange();
			e.change = change;
			e.node = node;
			e.fromParent = fromParent;
			multicaster.callListeners(e);
		}
	}
}
