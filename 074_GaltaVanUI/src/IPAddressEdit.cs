using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Edit of an IPv4 address in dotted form. IpAddress is the address typed, written back in its
	/// plain form, or "" while the text is no address; IpAddressChanged follows every change.
	/// </summary>
	public class IPAddressEdit : TextBox
	{
		public event EventHandler IpAddressChanged;

		public IPAddressEdit()
		{
			MaxLength = 15;
		}

		public string IpAddress
		{
			get { return Normalize(Text); }
			set { Text = value ?? ""; }
		}

		/// <summary>"a.b.c.d" with four parts 0-255 in plain form; "" for anything else.</summary>
		public static string Normalize(string text)
		{
			string[] parts = (text ?? "").Trim().Split('.');
			if (parts.Length != 4)
				return "";
			int[] bytes = new int[4];
			for (int i = 0; i < 4; i++)
			{
				string p = parts[i].Trim();
				if (p.Length == 0 || p.Length > 3 || !int.TryParse(p, out bytes[i]) || bytes[i] < 0 || bytes[i] > 255)
					return "";
			}
			return string.Join(".", Array.ConvertAll(bytes, b => b.ToString()));
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
				e.Handled = true;
			base.OnKeyPress(e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (IpAddressChanged != null)
				IpAddressChanged(this, e);
		}
	}
}
