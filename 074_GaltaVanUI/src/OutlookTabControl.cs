using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Tab control of the side bar: its OutlookTabPages are its tabs; it keeps a border style.</summary>
	public class OutlookTabControl : TabControl
	{
		private ControlBorderStyle borderStyle = ControlBorderStyle.None;

		[DefaultValue(ControlBorderStyle.None)]
		public ControlBorderStyle BorderStyle
		{
			get { return borderStyle; }
			set { borderStyle = value; Invalidate(); }
		}
	}
}
