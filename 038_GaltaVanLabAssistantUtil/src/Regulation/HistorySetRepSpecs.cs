/*
 * Gives each history a contiguous block of representation entries, sized by the length of the unit
 * response of a representer the factory creates for it, and records each id's position in the id
 * array.
 */
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Util.Regulation {
	/// <summary>
	/// Summary description for HistorySetRepSpecs.
	/// </summary>
	public class HistorySetRepSpecs {
		readonly Dictionary<IHistoryId, int> m_idToIndex =new Dictionary<IHistoryId, int>();

		/// <summary>
		/// A copy of the id histories array.
		/// </summary>
		public readonly IHistoryId[] IdHistories;
		public readonly IHistoryRepFactory HistoryRepFactory;
		public readonly IntRange[] RepParameterRanges;
		public readonly int NumRepEntriesTotal;

		public HistorySetRepSpecs(IHistoryId[] idHistories, IHistoryRepFactory historyRepFactory) {
			IdHistories =(IHistoryId[]) idHistories.Clone();
			HistoryRepFactory =historyRepFactory;
		
			RepParameterRanges =new IntRange[IdHistories.Length];
			int numRepEntriesTotal =0;
			for (int i=0;i<IdHistories.Length;i++) {
				IHistoryId idHistory =IdHistories[i];
				IHistoryRepresenter rep =historyRepFactory.Create(idHistory);
				int numRepEntries =rep.CalculateUnitResponse().Length;
				// For entry counts 3 and 2, the ranges are built from (0, 3) and (3, 2), and the
				// total is 5.
				RepParameterRanges[i] =new IntRange(numRepEntriesTotal, numRepEntries);
				numRepEntriesTotal +=numRepEntries;
				// A null id is left out only when it is the sole id, and GetIndex answers 0 for
				// it; otherwise Dictionary.Add throws for a null or duplicate id.
				if (idHistory!=null || IdHistories.Length!=1)
					m_idToIndex.Add(idHistory, i);
			}

			NumRepEntriesTotal =numRepEntriesTotal;
		}

		public int GetIndex(IHistoryId idHistory) {
			if (idHistory == null && IdHistories.Length==1 && IdHistories[0] == null)
				return 0;
			return m_idToIndex[idHistory];
		}
	}
}
