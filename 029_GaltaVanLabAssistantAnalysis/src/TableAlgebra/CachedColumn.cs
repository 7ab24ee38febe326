/*
 * Exposes a shared ColumnData as a column of value and connection pairs. It registers itself as a
 * user on construction and unregisters exactly once, through Dispose or finalization.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
    public class CachedColumn : ICurrentColumn {
        private readonly ColumnCacheManager m_owner;
        private ColumnData m_columnData;
        private readonly int m_height;
        private readonly ColumnCacheManager.FullColumnKey m_columnKey;
        private bool m_hasBeenDisposed;

        internal CachedColumn(ColumnCacheManager owner, ColumnData columnData, int height, ColumnCacheManager.FullColumnKey columnKey) {
            m_owner = owner;
            m_columnData = columnData;
            m_height = height;
            m_columnKey = columnKey;

            m_columnData.AddUser(this);
        }

        ~CachedColumn() {
            FreeData();
        }

        internal ColumnCacheManager.FullColumnKey ColumnKey {
            get { return m_columnKey; }
        }

        #region IDisposable Members

        public void Dispose() {
            GC.SuppressFinalize(this);
            FreeData();
        }

        #endregion
        public event ColumnSourceChangedHandler SourceChanged;
        /// <summary>
        /// The flag, checked under the lock, makes Dispose and the finalizer release the data only
        /// once. m_columnData is null afterwards, so the indexer must not be used after that.
        /// </summary>
        void FreeData() {
            lock (this) {
                if (m_hasBeenDisposed) {
                    return;
                }
                m_hasBeenDisposed = true;
            }
            m_columnData.RemoveUser();
            m_columnData = null;
        }
        
        #region IR1Evaluator Members

        public int Count {
            get { return m_height; }
        }

        public R1Eval this[int index] {
            get {
                if (index < 0 || index > m_height) { throw new ArgumentOutOfRangeException(); }
                double value = m_columnData.Array[index];
                int[] connections = m_columnData.ConnectArray;
                // Connection flags are packed 32 per int, so index 37 reads bit 5 of word 1.
                // Without a connect array every point counts as connected.
                bool connected = connections == null ? true : (m_columnData.ConnectArray[index >> 5] & (1 << (index & 0x1F))) != 0;
                return new R1Eval(value, connected);
            }
        }

        #endregion

        internal ColumnData InternalColumnData {
            get { return m_columnData; }
        }
    }
}
