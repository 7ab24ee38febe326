/*
 * Read-only history that gives its count and the point at a given age.
 */
namespace GaltaVan.LabAssistant.Util {
	public interface IHistory {
		int Count { get; }
		DataPoint GetPoint(int age);
	}
}
