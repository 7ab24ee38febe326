/*
 * Records an entry count per history and builds DiscreteLaplaceHistoryRep instances that share
 * this factory's interval.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Regulation {
	public class DiscreteLaplaceHistoryRepFactory : HistoryRepFactoryBase {
		public void AddHistory(IHistoryId idHistory, double maxTimeConstant, bool includeIntegral) {
			// time_constant_i is given by <an interval>^(i - 1), i = 1, 2, ...

			int nEntries = 2 + (int)Math.Ceiling(Math.Log(maxTimeConstant) / Math.Log(m_interval));
			if(includeIntegral) {
				nEntries += 1;
			}
			HistoryRepInfo info = new HistoryRepInfo(nEntries, includeIntegral);
			AddHistoryInfo(idHistory, info);
		}

		#region Implementation

		private readonly double m_interval;

		public DiscreteLaplaceHistoryRepFactory(double interval) {
			m_interval = interval;
		}


		protected override IHistoryRepresenter Create(IRepInfo irepInfo) {
			HistoryRepInfo info = (HistoryRepInfo) irepInfo;
			return new DiscreteLaplaceHistoryRep(info.m_numEntries, m_interval, info.m_includeIntegral);
		}


		private class HistoryRepInfo : IRepInfo {
			internal readonly int m_numEntries;
			internal readonly bool m_includeIntegral;

			internal HistoryRepInfo(int numEntries, bool includeIntegral) {
				m_numEntries = numEntries;
				m_includeIntegral = includeIntegral;
			}
		}


		#endregion
	}
}
