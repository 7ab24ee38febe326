using System.Drawing;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// Appearance parameters for a Box- object. A Box is a report layout object with no default appearance. It is used to
	/// draw images, text and mathematical expressions in reports.
	/// </summary>
	public class BoxAppearance {
		/// <summary>
		/// If <code>true</code>, the box has rounded corners.
		/// </summary>
		public bool hasRoundedCorners;

		/// <summary>
		/// The radius of the rounded corners. Has no effect if hasRoundedCorners is <code>false</code>.
		/// </summary>
		public int cornerRadius = 4;

		/// <summary>
		/// If <code>true</code>, the box has shadow.
		/// </summary>
		public bool hasShadow;

		/// <summary>
		/// The length of the shadow. Has no effect if hasShadow is <code>false</code>.
		/// </summary>
		public double shadowLength = 1.5;

		/// <summary>
		/// If <code>true</code>, the box is opaque and the fillColor is used to fill it.
		/// </summary>
		public bool isOpaque = true;

		/// <summary>
		/// The fill color of an opaque box.
		/// </summary>
		public Color fillColor = Color.White;

		/// <summary>
		/// If <code>true</code>, the box has an edge.
		/// </summary>
		public bool hasEdge = true;

		/// <summary>
		/// The edge pen of the box.
		/// </summary>
		public PenInfo edgePen = new PenInfo(Color.Black, 0);

		/// <summary>
		/// Construct a new BoxAppearance having the default box appearance parameters.
		/// </summary>
		public BoxAppearance() {			
		}

		/// <summary>
		/// Construct a new BoxAppearance equal to a BoxAppearance stored as a DataSet.
		/// </summary>
		/// <param name="appearanceData">The DataSet to be converted into a new BoxAppearance object.</param>
		public BoxAppearance(DataSet appearanceData) {
			// Every key except shadowLength must be present; shadowLength is optional so that data
			// written without it still loads, keeping the 1.5 default.
			isOpaque = appearanceData.getRawBoolean("isOpaque");
			fillColor = ReportDataSetUtil.parseColor(appearanceData.getValue("fillColor"), true);
			hasEdge = appearanceData.getRawBoolean("hasEdge");
			edgePen = ReportDataSetUtil.parsePen(appearanceData.getDataSet("edgePen"));
			hasRoundedCorners = appearanceData.getRawBoolean("hasRoundedCorners");
			cornerRadius = appearanceData.getRawInteger("cornerRadius");
			hasShadow = appearanceData.getRawBoolean("hasShadow");
			if (appearanceData.exists("shadowLength")) {
				// This constructor reads shadowLength as a raw float, while getBoxAppearance uses
				// parseLength. The two readers may not agree on every stored form.
				shadowLength = appearanceData.getRawFloat("shadowLength");
			}
		}

		/// <summary>
		/// Converts a BoxAppearance object into a DataSet.
		/// </summary>
		/// <returns>The converted DataSet.</returns>
		public DataSet toDataSet() {
			DataSet appearanceDataSet = new DataSet();

			appearanceDataSet.setBoolean("isOpaque", isOpaque);
			appearanceDataSet.addValue(ReportDataSetUtil.createColorData(fillColor), "fillColor");
			appearanceDataSet.setBoolean("hasEdge", hasEdge);
			appearanceDataSet.addValue(ReportDataSetUtil.createPenData(edgePen), "edgePen");
			appearanceDataSet.setBoolean("hasRoundedCorners", hasRoundedCorners);
			appearanceDataSet.setInteger("cornerRadius", cornerRadius);
			appearanceDataSet.setBoolean("hasShadow", hasShadow);
			appearanceDataSet.setFloat("shadowLength", shadowLength);

			return appearanceDataSet;
		}

		/// <summary>
		/// Put the BoxAppearance stored in a DataSet into a given BoxAppearance object. The parameters in
		/// the BoxAppearance object is overwritten by the values in the DataSet.
		/// </summary>
		/// <param name="boxAppearanceData">The DataSet to be converted into a BoxAppearanceData.</param>
		/// <param name="boxAppearanceOut">The BoxAppearance that the parameters in the DataSet is added to.</param>
		public static void getBoxAppearance(DataSet boxAppearanceData, BoxAppearance boxAppearanceOut) {
			boxAppearanceOut.isOpaque = boxAppearanceData.getRawBoolean("isOpaque");
			// parseColor is called with true in both readers; the second argument must stay the
			// same in both so that they parse colors alike.
			boxAppearanceOut.fillColor = ReportDataSetUtil.parseColor(boxAppearanceData.getValue("fillColor"), true);
			boxAppearanceOut.hasEdge = boxAppearanceData.getRawBoolean("hasEdge");
			boxAppearanceOut.edgePen = ReportDataSetUtil.parsePen(boxAppearanceData.getDataSet("edgePen"));
			boxAppearanceOut.hasRoundedCorners = boxAppearanceData.getRawBoolean("hasRoundedCorners");
			boxAppearanceOut.cornerRadius = boxAppearanceData.getRawInteger("cornerRadius");
			boxAppearanceOut.hasShadow = boxAppearanceData.getRawBoolean("hasShadow");
			if (boxAppearanceData.exists("shadowLength")) {
				// The same key is written by setFloat in toDataSet and uploadBoxAppearance, so
				// parseLength must accept that form.
				boxAppearanceOut.shadowLength = ReportDataSetUtil.parseLength(boxAppearanceData, "shadowLength");
			}
		}
		
		/// <summary>
		/// Converts a DataSet containing BoxAppearance data into a BoxAppearance object.
		/// </summary>
		/// <param name="boxAppearanceData">A DataSet containing the box appearance data, that shall be converted into
		/// a BoxAppearance object.</param>
		/// <returns>The new BoxAppearance object.</returns>
		public static BoxAppearance parseBoxAppearance(DataSet boxAppearanceData) {
			BoxAppearance boxAppearance = new BoxAppearance();
			getBoxAppearance(boxAppearanceData, boxAppearance);			
			return boxAppearance;
		}

		/// <summary>
		/// Adds the BoxAppearanceData found in a BoxAppearance object into a DataSet.
		/// </summary>
		/// <param name="boxAppearance">A BoxAppearance object that the BoxAppearanceData is retrieved from. The
		/// BoxAppearanceData is found among its parameters.</param>
		/// <param name="boxDataOut">The DataSet that shall accept the BoxAppearanceData. If it already has some of the
		/// parameters set, these are overwritten.</param>
		public static void uploadBoxAppearance(BoxAppearance boxAppearance, DataSet boxDataOut) {
			
			boxDataOut.setBoolean("isOpaque", boxAppearance.isOpaque);
			// The old value is removed before adding, because addValue is used for the nested
			// color and pen data, whereas setBoolean, setInteger and setFloat overwrite in place.
			boxDataOut.removeValue("fillColor");
			boxDataOut.addValue(ReportDataSetUtil.createColorData(boxAppearance.fillColor), "fillColor");
			boxDataOut.setBoolean("hasEdge", boxAppearance.hasEdge);
			boxDataOut.removeValue("edgePen");
			boxDataOut.addValue(ReportDataSetUtil.createPenData(boxAppearance.edgePen), "edgePen");
			boxDataOut.setBoolean("hasRoundedCorners", boxAppearance.hasRoundedCorners);
			boxDataOut.setInteger("cornerRadius", boxAppearance.cornerRadius);
			boxDataOut.setBoolean("hasShadow", boxAppearance.hasShadow);
			boxDataOut.setFloat("shadowLength", boxAppearance.shadowLength);
		}

		/// <summary>
		/// Create a new DataSet with the box appearance data from a given BoxAppreance object.
		/// </summary>
		/// <param name="boxAppearance">A BoxAppearance that the data is found among.</param>
		/// <returns>A DataSet with box appearance parameters. To get box appearance data from this DataSet, the BoxAppearance
		/// like getBoxAppearance must be used.</returns>
		public static DataSet createBoxAppearanceData(BoxAppearance boxAppearance) {
			// Unlike toDataSet, this DataSet is given the name "BoxAppearance"; both carry the
			// same keys.
			DataSet appearanceData = new DataSet("BoxAppearance");
			uploadBoxAppearance(boxAppearance, appearanceData);
			return appearanceData;
		}
	}
}
