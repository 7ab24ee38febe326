using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Edit of a number: shows its value in its format, with an SI prefix and a unit where asked, and
	/// parses what the user types back into the value (prefixes and, for durations, h/m/s parts).
	/// The text box inside carries the edit colour; the control itself may be transparent.
	/// </summary>
	public class FormattedEdit : UserControl
	{
		private static readonly string prefixLetters = "yzafpnumkMGTPE";
		private static readonly int[] prefixExponents = { -24, -21, -18, -15, -12, -9, -6, -3, 3, 6, 9, 12, 15, 18 };

		protected readonly TextBox edit = new TextBox();
		private double value = double.NaN;
		private string format = "#.####";
		private string wantedUnit = "";
		private string valueUnit = "";
		private string defaultPrefix = "";
		private bool usePrefix;
		private bool parsePrefix = true;
		private bool parseRelativeTime;
		private bool allowFocus = true;
		private bool settingText;
		private NumberType numberType = NumberType.Double;
		private IUnitViewer unitViewer;

		public FormattedEdit()
		{
			edit.Dock = DockStyle.Fill;
			edit.TextChanged += new EventHandler(edit_TextChanged);
			edit.KeyPress += delegate(object sender, KeyPressEventArgs e) { OnKeyPress(e); };
			edit.Leave += delegate(object sender, EventArgs e) { showValue(); };
			edit.LostFocus += delegate(object sender, EventArgs e) { base.OnLostFocus(e); };
			Controls.Add(edit);
			Size = new Size(100, edit.PreferredHeight);
		}

		/// <summary>The number, NaN while the text holds none.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double Value
		{
			get { return value; }
			set { setValue(value); }
		}

		/// <summary>True while the text holds no number.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Undefined
		{
			get { return double.IsNaN(value); }
			set { if (value) setValue(double.NaN); }
		}

		/// <summary>The number, undefined while the text holds none.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DoubleEx ValueEx
		{
			get { return Undefined ? DoubleEx.Undefined : new DoubleEx(value); }
			set { setValue(value.Valid ? value.Value : double.NaN); }
		}

		public bool Valid
		{
			get { return !Undefined; }
		}

		public void setValue(double newValue)
		{
			value = newValue;
			showValue();
		}

		/// <summary>The value of an ExtDouble; an undefined one leaves the edit without a number.</summary>
		public void setValue(GaltaVan.Util.ExtDouble newValue)
		{
			setValue(newValue.isUndefined() ? double.NaN : newValue.getDouble());
		}

		/// <summary>Number format: '#' and '0' digits around an optional '.', an 'e' at the end for
		/// exponents, or h/m/s parts ("##m ##s") for durations in seconds.</summary>
		[DefaultValue("#.####")]
		public string Format
		{
			get { return format; }
			set { format = value ?? ""; showValue(); }
		}

		public string EditFormat
		{
			get { return Format; }
			set { Format = value; }
		}

		[DefaultValue(NumberType.Double)]
		public NumberType NumberType
		{
			get { return numberType; }
			set { numberType = value; showValue(); }
		}

		/// <summary>Unit the number is shown and typed in; converted from ValueUnit where the two convert.</summary>
		[DefaultValue("")]
		public string WantedUnit
		{
			get { return wantedUnit; }
			set { wantedUnit = value ?? ""; showValue(); }
		}

		/// <summary>Unit the value is held in, shown where no wanted unit is set.</summary>
		[DefaultValue("")]
		public string ValueUnit
		{
			get { return valueUnit; }
			set { valueUnit = value ?? ""; showValue(); }
		}

		/// <summary>Shows the value with the SI prefix that keeps it between 1 and 1000.</summary>
		[DefaultValue(false)]
		public bool UsePrefix
		{
			get { return usePrefix; }
			set { usePrefix = value; showValue(); }
		}

		/// <summary>Prefix of a typed number that has none, and of the shown value when no prefix is chosen.</summary>
		[DefaultValue("")]
		public string DefaultPrefix
		{
			get { return defaultPrefix; }
			set { defaultPrefix = value ?? ""; showValue(); }
		}

		/// <summary>Whether a prefix letter after the typed number scales it.</summary>
		[DefaultValue(true)]
		public bool ParsePrefix
		{
			get { return parsePrefix; }
			set { parsePrefix = value; }
		}

		/// <summary>Whether durations such as "1:30", "2h 5m" or "90s" are parsed (in seconds).</summary>
		[DefaultValue(false)]
		public bool ParseRelativeTime
		{
			get { return parseRelativeTime; }
			set { parseRelativeTime = value; }
		}

		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return edit.ReadOnly; }
			set { edit.ReadOnly = value; }
		}

		public Color EditColor
		{
			get { return edit.BackColor; }
			set { edit.BackColor = value; }
		}

		/// <summary>Whether the edit takes the focus; a display-only edit does not.</summary>
		[DefaultValue(true)]
		public bool AllowFocus
		{
			get { return allowFocus; }
			set { allowFocus = value; edit.TabStop = value && TabStop; SetStyle(ControlStyles.Selectable, value); }
		}

		[DefaultValue(true)]
		public bool EditTabStop
		{
			get { return edit.TabStop; }
			set { edit.TabStop = value; }
		}

		public bool WantTab
		{
			get { return edit.AcceptsTab; }
			set { edit.AcceptsTab = value; }
		}

		public bool WantReturn
		{
			get { return edit.AcceptsReturn; }
			set { edit.AcceptsReturn = value; }
		}

		/// <summary>With WantReturn, Return is the edit's own key press, not the form's accept button.</summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData == Keys.Return && WantReturn)
			{
				OnKeyPress(new KeyPressEventArgs('\r'));
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public override string Text
		{
			get { return edit.Text; }
			set { edit.Text = value; }
		}

		/// <summary>Shows the prefix and unit in the given viewer instead of after the number.</summary>
		public void SetUnitViewer(IUnitViewer viewer)
		{
			unitViewer = viewer;
			showValue();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			if (allowFocus)
				edit.Focus();
		}

		/// <summary>Focus handed on to the inner edit does not leave the control: its lost focus is the edit's (as ReactionEdit's).</summary>
		protected override void OnLostFocus(EventArgs e)
		{
		}

		private void edit_TextChanged(object sender, EventArgs e)
		{
			if (!settingText)
				value = parse(edit.Text);
			OnTextChanged(e);
		}

		private void showValue()
		{
			settingText = true;
			try
			{
				edit.Text = formatValue(value);
			}
			finally
			{
				settingText = false;
			}
		}

		/// <summary>The text that the edit shows for a value.</summary>
		public string formatValue(double v)
		{
			if (double.IsNaN(v))
				return "";
			if (isTimeFormat(format))
				return formatDuration(v);
			v *= wantedFactor();
			string prefix = "";
			// A trailing "p" ("0.000##p") shows the value with the prefix that suits it, as UsePrefix does.
			string f = format.EndsWith("p") ? format.Substring(0, format.Length - 1).TrimEnd(' ') : format;
			if ((usePrefix || f != format) && v != 0 && !double.IsInfinity(v))
			{
				int exp = (int)Math.Floor(Math.Log10(Math.Abs(v)) / 3) * 3;
				exp = Math.Max(-24, Math.Min(18, exp));
				int i = Array.IndexOf(prefixExponents, exp);
				if (i >= 0)
				{
					prefix = prefixLetters[i].ToString();
					v /= Math.Pow(10, exp);
				}
			}
			else if (defaultPrefix.Length > 0)
			{
				prefix = defaultPrefix;
				v /= prefixFactor(defaultPrefix[0]);
			}
			string text = v.ToString(netFormat(f), CultureInfo.InvariantCulture);
			string unit = wantedUnit.Length > 0 ? wantedUnit : valueUnit;
			if (unitViewer != null)
			{
				unitViewer.SetPrefix(prefix);
				unitViewer.SetUnit(unit);
			}
			else if (prefix.Length > 0 || unit.Length > 0)
				text += " " + prefix + unit;
			return text;
		}

		/// <summary>The value of a typed text; NaN where it holds no number.</summary>
		public double parse(string text)
		{
			string s = (text ?? "").Trim();
			string unit = wantedUnit.Length > 0 ? wantedUnit : valueUnit;
			if (unit.Length > 0 && s.EndsWith(unit, StringComparison.Ordinal))
				s = s.Substring(0, s.Length - unit.Length).TrimEnd();
			if (s.Length == 0)
				return double.NaN;
			if (parseRelativeTime || isTimeFormat(format))
			{
				double seconds = parseDuration(s);
				if (!double.IsNaN(seconds))
					return seconds;
			}
			double factor = 1;
			char last = s[s.Length - 1];
			if (parsePrefix && prefixLetters.IndexOf(last) >= 0 && s.Length > 1)
			{
				factor = prefixFactor(last);
				s = s.Substring(0, s.Length - 1).TrimEnd();
			}
			else if (defaultPrefix.Length > 0)
			{
				factor = prefixFactor(defaultPrefix[0]);
			}
			double d;
			if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return double.NaN;
			return d * factor / wantedFactor();
		}

		// A value in ValueUnit times this is the number in WantedUnit; 1 where either is unset or they do not convert.
		private double wantedFactor()
		{
			Unit held = Unit.Create(valueUnit);
			Unit.Conversion conversion = held == null ? null : held.WantUnit(wantedUnit);
			return conversion == null ? 1 : conversion.multiplier;
		}

		private static double prefixFactor(char letter)
		{
			if (letter == 'µ')
				letter = 'u';
			int i = prefixLetters.IndexOf(letter);
			return i < 0 ? 1 : Math.Pow(10, prefixExponents[i]);
		}

		private static bool isTimeFormat(string f)
		{
			return f.IndexOf('s') >= 0 || f.IndexOf('m') >= 0 || f.IndexOf('h') >= 0;
		}

		// "#.###" shows at least one integer digit; "#####." no decimals; "#######e" seven significant digits in exponent form.
		private static string netFormat(string f)
		{
			if (f.Length == 0)
				return "G";
			if (f.EndsWith("e"))
			{
				int digits = Math.Max(1, f.Length - 1);
				return "0." + new string('#', Math.Max(0, digits - 1)) + "e+0";
			}
			int dot = f.IndexOf('.');
			string intPart = dot < 0 ? f : f.Substring(0, dot);
			string decPart = dot < 0 ? "" : f.Substring(dot + 1);
			int zeros = intPart.Split('0').Length - 1;
			StringBuilder sb = new StringBuilder(new string('0', Math.Max(1, zeros)));
			if (decPart.Length > 0)
				sb.Append('.').Append(decPart);
			return sb.ToString();
		}

		private string formatDuration(double seconds)
		{
			bool negative = seconds < 0;
			long total = (long)Math.Round(Math.Abs(seconds));
			StringBuilder sb = new StringBuilder(negative ? "-" : "");
			bool hours = format.IndexOf('h') >= 0, minutes = format.IndexOf('m') >= 0;
			if (hours)
			{
				sb.Append(total / 3600).Append("h ");
				total %= 3600;
			}
			if (minutes)
			{
				sb.Append(hours ? (total / 60).ToString("00") : (total / 60).ToString()).Append("m ");
				total %= 60;
			}
			sb.Append(hours || minutes ? total.ToString("00") : total.ToString()).Append('s');
			return sb.ToString();
		}

		/// <summary>Seconds of "h:m:s", "m:s" or "1h 2m 3s"-like texts; NaN where the text is none of these.</summary>
		public static double parseDuration(string text)
		{
			string s = text.Trim();
			bool negative = s.StartsWith("-");
			if (negative)
				s = s.Substring(1).Trim();
			double result = 0;
			double part;
			if (s.IndexOf(':') >= 0)
			{
				foreach (string p in s.Split(':'))
				{
					if (!double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out part))
						return double.NaN;
					result = result * 60 + part;
				}
				return negative ? -result : result;
			}
			int pos = 0;
			bool any = false;
			while (pos < s.Length)
			{
				int start = pos;
				while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.' || s[pos] == ','))
					pos++;
				if (pos == start || !double.TryParse(s.Substring(start, pos - start).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out part))
					return double.NaN;
				while (pos < s.Length && s[pos] == ' ')
					pos++;
				int unitStart = pos;
				while (pos < s.Length && char.IsLetter(s[pos]))
					pos++;
				string unit = s.Substring(unitStart, pos - unitStart).ToLowerInvariant();
				double scale;
				if (unit == "d" || unit == "day" || unit == "days") scale = 86400;
				else if (unit == "h" || unit == "hr" || unit == "hour" || unit == "hours") scale = 3600;
				else if (unit == "m" || unit == "min" || unit == "mins") scale = 60;
				else if (unit == "s" || unit == "sec" || unit == "") scale = 1;
				else return double.NaN;
				if (unit == "" && any)
					return double.NaN;
				result += part * scale;
				any = true;
				while (pos < s.Length && s[pos] == ' ')
					pos++;
			}
			if (!any)
				return double.NaN;
			return negative ? -result : result;
		}
	}
}
