/*
 * Combines the export and cancellation contracts and adds a count of audit entries written.
 */
namespace GaltaVan.LabAssistant.Security {
	public interface IAuditExportOperation : UI.IExportOperation, UI.ICancellableOperation {
		int NumEntriesWritten { get; }
	}
}
