/*
 * Provides Windows Forms view contexts. MDIViewContext shows each viewer in its own MDI child form
 * and keeps ShownViewer pairs of viewer and child form. Closing a child removes its pair, detaches
 * the viewer and notifies listeners. MDI activation changes become deactivate and activate
 * notices, while activeViewer tracks the viewer of the active child. Dispose detaches every shown
 * viewer and unhooks the activation handler.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace GaltaVan.Viewers.Wfc
{
	/// <summary>
	/// WFC contexts place a viewer's control through showChild, which the viewer calls from showIn.
	/// </summary>
	public abstract class ContainedViewContextWFC: ContainedViewContext
	{
		public abstract void showChild(Viewer viewer, Control child);
	}

	public class MDIViewContext: ContainedViewContextWFC
	{
		Form form;
		ArrayList viewers = new ArrayList();

		/// <summary>
		/// One delegate instance is kept so that every child form's Closed event points at the same
		/// handler.
		/// </summary>
		EventHandler form_closedEventHandler;
		IMdiChildShower mdiChildShower;
		Viewer activeViewer;

		/// <summary>Creates a new MDI view context inside the specified form.</summary>
		/// <param name="form">Reference to the MDIContainer form.</param>
		public MDIViewContext(Form form)
		{
			this.form = form;

			form_closedEventHandler = new EventHandler(form_closed);
			form.MdiChildActivate += new EventHandler(form_mdiChildActive);
		}

		/// <summary>Creates a new MDI view context inside the specified form.</summary>
		/// <param name="form">Reference to the MDIContainer form.</param>
		/// <param name="mdiChildShower">A special interface for showing MDI child windows.</param>
		public MDIViewContext(Form form, IMdiChildShower mdiChildShower)
		{
			this.form = form;
			this.mdiChildShower = mdiChildShower;

			form_closedEventHandler = new EventHandler(form_closed);
			form.MdiChildActivate += new EventHandler(form_mdiChildActive);
		}

		/// <summary>
		/// Linear search over the pairs by child form; it returns null when nothing matches.
		/// getChildForm below does the same by viewer.
		/// </summary>
		ShownViewer getViewer(Form childForm)
		{
			for (int i = 0; i < viewers.Count; i++)
			{
				ShownViewer viewer = (ShownViewer)viewers[i];
				if (viewer.childForm == childForm)
					return viewer;
			}

			return null;
		}

		ShownViewer getChildForm(Viewer viewer)
		{
			for (int i = 0; i < viewers.Count; i++)
			{
				ShownViewer childForm = (ShownViewer)viewers[i];
				if (childForm.viewer == viewer)
					return childForm;
			}

			return null;
		}

		/// <summary>
		/// activeViewer is cleared before the pair is removed, so the next activation change does
		/// not look up a viewer that is gone. Listeners then see deactivated, detached and
		/// destroyed, in that order.
		/// </summary>
		void form_closed(object source, EventArgs e)
		{
			ShownViewer shownViewer = getViewer((Form)source);
			if (shownViewer != null)
			{

				if (activeViewer == shownViewer.viewer)
					activeViewer = null;
				viewers.Remove(shownViewer);
				viewerDeactivated(shownViewer.viewer);
				detachViewer(shownViewer.viewer);
				viewerDetached(shownViewer.viewer);
				viewerDestroyed(shownViewer.viewer);
			}
		}

		/// <summary>
		/// Returns early when the active child still belongs to the active viewer. Otherwise the
		/// old viewer is deactivated, and the viewer of the new child, if it has one, becomes
		/// active. A child with no pair leaves activeViewer null.
		/// </summary>
		void form_mdiChildActive(object source, EventArgs e)
		{
			Form activeChildForm = form.ActiveMdiChild;

			if (activeViewer != null)
			{
				ShownViewer shownViewer = getChildForm(activeViewer);
				if (shownViewer.childForm == activeChildForm)
					return;

				viewerDeactivated(activeViewer);
				activeViewer = null;
			}

			if (activeChildForm != null)
			{
				ShownViewer shownViewer = getViewer(activeChildForm);
				if (shownViewer != null)
				{
					viewerActivated(shownViewer.viewer);
					activeViewer = shownViewer.viewer;
				}
				else
					activeViewer = null;
			}
		}

		/// <summary>Shows the child form in the MDI container, on top of existing child forms.</summary>
		protected void showMdiChild(Form mdiChild)
		{
			// When an IMdiChildShower is given, it replaces the default of setting the MDI parent
			// and making the child visible.
			if (mdiChildShower != null)
				mdiChildShower.showMdiChild(form, mdiChild);
			else
			{
				// Normal windows is a simple as the following lines:
				mdiChild.MdiParent = form;
				mdiChild.Visible = true;
			}
		}

		public override void showChild(Viewer viewer, Control control)
		{
			// A viewer that is shown again loses its old pair, so each viewer has at most one
			// pair. A control that is not a Form is wrapped in a new Form, docked to fill it, with
			// the control's text as the title.
			ShownViewer sChildForm = getChildForm(viewer);
			if (sChildForm != null)
				viewers.Remove(sChildForm);

			Form childForm;
			if (control is Form)
				childForm = (Form)control;
			else
			{
				childForm = new Form();
				childForm.Text = control.Text;
				control.Dock = System.Windows.Forms.DockStyle.Fill;
				childForm.Controls.Add(control);
			}

			viewers.Add(new ShownViewer(viewer, childForm));

			showMdiChild(childForm);

			childForm.Closed += form_closedEventHandler;
		}

		public override object getContainer()
		{
			return form;
		}

		/// <summary>
		/// A viewer that is already shown is only brought to the front. Otherwise it shows itself
		/// through showIn, which calls showChild, and listeners are told it was attached.
		/// </summary>
		public override void showViewer(Viewer viewer)
		{
			if (viewer != null)
			{
				ShownViewer childForm = getChildForm(viewer);
				if (childForm != null)
				{
					childForm.childForm.BringToFront();
					return;
				}
			}

			doShowViewer(viewer);
			viewerAttached(viewer);
		}

		/// <summary>Frees all owned resources</summary>
		public override void Dispose()
		{
			// Detaches every viewer without sending listener notices, then clears the pairs.
			for (int i = 0; i < viewers.Count; i++)
				detachViewer(((ShownViewer)viewers[i]).viewer);

			viewers.Clear();
			// A new delegate with the same target and method removes the one added in the
			// constructor.
			form.MdiChildActivate -= new EventHandler(form_mdiChildActive);
		}

		class ShownViewer
		{
			internal Viewer viewer;
			internal Form childForm;

			internal ShownViewer(Viewer viewer, Form childForm)
			{
				this.viewer = viewer;
				this.childForm = childForm;
			}
		}
	}
}
