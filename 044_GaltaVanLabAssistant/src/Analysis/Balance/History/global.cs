/*
 * Maps history ids to per-history settings for building history representers. Subclasses register
 * each id with AddHistoryInfo before use. The first call to Create locks the factory, and any
 * later registration throws InvalidOperationException. StdFiniteHistoryRepFactoryBase turns a time
 * constant and an integral flag into an entry count.
 */
using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Analysis.Balance.History {
	public abstract class HistoryRepFactoryBase : IHistoryRepFactory {
		protected interface IRepInfo {
		}

		private Dictionary<IHistoryId, IRepInfo> m_infoById =
			new Dictionary<IHistoryId, IRepInfo>();

		private bool m_isLocked;

		protected abstract IHistoryRepresenter Create(IRepInfo repInfo);

		protected IRepInfo GetInfo(IHistoryId idHistory) {
			return m_infoById[idHistory];
		}

		protected void AddHistoryInfo(IHistoryId idHistory, IRepInfo repInfo) {
			if (m_isLocked) {
				throw new InvalidOperationException("Cannot add histories after the factory has been used");
			}
			// Dictionary.Add throws ArgumentException if the id is already registered.
			m_infoById.Add(idHistory,repInfo);
		}

		public IHistoryRepresenter Create(IHistoryId id) {
			// The lock is set before the lookup, so even a failed lookup stops further
			// registration. An unknown id throws KeyNotFoundException.
			m_isLocked = true;

			IRepInfo info = GetInfo(id);
			return Create(info);
		}
	}

	public abstract class StdFiniteHistoryRepFactoryBase : HistoryRepFactoryBase {
		protected class HistoryRepInfo : IRepInfo {
			public readonly int m_numEntries;
			public readonly bool m_includeIntegral;

			internal HistoryRepInfo(int numEntries,bool includeIntegral) {
				m_numEntries = numEntries;
				m_includeIntegral = includeIntegral;
			}
		}

		protected abstract override IHistoryRepresenter Create(IRepInfo repInfo);

		public void AddHistory(IHistoryId idHistory,double maxTimeConstant,bool includeIntegral) {
			// For example, a maxTimeConstant of 2.3 rounds up to 3 entries, and includeIntegral
			// adds one more for a total of 4.
			int numEntries = (int)Math.Ceiling(maxTimeConstant);
			if (includeIntegral) {
				++numEntries;
			}

			HistoryRepInfo info = new HistoryRepInfo(numEntries,includeIntegral);

			AddHistoryInfo(idHistory,info);
		}

	}
}
