/*
 * Holds a page size and its margins. The default is A4 portrait, 210 by 297 mm, with 2.5 cm
 * margins on all sides.
 */
using GaltaVan.UI;


namespace GaltaVan.LabAssistant.Report {
	public class PaperInfo {
		public PointD extent;

		public PointD topLeftMargin;
		public PointD bottomRightMargin;

		public PaperInfo(PointD extent,double xMargin,double yMargin) {
			this.extent=extent;
			topLeftMargin=new PointD(xMargin,yMargin);
			bottomRightMargin=new PointD(xMargin,yMargin);

		}

		public PaperInfo() : this(
			new PointD(UnitUtil.fromMM(210),UnitUtil.fromMM(297)),
			UnitUtil.fromCM(2.5),UnitUtil.fromCM(2.5)) {
		}
	}
}
