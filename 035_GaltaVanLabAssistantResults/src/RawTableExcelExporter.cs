/*
 * Writes a raw data table to an Excel worksheet, one sheet row per table row, with an optional
 * two-row header of column names and units. FetchColumns wraps each selected table column in an
 * IColumn adapter chosen by its type id. WriteRow then asks each included adapter to fill its
 * cell, so missing, NaN or null entries leave cells empty. Time columns are written as offsets
 * from the time origin passed to the constructor, and their header shows that origin as a date.
 * Write holds the table lock while fetching and writing, and draws a bottom border under rows
 * whose connection entry is false.
 */
#region using declarations

using System;
using System.Windows.Forms;
using System.Drawing;

using GaltaVan;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant;
using GaltaVan.Documents;
using GaltaVan.UI;
using GemBox.ExcelLite;
using GaltaVan.Util;

#endregion

namespace GaltaVan.LabAssistant.Results {
    internal class RawTableExcelExporter {


        #region Construction
        
        /// <summary>
        /// Only timeOrigin is stored here; the table and column selection are supplied to Write.
        /// </summary>
        internal RawTableExcelExporter( DataSet resultsData, AbstractFile resultsFile, double timeOrigin )
        {
            m_timeOrigin = timeOrigin;
        }

        #region Table fetching

        /// <summary>
        /// Fills one cell from one row of a table column; each adapter leaves the cell untouched
        /// when that row has no value.
        /// </summary>
        interface IColumn
        {
            void SetCell( ExcelCell cell, int row );
        }

        /// <summary>
        /// Builds columns in parallel with selectedColumns, one adapter per entry whether or not it
        /// is included, so index i means the same column in both arrays. Type id 1 maps to
        /// DoubleColumn, 2 to TimeColumn and 3 to StringColumn.
        /// </summary>
        void FetchColumns( TableValue table, PlainExporter.ColumnSelection[] selectedColumns )
        {
            connectionColumn = table.getConnectionColumn();
            columns = new IColumn[selectedColumns.Length];
            for( int i = 0; i < columns.Length; ++i )
            {
                string key = selectedColumns[i].key;
                IColumn col = null;
                switch( table.getColumnTypeId( key ) )
                {
                    case 1:
                    col = new DoubleColumn( table.getDoubleColumn( key ) );
                    break;
                    case 2:
                    col = new TimeColumn( table.getDoubleColumn( key ), m_timeOrigin );
                    break;
                    case 3:
                    col = new StringColumn( table.getStringColumn( key ) );
                    break;
                }
                // Any other type id gets a NullColumn, which writes nothing, so the column keeps
                // its position but stays blank.
                if( col == null)
                    col = new NullColumn();
                columns[i] = col;
            }
        }

        private class NullColumn : IColumn
        {
            public void SetCell(ExcelCell cell, int row) {}
        }

        private class DoubleColumn : IColumn
        {
            protected readonly IDoubleVector Vec;
            internal DoubleColumn( IDoubleVector vec )
            {
                Vec = vec;
            }
            protected void SetCell( ExcelCell cell, double val )
            {
                cell.Value = val;
            }
            public virtual void SetCell( ExcelCell cell, int row )
            {
                // Rows past the vector's end and NaN values leave the cell empty, so shorter
                // columns simply end early.
                if( row < Vec.Count )
                {
                    double val = Vec[row];
                    if( !Double.IsNaN( val ) )
                        SetCell( cell, Vec[row] );
                }
            }
        }

        private class TimeColumn : DoubleColumn
        {
            private double m_timeOrigin;
            internal TimeColumn( IDoubleVector vec, double timeOrigin )
                : base( vec )
            {
                m_timeOrigin = timeOrigin;
            }
            public override void SetCell( ExcelCell cell, int row )
            {
                if( row < Vec.Count )
                {
                    // Values are written as offsets from the origin: with origin 1000.0, a stored
                    // 1250.0 is written as 250.0. NaN stays NaN after the subtraction and is
                    // skipped.
                    double val = Vec[row] - m_timeOrigin;
                    if( !Double.IsNaN( val ) )
                        SetCell( cell, Vec[row] - m_timeOrigin );
                }
            }
        }

        private class StringColumn : IColumn
        {
            protected readonly StringVector Vec;
            internal StringColumn( StringVector vec )
            {
                Vec = vec;
            }
            public virtual void SetCell( ExcelCell cell, int row )
            {
                if( row < Vec.Count )
                {
                    string val = Vec[row];
                    // Null strings leave the cell empty.
                    if( val != null )
                        cell.Value = val;
                }
            }
        }

        #endregion // Table fetching

        #endregion // Construction

        #region metric drawing

        // Create a graphics device for the sole purpose of measuring widths (and in principle heights) of strings as drawn by us
        private Graphics CreateMetricGraphics()
        {
            Form main_win = UICommandManager.MainForm;
            Graphics g = main_win.CreateGraphics();
            // Page unit points makes MeasureString results comparable with font sizes in points;
            // the caller disposes the Graphics.
            g.PageUnit = GraphicsUnit.Point;
            return g;
        }

        #endregion

