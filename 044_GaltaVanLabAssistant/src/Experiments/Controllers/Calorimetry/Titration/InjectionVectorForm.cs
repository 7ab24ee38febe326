/*
 * A grid form for an injection event vector, set up with four fixed columns: time, text, volume
 * and duration.
 */
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Localization;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
    public class InjectionVectorForm : EventVectorForm
    {
        public InjectionVectorForm(RootedValue rootedVector, bool isReadonly,
            AcceptEventHandler checkoutHandler) :
            base(rootedVector, GetInjectionColumnInfos())
        {
            // Set after the base constructor has already run with the column list.
            OnlyShowLocalized = true;
            OnlyShowSpecified = true;
        }

        /// <summary>
        /// Static because it is called from the base constructor call, before this instance exists;
        /// a new array is built on each call.
        /// </summary>
        private static ColumnInfo[] GetInjectionColumnInfos()
        {
            ColumnInfo[] columnInfos = new ColumnInfo[] {
				new ColumnInfo("time", "Time", true, ColumnType.Time), 
				new ColumnInfo("text", "Text", false, ColumnType.String), 
				new FloatColumnInfo("volume", "Volume", "l"), 
				new FloatColumnInfo("duration", "Duration", "s")};

            return columnInfos;
        }
    }
}
