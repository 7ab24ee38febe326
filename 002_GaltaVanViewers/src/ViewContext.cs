/*
 * Declares the base view context. It keeps a list of IViewContextListener objects and notifies
 * them, in registration order, of viewer attach, detach, activate, deactivate and destroy. The
 * file also declares a contained-context base whose subclasses show viewers inside a container
 * object.
 */
using System.Collections;

namespace GaltaVan.Viewers
{
	///<summary>Abstract base class for a viewing context.</summary>
	public abstract class ViewContext
	{
		/// <summary>Frees all owned resources</summary>
		public abstract void Dispose();

		/// <summary>
		/// Duplicates are not checked, so a listener added twice is notified twice; removal drops
		/// only the first occurrence.
		/// </summary>
		public void addListener(IViewContextListener listener)
		{
			listeners.Add(listener);
		}

		public void removeListener(IViewContextListener listener)
		{
			listeners.Remove(listener);
		}

		protected void viewerAttached(Viewer viewer)
		{
			for (int i = 0; i < listeners.Count; i++)
				((IViewContextListener)listeners[i]).viewerAttached(this, viewer);
		}

		protected void viewerDetached(Viewer viewer)
		{
			for (int i = 0; i < listeners.Count; i++)
				((IViewContextListener)listeners[i]).viewerDetached(this, viewer);
		}

		protected void viewerActivated(Viewer viewer)
		{
			for (int i = 0; i < listeners.Count; i++)
				((IViewContextListener)listeners[i]).viewerActivated(this, viewer);
		}

		protected void viewerDeactivated(Viewer viewer)
		{
			for (int i = 0; i < listeners.Count; i++)
				((IViewContextListener)listeners[i]).viewerDeactivated(this, viewer);
		}

		protected void viewerDestroyed(Viewer viewer)
		{
			for (int i = 0; i < listeners.Count; i++)
				((IViewContextListener)listeners[i]).viewerDestroyed(this, viewer);
		}

		ArrayList listeners = new ArrayList();
	}

	public abstract class ContainedViewContext: ViewContext
	{
		/// <summary>
		/// A null viewer is ignored; otherwise the viewer itself decides how to show itself in this
		/// context.
		/// </summary>
		protected void doShowViewer(Viewer viewer)
		{
			if (viewer != null)
				viewer.showIn(this);
		}

		public abstract void showViewer(Viewer viewer);

		protected static void detachViewer(Viewer viewer)
		{
			if (viewer != null)
				viewer.detach();
		}

		public abstract object getContainer();
	}
}
