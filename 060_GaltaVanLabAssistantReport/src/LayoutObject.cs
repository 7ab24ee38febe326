/*
 * Defines the report's layout objects and how they are written to and read back from DataSet
 * records. LayoutObject holds a handled-name key, an optional localized name, optional info and
 * explicit dependencies stored as "element" or "element.subkey" strings. Its DataSet constructor
 * reads fields under the same names that toDataSet writes. LayoutBox and PlotSpaceLayoutBox chain
 * both the constructor and toDataSet, and each adds its own fields to the same DataSet. Names are
 * resolved through NamingThreadContext, so they bind to whichever naming context is active on the
 * thread when a constructor runs.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Reports;

namespace GaltaVan.LabAssistant.Report {
	public class LayoutObject : DataSetStreamable {

		/// <summary>
		/// explicitDependencies starts as this shared empty array, and ExplicitDependencies returns
		/// the empty string array instead, so callers always get a non-null array.
		/// </summary>
		static readonly ExplicitDependency[] EmptyDependencies = new ExplicitDependency[0];
		static readonly string[] EmptyDependencyStrings = new string[0];

		HandledName key;
		string localizedName;
		LayoutObjectInfo info;


		ExplicitDependency[] explicitDependencies = EmptyDependencies;

		protected LayoutObject() { }

		protected LayoutObject(DataSet layoutData) {
			string strKey = layoutData.getString("name");
			// When "name" is absent, key stays null and toDataSet writes a null name; when
			// present, the handled name is linked back to this object.
			if (strKey!=null) {
				key = NamingThreadContext.getHandledName(strKey);
				key.setAssociatedObject(this);
			}
			if (layoutData.exists("localizedName"))
				localizedName = layoutData.getString("localizedName");
			if (layoutData.exists("info"))
				this.info = LayoutObjectInfo.parseLayoutObject(layoutData.getDataSet("info"));

			// The value is cast to StringVectorValue, so any other value type under this field
			// throws InvalidCastException; each string is split by ExplicitDependency(string).
			if (layoutData.exists("explicitDependencies")) {
				StringVectorValue depData = (StringVectorValue) layoutData.getValue("explicitDependencies");
				explicitDependencies = new ExplicitDependency[depData.Count];

				for (int i = 0; i < explicitDependencies.Length; i++) {
					string strDependency = depData[i];
					explicitDependencies[i] = new ExplicitDependency(strDependency);
				}
			}
		}

		public LayoutObjectInfo Info { get { return info; } }

		internal void SetInfo(LayoutObjectInfo info) => this.info = info;

		public string Key => key.Name;

		internal HandledName HandledKey {
			get { return key; }
			set { key = value; }
		}

		public string LocalizedName {
			get { return localizedName; }
			set { localizedName = value; }
		}

		/// <summary>
		/// Builds a fresh array on every read; for example, element "plot1" with sub-key "xAxis"
		/// gives "plot1.xAxis".
		/// </summary>
		public string[] ExplicitDependencies {
			get {
				if (explicitDependencies.Length == 0)
					return EmptyDependencyStrings;

				string[] dependencies = new string[explicitDependencies.Length];
				for (int i = 0; i < dependencies.Length; i++) {
					dependencies[i] = explicitDependencies[i].ToString();
				}
				return dependencies;

			}
		}

		internal void AddExplicitDependency(HandledName handledName){
			AddExplicitDependency(handledName, null);
		}

		/// <summary>
		/// A null keySubInteractor gives a dependency that formats as the element name alone.
		/// </summary>
		internal void AddExplicitDependency(HandledName handledName, string keySubInteractor){
			explicitDependencies = ArrayUtilities.Add(explicitDependencies, new ExplicitDependency(handledName, keySubInteractor));
		}

		class ExplicitDependency {
			HandledName nameElement;
			string keySubElement;

			string cacheElementName;
			string cachedString;

			internal ExplicitDependency(HandledName nameElement, string keySubElement) {
				this.nameElement = nameElement;
				this.keySubElement = keySubElement;
			}

			/// <summary>
			/// Splits at the first dot only, so "a.b.c" gives element "a" and sub-key "b.c"; with
			/// no dot the sub-key stays null.
			/// </summary>
			internal ExplicitDependency(string key) {
				int dotIndex = key.IndexOf('.');

				string elementName = dotIndex >=0 ? key.Substring(0, dotIndex) : key;
				nameElement = NamingThreadContext.getHandledName(elementName);

				if (dotIndex >=0)
					keySubElement = key.Substring(dotIndex + 1);
			}

			internal HandledName NameElement {
				get { return nameElement; }
			}

			internal string KeySubElement {
				get { return keySubElement; }
			}

			/// <summary>
			/// The cache is checked against the element name read now, so a changed
			/// nameElement.Name rebuilds the string; the sub-key is fixed after construction and
			/// needs no check.
			/// </summary>
			public override string ToString() {
				if (string.Equals(cacheElementName, nameElement.Name))
					return cachedString;

				cacheElementName = nameElement.Name;
				if (keySubElement != null)
					cachedString = cacheElementName + '.' + keySubElement;
				else
					cachedString = cacheElementName;
				return cachedString;
			}
		}

		/// <summary>
		/// The cast throws if the factory returns something other than a LayoutObject.
		/// </summary>
		internal static LayoutObject parseLayoutObject(DataSet layoutObjectData) => 
			(LayoutObject) ReportStreamableFactory.create(layoutObjectData);

		/// <summary>
		/// typeName becomes the DataSet's type, and subclasses add their fields to the returned
		/// set; optional fields are written only when set, which matches the exists checks in the
		/// constructor.
		/// </summary>
		protected virtual DataSet toDataSet(string typeName){
			DataSet layoutObjectData = new DataSet(typeName);

			layoutObjectData.setString("name", key != null ? Key : null);

			if (localizedName != null)
				layoutObjectData.setString("localizedName", localizedName);

			if (info != null)
				layoutObjectData.addValue(info.InternalToDataSet(), "info");

			if (explicitDependencies.Length > 0) {
				StringVectorValue depData = new StringVectorValue();
				for (int i = 0; i < explicitDependencies.Length; i++) {
					depData.Add(explicitDependencies[i].ToString());
				}
				layoutObjectData.addValue(depData, "explicitDependencies");
			}

			return layoutObjectData;

		}

		protected virtual DataSet toDataSet() => toDataSet("LayoutObject");

		/// <summary>
		/// Routing through the virtual overload lets the most derived toDataSet() choose the type
		/// name.
		/// </summary>
		DataSet DataSetStreamable.toDataSet() => toDataSet();

		/// <summary>
		/// A PlotSpaceLayoutBox passes the LayoutBox test and gets a LayoutBoxInteractor; any type
		/// other than LayoutBox or ShadowObject yields null.
		/// </summary>
		internal static LayoutObjectViewer createViewer(LayoutObject layoutObject){
			if (layoutObject is LayoutBox)
				return new LayoutBoxInteractor((LayoutBox) layoutObject);
			if (layoutObject is ShadowObject)
				return new ShadowInteractor((ShadowObject) layoutObject);

			return null;
		}

	}

	public class LayoutBox : LayoutObject {
		
		
		public BoxAppearance appearance;

		public LayoutBox() { }

		public LayoutBox(DataSet layoutBoxData) : base(layoutBoxData) {
			appearance = new BoxAppearance(layoutBoxData.getDataSet("appearance"));
		}

		protected override DataSet toDataSet(string className){
			DataSet layoutBoxData = base.toDataSet(className);

			layoutBoxData.addValue(appearance.toDataSet(), "appearance");

			return layoutBoxData;
		}

		protected override DataSet toDataSet() => toDataSet("LayoutBox");

	}

	public class PlotSpaceLayoutBox : LayoutBox {
		public HandledName plotName;
		
		public string idXAxis;
		public string idYAxis;
		
		public Point2d middle;

		public PointD logicalExtent;
		
		public bool hasPlotSpaceExtent;
		public Point2d plotSpaceExtent;
		
		public bool clipToPlotArea = true;

		public PlotSpaceLayoutBox() {}

		/// <summary>
		/// Reads the fields that toDataSet writes; plotSpaceExtent is the only one checked for
		/// existence, and hasPlotSpaceExtent is stored separately from it.
		/// </summary>
		public PlotSpaceLayoutBox(DataSet layoutData) : base(layoutData) {
			plotName = NamingThreadContext.getHandledName(layoutData.getString("plotName"));
			idXAxis = layoutData.getString("idXAxis");
			idYAxis = layoutData.getString("idYAxis");

			middle = parsePoint2d(layoutData.getDataSet("middle"));
			logicalExtent = ReportDataSetUtil.parsePoint(layoutData.getDataSet("logicalExtent"));
			hasPlotSpaceExtent = layoutData.getBoolean("hasPlotSpaceExtent").booleanValue();
			if (layoutData.exists("plotSpaceExtent"))
				plotSpaceExtent = parsePoint2d(layoutData.getDataSet("plotSpaceExtent"));
			clipToPlotArea = layoutData.getBoolean("clipToPlotArea").booleanValue();
		}

		/// <summary>
		/// Points are stored as a "Point2d" DataSet with float fields x and y; createPoint2dData is
		/// the matching writer.
		/// </summary>
		static Point2d parsePoint2d(DataSet pointData) {
			double x = pointData.getFloat("x").doubleValue();
			double y = pointData.getFloat("y").doubleValue();
			return new Point2d(x, y);
		}

		static DataSet createPoint2dData(Point2d point) {
			DataSet data =new DataSet("Point2d");
			data.setFloat("x", point.x);
			data.setFloat("y", point.y);

			return data;
		}

		/// <summary>
		/// Passes "PlotSpaceLayoutBox:LayoutBox" to LayoutBox's writer, so the common fields and
		/// appearance come before the plot fields.
		/// </summary>
		protected override DataSet toDataSet(){
			DataSet layoutData = base.toDataSet("PlotSpaceLayoutBox:LayoutBox");

			layoutData.setString("plotName", plotName.Name);
			layoutData.setString("idXAxis", idXAxis);
			layoutData.setString("idYAxis", idYAxis);
			
			layoutData.addValue(createPoint2dData(middle), "middle");
			
			layoutData.addValue(ReportDataSetUtil.createPointData(logicalExtent), "logicalExtent");
			layoutData.setBoolean("hasPlotSpaceExtent", hasPlotSpaceExtent);
			// plotSpaceExtent is written whenever it is non-null, regardless of
			// hasPlotSpaceExtent.
			if (plotSpaceExtent!=null)
				layoutData.addValue(createPoint2dData(plotSpaceExtent), "plotSpaceExtent");

			layoutData.setBoolean("clipToPlotArea", clipToPlotArea);

			return layoutData;

		}

	}
}
