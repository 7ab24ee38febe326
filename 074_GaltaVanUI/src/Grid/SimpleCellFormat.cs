using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>A cell format whose parts are fields that its owner sets; one made from another format copies its parts.</summary>
	public class SimpleCellFormat : ICellFormat
	{
		/// <summary>One pen for each BorderSide, by its number; null for no border.</summary>
		public Pen[] borders = new Pen[4];
		public Brush pattern;
		public Color textColor = SystemColors.WindowText;
		public Font font = Control.DefaultFont;
		public String formatStr = "";
		public Prefix defaultPrefix = Prefix.NONE;
		public TimeFormat timeFormat;
		public StringFormat stringDrawFormat;

		public SimpleCellFormat()
		{
		}

		public SimpleCellFormat(String formatStr)
		{
			this.formatStr = formatStr;
		}

		public SimpleCellFormat(ICellFormat format)
		{
			for (int i = 0; i < borders.Length; i++)
				borders[i] = format.getBorder((BorderSide)i);
			pattern = format.getPattern();
			textColor = format.getTextColor();
			font = format.getFont();
			formatStr = format.getFormatStr();
			defaultPrefix = format.getDefaultPrefix();
			timeFormat = format.getTimeFormat();
			stringDrawFormat = format.StringDrawFormat;
		}

		public Pen getBorder(BorderSide borderSide) { return borders[(int)borderSide]; }
		public Brush getPattern() { return pattern; }
		public Color getTextColor() { return textColor; }
		public Font getFont() { return font; }
		public String getFormatStr() { return formatStr; }
		public StringFormat StringDrawFormat { get { return stringDrawFormat; } }
		public Prefix getDefaultPrefix() { return defaultPrefix; }
		public TimeFormat getTimeFormat() { return timeFormat; }
	}
}
