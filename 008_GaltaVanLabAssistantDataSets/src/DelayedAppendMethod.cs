/*
 * Enumerates three append modes, in order All, Latest and Regularly.
 */
namespace GaltaVan.LabAssistant.DataSets
{
	public enum DelayedAppendMethod {
		All,
		Latest,
		Regularly,
	}
}
