using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Tab control whose pages may each have a drop-down control: a click on the tab of the
	/// selected page opens that page's control under its tab.
	/// </summary>
	public class DropDownTabControl : TabControl
	{
		private readonly Dictionary<TabPage, Control> dropDownControls = new Dictionary<TabPage, Control>();
		private ToolStripDropDown dropDown;

		/// <summary>Sets the page's drop-down control; null takes it away.</summary>
		public void SetDropDownControl(TabPage page, Control control)
		{
			if (control == null)
				dropDownControls.Remove(page);
			else
				dropDownControls[page] = control;
		}

		public Control GetDropDownControl(TabPage page)
		{
			Control control;
			return page != null && dropDownControls.TryGetValue(page, out control) ? control : null;
		}

		/// <summary>Index of the tab under the point; -1 for none.</summary>
		public int TabAt(Point p)
		{
			for (int i = 0; i < TabCount; i++)
				if (GetTabRect(i).Contains(p))
					return i;
			return -1;
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			int index = TabAt(e.Location);
			if (e.Button != MouseButtons.Left || index < 0 || index != SelectedIndex)
				return;
			Control control = GetDropDownControl(TabPages[index]);
			if (control == null)
				return;
			if (dropDown == null)
				dropDown = new ToolStripDropDown();
			dropDown.Items.Clear();
			ToolStripControlHost host = new ToolStripControlHost(control);
			host.Margin = System.Windows.Forms.Padding.Empty;
			dropDown.Items.Add(host);
			Rectangle tab = GetTabRect(index);
			dropDown.Show(this, new Point(tab.Left, tab.Bottom));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && dropDown != null)
			{
				dropDown.Items.Clear();
				dropDown.Dispose();
				dropDown = null;
			}
			base.Dispose(disposing);
		}
	}
}
