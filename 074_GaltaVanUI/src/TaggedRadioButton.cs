using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Radio button that carries the value it stands for in its Tag, so that the checked button of a
	/// group gives the group's value. A read-only button ignores the user's clicks and keys.
	/// </summary>
	public class TaggedRadioButton : RadioButton
	{
		private bool readOnly;

		[DefaultValue(false)]
		public bool Readonly
		{
			get { return readOnly; }
			set { readOnly = value; }
		}

		protected override void OnClick(EventArgs e)
		{
			if (readOnly)
				return;
			base.OnClick(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (readOnly)
				return;
			base.OnMouseDown(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (readOnly && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
			{
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}
	}
}
