using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>List box whose items' texts can be shown anew after the items themselves changed.</summary>
	public class RefreshableListBox : ListBox
	{
		/// <summary>Shows each item's current ToString, keeping the selection.</summary>
		public void RefreshStrings()
		{
			for (int i = 0; i < Items.Count; i++)
				RefreshItem(i);
		}
	}
}
