/*
 * Enumerates section kinds with explicit integer values, OTHER being -1.
 */
namespace GaltaVan.LabAssistant.DataSets
{
	public enum SectionType {
		OTHER = -1,
		BASELINE = 0,
		MAIN = 1,
		IGNORED = 2
	}
}
