/*
 * Wraps an existing Windows Forms control as a viewer. It can be shown only in a WFC contained
 * context, and attaching always throws.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.Viewers.Wfc
{
	public class ControlViewerWFC: ControlViewer
	{
		Control control;

		public ControlViewerWFC(Control control)
		{
			this.control = control;
		}

		protected internal override void showIn(ContainedViewContext context)
		{
			try
			{
				ContainedViewContextWFC wfcContext = (ContainedViewContextWFC)context;
				// The control is hidden while the context places it and is shown again afterwards.
				// A non-WFC context causes an InvalidCastException, which is rethrown as
				// IllegalViewContextException.
				control.Visible = false;
				wfcContext.showChild(this, control);
				control.Visible = true;
			}
			catch (InvalidCastException)
			{
				throw new IllegalViewContextException("WFC control viewers can only be viewed _in WFC contexts");
			}
		}

		protected internal override void detach()
		{
		}

		protected internal override void attachTo(AttachedViewContext context)
		{
			throw new IllegalViewContextException("WFC control viewers cannot be attached");
		}
	}
}
