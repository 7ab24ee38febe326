/*
 * Supplies the settings editor for calculated tables: Register adds the factory type to
 * TableSettingsManager once, and getSettingsEditors returns a single editor wrapper with all
 * column properties editable.
 */
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
    /// <summary>
    /// Factory that provides settings editors for calculated tables.
    /// </summary>
    internal class CalcTableSettingsEditorFactory : ITableSettingsFactory
    {
        public static void Register()
        {
            // The static flag turns repeated Register calls into no-ops, so the factory type is
            // registered once.
            if (s_beenRegistered) return;
            s_beenRegistered = true;
            TableSettingsManager.registerTableSettingsFactory(typeof(CalcTableSettingsEditorFactory));
        }

        public Control[] getSettingsEditors(TableValue table)
        {
            TableCalculator calc = TableCalculator.GetTableCalculator(table);

            // A table with no TableCalculator gets null rather than an empty array.
            if (calc == null) return null;

            CalcTableSettingsEditorWrapper column = new CalcTableSettingsEditorWrapper(table,
                ColumnInfoEditFlags.All);

            return new Control[]{column}; 
        }

        #region --- Private fields ---
        private static bool s_beenRegistered = false;
        #endregion
    }
}
