/*
 * Contracts through which report viewers look each other up by name or layout object and get a
 * shadow offset and measuring graphics. A UI can expose its document view, and a manipulator can
 * snap coordinates, verify dependencies and add RTF content.
 */
using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;
using LabAssistant;

namespace GaltaVan.LabAssistant.Report {
	public interface ViewerContainer {
		LayoutObjectViewer findLayoutObjectViewer(string name);

		LayoutObjectViewer findLayoutObjectViewer(LayoutObject layoutObject);
		ReportViewElement findElementViewer(string name);
		PointD ShadowVector
		{
			get;
		}

		LayoutObjectViewer getLayoutObjectViewer();
		ReportViewElement getViewElement();
		HybridGraphics CreateMetricsGraphics();
	}

	public interface UIInterface {
		object getDocView();
	}

	public interface ReportManipulator {
	    RatedSnappable findSnappable(double coordinate, bool isHorizontal);
	    double snapToGrid(double coordinate, bool isHorizontal);
        void verifyDependencies();
		void addRTFElement(String rtfString);
	}
}
