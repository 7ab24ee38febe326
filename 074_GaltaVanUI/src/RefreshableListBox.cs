using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>List box whose items' texts can be shown anew after the items themselves changed.
	/// Owner drawn (as its forms set it) it draws each item's text itself.</summary>
	public class RefreshableListBox : ListBox
	{
		/// <summary>Shows each item's current ToString, keeping the selection.</summary>
		public void RefreshStrings()
		{
			for (int i = 0; i < Items.Count; i++)
				RefreshItem(i);
			// Mono's RefreshItem repaints nothing: the list is drawn anew with the texts.
			Invalidate();
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			e.DrawBackground();
			if (e.Index >= 0 && e.Index < Items.Count)
				TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
			e.DrawFocusRectangle();
			base.OnDrawItem(e);
		}
	}
}
