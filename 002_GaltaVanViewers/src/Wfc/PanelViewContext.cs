using System.Windows.Forms;

namespace GaltaVan.Viewers.Wfc
{
	public class PanelViewContext: ContainedViewContextWFC
	{
		protected Control panel;
		protected Viewer viewer;

		public PanelViewContext(Control panel)
		{
			this.panel = panel;
		}

		/// <summary>
		/// Clears every child of the panel, iterating backwards so removal does not shift the
		/// remaining indexes.
		/// </summary>
		public override void showChild(Viewer viewer, Control control)
		{
			// Remove the old control(s)
			for (int i = panel.Controls.Count - 1; i >= 0; i--)
			{
				Control child = panel.Controls[i];
				panel.Controls.Remove(child);
			}

			if (control != null)
			{
				if (control is Form)
				{
					((Form)control).TopLevel = false;
					// Make sure that we don't get any effect of the current form's border style
					// Disabling it doesn't seem to work...
					((Form)control).FormBorderStyle = FormBorderStyle.None;
				}

				control.Dock = System.Windows.Forms.DockStyle.Fill;

				panel.Controls.Add(control);
			}
		}

		/// <summary>
		/// The previous viewer is detached before the new one is shown; null only empties the
		/// panel.
		/// </summary>
		public override void showViewer(Viewer viewer)
		{
			if (this.viewer != null)
				detachViewer(this.viewer);

			this.viewer = viewer;
			doShowViewer(viewer);
			if (viewer == null)
				showChild(null, null);
		}

		public override object getContainer()
		{
			return panel;
		}
		/// <summary>Frees all owned resources</summary>
		public override void Dispose()
		{
			if (viewer != null)
				detachViewer(viewer);
		}
	}
}
