/*
 * String history that returns, adds and merges strings. Its listeners receive the history itself
 * through stringAdded.
 */
namespace GaltaVan.LabAssistant.Util {
	public interface IStringHistoryListener {
		void stringAdded(IStringHistory history);
	}

	public interface IStringHistory {
		string[] getStrings();
		void addString(string str);
		void mergeStrings(string[] strs);

		void addListener(IStringHistoryListener listener);
		void removeListener(IStringHistoryListener listener);
	}
}
