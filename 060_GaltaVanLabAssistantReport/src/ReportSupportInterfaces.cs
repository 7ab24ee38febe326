/*
 * Small report-editor contracts for snapping to an origin, measuring and clearing auto-trim,
 * undoing with caller-supplied data, and choosing front or back z-order.
 */
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.Report {
	public interface Snappable {
		double getOrigin();
	}

	public interface Trimmable {
		PointDEx getTrimmedExtent(HybridGraphics g);
		void ClearHorizontalAutoTrim();
		void ClearVerticalAutoTrim();
	}

	public interface Undoer {
		void undo(object data);
	}

	public enum ZDestination {
		Front,
		Back
	}
}
