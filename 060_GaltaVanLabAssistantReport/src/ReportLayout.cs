using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;


namespace GaltaVan.LabAssistant.Report {
	/// <summary> The layout that specifies the visible and print version of a report. </summary>
	public class ReportLayout {
		/// <summary>
		/// Default paper is 210 x 297 mm with 2.5 cm margins; both are converted to layout units
		/// once at type load.
		/// </summary>
		static readonly PointD defaultPaperExtent = new PointD(UnitUtil.fromMM(210.0), UnitUtil.fromMM(297.0));
		static readonly PaperInfo defaultPaperInfo = new PaperInfo(
			defaultPaperExtent, UnitUtil.fromCM(2.5), UnitUtil.fromCM(2.5));

		internal LayoutObject[] layoutObjects;
		internal Tab[] horizontalTabs = new Tab[0];
		internal Tab[] verticalTabs = new Tab[0];
		internal int nPages = 1;
		PointD paperExtent = defaultPaperExtent;

		PaperInfo paperInfo = defaultPaperInfo;

		public DataSet additionalData = new DataSet();

		NamingContext namingContext = new NamingContext();


		public ReportLayout() {
			layoutObjects = new LayoutObject[0];
		}

		/// <summary> Creates a new report layout as a copy of the provided layout.  
		/// This constructor does not make a deep copy of the layout, which means that
		/// any changes to the layout objects in the source will also effect the new
		/// layout, but not the other way around (i.e basic value types are independents,
		/// but the layout objects arrays are shared. </summary>
		/// <param name="src"> The report layout to copy. </param>
		public ReportLayout(ReportLayout src) {
			// Shares the source's layout object array and additional data set rather than copying
			// them, so edits to either are seen by both layouts.
			layoutObjects = src.layoutObjects;
			nPages = src.nPages;
			paperExtent = src.paperExtent;
			additionalData = src.additionalData;
		}



		/// <summary>
		/// Optional keys ("nPages", "paperExtent") keep their defaults when absent; "layoutObjects"
		/// and "additionalData" are read without an existence check.
		/// </summary>
		public ReportLayout(DataSet layoutData) {
			// Names resolved while parsing objects and dependencies are bound to this layout's
			// naming context, which must stay open until every object is parsed.
			NamingThreadContext.getThreadContext().beginContext(namingContext);
			try {
				if (layoutData.exists("nPages"))
					nPages = layoutData.getInteger("nPages").intValue();
				if (layoutData.exists("paperExtent"))
					paperExtent = ReportDataSetUtil.parsePoint(layoutData.getDataSet("paperExtent"));

				VectorValue layoutObjectVec = layoutData.getVector("layoutObjects");

				layoutObjects = new LayoutObject[layoutObjectVec.Count];
				for (int i = 0; i < layoutObjects.Length; i++) {
					// Each vector entry must be a data set; the factory picks the concrete layout
					// object type from it.
					DataSet layoutObjectData = (DataSet) layoutObjectVec[i];
					LayoutObject layoutObject = LayoutObject.parseLayoutObject(layoutObjectData);
					layoutObjects[i] = layoutObject;
				}

				additionalData = layoutData.getDataSet("additionalData");


			} finally {
				// Always closes the context, even when parsing throws, so the thread's naming
				// scope is not left pointing at this layout.
				NamingThreadContext.getThreadContext().endContext();
			}
		}


		public NamingContext getNamingContext() => namingContext;

		/// <summary> Gets the naming scope used by the layout objects. </summary>
		public NamingContext NamingContext {
			get { return namingContext; }
		}
		
		
		/// <summary> The size of the report layout. </summary>
		/// <remarks> The first point represents the top left point of the layout
		/// page, and the second the lower rigth. </remarks>
		public PointD PaperExtent {
			get { return paperExtent; }
		}

		public PaperInfo PaperInfo {
			get { return paperInfo; }
		}
	
		/// <summary>
		/// Writes the same keys the data set constructor reads, so a saved layout loads back with
		/// its page count, extent, objects and extra data.
		/// </summary>
		internal DataSet toDataSet() {
			DataSet layoutData = new DataSet();

			layoutData.setInteger("nPages", nPages);
			layoutData.addValue(ReportDataSetUtil.createPointData(paperExtent), "paperExtent");

			VectorValue layoutObjectVec = layoutData.newVector("layoutObjects");
			for (int i = 0; i < layoutObjects.Length; i++) {
				LayoutObject layoutObject = layoutObjects[i];
				// Every layout object is serialized through its explicit DataSetStreamable
				// implementation, which dispatches to the virtual toDataSet of the concrete type.
				DataSet layoutObjectData = ((DataSetStreamable) layoutObject).toDataSet();
				layoutObjectVec.Add(layoutObjectData);
			}

			layoutData.addValue(additionalData, "additionalData");


			return layoutData;
		}
	}
}
