using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The list that a multi-select drop-down shows when dropped down: several items can be
	/// selected by clicking them, and an item that has a title is shown by it.
	/// </summary>
	public class DroppedDownMultiSelectListBox : ListBox
	{
		public DroppedDownMultiSelectListBox()
		{
			SelectionMode = SelectionMode.MultiSimple;
			IntegralHeight = false;
			FormattingEnabled = true;
		}

		protected override void OnFormat(ListControlConvertEventArgs e)
		{
			IItemTitleProvider titleProvider = e.ListItem as IItemTitleProvider;
			if (titleProvider != null)
				e.Value = titleProvider.Title;
			base.OnFormat(e);
		}
	}
}
