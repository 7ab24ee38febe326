using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Panel shown dropped down that holds one control.</summary>
	public class SingleControlDropDownMenu : Panel
	{
		private readonly Control control;

		public SingleControlDropDownMenu(Control control)
		{
			this.control = control;
			BorderStyle = BorderStyle.FixedSingle;
			Controls.Add(control);
		}

		public Control Control
		{
			get { return control; }
		}
	}
}
