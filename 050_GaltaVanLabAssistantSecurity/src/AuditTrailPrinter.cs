/*
 * Prints an audit trail report by running the report writer on a worker thread while the print
 * engine asks for pages on the calling thread. Print starts RunOutput on its own thread and then
 * calls PrintDocument.Print, which raises one page event per page. For each page, BuildPage hands
 * that page's Graphics and margins to the writer, lays out both column sets, and blocks until the
 * writer calls FlushPage. The writer draws the title, the labelled filter rows and the table rows
 * at destYCoord, moving to a new page when a row would cross pageBottom. Three EventSemaphores
 * carry this handshake, and wantMorePages decides whether the print engine asks for another page.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Threading;

using GaltaVan;
using GaltaVan.Util;

using GaltaVan.LabAssistant;

namespace GaltaVan.LabAssistant.Security
{
	public class AuditTrailPrinter : AuditTrailExposer
	{
		/// <summary>
		/// Family used for both the header rows and the table rows; the title and the page number
		/// use their own fonts.
		/// </summary>
		static readonly string FontFamily="Times New Roman";

		/// <summary>
		/// Upper bound for the column font size, in the world units that LayoutColumns uses.
		/// </summary>
		const float MaxFontSize = 12;
		/// <summary>
		/// Gap between neighbouring columns, as a fraction of the margin width; one gap is left
		/// between each pair of adjacent columns.
		/// </summary>
		const float ColumnSpacing = 1f/300;

		/// <summary>
		/// How long GoNextPage waits for a page and how long BuildPage waits for a page request
		/// before it carries on.
		/// </summary>
		const long PageTimeout = 10*1000;	// ms

		/// <summary>
		/// The writer thread sets this to ask for a page, BuildPage sets eventHasNewPage once the
		/// page fields are ready, and FlushPage sets eventPageDone when the writer has finished the
		/// page.
		/// </summary>
		EventSemaphore eventWantNewPage = new EventSemaphore(true);
		EventSemaphore eventHasNewPage  = new EventSemaphore(true);
		EventSemaphore eventPageDone    = new EventSemaphore(true);

		/// <summary>
		/// Graphics of the page being printed, set by BuildPage; it stays null until the first page
		/// arrives, which makes GetDestinationGraphics request one.
		/// </summary>
		Graphics currentDestinationGraphics;

		float destYCoord;
		float pageTop;
		float pageBottom;
		Range horzMargins;

		/// <summary>
		/// True until a labelled row or a table row is painted on the page; EndEntry uses it to put
		/// an oversized row on a fresh page instead of moving to new pages forever.
		/// </summary>
		bool isPageBlank;

		int currentPageNumber;

		enum WidthType
		{
			Fix,
			Requested
		}

		/// <summary>
		/// Sizing request for one column: a width in character-like units, whether that width is
		/// fixed or a share of the leftover space, and whether the column is bold.
		/// </summary>
		class ColumnLayoutInfo
		{
			WidthType widthType;
			float fontUnitWidth;
			bool bold;

			internal ColumnLayoutInfo( WidthType widthType, float fontUnitWidth, bool bold )
			{
				this.widthType = widthType;
				this.fontUnitWidth = fontUnitWidth;
				this.bold = bold;
			}

			internal WidthType WidthType
			{
				get
				{
					return widthType;
				}
			}

			internal float FontUnitWidth
			{
				get
				{
					return fontUnitWidth;
				}
			}

			internal bool Bold
			{
				get
				{
					return bold;
				}
			}
		}

		/// <summary>
		/// Holds the column requests for one table and turns them into positions, widths and fonts
		/// for the current page's margins. LayoutColumns must run before End, Paint or PaintBold,
		/// because those index laidOutColumns.
		/// </summary>
		class ColumnManager
		{
			ArrayList columnLayoutInfos = new ArrayList();

			float fontSize;
			Column[] laidOutColumns;

			internal int NumColumns
			{
				get
				{
					return columnLayoutInfos.Count;
				}
			}

			internal void ClearColumns()
			{
				columnLayoutInfos.Clear();
			}

			internal void AddColumn( WidthType widthType, float width, bool bold )
			{
				ColumnLayoutInfo newColumnLayoutInfo = new ColumnLayoutInfo( widthType, width, bold );
				columnLayoutInfos.Add( newColumnLayoutInfo );
			}

			class Column
			{
				float start;
				float width;

				Font font;
				Brush brush;

				internal Column( float start, float width, Font font, Brush brush )
				{
					this.start = start;
					this.width = width;
					this.font = font;
					this.brush = brush;
				}

				internal float Start
				{
					get
					{
						return start;
					}
				}

				internal float Width
				{
					get
					{
						return width;
					}
				}

				internal Font Font
				{
					get
					{
						return font;
					}
				}

				internal Brush Brush
				{
					get
					{
						return brush;
					}
				}
			}

			/// <summary>
			/// Converts the requests into page positions, so it runs again on every page. For
			/// example, with a margin width of 650, the two header columns (fixed 20, requested 40)
			/// leave 650 - 650/300 ≈ 647.8 of space, which is about 10.8 per unit. The font would
			/// be 21.6, so it is capped at 12, giving 6 per unit. The fixed column is therefore 120
			/// wide and the requested column takes the remaining 527.8.
			/// </summary>
			internal void LayoutColumns( PrintPageEventArgs e )
			{
				// Add up fixed parts, and requested parts
				float totalFixWidth = 0;
				float totalRequestedWidth = 0;

				for( int i = 0; i < columnLayoutInfos.Count; i++ )
				{
					ColumnLayoutInfo columnLayoutInfo = (ColumnLayoutInfo)columnLayoutInfos[i];

					switch( columnLayoutInfo.WidthType )
					{
						case WidthType.Fix:
							totalFixWidth += columnLayoutInfo.FontUnitWidth;
							break;
						case WidthType.Requested:
							totalRequestedWidth += columnLayoutInfo.FontUnitWidth;
							break;
					}
				}

				// Calculate the available space.
				Rectangle marginBounds = e.MarginBounds;
				float pageWidth = marginBounds.Width;
				float totalColumnSpacing = pageWidth * ColumnSpacing;
				float totalAvailableWidth = pageWidth - (columnLayoutInfos.Count-1)*totalColumnSpacing;
				// Units per world unit if every column were sized by the same scale; with no
				// columns the divisor is zero, the result is infinite and the cap below catches
				// it.
				float spaceFontUnitsPerAbsPt = totalAvailableWidth / (totalFixWidth + totalRequestedWidth);

				// Calculate how big the fonts should be.
				float points = 2f;

				// A character-like unit is taken as half the font size, so the font size is twice
				// the scale.
				float fontSize = points * spaceFontUnitsPerAbsPt;

				if( fontSize > MaxFontSize )
					fontSize = MaxFontSize;

				this.fontSize = fontSize;
				// When the font is capped, the scale is recomputed from it, so fixed columns
				// narrow to match the smaller font and requested columns absorb the freed width.
				spaceFontUnitsPerAbsPt = fontSize / points;

				Font font = new Font( FontFamily, fontSize, GraphicsUnit.World );
				Font boldFont = new Font( FontFamily, fontSize, FontStyle.Bold, GraphicsUnit.World );
				Brush brush = new SolidBrush( Color.Black );

				// Now, go through the columns and layout them.
				float totalFixFontUnitsWidth = totalFixWidth * spaceFontUnitsPerAbsPt;
				// Whatever the fixed columns leave is shared among the requested columns in
				// proportion to their requests.
				float totalRequestFontUnitsWidth = totalAvailableWidth - totalFixFontUnitsWidth;

				Column[] localLaidOutColumns = new Column[columnLayoutInfos.Count];

				float xStart = e.MarginBounds.Left;

				for( int i = 0; i < columnLayoutInfos.Count; i++ )
				{
					ColumnLayoutInfo columnLayoutInfo = (ColumnLayoutInfo)columnLayoutInfos[i];

					float width = 0;
					switch( columnLayoutInfo.WidthType )
					{
						case WidthType.Fix:
							width = columnLayoutInfo.FontUnitWidth*spaceFontUnitsPerAbsPt;
							break;
						case WidthType.Requested:
							// A requested column gets its share of the remaining width: its units
							// divided by the total requested units, times that remainder.
							width = columnLayoutInfo.FontUnitWidth*totalRequestFontUnitsWidth / totalRequestedWidth;
							break;
					}

					Font columnFont = font;

					if( columnLayoutInfo.Bold )
					{
						columnFont = boldFont;
					}

					Column oneColumn = new Column( xStart, width, columnFont, brush );
					localLaidOutColumns[i] = oneColumn;

					xStart += width + totalColumnSpacing;
				}

				laidOutColumns = localLaidOutColumns;
			}

			/// <summary>
			/// Returns the height of the tallest entry when each entry wraps within its column's
			/// width, which is the height of the row. Entry i goes to column i, so there may be
			/// fewer entries than columns.
			/// </summary>
			internal float End( Graphics g, string[] entries )
			{
				float maxHeight = 0;

				for( int i = 0; i < entries.Length; i++ )
				{
					string entry = entries[i];
					Column column = laidOutColumns[i];

					// The height of 1000000 leaves the wrapped text effectively unbounded
					// vertically.
					SizeF layoutArea = new SizeF( column.Width, 1000000 );
					SizeF entrySize = g.MeasureString( entry, column.Font, layoutArea, StringFormat.GenericDefault );

					if( entrySize.Height > maxHeight )
						maxHeight = entrySize.Height;
				}

				return maxHeight;
			}

			/// <summary>
			/// Draws each entry wrapped inside its column, starting at top; the caller moves
			/// destYCoord down by the height that End returned.
			/// </summary>
			internal void Paint( Graphics g, float top, string[] entries )
			{
				for( int i = 0; i < entries.Length; i++ )
				{
					string entry = entries[i];
					Column column = laidOutColumns[i];

					SizeF layoutArea = new SizeF( column.Width, 1000000 );
					SizeF entrySize = g.MeasureString( entry, column.Font, layoutArea, StringFormat.GenericDefault );

					RectangleF entryRect = new RectangleF( column.Start, top, column.Width, entrySize.Height );
					g.DrawString( entry, column.Font, column.Brush, entryRect, StringFormat.GenericDefault );
				}
			}

			/// <summary>
			/// Same as Paint, but every entry is drawn in a bold font whatever the column's own
			/// setting is, while heights are still measured with the column font.
			/// </summary>
			internal void PaintBold( Graphics g, float top, string[] entries )
			{
				Font boldFont = new Font( FontFamily, fontSize, FontStyle.Bold, GraphicsUnit.World );

				for( int i = 0; i < entries.Length; i++ )
				{
					string entry = entries[i];
					Column column = laidOutColumns[i];

					SizeF layoutArea = new SizeF( column.Width, 1000000 );
					SizeF entrySize = g.MeasureString( entry, column.Font, layoutArea, StringFormat.GenericDefault );

					RectangleF entryRect = new RectangleF( column.Start, top, column.Width, entrySize.Height );
					g.DrawString( entry, boldFont, column.Brush, entryRect, StringFormat.GenericDefault );
				}
			}
		}

		/// <summary>
		/// The header manager lays out the label/value rows and the table manager lays out the
		/// audit entry table; BuildPage lays out both on every page.
		/// </summary>
		ColumnManager headerColumnManager = new ColumnManager();
		ColumnManager tableColumnManager = new ColumnManager();

		/// <summary>
		/// Collects one row of cell strings for a ColumnManager and forwards them to it for
		/// measuring and painting; Begin must be called before each new row.
		/// </summary>
		class LineBuilder : IPlainStringEntryOutputDestination, IEntryOutputDestination
		{
			ColumnManager columnManager;

			ArrayList entries = new ArrayList();

			internal LineBuilder( ColumnManager columnManager )
			{
				this.columnManager = columnManager;
			}

			internal void Begin()
			{
				entries.Clear();
			}

			/// <summary>
			/// Appends a cell; once the row holds as many values as there are columns, further
			/// values are dropped.
			/// </summary>
			public void Append( string columnValue )
			{
				if( entries.Count < columnManager.NumColumns )
				{
					entries.Add( columnValue );
				}
			}

			internal float End( Graphics g )
			{
				return columnManager.End( g, (string[])entries.ToArray( typeof(string) ) );
			}

			internal void Paint( Graphics g, float top )
			{
				columnManager.Paint( g, top, (string[])entries.ToArray( typeof(string) ) );
			}

			internal void PaintBold( Graphics g, float top )
			{
				columnManager.PaintBold( g, top, (string[])entries.ToArray( typeof(string) ) );
			}
		}

		LineBuilder tableLineBuilder;

		/// <summary>
		/// Shared by every instance, because the field is static.
		/// </summary>
		static PrinterSettings printerSettings = new PrinterSettings();

		OurPrintDocument printDocument;

		/// <summary>
		/// The header table has a bold label column 20 units wide and a value column that takes the
		/// rest of the width; the entry table is filled later through AddColumn.
		/// </summary>
		public AuditTrailPrinter( AuditTrailSettings settings, ISecurityDataProvider securityDataProvider )
			: base( settings, securityDataProvider )
		{
			this.printDocument = new OurPrintDocument( this );
			printDocument.PrinterSettings = PrinterSettings;

			tableLineBuilder = new LineBuilder( tableColumnManager );

			headerColumnManager.AddColumn( WidthType.Fix, 20, true );
			headerColumnManager.AddColumn( WidthType.Requested, 40, false );
		}

		internal static PrinterSettings PrinterSettings
		{
			get
			{
				return printerSettings;
			}
		}

		/// <summary>
		/// Returns the current page's Graphics, requesting the first page if there is none yet; it
		/// returns null when no page arrives within the timeout, and callers then skip their
		/// output.
		/// </summary>
		Graphics GetDestinationGraphics()
		{
			if( currentDestinationGraphics == null )
			{
				if( !GoNextPage() )
					return null;
			}

			return currentDestinationGraphics;
		}

		/// <summary>
		/// Print document that delegates each page to the owner's BuildPage and keeps asking for
		/// pages while BuildPage returns true.
		/// </summary>
		class OurPrintDocument : PrintDocument
		{
			AuditTrailPrinter owner;

			internal OurPrintDocument( AuditTrailPrinter owner )
			{
				this.owner = owner;
			}

			protected override void OnBeginPrint( PrintEventArgs e )
			{
				base.OnBeginPrint (e);
			}

			/// <summary>
			/// Runs on the thread that called PrintDocument.Print and blocks inside BuildPage while
			/// the writer thread draws the page.
			/// </summary>
			protected override void OnPrintPage( PrintPageEventArgs e )
			{
				base.OnPrintPage (e);

				bool hasMorePages = owner.BuildPage( e );

				e.Graphics.Flush();
				e.HasMorePages = hasMorePages;
			}
		}

		/// <summary>
		/// Draws the report title in 14 point bold Arial at the left margin and moves destYCoord
		/// below it; the title is not checked against pageBottom and it does not clear isPageBlank.
		/// </summary>
		protected override void OutputHeader()
		{
			Graphics dstGraphics = GetDestinationGraphics();

			if( dstGraphics == null )
				return;

			Font font = new Font( "Arial", 14, FontStyle.Bold, GraphicsUnit.Point );

			string theString = "Audit Trail Report";

			SizeF titleSize = dstGraphics.MeasureString( theString, font, new SizeF(1000000,1000000) );

			Brush blackBrush = new SolidBrush( Color.Black );

			// Draw the title.
			dstGraphics.DrawString( theString, font, blackBrush, new PointF((float)horzMargins.Min, destYCoord) );

			destYCoord += titleSize.Height;
		}

		/// <summary>
		/// Draws one label/value row with the header columns and adds ": " after the label. If the
		/// row would cross pageBottom, the page is finished and the row is measured again and drawn
		/// on the next page.
		/// </summary>
		void OutputLabelledValue( string label, string val )
		{
			Graphics dstGraphics = GetDestinationGraphics();

			if( dstGraphics == null )
				return;

			LineBuilder lineBuilder = new LineBuilder(headerColumnManager);

			lineBuilder.Begin();

			lineBuilder.Append( label + ":" );
			lineBuilder.Append( val );

			float height = lineBuilder.End( dstGraphics );

			if( destYCoord + height > pageBottom )
			{
				FlushPage( true );

				GoNextPage();
				dstGraphics = GetDestinationGraphics();

				// The row is measured again on the new page's Graphics before it is painted.
				height = lineBuilder.End( dstGraphics );
			}

			lineBuilder.Paint( dstGraphics, destYCoord );
			destYCoord += height;

			isPageBlank = false;
		}

		/// <summary>
		/// Joins the values with ", " into a single value cell; for example {"a","b"} becomes "a,
		/// b", and an empty array gives an empty value.
		/// </summary>
		void OutputLabelledValues( string label, string[] vals )
		{
			StringBuilder valsBuf = new StringBuilder();

			for( int i = 0; i < vals.Length; i++ )
			{
				if( i!=0 )
					valsBuf.Append( ", " );

				valsBuf.Append( vals[i] );
			}

			OutputLabelledValue( label, valsBuf.ToString() );
		}

		void OutputLabelledValues( string label, ArrayList arrayOfStrings )
		{
			string[] vals = new string[arrayOfStrings.Count];

			for( int i = 0; i < vals.Length; i++ )
			{
				vals[i] = arrayOfStrings[i].ToString();
			}

			OutputLabelledValues( label, vals );
		}

        /// <summary>
        /// When a single object is selected, its type name becomes the label and the children and
        /// related-entries wording goes into the value. When several are selected, everything goes
        /// on one "Objects" row, and the wording is added as an extra list item after the objects.
        /// </summary>
        protected override void OutputObjects(AuditTrailExposer.ObjectInfo[] selectedObjectInfos, bool andChildren, bool andRelatedEntries)
		{
			if( selectedObjectInfos != null )
            {
                if (selectedObjectInfos.Length == 1)
                {
                    ObjectInfo selectedObjectInfo = selectedObjectInfos[0];
                    ObjectIdType objectIdType = selectedObjectInfo.IdType;

                    string label = this.GetObjectTypeInfo(objectIdType).Name;
                    string childrenWord = GetLocalizedWord_children(objectIdType);
                    string objectNameStr = selectedObjectInfo.Name;

                    string val = string.Format("{0}", this.EncodeQuote(objectNameStr));

                    if (andChildren)
                    {
                        if (andRelatedEntries)
                            val = string.Format("{0}, {1} and related entries", this.EncodeQuote(objectNameStr), childrenWord);
                        else
                            val = string.Format("{0} and {1}", this.EncodeQuote(objectNameStr), childrenWord);
                    }
                    else
                    {
                        if (andRelatedEntries)
                            val = string.Format("{0} and related entries", this.EncodeQuote(objectNameStr));
                        else
                            val = string.Format("{0}", this.EncodeQuote(objectNameStr));
                    }

                    this.OutputLabelledValue(label, val);
                }
                else
                {
                    ArrayList objectSpecs = new ArrayList();
                    for (int i = 0; i < selectedObjectInfos.Length; i++)
                    {
                        ObjectInfo selectedObjectInfo = selectedObjectInfos[i];
                        ObjectIdType objectIdType = selectedObjectInfo.IdType;

						string objectNameStr = selectedObjectInfo.Name;

						string objectSpec;

						// Objects whose type is zero or Session are listed by name only; other
						// objects are listed as "type - name".
						if( objectIdType == 0 || objectIdType == ObjectIdType.Session )
						{
							objectSpec = EncodeQuote( objectNameStr );
						}
						else
						{
							string objectTypeStr = this.GetObjectTypeInfo(objectIdType).Name;

							objectSpec = string.Format("{0} - {1}", objectTypeStr, EncodeQuote(objectNameStr) );
						}

                        objectSpecs.Add(objectSpec);                        
                    }

                    // The wording goes in as its own item, so two objects with children give "A -
                    // x, B - y, and children".
                    if (andChildren)
                    {
                        if (andRelatedEntries)
                            objectSpecs.Add("children and related entries");
                        else
                            objectSpecs.Add("and children");
                    }
                    else
                    {
                        if (andRelatedEntries)
                            objectSpecs.Add("and related entries");
                    }

                    this.OutputLabelledValues("Objects", objectSpecs);
                }
			}
		}

		/// <summary>
		/// Lists the names of the chosen object types on one row; a null array prints nothing.
		/// </summary>
		protected override void OutputObjectIdTypes( ObjectTypeInfo[] objectTypeInfos )
		{
			if( objectTypeInfos == null )
				return;

			ArrayList namesArrayList = new ArrayList();

			for( int i = 0; i < objectTypeInfos.Length; i++ )
			{
				ObjectTypeInfo objectTypeInfo = objectTypeInfos[i];

				namesArrayList.Add( objectTypeInfo.Name );
			}

			OutputLabelledValues( "Object type(s)", namesArrayList );
		}

		protected override void OutputCategories( AuditCategory[] categories )
		{
			if( categories == null )
				return;

			ArrayList namesArrayList = new ArrayList();

			for( int i = 0; i < categories.Length; i++ )
			{
				AuditCategory category = categories[i];

				// A null category is listed as "Unknown", so the list keeps one item for each
				// array slot.
				string name = category!=null ? category.Name : "Unknown";

				namesArrayList.Add( name );
			}

			OutputLabelledValues( "Categories", namesArrayList );
		}

		protected override void OutputUsers( DomainEntityInfo[] userInfos )
		{
			if( userInfos == null )
				return;

			ArrayList namesArrayList = new ArrayList();

			for( int i = 0; i < userInfos.Length; i++ )
			{
                DomainEntityInfo userInfo = userInfos[i];

				namesArrayList.Add( userInfo.Name );
			}

			OutputLabelledValues( "User(s)", namesArrayList );
		}

		/// <summary>
		/// Always prints the filter phrase, and prints the start and end times only when they are
		/// valid.
		/// </summary>
		protected override void OutputTimeSpan( TimeFilter timeFilter, AbsTime startTime, AbsTime endTime)
		{
			string phrase = GetLocalizedPhrase_TimeFilter( timeFilter );

			OutputLabelledValue( "Time span", phrase );

			if( startTime.Valid )
				OutputLabelledValue( "Start time", AbsTimeToString( startTime ) );

			if( endTime.Valid )
				OutputLabelledValue( "End time", AbsTimeToString( endTime ) );
		}

		protected override void OutputAuditLevel( AuditLevel minimumLevel )
		{
			string levelName = this.GetAuditLevelName( minimumLevel );

			OutputLabelledValue( "Minimum level", levelName );
		}

		/// <summary>
		/// Draws the table headings in bold at destYCoord, and draws them only when they fit above
		/// pageBottom. It uses its own LineBuilder because EndEntry calls it while the shared
		/// tableLineBuilder still holds the pending row.
		/// </summary>
		protected void PrintColumnHeaders()
		{
			Graphics dstGraphics = GetDestinationGraphics();

			if( dstGraphics == null )
				return;

			LineBuilder tableLineBuilder = new LineBuilder( tableColumnManager );

			tableLineBuilder.Begin();

			for( int i = 0; i < NumColumns; i++ )
			{
				ColumnType columnType = GetColumnType( i );

				string columnHeading = GetColumnTypeName( columnType );

				tableLineBuilder.Append( columnHeading );
			}

			float height = tableLineBuilder.End( dstGraphics );

			// Headings that do not fit are skipped rather than moved to another page.
			if( destYCoord + height < pageBottom )
			{
				tableLineBuilder.PaintBold( dstGraphics, destYCoord );
				destYCoord += height;
			}
		}

		/// <summary>
		/// Entry text is printed as it is, with no quoting.
		/// </summary>
		protected override string EncodeEntryQuote( string str )
		{
			return str;
		}

		/// <summary>
		/// Every entry reuses the single tableLineBuilder, so each entry must be ended before the
		/// next one begins.
		/// </summary>
		protected override IEntryOutputDestination BeginEntry()
		{
			tableLineBuilder.Begin();

			return tableLineBuilder;
		}

		/// <summary>
		/// Measures the row and, if it would cross pageBottom on a page that already has output,
		/// finishes the page, starts the next one with the column headings and measures again. On a
		/// page with no rows yet, the row is drawn even if it is taller than the space left.
		/// </summary>
		protected override void EndEntry( IEntryOutputDestination dest )
		{
			LineBuilder lineBuilder = (LineBuilder)dest;

			Graphics dstGraphics = GetDestinationGraphics();

			if( dstGraphics == null )
				return;

			float height;

			while( true )
			{
				height = lineBuilder.End( dstGraphics );

				// isPageBlank is still true after the headings are drawn, so the loop ends by the
				// second pass at the latest.
				if( destYCoord + height > pageBottom && !isPageBlank )
				{
					// New page.
					FlushPage( true );

					GoNextPage();
					PrintColumnHeaders();
					dstGraphics = GetDestinationGraphics();
				}
				else
				{
					break;
				}
			}
		
			lineBuilder.Paint( dstGraphics, destYCoord );
			destYCoord += height;

			isPageBlank = false;
		}

		protected override void ClearColumns()
		{
			base.ClearColumns();

			tableColumnManager.ClearColumns();
		}

		/// <summary>
		/// Registers the column with the base class and gives it a width request: a requested width
		/// for the object, text and details columns, set fixed widths for category, level and user,
		/// and otherwise the length of the column's wide sample string. A column with no sample
		/// string and no case gets a fixed width of zero.
		/// </summary>
		protected override void AddColumn(ColumnType columnType)
		{
			base.AddColumn( columnType );

			float fixWidth = 0;
			float requestedWidth = 0;

			string wideStr = GetWideEntryColumnString( columnType );
			if( wideStr != null )
				fixWidth = wideStr.Length;

			switch( columnType )
			{
				case ColumnType.Category:
					fixWidth = 15;
					break;
				case ColumnType.Details:
					requestedWidth = 40;
					break;
				case ColumnType.Level:
					fixWidth = 8;
					break;
				case ColumnType.Object:
					requestedWidth = 20;
					break;
				case ColumnType.Text:
					requestedWidth = 40;
					break;
				case ColumnType.User:
					fixWidth = 17;
					break;
			}

			// A requested width, when present, takes precedence over any fixed width from the
			// sample string.
			WidthType widthType = WidthType.Fix;
			float unitWidth = fixWidth;

			if( requestedWidth > 0 )
			{
				widthType = WidthType.Requested;
				unitWidth = requestedWidth;
			}

			tableColumnManager.AddColumn( widthType, unitWidth, false );
		}

		protected override void OutputColumnsHeader()
		{
			PrintColumnHeaders();
		}

		// If true, another call will be made back to BuildPage to get
		// the next page.
		bool wantMorePages;

		/// <summary>
		/// Asks the print thread for a page and waits for it, then draws "Page N" right-aligned at
		/// the top margin and moves destYCoord below it. It returns false when no page arrives
		/// within PageTimeout.
		/// </summary>
		bool GoNextPage()
		{
			eventWantNewPage.Set();

			bool gotPage = eventHasNewPage.await( PageTimeout );
			if( !gotPage )
			{
				// Appatently not getting any more pages requested.

				// Fail
				return false;
			}

			currentPageNumber++;

			// BuildPage stores the new page's Graphics before it sets eventHasNewPage, so this
			// already refers to the new page.
			Graphics dstGraphics = currentDestinationGraphics;
			
			Font font = new Font( AuditTrailPrinter.FontFamily, 8, GraphicsUnit.Point );

			string theString = "Page " + currentPageNumber;

			SizeF stringSize = dstGraphics.MeasureString( theString, font, new SizeF(1000000,1000000) );

			Brush blackBrush = new SolidBrush( Color.Black );

			dstGraphics.DrawString( theString, font, blackBrush,
				new PointF((float)horzMargins.Max-stringSize.Width, destYCoord) );

			destYCoord += stringSize.Height;

			return true;
		}

		/// <summary>
		/// Ends the current page; wantMore becomes the print engine's HasMorePages, and the waiting
		/// BuildPage returns as soon as eventPageDone is set.
		/// </summary>
		void FlushPage( bool wantMore )
		{
			wantMorePages = wantMore;
			eventPageDone.Set();
		}

		/// <summary>
		/// Prepares one page for the writer thread and returns whether another page should follow.
		/// It resets destYCoord and isPageBlank, lays out both column sets for the page's margins
		/// and then waits, with no timeout, until the writer flushes the page.
		/// </summary>
		bool BuildPage( PrintPageEventArgs e )
		{
			// The result of the wait is not checked, so the page is prepared even if no request
			// came within the timeout.
			eventWantNewPage.await( PageTimeout );

			this.currentDestinationGraphics = e.Graphics;
			this.destYCoord = e.MarginBounds.Top;
			this.pageTop = e.MarginBounds.Top;
			this.pageBottom = e.MarginBounds.Bottom;
			this.horzMargins = new Range( e.MarginBounds.Left, e.MarginBounds.Right );
			this.isPageBlank = true;

			headerColumnManager.LayoutColumns( e );
			tableColumnManager.LayoutColumns( e );

			eventHasNewPage.Set();

			// Waits for output thread to notify that it is
			// done (on the current page)
			eventPageDone.await();

			// Here we ask if there are more pages...
			return wantMorePages;
		}

		/// <summary>
		/// After the filter block, a gap of one thirtieth of the page's usable height is left
		/// before the table.
		/// </summary>
		protected override void OutputFilter()
		{
			base.OutputFilter();

			// Add an extra line.
			destYCoord += (pageBottom-pageTop)/30;
		}

		protected override void OutputWasAborted()
		{
			this.OutputLabelledValue( "Note", "Audit trail print operation was cancelled" );
		}

		/// <summary>
		/// Finishing the report ends the current page with no more pages, which ends the print job.
		/// </summary>
		protected override void End()
		{
			base.End ();

			FlushPage( false );
		}

		/// <summary>
		/// Writer thread body. It resets the page counter and the Graphics so the first output
		/// requests page one, and if output throws it ends the print job before rethrowing, so
		/// BuildPage is not left waiting.
		/// </summary>
		void RunOutput()
		{
			currentPageNumber = 0;
			currentDestinationGraphics = null;

			try
			{
				this.OutputAll();
			}
			catch
			{
				FlushPage( false );
				throw;
			}
		}

		/// <summary>
		/// Starts the writer thread first; PrintDocument.Print then blocks this thread while it
		/// raises the page events that feed the writer.
		/// </summary>
		internal void Print()
		{
			ThreadEx outputThread = new ThreadEx( new ThreadStart(this.RunOutput) );
			outputThread.Name = "Audit trail painter";
			outputThread.Start();

			printDocument.Print();
		}
	}
}
