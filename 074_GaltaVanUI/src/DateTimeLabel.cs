using System;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>Label that shows a date and time in the general format, or nothing while undefined.</summary>
	public class DateTimeLabel : Label
	{
		private DateTime value = DateTime.Now;
		private bool undefined = true;

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DateTime Value
		{
			get { return value; }
			set
			{
				this.value = value;
				undefined = false;
				show();
			}
		}

		[DefaultValue(true)]
		public bool Undefined
		{
			get { return undefined; }
			set { undefined = value; show(); }
		}

		/// <summary>Shows the date given in AbsTime seconds; NaN makes the label undefined.</summary>
		public void setDoubleValue(double seconds)
		{
			if (double.IsNaN(seconds))
				Undefined = true;
			else
				Value = AbsTime.FromDouble(seconds).ToDateTime();
		}

		private void show()
		{
			Text = undefined ? "" : value.ToString("G");
		}
	}
}
