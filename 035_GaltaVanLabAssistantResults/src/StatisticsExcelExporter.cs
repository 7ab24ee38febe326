/*
 * Writes statistics rows into an ExcelLite worksheet, filling one row per EmitColumns call and
 * then moving DestLine down. String cells widen their column to fit the text. The text is measured
 * with a Graphics taken from the main form and set to points. Dispose releases that Graphics.
 */
using System;
using System.Windows.Forms;
using
	System.Globalization;
using GaltaVan.DataSets;
using GemBox.ExcelLite;

namespace GaltaVan.LabAssistant.Results {
	

	internal class StatisticsExcelExporter: StatisticsExporter, IDisposable {
		ExcelWorksheet destWorksheet;
		int dstLine;

		System.Drawing.Graphics metricGraphics;

		/// <summary>
		/// Requires UICommandManager.MainForm to exist, since the measuring Graphics comes from it.
		/// </summary>
		internal StatisticsExcelExporter(ExcelWorksheet destWorksheet, double timeOrigin) : base(timeOrigin) {
			this.destWorksheet = destWorksheet;
			metricGraphics = CreateMetricGraphics();
		}

		/// <summary>
		/// Callers can set the starting row before emitting and read where writing stopped.
		/// </summary>
		internal int DestLine {
			get {return dstLine;}
			set {dstLine = value;}
		}

		System.Drawing.Graphics CreateMetricGraphics() {
			Form mainForm = GaltaVan.UI.UICommandManager.MainForm;
			System.Drawing.Graphics g = mainForm.CreateGraphics();
			g.PageUnit = System.Drawing.GraphicsUnit.Point;

			return g;
		}

		void EnsureCellWidth(int indexRow, int indexColumn) {
			ExcelCell cell = destWorksheet.Cells[CellRange.RowColumnToPosition(indexRow, indexColumn)];
			string s = cell.Value as string;
			if(s == null)
				return;

			ExcelFont font = cell.Style.Font;

			System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
			// Weight 700 or more is measured as bold, matching the 700 that EmitColumns sets.
			if(font.Weight >= 700)
				style |= System.Drawing.FontStyle.Bold;

			// Divides Size by 20, treating it as twentieths of a point; 200 gives a 10-point font.
			using(System.Drawing.Font cellFont = new System.Drawing.Font(font.Name, font.Size / 20.0f, style, System.Drawing.GraphicsUnit.Point)) {
				System.Drawing.SizeF size = metricGraphics.MeasureString(s, cellFont);
				float requestedWidth = size.Width;

				// A measured width of 50 points gives ceil(2.5 × 50 × 20) = 2500.
				int columnWidth = (int)Math.Ceiling(2.5 * requestedWidth * 20);

				ExcelColumn column = destWorksheet.Columns[indexColumn];

				// Columns only grow, so the widest string written so far wins.
				if(columnWidth > column.Width)
					column.Width = columnWidth;
			}
		}

		protected override void EmitColumns(object[] columnValues, bool bold) {

			for(int i = 0; i < columnValues.Length; i++) {
				object v = columnValues[i];
				ExcelCell cell = destWorksheet.Cells[CellRange.RowColumnToPosition(dstLine, i)];

				if(bold)
					cell.Style.Font.Weight = 700;

				// NaN leaves the cell empty; values that are neither double nor string are
				// skipped.
				if(v is double) {
					double d = (double)v;
					if(! Double.IsNaN(d))
						cell.Value = d;
				}
				else if(v is string) {
					cell.Value = (string)v;
					EnsureCellWidth(dstLine, i);
				}
			}

			dstLine++;
		}

		#region IDisposable Members

		public void Dispose() {
			metricGraphics.Dispose();
		}

		#endregion
	}
}
