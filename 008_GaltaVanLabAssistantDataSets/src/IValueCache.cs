/*
 * Declares a cache queried by path for presence and for its Value.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets {
	public interface IValueCache {
		bool HasValue(string path);
		Value GetValue(string path);
	}
}
