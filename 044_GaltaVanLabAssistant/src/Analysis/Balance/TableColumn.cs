/*
 * Pairs a path with a key column name in an object whose two fields are readonly, so both values
 * are fixed once the constructor has run. The constructor stores its arguments unchanged and does
 * not check them for null or empty strings.
 */
using System.IO;

using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

using GemBox.ExcelLite;

using GaltaVan;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Binary;
using GaltaVan.DataSets.ExpData;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Analysis;
using GaltaVan.LabAssistant.Analytics;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Heat;
using GaltaVan.LabAssistant.Reports.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Balance;

namespace GaltaVan.LabAssistant.Analysis.Balance
{
    #region class TableColumn

    public class TableColumn
    {
        public readonly string Path;
        public readonly string KeyColumn;

        public TableColumn(string path, string keyColumn)
        {
            this.Path = path;
            this.KeyColumn = keyColumn;
        }
    }

    #endregion

}
