/*
 * Writes an experiment's info to an Excel worksheet with the GemBox ExcelLite API, implementing
 * the output hooks of ExpInfoExporter as cell writes. A cursor row, dstLine, advances as headers,
 * fields and column rows are emitted; column 0 holds bold labels and values follow to its right.
 * Each text cell written is measured with a point-unit Graphics taken from the main form, and the
 * widest text per column is kept in maxColumnWidths. After all output, SetColumnWidths uses those
 * widths to widen the sheet's columns. The file-level Write loads a copy of a template workbook,
 * fills its first sheet through the worksheet-level Write, and saves the result to the
 * destination.
 */
#region Using directives

using GemBox.ExcelLite;

using GaltaVan;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

using GaltaVan.LabAssistant;
using GaltaVan.Util;
using GaltaVan.UI;

#endregion

namespace GaltaVan.LabAssistant.Results
{
    #region internal class ExpInfoExcelExporter

    internal class ExpInfoExcelExporter : ExpInfoExporter
    {
        #region Construction

        public ExpInfoExcelExporter( DataSet resultsData, AbstractFile resultsFile )
            : base( resultsData, resultsFile )
        {
        }

        #endregion // Construction

        private void IncludeInColumnWidth( int indexColumn, object val )
        {
            string sValue = val as string;
            if( sValue != null )
                IncludeInColumnWidth( indexColumn, sValue );
        }

        ExcelCell GetCell( int line, int column )
        {
            // Converts a zero-based row and column to a position string and looks that cell up in
            // the current sheet. This only works during Write, while cells is set.
            string rcPosition = CellRange.RowColumnToPosition( line, column );
            return cells[rcPosition];
        }

        void SetCell( int line, int column, object val )
        {
            // Every value write goes through here, so nAddedCells counts cell writes, which
            // NumBytesWritten reports.
            GetCell( line, column ).Value = val;
            ++nAddedCells;
        }

        void SetStyle( int line, int column, FieldStyle style )
        {
            ExcelCell cell = GetCell( line, column );
            // Sets italic and weight from the flags, so any earlier bold on the cell is cleared
            // when style lacks Bold.
            cell.Style.Font.Italic = ( style & FieldStyle.Italic ) != 0;
            cell.Style.Font.Weight = ( style & FieldStyle.Bold ) != 0 ? ExcelFont.BoldWeight : ExcelFont.NormalWeight;
        }

        /// <summary>
        /// Measures the text width of the cell and adds it to the maximum
        /// column width for its column.
        /// </summary>
        void IncludeInColumnWidth( int line, int column )
        {
            ExcelCell cell = GetCell( line, column );

            object val = cell.Value;
            string strVal = null;
            // Only string values are measured; numbers and dates leave the column width unchanged.
            if( val is string )
                strVal = (string)val;
            if( strVal == null )
                return;

            ExcelFont font = cell.Style.Font;
            // The Excel font size is divided by 20 to get a point size for the Windows font, which
            // matches the Graphics page unit of points.
            Font winFont = new Font( font.Name, (float)( font.Size/20.0 ), GraphicsUnit.Point );
            SizeF sizeF = metricGraphics.MeasureString( strVal, winFont );
            float measuredWidth = sizeF.Width;

            // The width array starts empty and is reallocated to column + 1 entries the first time
            // a column beyond its end is measured.
            if( column >= maxColumnWidths.Length )
                maxColumnWidths = MemUtilities.realloc( maxColumnWidths, column + 1 );
            // Keeps the largest width seen for each column.
            if( measuredWidth > maxColumnWidths[column] )
                maxColumnWidths[column] = measuredWidth;
        }

        void OutputLine( string line )
        {
            // A single-value row always goes to SetCell, not SetLabel, because OutputColumns
            // treats only rows with more than one value as labelled.
            OutputColumns( new string[] { line }, FieldStyle.Normal, FieldStyle.Normal );
        }

        /// <summary>
        /// Collects the values of one row between BeginLine and EndLine; End returns them and
        /// empties the list.
        /// </summary>
        class LineBuilder
        {
            ExpInfoExcelExporter owner;

            List<object> columns = new List<object>();

            internal LineBuilder( ExpInfoExcelExporter owner )
            {
                this.owner = owner;
            }

            internal void Append( object cellEntry )
            {
                columns.Add( cellEntry );
            }

            internal object[] End()
            {
                object[] outVal = columns.ToArray();
                columns.Clear();
                return outVal;
            }

        }

        LineBuilder currLineBuilder;

        void BeginLine()
        {
            // BeginLine must come before AppendColumn and EndLine, since both use currLineBuilder,
            // and EndLine sets it back to null.
            currLineBuilder = new LineBuilder( this );
        }

