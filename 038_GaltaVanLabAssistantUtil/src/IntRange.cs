/*
 * Holds Count consecutive ints starting at First. Last is inclusive, so (3, 4) ends at 6.
 */
namespace GaltaVan.LabAssistant.Util {
	public class IntRange {
		public readonly int First;
		public readonly int Count;
		public IntRange(int first, int count) {
			First = first;
			Count = count;
		}
		public int Last { get { return First + Count - 1; } }
	}
}
