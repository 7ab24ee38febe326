/*
 * Time range choices, from any time through fixed periods to custom.
 */
namespace GaltaVan.LabAssistant.Security {
	public enum TimeFilter {
		AnyTime,
		LastMonth,
		LastWeek,
		LastDay,
		Custom
	}
}
