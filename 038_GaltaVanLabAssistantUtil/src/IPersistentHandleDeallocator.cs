/*
 * Contract with one method that deallocates a given PersistentHandle.
 */
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Util {
	public interface IPersistentHandleDeallocator {
		void Deallocate(PersistentHandle handle);
	}
}
