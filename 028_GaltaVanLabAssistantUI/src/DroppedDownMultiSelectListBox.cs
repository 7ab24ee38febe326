using System.Windows.Forms;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// The list that a multi-select drop-down shows when open: a click selects or deselects an
	/// item, and its items are drawn by their titles (IItemTitleProvider).
	/// </summary>
	public class DroppedDownMultiSelectListBox : ListBox {
		public DroppedDownMultiSelectListBox() {
			SelectionMode = SelectionMode.MultiSimple;
			IntegralHeight = false;
			BorderStyle = BorderStyle.None;
			Format += delegate(object sender, ListControlConvertEventArgs e) {
				IItemTitleProvider item = e.ListItem as IItemTitleProvider;
				if (item != null) {
					e.Value = item.Title;
				}
			};
		}
	}
}
