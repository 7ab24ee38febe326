/*
 * Generic history that receives values in order and returns earlier ones by index.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public interface ILossyHistory<T> {
		void Input(T value);
		int Count { get; }
		IndexedValue<T> GetPrevious(int index);
	}
}
