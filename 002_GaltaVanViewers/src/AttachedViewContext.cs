/*
 * Holds at most one attached viewer and tells context listeners, in a fixed order, when the viewer
 * is swapped. The old viewer is deactivated, detached and reported before the new one is attached
 * and activated.
 */
namespace GaltaVan.Viewers
{
	public class AttachedViewContext: ViewContext
	{
		Viewer viewer;

		public void attachViewer(Viewer viewer)
		{
			if (this.viewer != null)
			{
				viewerDeactivated(this.viewer);
				this.viewer.detach();
				viewerDetached(this.viewer);
			}

			if (viewer != null)
			{
				viewer.attachTo(this);
				viewerAttached(viewer);
				viewerActivated(viewer);
			}

			this.viewer = viewer;
		}

		public override void Dispose()
		{
			if (viewer != null)
			{
				viewer.detach();
				viewer = null;
			}
		}
	}
}
