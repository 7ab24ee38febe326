/*
 * Provides two history identifiers that compare by value: NamedHistory by its name string and
 * IndexedHistory by its integer index. Their hash codes agree with Equals, so either can serve as
 * a dictionary key. A named identifier never equals an indexed one, because each Equals requires
 * the other object to be its own class.
 */
using System;

using GaltaVan;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Balance.History
{
    public class NamedHistory : IHistoryId
    {
        public readonly string Name;

        public NamedHistory(string name)
        {
            Name = name;
        }

        public override bool Equals(object obj)
        {
            NamedHistory other = obj as NamedHistory;
            return other != null && Name == other.Name;
        }

        public override int GetHashCode()
        {
            // A null name hashes to 0, and two null names compare equal because string == treats
            // them as equal.
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
    public class IndexedHistory : IHistoryId
    {
        public readonly int Index;

        public IndexedHistory(int index)
        {
            Index = index;
        }

        public override bool Equals(object obj)
        {
            IndexedHistory other = obj as IndexedHistory;
            return other != null && Index == other.Index;
        }

        public override int GetHashCode()
        {
            return Index.GetHashCode();
        }
    }
}
