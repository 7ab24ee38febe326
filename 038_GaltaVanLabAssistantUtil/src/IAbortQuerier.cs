/*
 * Contract for polling whether the current work should abort.
 */
namespace GaltaVan.LabAssistant.Util {
	public interface IAbortQuerier {
		bool ShouldAbort { get; }
	}
}
