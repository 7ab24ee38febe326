/*
 * Provides two history identifiers, one keyed by a name and one by an integer index. Equals and
 * GetHashCode compare only that key, so two instances with the same key are interchangeable as
 * hash keys.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	public class NamedHistory : IHistoryId
	{
		#region Fields
		public readonly string Name;
      #endregion

      #region Constructor
		public NamedHistory(string name) 
		{
         Name = name;
      }
      #endregion

		public override bool Equals(object obj)
		{
			NamedHistory other = obj as NamedHistory;
			return other != null && Name == other.Name;
		}

		public override int GetHashCode()
		{
			// A null name hashes to 0, and two instances with null names are equal.
			return Name == null ? 0 : Name.GetHashCode();
		}
	}

	public class IndexedHistory : IHistoryId
	{
		#region Fields
		public readonly int Index;
      #endregion

      #region Constructor
		public IndexedHistory(int index) 
		{
         Index = index;
      }
      #endregion

		public override bool Equals(object obj)
		{
			IndexedHistory other = obj as IndexedHistory;
			return other != null && Index == other.Index;
		}

		public override int GetHashCode()
		{
			return Index;
		}
	}
}
