/*
 * Keeps a two-way pairing between old and new term handles in two dictionaries that Identify fills
 * together; lookups in either direction return null for an unpaired handle.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class InputMap {
		/// <summary>
		/// Dictionary.Add throws on a repeated key, so each handle can be paired only once.
		/// </summary>
		public void Identify(HandleLinearTerm hNew, HandleLinearTerm hOld) {
			m_newFromOld.Add(hOld, hNew);
			m_oldFromNew.Add(hNew, hOld);
		}

		public HandleLinearTerm GetNew(HandleLinearTerm hOld) {
			if (!m_newFromOld.ContainsKey(hOld))
				return null;

			return m_newFromOld[hOld];
		}

		public HandleLinearTerm GetOld(HandleLinearTerm hNew) {
			if (!m_oldFromNew.ContainsKey(hNew))
				return null;

			return m_oldFromNew[hNew];
		}

		System.Collections.Generic.Dictionary<HandleLinearTerm, HandleLinearTerm> m_newFromOld = new System.Collections.Generic.Dictionary<HandleLinearTerm,HandleLinearTerm>();
		System.Collections.Generic.Dictionary<HandleLinearTerm, HandleLinearTerm> m_oldFromNew = new System.Collections.Generic.Dictionary<HandleLinearTerm,HandleLinearTerm>();
	}
}
