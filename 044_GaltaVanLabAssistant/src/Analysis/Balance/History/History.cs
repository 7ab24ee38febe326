using System;

using GaltaVan;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Balance.History
{
    /// <summary>
    /// Identifies a history by name, where IndexedHistory identifies it by position.
    /// </summary>
    public class NamedHistory : IHistoryId
    {
        public readonly string Name;

        public NamedHistory(string name)
        {
            Name = name;
        }
    }
    public class IndexedHistory : IHistoryId
    {
        public readonly int Index;

        public IndexedHistory(int index)
        {
            Index = index;
        }
    }
}
