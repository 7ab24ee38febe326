/*
 * Holds a grid's contents and its cell formats in forms that can be passed on and rebuilt.
 * StreamedGridSnapshot is a plain holder. Its constructor keeps the caller's arrays by reference,
 * and its internal getters return those same arrays. CompressedGridCellsFormatSnapshot hands a
 * cell-format array to ObjectStreamer.StaticStream, which splits it into a per-cell index list and
 * a list of compressed entries. Each property of those entries goes into its own serializable
 * stream, with pens, brushes and fonts converted to serializable forms. Uncompress reverses this:
 * it builds one CellFormat per compressed entry and points every cell at the entry its index
 * names.
 */
using System;
using System.Drawing;

using GaltaVan.Util;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
	public class StreamedGridSnapshot
	{
		/// <summary>
		/// The grid size and whether the grid may grow in each direction, passed through unchanged.
		/// </summary>
		SizeI size;
		bool canExpandHorizontally;
		bool canExpandVertically;

		IGridCell[] streamedCells;
		RichString[] columnHeaders;
		RichString[] rowHeaders;
		ICellFormat[] streamedFormats;
		ICellFormat[] streamedEditFormats;
		float[] columnWidths;
		float[] rowHeights;

		/// <summary>
		/// Only assigns references, so later changes to the caller's arrays show through the
		/// getters. Nothing here checks for nulls or that the array lengths match size; keeping
		/// them consistent is up to the caller.
		/// </summary>
		public StreamedGridSnapshot // large constructor
		( SizeI size, bool canExpandHorizontally, bool canExpandVertically,
		IGridCell[] streamedCells, RichString[] columnHeaders, RichString[] rowHeaders,
		ICellFormat[] streamedFormats, ICellFormat[] streamedEditFormats,
		float[] columnWidths, float[] rowHeights )
		{
			this.size = size;
			this.canExpandHorizontally = canExpandHorizontally;
			this.canExpandVertically = canExpandVertically;

			this.streamedCells = streamedCells;
			this.columnHeaders = columnHeaders;
			this.rowHeaders = rowHeaders;
			this.streamedFormats = streamedFormats;
			this.streamedEditFormats = streamedEditFormats;
			this.columnWidths = columnWidths;
			this.rowHeights = rowHeights;
		}

		internal SizeI Size
		{
			get { return size; }
		}
		internal bool CanExpandHorizontally
		{
			get { return canExpandHorizontally; }
		}
		internal bool CanExpandVertically
		{
			get { return canExpandVertically; }
		}

		internal IGridCell[] Cells
		{
			get { return streamedCells; }
		}
		internal RichString[] ColumnHeaders
		{
			get { return columnHeaders; }
		}
		internal RichString[] RowHeaders
		{
			get { return rowHeaders; }
		}
		internal ICellFormat[] Formats
		{
			get { return streamedFormats; }
		}
		internal ICellFormat[] EditFormats
		{
			get { return streamedEditFormats; }
		}
		internal float[] ColumnWidths
		{
			get { return columnWidths; }
		}
		internal float[] RowHeights
		{
			get { return rowHeights; }
		}
	}

	[Serializable]
	public class CompressedGridCellsFormatSnapshot
	{
		/// <summary>
		/// One entry per input format, giving the position of its compressed entry. Uncompress
		/// turns a negative value into a null format for that cell.
		/// </summary>
		int[] formatIndices;

		/// <summary>
		/// Index i holds the pens for (BorderSide)i, so sides 0 to 3 must match the BorderSide
		/// values used by getBorder.
		/// </summary>
		ObjectStream[] formatBorderStreams; // length = 4 sides
		ObjectStream formatPatternStream;
		ObjectStream formatTextColorStream;
		ObjectStream formatFontStream;
		ObjectStream formatFormatStrStream;
		/// <summary>
		/// The default prefix is stored as the int from Prefix.ToBitCode, not as an object stream,
		/// and is read back with Prefix.FromBitCode.
		/// </summary>
		int[] formatDefaultPrefixArray;
		ObjectStream formatTimeFormatStream;
		ObjectStream formatStringDrawFormatStream;

		internal CompressedGridCellsFormatSnapshot( ICellFormat[] cellFormats )
		{
			// Only the compressed entries are expanded into property streams below; formatIndices
			// keeps the mapping from each original position to its entry.
			ObjectStream uncompressedFormatStream = ObjectStreamer.StaticStream( cellFormats );

			formatIndices = new int[uncompressedFormatStream.UncompressedCount];
			for( int i = 0; i < formatIndices.Length; i++ )
			{
				formatIndices[i] = uncompressedFormatStream.GetIndex( i );
			}

			ObjectStreamer[] borderStreamers = new ObjectStreamer[4];
			for( int i = 0; i < 4; i++ )
			{
				borderStreamers[i] = new ObjectStreamer();
			}
			ObjectStreamer patternStreamer = new ObjectStreamer();
			ObjectStreamer textColorStreamer = new ObjectStreamer();
			ObjectStreamer fontStreamer = new ObjectStreamer();
			ObjectStreamer formatStrStreamer = new ObjectStreamer();
			// Sized by CompressedCount, like every streamer below, which receives one value per
			// compressed entry.
			formatDefaultPrefixArray = new int[uncompressedFormatStream.CompressedCount];
			ObjectStreamer timeFormatStreamer = new ObjectStreamer();
			ObjectStreamer stringDrawFormatStreamer = new ObjectStreamer();
			// Each pass adds exactly one value to every streamer and prefix slot, so position i in
			// every stream describes the same format. Uncompress and the CellFormat constructor
			// rely on this alignment.
			for( int i = 0; i < uncompressedFormatStream.CompressedCount; i++ )
			{
				ICellFormat serializableFormat = (ICellFormat)uncompressedFormatStream.GetObjectCompressed( i );
				for( int side = 0; side < 4; side++ )
				{
					borderStreamers[side].Add( SerializablePen.FromPen( serializableFormat.getBorder( (BorderSide)side ) ) );
				}
				patternStreamer.Add( SerializableBrush.FromBrush( serializableFormat.getPattern() ) );
				textColorStreamer.Add( serializableFormat.getTextColor() );
				// A font is marshalled by reference, and a client cannot draw with the server's font:
				// it is streamed as its description and made again on the client.
				fontStreamer.Add( serializableFormat.getFont() == null ? null : new FontDescr( serializableFormat.getFont() ) );
				formatStrStreamer.Add( serializableFormat.getFormatStr() );
				formatDefaultPrefixArray[i] = serializableFormat.getDefaultPrefix().ToBitCode();
				timeFormatStreamer.Add( serializableFormat.getTimeFormat() );
				stringDrawFormatStreamer.Add( serializableFormat.StringDrawFormat );
			}
			// End turns each streamer into its finished ObjectStream. Only these results are kept
			// in fields; the streamers are dropped.
			formatBorderStreams = new ObjectStream[borderStreamers.Length];
			for( int side = 0; side < formatBorderStreams.Length; side++ )
			{
				formatBorderStreams[side] = borderStreamers[side].End();
			}
			formatPatternStream = patternStreamer.End();
			formatTextColorStream = textColorStreamer.End();
			formatFontStream = fontStreamer.End();
			formatFormatStrStream = formatStrStreamer.End();
			formatTimeFormatStream = timeFormatStreamer.End();
			formatStringDrawFormatStream = stringDrawFormatStreamer.End();
		}

		/// <summary>
		/// Column-wise results of Uncompress, where position i in every array belongs to compressed
		/// entry i. They are only used to build the CellFormat objects.
		/// </summary>
		private class UncompressedData
		{
			internal Pen[][] borders;
			internal Brush[] patterns;
			internal Color[] textColors;
			internal Font[] fonts;
			internal string[] formatStrs;
			internal Prefix[] defaultPrefixArray;
			internal TimeFormat[] timeFormats;
			internal StringFormat[] stringDrawFormats;
		}

		/// <summary>
		/// Each property stream is decoded back into drawing objects and gathered into
		/// UncompressedData. One CellFormat is then built per compressed entry, and a per-cell
		/// array is filled from formatIndices.
		/// </summary>
		public ICellFormat[] Uncompress()
		{
			UncompressedData data = new UncompressedData();
			data.borders = new Pen[4][];
			for( int i = 0; i < data.borders.Length; i++ )
			{
				SerializablePen[] pens = (SerializablePen[])formatBorderStreams[i].Uncompress( typeof( SerializablePen ) );
				data.borders[i] = new Pen[pens.Length];
				for( int j = 0; j < pens.Length; j++ ) data.borders[i][j] = SerializablePen.ToPen( pens[j] );
			}
			SerializableBrush[] serializableBrushes = (SerializableBrush[])formatPatternStream.Uncompress( typeof( SerializableBrush ) );
			data.patterns = new Brush[serializableBrushes.Length];
			for( int j = 0; j < serializableBrushes.Length; j++ ) data.patterns[j] = SerializableBrush.ToBrush( serializableBrushes[j] );
			// Colors are read as objects and unboxed one by one, since Color is a struct and the
			// array cannot be cast directly.
			object[] textColors = formatTextColorStream.Uncompress( typeof( object ) );
			data.textColors = new Color[textColors.Length];
			for( int j = 0; j < data.textColors.Length; j++ ) data.textColors[j] = (Color)textColors[j];
			FontDescr[] fonts = (FontDescr[])formatFontStream.Uncompress( typeof( FontDescr ) );
			data.fonts = new Font[fonts.Length];
			// A new Font is made from the stored name, size, style, unit and character set; a null
			// description stays a null font.
			for( int j = 0; j < fonts.Length; j++ ) data.fonts[j] = fonts[j] == null ? null : new Font( fonts[j].Name, fonts[j].Size, fonts[j].Style, fonts[j].Unit, fonts[j].getCharSet() );
			data.formatStrs = (string[])formatFormatStrStream.Uncompress( typeof( string ) );
			data.defaultPrefixArray = new Prefix[formatDefaultPrefixArray.Length];
			for( int j = 0; j < data.defaultPrefixArray.Length; j++ )
				data.defaultPrefixArray[j] = Prefix.FromBitCode( formatDefaultPrefixArray[j] );
			data.timeFormats = (TimeFormat[])formatTimeFormatStream.Uncompress( typeof( TimeFormat ) );
			data.stringDrawFormats = (StringFormat[])formatStringDrawFormatStream.Uncompress( typeof( StringFormat ) );

			// The entry count is taken from the font array, which holds only because every stream
			// has one value per compressed entry.
			CellFormat[] uncompressedFormats = new CellFormat[data.fonts.Length];
			for( int i = 0; i < uncompressedFormats.Length; i++ )
				uncompressedFormats[i] = new CellFormat( data, i );
			// Cells with the same index share one CellFormat instance. For example, indices {0, 1,
			// 0, -1} give formats[0] and formats[2] the same object and formats[3] null.
			CellFormat[] formats = new CellFormat[formatIndices.Length];
			for( int i = 0; i < formats.Length; i++ )
			{
				int compressedOffset = formatIndices[i];
				formats[i] = ( compressedOffset >= 0 ? uncompressedFormats[compressedOffset] : null );
			}

			return formats;
		}

		/// <summary>
		/// Fills the inherited PlainCellFormat fields from row index of the decoded columns, with a
		/// new four-element border array per format.
		/// </summary>
		class CellFormat : PlainCellFormat
		{
			internal CellFormat( UncompressedData data, int index )
			{
				borders = new Pen[4];
				for( int side = 0; side < 4; side++ ) borders[side] = data.borders[side][index];
				pattern = data.patterns[index];
				textColor = data.textColors[index];
				font = data.fonts[index];
				formatStr = data.formatStrs[index];

				defaultPrefix = data.defaultPrefixArray[index];
				timeFormat = data.timeFormats[index];
				stringDrawFormat = data.stringDrawFormats[index];
			}
		}
	}
}
