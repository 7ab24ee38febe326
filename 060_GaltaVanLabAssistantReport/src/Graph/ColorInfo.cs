/*
 * Resolves a plot color from either an integer value or a data set. getColor then picks the result
 * in this order: a non-empty palette wins, then an explicit transparent marker, then a stored
 * color, and finally the caller's default.
 */
namespace GaltaVan.LabAssistant.Report.Graph {

	using System.Drawing;
	using GaltaVan.DataSets;
	using GaltaVan.Util;


	/// <summary>
	/// Describes a plot color, given either as an integer color value or as a
	/// data set holding a color, RGB components and/or a palette name.
	/// </summary>
	public class ColorInfo {
		private bool transparent;
		private string paletteName;
		private Color color = Color.Transparent;

		public ColorInfo(Value colorValue) {
			if (colorValue is IntegerValue) {
				CInteger colorInt = ((IntegerValue) colorValue).Get();
				// A null integer means transparent, and getColor then returns Transparent instead
				// of the default color.
				if (colorInt == null) {
					transparent = true;
					return;
				}
				color = Color.FromArgb(colorInt.intValue());
				return;
			}

			DataSet colorSet = colorValue as DataSet;
			if (colorSet == null) {
				throw new DataSetException("Color must be IntegerValue or DataSet");
			}

			if (colorSet.exists("color")) {
				CInteger colorInt = colorSet.getInteger("color");
				if (colorInt == null) {
					transparent = true;
				} else {
					color = Color.FromArgb(colorInt.intValue());
				}
			} else if (colorSet.exists("r") && colorSet.exists("g") && colorSet.exists("b")) {
				int red = colorSet.getInteger("r").intValue();
				int green = colorSet.getInteger("g").intValue();
				int blue = colorSet.getInteger("b").intValue();
				color = Color.FromArgb(red, green, blue);
			}

			if (colorSet.exists("palette")) {
				paletteName = colorSet.getString("palette");
			}
		}

		public Color getColor(int paletteIndex, Color defaultColor) {
			if (paletteName != null) {
				Color[] entries = ColorPalettes.getEntries(paletteName);
				if (entries != null && entries.Length > 0) {
					// The index wraps around the palette: with 5 entries, index 7 picks entry 2.
					return entries[paletteIndex % entries.Length];
				}
			}
			if (transparent) {
				return Color.Transparent;
			}
			if (color != Color.Transparent) {
				return color;
			}
			return defaultColor;
		}
	}
}
