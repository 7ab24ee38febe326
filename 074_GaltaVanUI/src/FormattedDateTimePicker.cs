using System;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Date and time picker that may hold no date (shown blank), may be read-only, and gives its
	/// value as an AbsTime or as AbsTime seconds. Modified turns true on every change of the value
	/// until the owner clears it.
	/// </summary>
	public class FormattedDateTimePicker : DateTimePicker
	{
		private bool undefined;
		private bool readOnly;
		private bool modified;
		private bool settingValue;
		private DateTime shownValue;
		private DateTimePickerFormat format = DateTimePickerFormat.Long;
		private string customFormat;

		public FormattedDateTimePicker()
		{
			shownValue = base.Value;
		}

		[DefaultValue(false)]
		public virtual bool Undefined
		{
			get { return undefined; }
			set
			{
				undefined = value;
				showFormat();
			}
		}

		public bool getUndefined() { return Undefined; }
		public void setUndefined(bool value) { Undefined = value; }

		/// <summary>A read-only picker takes back every change the user makes.</summary>
		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return readOnly; }
			set { readOnly = value; }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Modified
		{
			get { return modified; }
			set { modified = value; }
		}

		public new DateTimePickerFormat Format
		{
			get { return format; }
			set { format = value; showFormat(); }
		}

		public new string CustomFormat
		{
			get { return customFormat; }
			set { customFormat = value; showFormat(); }
		}

		public new DateTime Value
		{
			get { return base.Value; }
			set { setValue(value); }
		}

		/// <summary>The date as an AbsTime; undefined while the picker holds no date.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AbsTime AbsTimeValue
		{
			get { return undefined ? AbsTime.Undefined : AbsTime.FromDateTime(base.Value); }
			set
			{
				if (value.Valid)
					setValue(value.ToDateTime());
				else
					Undefined = true;
			}
		}

		/// <summary>AbsTime seconds of the date; NaN while it holds none.</summary>
		public double getDoubleValue()
		{
			return undefined ? double.NaN : AbsTime.FromDateTime(base.Value).ToDouble();
		}

		public void setDoubleValue(double seconds)
		{
			if (double.IsNaN(seconds))
				Undefined = true;
			else
				setValue(AbsTime.FromDouble(seconds).ToDateTime());
		}

		private void setValue(DateTime value)
		{
			settingValue = true;
			try
			{
				if (value < MinDate) value = MinDate;
				if (value > MaxDate) value = MaxDate;
				undefined = false;
				showFormat();
				base.Value = value;
				shownValue = value;
			}
			finally
			{
				settingValue = false;
			}
		}

		private void showFormat()
		{
			if (undefined)
			{
				base.Format = DateTimePickerFormat.Custom;
				base.CustomFormat = " ";
			}
			else
			{
				base.CustomFormat = customFormat;
				base.Format = format;
			}
		}

		protected override void OnValueChanged(EventArgs e)
		{
			if (readOnly && !settingValue)
			{
				settingValue = true;
				try { base.Value = shownValue; }
				finally { settingValue = false; }
				return;
			}
			shownValue = base.Value;
			if (!settingValue && undefined)
			{
				undefined = false;
				showFormat();
			}
			modified = true;
			base.OnValueChanged(e);
		}
	}
}
