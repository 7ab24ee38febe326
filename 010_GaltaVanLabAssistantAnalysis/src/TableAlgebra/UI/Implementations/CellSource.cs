/*
 * Describes where one term of a linear combination takes its values: a referenced table, an
 * optional data column, an optional coordinate column and a baseline flag. ToString builds the
 * display name and caches it. The cache is rebuilt only when the owning control's UseFullNames
 * setting differs from the one it was built with. Short names are the table's localized path; full
 * names add the localized column names in brackets.
 */
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    internal class CellSource
    {
        private readonly LinearComboPropertiesControl m_owner;
        private readonly ExternalValue m_refTable;
        private readonly string m_keyDataColumn;
        private readonly string m_keyCoordColumn;
        private readonly bool m_subtractBaseline;
        
        /// <summary>
        /// Stays null until the first name is built; it records which naming mode the cached name
        /// belongs to.
        /// </summary>
        private bool? m_cacheUseFullName = null;
        private string m_cachedName = null;

        internal CellSource(LinearComboPropertiesControl owner, ExternalValue refTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
            m_owner = owner;
            m_refTable = refTable;
            m_keyDataColumn = keyDataColumn;
            m_keyCoordColumn = keyCoordColumn;
            m_subtractBaseline = subtractBaseline;
        }

        internal ExternalValue RefTable { get { return m_refTable; } }
        internal string KeyDataColumn { get { return m_keyDataColumn; } }
        internal string KeyCoordColumn { get { return m_keyCoordColumn; } }
        internal bool SubtractBaseline { get { return m_subtractBaseline; } }
		
        /// <summary>
        /// Falls back to the raw key when the reference is not a TableValue or has no localized
        /// name, with "time" shown as "Time".
        /// </summary>
        private string GetLocalizedColumnName(string keyColumn) {
            TableValue tableValue = m_refTable.GetReferencedValue(false) as TableValue;
            if (tableValue == null)
                return keyColumn;
            string result = tableValue.getLocalizedName(keyColumn);
            if (result == null) {
                if (keyColumn == "time")
                    return "Time";
                return keyColumn;
            }
            return result;
        }
        
        /// <summary>
        /// Example: table path "Run1" with data column "temp" and coordinate column "time", neither
        /// localized, gives "Run1[temp,Time]"; with only the coordinate column it gives
        /// "Run1[Time]", and with neither just "Run1".
        /// </summary>
        private string FigureOutName(bool useFullName) {
            if (m_refTable == null)
                return "<None>";
            string refName = m_refTable.LocalizedPath;
            if (!useFullName)
                return refName;
                
            bool bWasAdded = false;
            StringBuilder sb = new StringBuilder();
            sb.Append(refName);
            if (this.m_keyDataColumn != null) {
                string locDataColumn = GetLocalizedColumnName(this.m_keyDataColumn);
                if (locDataColumn != null) {
                    sb.Append("[");
                    sb.Append(locDataColumn);
                    bWasAdded = true;
                }
            }
            
            if (this.m_keyCoordColumn != null) {
                string locKeyCoordColumn = GetLocalizedColumnName(this.m_keyCoordColumn);
                if (locKeyCoordColumn != null) {
                    // The bracket opens before whichever column comes first; a second column
                    // follows a comma.
                    if (!bWasAdded)
                        sb.Append("[");
                    else
                        sb.Append(",");
                    sb.Append(locKeyCoordColumn);
                    bWasAdded = true;
                }
            }
            
            if (bWasAdded)
                sb.Append("]");
            
            return sb.ToString();
        }
        
        private string UpdateCachedName() {
            bool useFullName = m_owner.UseFullNames;
            string result = FigureOutName(useFullName);
            m_cacheUseFullName = useFullName;
            m_cachedName = result;
            return result; 
        }

        public override string ToString() {
            // Only the owner's flag is compared, since the fields that shape the name are
            // readonly.
            if (m_cachedName == null 
                || m_cacheUseFullName == null 
                || m_cacheUseFullName != m_owner.UseFullNames)
            {
                UpdateCachedName();
            }
            return m_cachedName;
        }

    }
}
