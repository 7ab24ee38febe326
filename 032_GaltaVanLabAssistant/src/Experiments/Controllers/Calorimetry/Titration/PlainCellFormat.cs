using System;
using System.Drawing;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// This object that implements the ICellFormat interface, but is reduced to a plain object
	/// (a "Plain Old Clone Object", or POCO) that is marked as serializable.
	/// 
	/// This class is provided because otherwise the object in the snapshot will connect to a lot
	/// of objects that might not be available for serialization (e.g. ResultsController).
	/// 
	/// Hence, PlainCellFormat only takes the data in the cell format that is required by
	/// the snapshot, and nothing else.
	/// </summary>
	[Serializable]
	public class PlainCellFormat: ICellFormat {

		protected Pen[] borders;
		protected Brush pattern;
		protected Color textColor;
		protected Font font;
		protected string formatStr;
		protected Prefix defaultPrefix;
		protected TimeFormat timeFormat;
		protected StringFormat stringDrawFormat;

		public PlainCellFormat(ICellFormat cellFormat) {
			// Four entries, one per BorderSide, indexed by casting the enum to int; this assumes
			// BorderSide covers exactly the values 0 to 3.
			borders = new Pen[4];
			for(int i = 0; i < borders.Length; i++) {
				// Pens are kept as returned, not copied, so this snapshot shares them with the
				// source format.
				borders[i] = cellFormat.getBorder((BorderSide)i);
			}
			pattern = cellFormat.getPattern();
			textColor = cellFormat.getTextColor();
			font = cellFormat.getFont();
			formatStr = cellFormat.getFormatStr();
			defaultPrefix = cellFormat.getDefaultPrefix();
			timeFormat = cellFormat.getTimeFormat();
			// StringFormat and Font are stored by reference as well; changes made to them through
			// the source format will show here.
			stringDrawFormat = cellFormat.StringDrawFormat;
		}

		/// <summary>
		/// Turns a SerializableCellFormat back into a plain format; each getter call here builds
		/// fresh Pen and Brush objects from the stored colour and width.
		/// </summary>
		public PlainCellFormat(SerializableCellFormat cellFormat) {
			borders = new Pen[4];
			for(int i = 0; i < borders.Length; i++) {
				borders[i] = cellFormat.getBorder((BorderSide)i);
			}
			pattern = cellFormat.getPattern();
			textColor = cellFormat.getTextColor();
			font = cellFormat.getFont();
			formatStr = cellFormat.getFormatStr();
			defaultPrefix = cellFormat.getDefaultPrefix();
			timeFormat = cellFormat.getTimeFormat();
			stringDrawFormat = cellFormat.StringDrawFormat;
		}

		protected PlainCellFormat() {}

		public Pen getBorder(BorderSide borderSide) {
			// Returns the stored pen itself; a null border stays null.
			return borders[(int)borderSide];
		}

		public Brush getPattern() {
			return pattern;
		}

		public Color getTextColor() {
			return textColor;
		}
		
		public Font getFont() {
			return font;
		}

		public string getFormatStr() {
			return formatStr;
		}

		public Prefix getDefaultPrefix() {
			return defaultPrefix;
		}
		
		public TimeFormat getTimeFormat() {
			return timeFormat;
		}
		
		public StringFormat StringDrawFormat {
			get {
				return stringDrawFormat;
			}
		}
	}
}