        void AppendColumn( object columnVal )
        {
            currLineBuilder.Append( columnVal );
        }

        void AppendColumn( string columnString )
        {
            // The cast picks the object overload, so this call does not resolve to itself.
            AppendColumn( (object)columnString );
        }

        void EndLine()
        {
            // Writes the collected values as one row with a bold label and normal values;
            // OutputColumns advances dstLine.
            object[] columnValues = currLineBuilder.End();
            OutputColumns( columnValues );
            currLineBuilder = null;
        }

        void OutputEmptyLine()
        {
            // Leaves a blank row by moving the cursor only.
            ++dstLine;
        }

        protected override string WrapString( string str )
        {
            // Spreadsheet cells hold the text as given, so no wrapping is applied.
            return str;
        }

        protected override string HardSpace
        {
            get
            {
                // No hard-space text is inserted into cell text.
                return "";
            }
        }

        protected override void PrintHeader( string header )
        {
            // A blank row separates each header from earlier output, except at the top of the
            // sheet.
            if( dstLine > 0 )
                OutputEmptyLine();
            // The row is captured before OutputLine advances dstLine, so the styling below lands
            // on the header cell.
            int currLine = dstLine;
            OutputLine( header );
            ExcelCell cell = GetCell( currLine, 0 );
            cell.Style.Font.Weight = ExcelFont.BoldWeight;
            // 220 uses the same twentieth-of-a-point scale that the width code divides by 20, so
            // it is measured as 11 points.
            cell.Style.Font.Size = 220;
        }

        protected override void PrintSampleHeader( string header )
        {
            OutputLine( header );
        }

        protected override void PrintComponentHeader( string header )
        {
            OutputLine( header );
        }

        protected override void PrintSubDataSetHeader( string header )
        {
            OutputLine( header );
        }

        /// <summary>
        /// Writes one row starting at column 0 and then advances dstLine. The first value becomes a
        /// label only when it is a non-empty string and the row has more values. For example,
        /// {"Mass", "12"} puts a bold label in column 0 and 12 in column 1, while {"Note"} becomes
        /// a plain cell. SetStyle runs after SetLabel, so labelStyle decides the final weight of
        /// column 0.
        /// </summary>
        void OutputColumns( object[] columnValues, FieldStyle labelStyle, FieldStyle columnStyle )
        {
            for( int i = 0; i < columnValues.Length; ++i )
            {
                object val = columnValues[i];
                if( i == 0 && ( val is string ) && ( columnValues.Length > 1 ) && ( ( (string)val ).Length > 0 ) )
                    SetLabel( (string)val );
                else
                    SetCell( dstLine, i, val );
                SetStyle( dstLine, i, i == 0 ? labelStyle : columnStyle );
                IncludeInColumnWidth( dstLine, i );
            }
            ++dstLine;
        }

        #region OutputColumns

        void OutputColumns( object[] columnValues )
        {
            OutputColumns( columnValues, FieldStyle.Bold, FieldStyle.Normal );
        }

        protected override void OutputColumns( string[] columnStrings )
        {
            OutputColumns( columnStrings );
        }

        protected override void OutputColumns( string[] columnStrings, FieldStyle labelStyle, FieldStyle columnStyle )
        {
            OutputColumns( columnStrings, labelStyle, columnStyle );
        }

        #endregion

        private void SetLabel( string label )
        {
            // Writes column 0 of the current row in bold and measures it. It does not advance
            // dstLine, so callers must do that themselves.
            SetCell( dstLine, 0, label );
            ExcelCell cell = GetCell( dstLine, 0 );
            cell.Style.Font.Weight = ExcelFont.BoldWeight;
            IncludeInColumnWidth( dstLine, 0 );
        }

        protected override void OutputField( string label, string text, FieldStyle fieldStyle )
        {
            // The label goes in column 0 and the text in column 1. Style flags can only add italic
            // or bold, and the row always advances.
            SetLabel( label );
            SetCell( dstLine, 1, text );
            if( fieldStyle != 0 )
            {
                ExcelCell cell = GetCell( dstLine, 1 );
                if( ( fieldStyle & FieldStyle.Italic ) != 0 )
                    cell.Style.Font.Italic = true;
                if( ( fieldStyle & FieldStyle.Bold ) != 0 )
                    cell.Style.Font.Weight = ExcelFont.BoldWeight;
            }
            ++dstLine;
        }

        protected override void OutputField( string label, string text )
        {
            OutputField( label, text, FieldStyle.Normal );
        }

