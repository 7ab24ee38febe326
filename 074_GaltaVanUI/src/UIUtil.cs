using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Helpers on control trees and tab pages.</summary>
	public static class UIUtil
	{
		/// <summary>Enables or disables the control and every control inside it.</summary>
		public static void setEnabledRecursive(Control control, bool enabled)
		{
			control.Enabled = enabled;
			foreach (Control child in control.Controls)
				setEnabledRecursive(child, enabled);
		}

		/// <summary>Makes the child the parent's only control, filling it.</summary>
		public static void SetFilledChild(Control parent, Control child)
		{
			parent.SuspendLayout();
			parent.Controls.Clear();
			if (child != null)
			{
				// A form (a page written as a form) becomes a borderless child window.
				Form form = child as Form;
				if (form != null && form.TopLevel)
				{
					form.TopLevel = false;
					form.FormBorderStyle = FormBorderStyle.None;
					form.Visible = true;
				}
				child.Dock = DockStyle.Fill;
				parent.Controls.Add(child);
			}
			parent.ResumeLayout();
		}

		/// <summary>Moves the source's page at sourceIndex into the destination at destIndex.</summary>
		public static void TransferTabPage(TabControl destination, int destIndex, TabControl source, int sourceIndex)
		{
			TransferTabPage(destination, destIndex, source, source.TabPages[sourceIndex]);
		}

		/// <summary>Moves the page from the source into the destination at destIndex (or last, where the index is past the end).</summary>
		public static void TransferTabPage(TabControl destination, int destIndex, TabControl source, TabPage page)
		{
			source.TabPages.Remove(page);
			if (destIndex < 0 || destIndex >= destination.TabPages.Count)
				destination.TabPages.Add(page);
			else
				destination.TabPages.Insert(destIndex, page);
		}

		/// <summary>Moves all the source's pages, in order, to the end of the destination.</summary>
		public static void addTabPages(TabControl destination, TabControl source)
		{
			while (source.TabPages.Count > 0)
				TransferTabPage(destination, destination.TabPages.Count, source, 0);
		}
	}
}
