// Stand-in for GemBox.ExcelLite (outside spreadsheet library): cell and row styles, fonts and
// borders over NPOI. A change to a style gives the cell (or the row and its cells) a copy of its
// NPOI style with that change; copies are shared, so a sheet does not run out of styles.
using System;
using System.Drawing;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace GemBox.ExcelLite
{
    [Flags]
    public enum MultipleBorders { None = 0, Top = 1, Bottom = 2, Left = 4, Right = 8 }

    /// <summary>
    /// Only None and Thin exist in this stub. GemBox offers further line styles.
    /// </summary>
    public enum LineStyle { None, Thin }

    interface IStyleTarget
    {
        ICellStyle Current { get; }
        void Apply(Func<ICellStyle, ICellStyle> derive);
    }

    class CellStyleTarget : IStyleTarget
    {
        readonly ICell cell;
        internal CellStyleTarget(ICell cell) { this.cell = cell; }
        public ICellStyle Current { get { return cell.CellStyle; } }
        public void Apply(Func<ICellStyle, ICellStyle> derive) { cell.CellStyle = derive(cell.CellStyle); }
    }

    class RowStyleTarget : IStyleTarget
    {
        readonly IRow row;
        internal RowStyleTarget(IRow row) { this.row = row; }

        public ICellStyle Current
        {
            get { return row.RowStyle ?? row.Sheet.Workbook.GetCellStyleAt(0); }
        }

        public void Apply(Func<ICellStyle, ICellStyle> derive)
        {
            row.RowStyle = derive(Current);
            foreach (ICell cell in row.Cells)
                cell.CellStyle = derive(cell.CellStyle);
        }
    }

    public class CellStyle
    {
        readonly ExcelFile file;
        readonly IStyleTarget target;

        internal CellStyle(ExcelFile file, IStyleTarget target)
        {
            this.file = file;
            this.target = target;
        }

        public ExcelFont Font
        {
            get { return new ExcelFont(this); }
        }

        public CellBorders Borders
        {
            get { return new CellBorders(this); }
        }

        /// <summary>An Excel number format such as "0.00" or a date format.</summary>
        public string NumberFormat
        {
            get { return target.Current.GetDataFormatString(); }
            set
            {
                short format = file.Workbook.CreateDataFormat().GetFormat(value);
                Change("format " + value, s => s.DataFormat = format);
            }
        }

        internal HSSFWorkbook Workbook
        {
            get { return file.Workbook; }
        }

        internal IFont CurrentFont
        {
            get { return target.Current.GetFont(file.Workbook); }
        }

        /// <summary>Gives the target a copy of its style with one change, made once per source style.</summary>
        internal void Change(string change, Action<ICellStyle> modify)
        {
            target.Apply(current =>
            {
                string key = current.Index + "|" + change;
                ICellStyle derived;
                if (!file.DerivedStyles.TryGetValue(key, out derived))
                {
                    derived = file.Workbook.CreateCellStyle();
                    derived.CloneStyleFrom(current);
                    modify(derived);
                    file.DerivedStyles[key] = derived;
                }
                return derived;
            });
        }
    }

    /// <summary>A style's font. Size is in twentieths of a point; Weight is 400 normal, 700 bold.</summary>
    public class ExcelFont
    {
        public const int NormalWeight = 400;
        public const int BoldWeight = 700;

        readonly CellStyle style;

        internal ExcelFont(CellStyle style)
        {
            this.style = style;
        }

        /// <summary>
        /// Read-only in this stub. GemBox's ExcelFont also lets the name be set.
        /// </summary>
        public string Name
        {
            get { return style.CurrentFont.FontName; }
        }

        public int Size
        {
            get { return (int)style.CurrentFont.FontHeight; }
            set { ChangeFont("size " + value, value, Weight, Italic); }
        }

        public int Weight
        {
            get { return style.CurrentFont.Boldweight; }
            set { ChangeFont("weight " + value, Size, value, Italic); }
        }

        public bool Italic
        {
            get { return style.CurrentFont.IsItalic; }
            set { ChangeFont("italic " + value, Size, Weight, value); }
        }

        /// <summary>Points the style at a font like its own but for size, weight and italic.</summary>
        void ChangeFont(string change, int size, int weight, bool italic)
        {
            style.Change(change, s =>
            {
                HSSFWorkbook wb = style.Workbook;
                IFont old = s.GetFont(wb);
                IFont font = wb.FindFont((short)weight, old.Color, (short)size, old.FontName, italic, old.IsStrikeout,
                    old.TypeOffset, old.Underline);
                if (font == null)
                {
                    font = wb.CreateFont();
                    font.FontName = old.FontName;
                    font.FontHeight = size;
                    font.Boldweight = (short)weight;
                    font.IsItalic = italic;
                    font.IsStrikeout = old.IsStrikeout;
                    font.TypeOffset = old.TypeOffset;
                    font.Underline = old.Underline;
                    font.Color = old.Color;
                }
                s.SetFont(font);
            });
        }
    }

    public class CellBorders
    {
        readonly CellStyle style;

        internal CellBorders(CellStyle style)
        {
            this.style = style;
        }

        public void SetBorders(MultipleBorders borders, Color color, LineStyle lineStyle)
        {
            short colorIndex = style.Workbook.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B).Indexed;
            BorderStyle line = lineStyle == LineStyle.Thin ? BorderStyle.Thin : BorderStyle.None;
            style.Change("borders " + borders + " " + colorIndex + " " + lineStyle, s =>
            {
                if ((borders & MultipleBorders.Top) != 0) { s.BorderTop = line; s.TopBorderColor = colorIndex; }
                if ((borders & MultipleBorders.Bottom) != 0) { s.BorderBottom = line; s.BottomBorderColor = colorIndex; }
                if ((borders & MultipleBorders.Left) != 0) { s.BorderLeft = line; s.LeftBorderColor = colorIndex; }
                if ((borders & MultipleBorders.Right) != 0) { s.BorderRight = line; s.RightBorderColor = colorIndex; }
            });
        }
    }
}