        protected override void OutputField( string label, GaltaVan.DataSets.Value val )
        {
            // Float values are written as numbers; other value kinds use the base class output.
            if( val is FloatValue )
            {
                SetLabel( label );
                FloatValue fv = (FloatValue)val;
                DoubleEx opt = fv.Get();
                // An invalid value leaves column 1 empty, but the label row still advances.
                if( opt.Valid )
                {
                    double d = opt.Value;
                    // Time values become OLE Automation dates, shown with the shared date number
                    // format and merged across columns 1 to 3.
                    if( val is TimeValue )
                    {
                        double excelTime = AbsTime.FromDouble( d ).ToDateTime().ToOADate();
                        SetCell( dstLine, 1, excelTime );
                        ExcelCell excelCell = GetCell( dstLine, 1 );
                        excelCell.Style.NumberFormat = ExcelExportCommon.DefaultDateNumberFormat;
                        CellRange dateRange = cells.GetSubrangeAbsolute( dstLine, 1, dstLine, 3 );
                        dateRange.Merged = true;
                    }
                    else
                        SetCell( dstLine, 1, d );
                }
                ++dstLine;
            }
            else
                base.OutputField( label, val );
        }

        private void SetColumnWidths()
        {
            // Converts measured point widths to Excel column width units: a width of 40 points
            // gives ceil(40 × 2.5 × 20) = 2000. Columns are only widened, never narrowed below the
            // template's width.
            for( int i = 0; i < maxColumnWidths.Length; ++i )
            {
                float width = maxColumnWidths[i];
                int iWidth = (int)Math.Ceiling( width*2.5*20 ); // *2.5 gives space between columns
                ExcelColumn column = destinationSheet.Columns[i];
                int origWidth = column.Width;
                if( iWidth > origWidth )
                    column.Width = iWidth;
            }
        }

        #region Bytes written

        protected override LongEx NumBytesWritten
        {
            get
            {
                // Reports the number of cells written as the progress measure, not a byte count.
                return nAddedCells;
            }
        }

        #endregion

        // metric graphics

        Graphics CreateMetricGraphics()
        {
            // Measuring text needs a device context. One taken from the main form with page unit
            // points makes MeasureString return points, and the caller disposes it.
            Form main_win = UICommandManager.MainForm;
            Graphics g = main_win.CreateGraphics();
            g.PageUnit = GraphicsUnit.Point;
            return g;
        }

        #region fields

        private ExcelWorksheet destinationSheet;
        private CellRange cells;
        private int dstLine;
        private Graphics metricGraphics;
        private int nAddedCells;
        private float[] maxColumnWidths;

        #endregion

        public void Write(
            ExcelWorksheet workSheet,
            ExportSettings settings,
            string[] sampleKeys
            )
        {
            // Resets all per-export state, so one instance can write several sheets in turn.
            destinationSheet = workSheet;
            cells = destinationSheet.Cells;
            dstLine = 0;
            nAddedCells = 0;
            maxColumnWidths = new float[0];
            using( metricGraphics = CreateMetricGraphics() ) // Creation of graphics is somewhat expensive, so we create it once for the whole thing
            {
                try
                {
                    OutputAll( settings, sampleKeys );
                    // Widths are applied only after all rows are written, since they depend on the
                    // widest text in each column.
                    SetColumnWidths();
                }
                finally
                {
                    // Clears the sheet references even when output throws, so the sheet is not
                    // held after Write.
                    destinationSheet = null;
                    cells = null;
                }
            }
        }

        public override void Write( string destinationFilename, ExportSettings settings, string[] sampleKeys )
        {
            ExcelFile workBook = new ExcelFile();

            // The template in the application data folder supplies styles. The workbook is loaded
            // from a temporary copy of it, not from the template itself.
            string templateFile = Path.Combine( LabAssistantSettings.InternalApplicationDataFolder, @"Results\ExportTemplate.xls" );

            string copyOfStyleSourceFile = Path.GetTempFileName();
            // GetTempFileName creates an empty file, which the copy overwrites. The read-only flag
            // is then cleared, because a copy of a read-only template stays read-only and
            // File.Delete refuses read-only files.
            File.Copy( templateFile, copyOfStyleSourceFile, true );
            File.SetAttributes( copyOfStyleSourceFile, File.GetAttributes( copyOfStyleSourceFile )&~FileAttributes.ReadOnly );

            try
            {
                workBook.LoadXls( copyOfStyleSourceFile, XlsOptions.PreserveAll ); // even if we don't need the stuff in the source sheet, we use it as template, and must thus preserve it

                // Only the first worksheet of the template is filled.
                ExcelWorksheet workSheet = workBook.Worksheets[0];

                Write( workSheet, settings, sampleKeys );

                workBook.SaveXls( destinationFilename );
            }
            finally
            {
                workBook = null;
                // Forces a collection and waits for finalizers before the temp copy is deleted, so
                // finalizers of the dropped workbook objects run before File.Delete.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                File.Delete( copyOfStyleSourceFile );
            }
        }
    }

    #endregion

}
