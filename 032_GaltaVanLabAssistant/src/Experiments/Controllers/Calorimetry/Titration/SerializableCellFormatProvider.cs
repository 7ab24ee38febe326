/*
 * Turns grid cell formats and cells into objects that can be serialized, and shrinks a grid
 * snapshot for storage. SerializablePen and SerializableBrush keep only colour (and width) and
 * build a new GDI+ object on each read; SerializableCellFormat uses them for its borders and
 * pattern, and keeps its StringFormat as plain fields that it rebuilds on first use.
 * CompressedStreamedGridSnapshot runs the snapshot's cells through an ObjectStream, which maps
 * each cell position to an index in a compressed list. It stores each listed cell's data and type
 * separately, and Decompress reverses this. Formats go through CompressedGridCellsFormatSnapshot.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// This class handles serialization/deserialization of (Generic) brush objects.
	/// </summary>
	[Serializable]
	public class SerializableBrush {

		/// <summary>
		/// Colour is the only state, so equality, hashing and the rebuilt brush all depend on it
		/// alone.
		/// </summary>
		Color color;

		/// <summary>
		/// Any brush that is not a SolidBrush throws ArgumentException, so a cell format whose
		/// pattern is a gradient or texture brush cannot be converted; a null brush is handled only
		/// by FromBrush.
		/// </summary>
		public SerializableBrush(Brush brush) {
			if(brush is SolidBrush) {
				SolidBrush solidBrush = (SolidBrush)brush;
				color = solidBrush.Color;
			} else {
				throw new ArgumentException("Only SolidBrush handled (so far)");
			}
		}

		public static SerializableBrush FromBrush(Brush brush) {
			if(brush == null) {
				return null;
			}
			return new SerializableBrush(brush);
		}

		public static Brush ToBrush(SerializableBrush serializableBrush) {
			if(serializableBrush == null) {
				return null;
			}
			return serializableBrush.CreateBrush();
		}

		/// <summary>
		/// Each call makes a new SolidBrush, so SerializableCellFormat.getPattern gives the caller
		/// a different brush object every time.
		/// </summary>
		public Brush CreateBrush() {
			return new SolidBrush(color);
		}

		public override int GetHashCode() {
			return color.GetHashCode();
		}

		/// <summary>
		/// Value equality: two instances with the same colour are equal even if they came from
		/// different brushes.
		/// </summary>
		public override bool Equals(object obj) {
			if(obj == null || GetType() != obj.GetType()) {
				return false;
			}
			SerializableBrush si = (SerializableBrush)obj;
			return this.color == si.color;
		}
	}

	/// <summary>
	/// This class handles serialization/deserialization of Pen objects.
	/// </summary>
	[Serializable]
	public class SerializablePen {

		/// <summary>
		/// This static lock object is shared by every SerializablePen, so only one constructor at a
		/// time reads a pen's Color and Width.
		/// </summary>
		private static Object meh = new Object();
		Color color;
		/// <summary>
		/// Only colour and width are kept; other pen settings such as dash style are not carried
		/// into the rebuilt pen.
		/// </summary>
		float width;

		public SerializablePen(Pen pen) {
			lock(meh) {
				color = pen.Color;
				width = pen.Width;
			}
		}

		public static SerializablePen FromPen(Pen pen) {
			if(pen == null) {
				return null;
			}
			return new SerializablePen(pen);
		}

		public static Pen ToPen(SerializablePen serializablePen) {
			if(serializablePen == null) {
				return null;
			}
			return serializablePen.CreatePen();
		}

		public Pen CreatePen() {
			return new Pen(color, width);
		}

		/// <summary>
		/// Adding the two hashes keeps this consistent with Equals, because equal colour and width
		/// always give the same sum.
		/// </summary>
		public override int GetHashCode() {
			return color.GetHashCode() + width.GetHashCode();
		}

		public override bool Equals(object obj) {
			if(obj == null || GetType() != obj.GetType()) {
				return false;
			}
			SerializablePen si = (SerializablePen)obj;
			return this.color == si.color && this.width == si.width;
		}
	}

	/// <summary>
	/// This object that implements the ICellFormat interface, but is flattened out into a plain object
	/// that is serialzable; that is, ResultsController et al will be avoided.
	/// 
	/// However, in contrast, PlainCellFormat does not know anything Adapters in particular (e.g. FormatAdapter).
	/// </summary>
	[Serializable]
	public class SerializableCellFormat: ICellFormat {

		/// <summary>
		/// Four entries indexed by (int)BorderSide, filled for sides 0 to 3 by the constructor; a
		/// null entry means the source had no pen for that side.
		/// </summary>
		protected SerializablePen[] borders;
		protected SerializableBrush pattern;
		protected Color textColor;
		protected Font font;
		protected string formatStr;
		protected Prefix defaultPrefix;
		protected TimeFormat timeFormat;
		/// <summary>
		/// This field is not serialized, so after deserialization it is null until StringDrawFormat
		/// rebuilds it from the fields below.
		/// </summary>
		[NonSerialized]
		protected StringFormat stringDrawFormat;
		/// <summary>
		/// The optional fields let data written without them still deserialize; in that case this
		/// flag stays false and StringDrawFormat returns null.
		/// </summary>
		[OptionalField]
		private bool hasStringDrawFormat;
		[OptionalField]
		private StringAlignment drawAlignment;
		[OptionalField]
		private StringAlignment drawLineAlignment;
		[OptionalField]
		private StringFormatFlags drawFormatFlags;
		[OptionalField]
		private StringTrimming drawTrimming;

		/// <summary>
		/// The borders and the pattern are converted to their serializable forms here, so a pattern
		/// that is not a SolidBrush makes this constructor throw.
		/// </summary>
		public SerializableCellFormat(ICellFormat cellFormat) {
			borders = new SerializablePen[4];
			for(int i = 0; i < borders.Length; i++) {
				borders[i] = SerializablePen.FromPen(cellFormat.getBorder((BorderSide)i));
			}
			pattern = SerializableBrush.FromBrush(cellFormat.getPattern()); 
			textColor = cellFormat.getTextColor();
			font = cellFormat.getFont();
			formatStr = cellFormat.getFormatStr();
			defaultPrefix = cellFormat.getDefaultPrefix();
			timeFormat = cellFormat.getTimeFormat();
			stringDrawFormat = cellFormat.StringDrawFormat;
			// The draw settings are copied only when the source has a StringFormat; otherwise the
			// flag stays false and the property keeps returning null.
			if(stringDrawFormat != null) {
				hasStringDrawFormat = true;
				drawAlignment = stringDrawFormat.Alignment;
				drawLineAlignment = stringDrawFormat.LineAlignment;
				drawFormatFlags = stringDrawFormat.FormatFlags;
				drawTrimming = stringDrawFormat.Trimming;
			}
		}

		protected SerializableCellFormat() {}

		/// <summary>
		/// This returns null for a side with no border, or else a new Pen made on each call.
		/// </summary>
		public Pen getBorder(BorderSide borderSide) {
			return SerializablePen.ToPen(borders[(int)borderSide]);
		}

		public Brush getPattern() {
			return SerializableBrush.ToBrush(pattern);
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
				// Rebuilt once after deserialization and then cached: the flags go to the
				// constructor and the other three settings are set afterward, matching the values
				// captured in the constructor.
				if(stringDrawFormat == null && hasStringDrawFormat) {
					stringDrawFormat = new StringFormat(drawFormatFlags);
					stringDrawFormat.Alignment = drawAlignment;
					stringDrawFormat.LineAlignment = drawLineAlignment;
					stringDrawFormat.Trimming = drawTrimming;
				}
				return stringDrawFormat;
			}
		}
	}

	/// <summary>
	/// Serializable version of the IGridCell interface.
	/// </summary>
	[Serializable]
	public class SerializableCell: IGridCell {

		CellType cellType;
		/// <summary>
		/// For the cell to serialize, the data object must itself be serializable.
		/// </summary>
		Object data;

		public SerializableCell(CellType cellType, Object data) {
			this.cellType = cellType;
			this.data = data;
		}

		public SerializableCell(IGridCell gridCell) {
			cellType = gridCell.getType();
			data = gridCell.getData();
		}
		/// <summary>
		/// Returns the type of this cell. Could be a normal value, such as TextType,
		/// or something special like an invalid number.
		/// </summary>
		public CellType getType() {
			return cellType;
		}

		public Object getData() {
			return data;
		}

		/// <summary>
		/// Passes null through, so empty grid positions stay null.
		/// </summary>
		public static SerializableCell FromCell(IGridCell gridCell) {
			if(gridCell == null) {
				return null;
			}
			return new SerializableCell(gridCell);
		}
	}

	/// <summary>
	/// The CompressedStreamedgridSnapshot class compresses/uncompresses the snapshot so that it
	/// takes less space when serialized.
	/// 
	/// This is achived by "streaming" all cells into an ObjectStream, and converting the indices
	/// of cells to point into the compressed stream instead.
	/// </summary>
	[Serializable]
	public class CompressedStreamedGridSnapshot {
		
		private SizeI size;
		private bool canExpandHorizontally;
		private bool canExpandVertically;
		/// <summary>
		/// One entry per original cell position, holding that cell's index in the compressed list;
		/// Decompress turns a negative index into a null cell.
		/// </summary>
		private int[] cellIndices;
		private ObjectStream cellDataStream;
		/// <summary>
		/// This array runs parallel to cellDataStream: entry i holds the type of compressed cell i.
		/// </summary>
		private CellType[] cellTypeArray;
		private RichString[] columnHeaders;
		private RichString[] rowHeaders;
		private CompressedGridCellsFormatSnapshot formats;
		private CompressedGridCellsFormatSnapshot editFormats;
		private float[] columnWidths;
		private float[] rowHeights;

		private CompressedStreamedGridSnapshot(StreamedGridSnapshot snapshot) {
			this.size = snapshot.Size;
			this.canExpandHorizontally = snapshot.CanExpandHorizontally;
			this.canExpandVertically = snapshot.CanExpandVertically;
			// ObjectStreamer.StaticStream builds the stream from the snapshot's cells, giving both
			// the per-position indices and the compressed list.
			ObjectStream objectStream = ObjectStreamer.StaticStream(snapshot.Cells);
			cellIndices = new int[objectStream.UncompressedCount];
			for(int i = 0; i < cellIndices.Length; i++) {
				cellIndices[i] = objectStream.GetIndex(i);
			}
			// A second stream holds only each compressed cell's data, with the types set aside in
			// cellTypeArray, so the original IGridCell objects are not stored.
			ObjectStreamer cellDataStreamer = new ObjectStreamer();
			cellTypeArray = new CellType[objectStream.CompressedCount];
			for(int i = 0; i < objectStream.CompressedCount; i++) {
				IGridCell cell = (IGridCell)objectStream.GetObjectCompressed(i);
				cellDataStreamer.Add(cell.getData());
				cellTypeArray[i] = cell.getType();
			}
			cellDataStream = cellDataStreamer.End();

			this.columnHeaders = snapshot.ColumnHeaders;
			this.rowHeaders = snapshot.RowHeaders;
			this.formats = new CompressedGridCellsFormatSnapshot(snapshot.Formats);
			this.editFormats = new CompressedGridCellsFormatSnapshot(snapshot.EditFormats);
			this.columnWidths = snapshot.ColumnWidths;
			this.rowHeights = snapshot.RowHeights;
		}

		/// <summary>
		/// Decompresses this snapshot "back" into an uncompressed form, so that it
		/// can be passed to variosu places.
		/// </summary>
		public StreamedGridSnapshot Decompress() {
			// The uncompressed data comes back in the order it was added, so dsCells[i] pairs with
			// cellTypeArray[i].
			object[] dsCells = cellDataStream.Uncompress(typeof(object));
			GridCell[] cells = new GridCell[dsCells.Length];
			for(int i = 0; i < cells.Length; i++) {
				cells[i] = new GridCell(cellTypeArray[i], dsCells[i]);
			}
			// Example: with compressed cells A and B, indices {0, 1, 0, -1} give A, B, A, null,
			// and positions 0 and 2 share one GridCell instance.
			GridCell[] uncompressedCells = new GridCell[cellIndices.Length];
			for(int i = 0; i < cellIndices.Length; i++) {
				int index = cellIndices[i];
				uncompressedCells[i] = (index >= 0) ? cells[index] : null;
			}
			ICellFormat[] formats = this.formats.Uncompress();
			ICellFormat[] editFormats = this.editFormats.Uncompress();
			return new StreamedGridSnapshot(size, canExpandHorizontally, canExpandVertically,
				uncompressedCells, columnHeaders, rowHeaders, formats, editFormats, columnWidths, rowHeights);
		}

		public static CompressedStreamedGridSnapshot Compress(StreamedGridSnapshot snapshot) {
			return new CompressedStreamedGridSnapshot(snapshot);
		}

		/// <summary>
		/// A private pair of type and data that rebuilds cells during Decompress; it cannot be
		/// changed once it is built.
		/// </summary>
		private class GridCell: IGridCell {

			private CellType cellType;
			private Object data;

			internal GridCell(CellType cellType, object data) {
				this.cellType = cellType;
				this.data = data;
			}
		
			public Object getData() {
				return data;
			}

			public CellType getType() {
				return cellType;
			}
		}
	}
}
