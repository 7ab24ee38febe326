// Stand-in for GemBox.ExcelLite (outside spreadsheet library): worksheets, rows, columns and cells
// over NPOI's ISheet, IRow and ICell.
using System;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace GemBox.ExcelLite
{
    /// <summary>
    /// Maps the worksheet API onto an NPOI sheet. Rows and cells are created the first time GetRow
    /// or the cell indexer reaches them. Each wrapper holds only the sheet, row or cell it was made
    /// from, so every read or write goes straight to the NPOI workbook.
    /// </summary>
    public class ExcelWorksheet
    {
        internal readonly ExcelFile File;
        internal readonly ISheet Sheet;

        internal ExcelWorksheet(ExcelFile file, ISheet sheet)
        {
            File = file;
            Sheet = sheet;
        }

        public string Name
        {
            get { return Sheet.SheetName; }
            set { File.Workbook.SetSheetName(File.Workbook.GetSheetIndex(Sheet), value); }
        }

        /// <summary>All cells of the sheet, addressed as "A1".</summary>
        public CellRange Cells
        {
            get { return new CellRange(this); }
        }

        public ExcelColumnCollection Columns
        {
            get { return new ExcelColumnCollection(this); }
        }

        public ExcelRowCollection Rows
        {
            get { return new ExcelRowCollection(this); }
        }

        internal IRow GetRow(int index)
        {
            return Sheet.GetRow(index) ?? Sheet.CreateRow(index);
        }
    }

    public class ExcelColumnCollection
    {
        readonly ExcelWorksheet sheet;
        internal ExcelColumnCollection(ExcelWorksheet sheet) { this.sheet = sheet; }
        public ExcelColumn this[int index] { get { return new ExcelColumn(sheet, index); } }
    }

    public class ExcelRowCollection
    {
        readonly ExcelWorksheet sheet;
        internal ExcelRowCollection(ExcelWorksheet sheet) { this.sheet = sheet; }
        public ExcelRow this[int index] { get { return new ExcelRow(sheet, sheet.GetRow(index)); } }
    }

    /// <summary>A column; Width is in 1/256 of a character.</summary>
    public class ExcelColumn
    {
        readonly ExcelWorksheet sheet;
        readonly int index;

        internal ExcelColumn(ExcelWorksheet sheet, int index)
        {
            this.sheet = sheet;
            this.index = index;
        }

        public int Width
        {
            get { return sheet.Sheet.GetColumnWidth(index); }
            set { sheet.Sheet.SetColumnWidth(index, Math.Min(value, 255 * 256)); }
        }
    }

    /// <summary>A row; Height is in twentieths of a point. Its style reaches every cell in it.</summary>
    public class ExcelRow
    {
        readonly ExcelWorksheet sheet;
        readonly IRow row;

        internal ExcelRow(ExcelWorksheet sheet, IRow row)
        {
            this.sheet = sheet;
            this.row = row;
        }

        public int Height
        {
            get { return row.Height; }
            set { row.Height = (short)value; }
        }

        public CellStyle Style
        {
            get { return new CellStyle(sheet.File, new RowStyleTarget(row)); }
        }
    }

    /// <summary>A range of cells: the whole sheet, or a block of it that may be merged.</summary>
    public class CellRange
    {
        readonly ExcelWorksheet sheet;
        readonly CellRangeAddress block;

        internal CellRange(ExcelWorksheet sheet)
        {
            this.sheet = sheet;
        }

        CellRange(ExcelWorksheet sheet, CellRangeAddress block)
        {
            this.sheet = sheet;
            this.block = block;
        }

        /// <summary>The block from the first to the last zero-based row and column, both included.</summary>
        public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            return new CellRange(sheet, new CellRangeAddress(firstRow, lastRow, firstColumn, lastColumn));
        }

        /// <summary>Whether the block is one merged cell; setting it merges or splits the block.</summary>
        public bool Merged
        {
            get { return MergedIndex() >= 0; }
            set
            {
                if (block == null)
                    throw new InvalidOperationException("Only a block of the sheet can be merged.");
                int index = MergedIndex();
                if (value && index < 0)
                    sheet.Sheet.AddMergedRegion(block);
                else if (!value && index >= 0)
                    sheet.Sheet.RemoveMergedRegion(index);
            }
        }

        int MergedIndex()
        {
            for (int i = 0; block != null && i < sheet.Sheet.NumMergedRegions; i++)
            {
                CellRangeAddress region = sheet.Sheet.GetMergedRegion(i);
                if (region.FirstRow == block.FirstRow && region.LastRow == block.LastRow
                    && region.FirstColumn == block.FirstColumn && region.LastColumn == block.LastColumn)
                    return i;
            }
            return -1;
        }

        /// <summary>The cell at an address such as "B3".</summary>
        public ExcelCell this[string position]
        {
            get
            {
                int i = 0, column = 0;
                while (i < position.Length && char.IsLetter(position[i]))
                    column = column * 26 + (char.ToUpperInvariant(position[i++]) - 'A' + 1);
                if (i == 0 || i == position.Length)
                    throw new ArgumentException("Invalid cell position: " + position);
                int row = int.Parse(position.Substring(i)) - 1;
                IRow r = sheet.GetRow(row);
                ICell cell = r.GetCell(column - 1) ?? r.CreateCell(column - 1);
                return new ExcelCell(sheet.File, cell);
            }
        }

        /// <summary>Zero-based row and column to an address: (0, 0) is "A1", (2, 27) is "AB3".</summary>
        public static string RowColumnToPosition(int row, int column)
        {
            StringBuilder name = new StringBuilder();
            for (int c = column + 1; c > 0; c = (c - 1) / 26)
                name.Insert(0, (char)('A' + (c - 1) % 26));
            return name.Append(row + 1).ToString();
        }
    }

    public class ExcelCell
    {
        readonly ExcelFile file;
        readonly ICell cell;

        internal ExcelCell(ExcelFile file, ICell cell)
        {
            this.file = file;
            this.cell = cell;
        }

        /// <summary>A double, string or bool; null for an empty cell.</summary>
        public object Value
        {
            // A date written through the setter comes back as its OLE Automation number (a
            // double). In GemBox, a cell set to a DateTime gives back a DateTime.
            get
            {
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric: return cell.NumericCellValue;
                    case CellType.String: return cell.StringCellValue;
                    case CellType.Boolean: return cell.BooleanCellValue;
                    default: return null;
                }
            }
            set
            {
                if (value == null)
                    cell.SetCellType(CellType.Blank);
                else if (value is string)
                    cell.SetCellValue((string)value);
                else if (value is bool)
                    cell.SetCellValue((bool)value);
                else if (value is DateTime)
                    cell.SetCellValue(((DateTime)value).ToOADate());
                else if (value is IConvertible && !(value is char))
                    cell.SetCellValue(Convert.ToDouble(value));
                else
                    cell.SetCellValue(value.ToString());
            }
        }

        public CellStyle Style
        {
            get { return new CellStyle(file, new CellStyleTarget(cell)); }
        }
    }
}
