using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Util.Regulation {
	/// <summary>
	/// A history representer factory that keeps, per history id, what its subclass needs to build
	/// the representer; the same base as the balance analysis uses, over this namespace's
	/// IHistoryRepFactory. Histories are registered before the first Create.
	/// </summary>
	public abstract class HistoryRepFactoryBase : IHistoryRepFactory {
		protected interface IRepInfo {
		}

		private Dictionary<IHistoryId, IRepInfo> m_infoById = new Dictionary<IHistoryId, IRepInfo>();
		private bool m_isLocked;

		protected abstract IHistoryRepresenter Create(IRepInfo repInfo);

		protected void AddHistoryInfo(IHistoryId idHistory, IRepInfo repInfo) {
			if (m_isLocked) {
				throw new InvalidOperationException("Cannot add histories after the factory has been used");
			}
			m_infoById.Add(idHistory, repInfo);
		}

		public IHistoryRepresenter Create(IHistoryId id) {
			m_isLocked = true;
			return Create(m_infoById[id]);
		}
	}
}
