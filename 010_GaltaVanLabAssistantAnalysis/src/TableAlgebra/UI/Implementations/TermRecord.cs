/*
 * Holds one row of a linear combination, a cell source and a weight, and reports every change to
 * the owning control through CellWasModified. The weight keeps both the text the user entered and
 * its parsed value.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    internal class TermRecord
    {
        private readonly LinearComboPropertiesControl m_owner;
        private CellSource m_source;
        private double? m_weight;
        private string m_strWeight = null;

        internal TermRecord(LinearComboPropertiesControl owner, CellSource source, double? weight) {
            m_owner = owner;
            m_source = source;
            m_weight = weight;
        }

        internal double? WeightValue { get { return m_weight; } }
        public CellSource Source {
            get { return m_source; }
            set { 
                m_source = value;
                m_owner.CellWasModified();
            }
        }
        /// <summary>
        /// Returns the entered text if there is any, else the numeric weight formatted with
        /// "#####.", else an empty string.
        /// </summary>
        public string Weight {
            get {
                if (m_strWeight != null)
                    return m_strWeight;
                if (m_weight != null)
                    return NumberConvert.DoubleToString(m_weight.Value, "#####.");
                return "";
            }
            set {
                m_strWeight = value;
                if (value != null) {
                    try {
                        // An unparsable entry keeps its text for display but leaves the numeric
                        // weight null.
                        m_weight = double.Parse(value);
                    } catch (Exception) {                    
                        m_weight = null;
                    }
                } else {
                    m_weight = null;
                }
                m_owner.CellWasModified();
            }
        }
    }
}
