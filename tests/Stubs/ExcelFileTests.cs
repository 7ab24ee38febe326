/*
 * Writes a one-sheet .xls workbook to a temporary file, loads it into a new ExcelFile and checks
 * the things it set: sheet name, cell values, font weight and column width. It also checks that
 * cells it never touched read back empty and unstyled, and it deletes the file in finally even
 * when an assertion fails.
 */
using System.IO;
using NUnit.Framework;
using GemBox.ExcelLite;

namespace GaltaVan.Tests.Stubs
{
    public class ExcelFileTests
    {
        [Test]
        public void WorkbookWrittenReadsBack()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");
            try
            {
                ExcelFile book = new ExcelFile();
                ExcelWorksheet sheet = book.Worksheets.Add("Sheet0");
                sheet.Name = "Raw data";
                // RowColumnToPosition takes zero-based indices: row 2 is row 3, and column 27 is
                // AB (A is 0, Z is 25, AA is 26), so the value lands in AB3, which is read back
                // below.
                Assert.AreEqual("AB3", CellRange.RowColumnToPosition(2, 27));
                sheet.Cells["A1"].Value = "Time";
                sheet.Cells["A1"].Style.Font.Weight = ExcelFont.BoldWeight;
                sheet.Cells[CellRange.RowColumnToPosition(2, 27)].Value = 2.5;
                sheet.Columns[0].Width = 3000;
                sheet.Rows[2].Style.Borders.SetBorders(MultipleBorders.Bottom, System.Drawing.Color.Black, LineStyle.Thin);
                book.SaveXls(path);

                ExcelFile loaded = new ExcelFile();
                loaded.LoadXls(path, XlsOptions.PreserveAll);
                ExcelWorksheet back = loaded.Worksheets[0];
                Assert.AreEqual(1, loaded.Worksheets.Count);
                Assert.AreEqual("Raw data", back.Name);
                Assert.AreEqual("Time", back.Cells["A1"].Value);
                Assert.AreEqual(ExcelFont.BoldWeight, back.Cells["A1"].Style.Font.Weight);
                // B1 was never styled, so it reads back with normal weight, showing the bold
                // setting stayed on A1.
                Assert.AreEqual(ExcelFont.NormalWeight, back.Cells["B1"].Style.Font.Weight);
                Assert.AreEqual(2.5, back.Cells["AB3"].Value);
                Assert.AreEqual(3000, back.Columns[0].Width);
                Assert.IsNull(back.Cells["C7"].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
