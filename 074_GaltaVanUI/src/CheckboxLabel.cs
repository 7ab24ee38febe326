using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Rich text caption of the check box just left of it: a click on the caption toggles that
	/// check box, as a click on a check box's own text does.
	/// </summary>
	public class CheckboxLabel : RichTextLabel
	{
		/// <summary>The nearest check box left of the label whose height overlaps it; null for none.</summary>
		public CheckBox FindCheckBox()
		{
			if (Parent == null)
				return null;
			CheckBox nearest = null;
			foreach (Control c in Parent.Controls)
			{
				CheckBox box = c as CheckBox;
				if (box == null || box.Right > Left || box.Bottom <= Top || box.Top >= Bottom)
					continue;
				if (nearest == null || box.Right > nearest.Right)
					nearest = box;
			}
			return nearest;
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			CheckBox box = FindCheckBox();
			if (box != null && box.Enabled && box.AutoCheck)
			{
				box.Focus();
				box.Checked = !box.Checked;
			}
		}
	}
}
