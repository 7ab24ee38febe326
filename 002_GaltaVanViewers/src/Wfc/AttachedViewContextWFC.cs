/*
 * Attached view context backed by a Windows Forms control, which attaching viewers fetch through
 * getControl.
 */
using System.Windows.Forms;

namespace GaltaVan.Viewers.Wfc
{
	public class AttachedViewContextWFC: AttachedViewContext
	{
		Control control;

		public AttachedViewContextWFC(Control control)
		{
			this.control = control;
		}

		public Control getControl()
		{
			return control;
		}
	}
}
