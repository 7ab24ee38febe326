using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;

using LabAssistant;

namespace GaltaVan.LabAssistant.Report {
	/// <summary>
	/// Front end for classes that can be viewed in the editor e.g. graphs, text
	/// areas, etc.
	/// </summary>
	public interface ReportViewElement : Drawable {
		/// <summary>
		/// Returns whether initialization succeeded.
		/// </summary>
		bool initialize(ViewerContainer viewerContainer);
		void updateLayout(LayoutObject layout);
		void updateTransform(TransformXY transform);
		/// <summary>
		/// The edit element is created for the given container; it is IDisposable, so whoever gets
		/// it must dispose of it.
		/// </summary>
		ReportEditElement getEditElement(ElementContainer elementContainer);
		bool needClearBackground();
		RectangleDEx getBoundingRectangle();
	}
}
