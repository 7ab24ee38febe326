/*
 * Wraps a TableAcceptor so it can travel by value. ValueAcceptor produces a filter that passes
 * only TableValue instances, and then only those the wrapped acceptor approves. A null acceptor
 * passes every table.
 */
namespace GaltaVan.LabAssistant.DataSets {
    /// <summary>
    /// A serializable class used to send a tableAcceptor over a MarshalByRefObject
    /// </summary>
    [System.Serializable]
    public class SerializableTableAcceptor {
        
        TableAcceptor m_tableAcceptor;

        public SerializableTableAcceptor(TableAcceptor tableAcceptor) {
            m_tableAcceptor = tableAcceptor;
        }

        public GaltaVan.DataSets.ValueAcceptor ValueAcceptor {
            get {
                // Each read creates a new delegate bound to this instance's Filter.
                return new GaltaVan.DataSets.ValueAcceptor(Filter);
            }
        }

        /// <summary>
        /// valPath and root are not used; the decision depends on the value alone.
        /// </summary>
        private bool Filter(GaltaVan.DataSets.Value val, string valPath, GaltaVan.DataSets.DataSet root) {
            GaltaVan.DataSets.TableValue tv = val as GaltaVan.DataSets.TableValue;
            if(tv == null)
                return false;
            if(m_tableAcceptor != null && !m_tableAcceptor(tv))
                return false;
            return true;
        }
        
    }
}
