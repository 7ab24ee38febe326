using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Combo box whose text is a number in a format, as in a FormattedEdit, or one of its items.
	/// Modified follows each change of the text or of the chosen item.
	/// </summary>
	public class FormattedComboBox : ComboBox
	{
		private readonly FormattedEdit formatter = new FormattedEdit();
		private bool wantTab;
		private bool wantReturn;

		public event EventHandler Modified;

		[DefaultValue("#.####")]
		public string Format
		{
			get { return formatter.Format; }
			set { formatter.Format = value; }
		}

		[DefaultValue(NumberType.Double)]
		public NumberType NumberType
		{
			get { return formatter.NumberType; }
			set { formatter.NumberType = value; }
		}

		/// <summary>The number in the text; NaN where there is none.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double Value
		{
			get { return formatter.parse(Text); }
			set { Text = formatter.formatValue(value); }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Undefined
		{
			get { return double.IsNaN(Value); }
			set { if (value) Text = ""; }
		}

		/// <summary>Whether Tab reaches the box as a key press instead of moving the focus.</summary>
		public bool WantTab
		{
			get { return wantTab; }
			set { wantTab = value; }
		}

		/// <summary>Whether Return reaches the box as a key press.</summary>
		public bool WantReturn
		{
			get { return wantReturn; }
			set { wantReturn = value; }
		}

		protected override bool IsInputKey(Keys keyData)
		{
			Keys key = keyData & Keys.KeyCode;
			if (key == Keys.Tab && wantTab || key == Keys.Return && wantReturn)
				return true;
			return base.IsInputKey(keyData);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (Modified != null)
				Modified(this, e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				formatter.Dispose();
			base.Dispose(disposing);
		}
	}
}