        /// <summary>
        /// Writes two header rows at dstLine: first the names (or, for time columns, the origin as
        /// a date), then the units, widening columns to fit. Only included columns are written,
        /// packed to the left with no gaps.
        /// </summary>
        private void WriteHeader()
        {
            using( Graphics g = CreateMetricGraphics() )
            {
                // All header widths are measured with a bold version of cell A1's font, read
                // before any header styling is applied.
                ExcelCell headerCell = cells["A1"];
                ExcelFont font = headerCell.Style.Font;
                // The Excel font size is divided by 20 to get points.
                using( Font winFont = new Font( font.Name, font.Size/20f, FontStyle.Bold, GraphicsUnit.Point ) )
                {
                    int dstColumn = 0;

                    for( int i = 0; i < columns.Length; ++i )
                    {
                        // columns and selectedColumns are parallel arrays, so i indexes both.
                        PlainExporter.ColumnSelection selCol = selectedColumns[i];
                        if( selCol.include )
                        {
                            string label = selCol.name;
                            string rcPosition = CellRange.RowColumnToPosition( ( dstLine ), dstColumn );
                            ExcelCell cell = cells[rcPosition];
                            cell.Style.Font.Weight = ExcelFont.BoldWeight;
                            string testString;
                            if( columns[i] is TimeColumn )
                            {
                                // Time columns show the origin as a date in the header, so the
                                // offsets below it read relative to that moment.
                                cell.Value = AbsTime.FromDouble( m_timeOrigin ).ToDateTime().ToOADate();
                                cell.Style.NumberFormat = ExcelExportCommon.DefaultDateNumberFormat;
                                testString = "November 00, 0000 00:00:00";  // just to set the minimal width
                            }
                            else
                            {
                                string s = label;
                                cell.Value = s;
                                testString = s;
                            }
                            SizeF sizeF = g.MeasureString( testString, winFont );
                            float measuredWidth = sizeF.Width;
                            // A measured width of 60 points gives ceil(60 × 2.5 × 20) = 3000. As
                            // with the other widths, a column is only widened, never narrowed.
                            int column_width = (int)Math.Ceiling( measuredWidth*2.5*20 );// *2.5 gives space between columns
                            ExcelColumn column = destinationSheet.Columns[dstColumn];
                            if( column_width > column.Width )
                                column.Width = column_width;
                            ++dstColumn;
                        }
                    }

                    ExcelRow row = destinationSheet.Rows[dstLine];
                    // The name row is made twice its current height.
                    row.Height = row.Height*2;
                    ++dstLine;

                    dstColumn = 0;
                    for( int i = 0; i < columns.Length; ++i )
                    {
                        if( selectedColumns[i].include )
                        {
                            string key = selectedColumns[i].key;
                            // Units come from the table field, which Write sets before calling
                            // WriteHeader.
                            string unit = table.getColumnUnit( key );
                            string s = unit;
                            string rcPosition = CellRange.RowColumnToPosition( ( dstLine ), dstColumn );
                            ExcelCell cell = cells[rcPosition];
                            cell.Value = s;
                            cell.Style.Font.Weight = ExcelFont.BoldWeight;
                            ++dstColumn;
                        }
                    }
                    ++dstLine;
                }
            }
        }

        /// <summary>
        /// Writes one table row into dstLine using only the included columns, then advances
        /// dstLine.
        /// </summary>
        private void WriteRow( int indexRow )
        {
            int dstColumn = 0;
            for( int i = 0; i < columns.Length; ++i )
            {
                if( selectedColumns[i].include )
                {
                    IColumn col = columns[i];
                    string rcPosition = CellRange.RowColumnToPosition( dstLine, dstColumn );
                    ExcelCell cell = cells[rcPosition];

                    col.SetCell( cell, indexRow );

                    ++dstColumn;
                }
            }
            // A thin bottom border marks rows whose connection entry is false, and the last entry
            // never gets one. For entries {true, false, true}, row 1 gets a border, while row 2
            // does not because 3 < 3 fails.
            if( indexRow + 1 < connectionColumn.Count && !connectionColumn[indexRow] ) // we test indexRow + 1 < connectionColumn.Count to see of this is on an index on which a border can be drawn
            {
                ExcelRow row = destinationSheet.Rows[dstLine];
                row.Style.Borders.SetBorders( MultipleBorders.Bottom, Color.Black, LineStyle.Thin );
            }
            ++dstLine;
        }

        #region fields

        private double m_timeOrigin;
        private TableValue table;
        private PlainExporter.ColumnSelection[] selectedColumns;
        private ExcelWorksheet destinationSheet;
        private CellRange cells;
        private int dstLine;
        private int nAddedCells;
        private IBoolVector connectionColumn;
        private IColumn[] columns;

        #endregion

        #region interface

        /// <summary>
        /// Write a raw-data table as spreadsheet to a stream.
        /// </summary>
        public void Write(
            ExcelWorksheet workSheet,
            TableValue table,
            PlainExporter.ColumnSelection[] selectedColumns,
            bool includeHeader
        )
        {
            this.destinationSheet = workSheet;
            this.cells = this.destinationSheet.Cells;
            this.dstLine = 0;
            this.nAddedCells = 0;
            this.table = table;
            this.selectedColumns = selectedColumns;
            // The table lock is held across fetching and all row writes, so the column vectors are
            // read under it.
            using( table.lockNonRecursive( 1 ) )
            {
                FetchColumns( table, selectedColumns );
                // Every table row is written; columns shorter than the table height leave their
                // trailing cells blank.
                int row_count = table.getHeight();
                try
                {
                    // Without the header, data starts at the sheet's first row.
                    if( includeHeader )
                        WriteHeader();

                    for( int indexRow = 0; indexRow < row_count; ++indexRow )
                        WriteRow( indexRow );
                }
                finally
                {
                    // References are released even if writing throws.
                    this.destinationSheet = null;
                    this.cells = null;
                    this.table = null;
                    this.columns = null;
                }
            }
        }

        #endregion

    }
}
