using System;
using System.Drawing;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>How a grid cell is drawn: its borders, fill, text colour and font, and how its value is formatted.</summary>
	public interface ICellFormat
	{
		/// <summary>The pen of one border; null for none.</summary>
		Pen getBorder(BorderSide borderSide);
		/// <summary>The fill of the cell; null for none.</summary>
		Brush getPattern();
		Color getTextColor();
		Font getFont();
		/// <summary>The number format of the value (as a FormattedEdit takes it).</summary>
		String getFormatStr();
		StringFormat StringDrawFormat { get; }
		Prefix getDefaultPrefix();
		/// <summary>How a time value is shown; null for the default.</summary>
		TimeFormat getTimeFormat();
	}
}
