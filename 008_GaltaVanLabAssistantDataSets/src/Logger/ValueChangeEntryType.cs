/*
 * Enumerates five kinds of value change entries, from modified to heavily modified.
 */
namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public enum ValueChangeEntryType {
		Modified,
		RemovedTree,
		RemovedSpecific,
		Added,
		HeavilyModified		
	}
}
