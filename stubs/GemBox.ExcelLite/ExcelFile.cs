// Stand-in for GemBox.ExcelLite (outside spreadsheet library, not served by any registry): the
// workbook and its worksheet list, handed on to NPOI's HSSFWorkbook, which reads and writes .xls.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;

namespace GemBox.ExcelLite
{
    /// <summary>How much of a loaded file is kept; the workbook is always kept whole.</summary>
    public enum XlsOptions { None, PreserveAll }

    /// <summary>Licence entry point: the key is kept as given and not checked here.</summary>
    public static class ExcelLite
    {
        static string licenseKey;

        public static void SetLicense(string key)
        {
            licenseKey = key;
        }
    }

    /// <summary>An .xls workbook.</summary>
    public class ExcelFile
    {
        internal HSSFWorkbook Workbook;
        internal readonly Dictionary<string, NPOI.SS.UserModel.ICellStyle> DerivedStyles =
            new Dictionary<string, NPOI.SS.UserModel.ICellStyle>();
        readonly ExcelWorksheetCollection worksheets;

        public ExcelFile()
        {
            Workbook = new HSSFWorkbook();
            worksheets = new ExcelWorksheetCollection(this);
        }

        public ExcelWorksheetCollection Worksheets
        {
            get { return worksheets; }
        }

        public void LoadXls(string fileName)
        {
            LoadXls(fileName, XlsOptions.PreserveAll);
        }

        public void LoadXls(string fileName, XlsOptions options)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                Workbook = new HSSFWorkbook(stream);
            DerivedStyles.Clear();
            worksheets.Reload();
        }

        public void SaveXls(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Workbook.Write(stream);
        }
    }

    /// <summary>The worksheets of a workbook, in order.</summary>
    public class ExcelWorksheetCollection
    {
        readonly ExcelFile owner;
        readonly List<ExcelWorksheet> sheets = new List<ExcelWorksheet>();

        internal ExcelWorksheetCollection(ExcelFile owner)
        {
            this.owner = owner;
        }

        internal void Reload()
        {
            sheets.Clear();
            for (int i = 0; i < owner.Workbook.NumberOfSheets; i++)
                sheets.Add(new ExcelWorksheet(owner, owner.Workbook.GetSheetAt(i)));
        }

        public int Count
        {
            get { return sheets.Count; }
        }

        public ExcelWorksheet this[int index]
        {
            get { return sheets[index]; }
        }

        public ExcelWorksheet Add(string name)
        {
            ExcelWorksheet sheet = new ExcelWorksheet(owner, owner.Workbook.CreateSheet(name));
            sheets.Add(sheet);
            return sheet;
        }
    }
}
