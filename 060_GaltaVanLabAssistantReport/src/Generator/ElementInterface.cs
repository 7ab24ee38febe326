/*
 * Wraps one layout object and its optional data object for the report generator. The constructor
 * caches the layout object's info, LocalizedName reads and writes straight through to the layout
 * object, and a box layout interface is built on demand.
 */
namespace GaltaVan.LabAssistant.Report.Generator {
	using GaltaVan.Util;
	using GaltaVan.UI.Documents;
	using GaltaVan.UI.Plots;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Report.SpreadsheetModel;
    using GaltaVan.LabAssistant.Report.Graph;

	public class ElementInterface {
		internal ReportGenerator generator;
		internal string sourceName;
		internal LayoutObject layoutObject;
		internal DataObject dataObject;
		internal LayoutObjectInfo info;
		private LayoutObjectInterface layoutObjectInterface;

		internal ElementInterface(ReportGenerator generator, string sourceName, LayoutObject layoutObject, DataObject dataObject) {
			this.generator = generator;
			this.sourceName = sourceName;
			this.layoutObject = layoutObject;
			this.dataObject = dataObject;
			info = layoutObject.Info;
		}


		protected void onAdd() {
		}

		protected void onGenerationEnd() {
		}

		public string LocalizedName {
			get {
				return layoutObject.LocalizedName;
			}
			set {
				layoutObject.LocalizedName = value;
			}
		}

		public LayoutObject getLayoutObject() {
			return layoutObject;
		}

		/// <summary>
		/// Builds the BoxLayoutInterface lazily on the first call and caches it. For any layout
		/// object that is not a LayoutBox, nothing is cached and this returns null on every call.
		/// </summary>
		public LayoutObjectInterface getLayoutObjectInterface() {
			if (layoutObjectInterface == null && layoutObject is LayoutBox) {
				layoutObjectInterface = new BoxLayoutInterface(this);
			}
			return layoutObjectInterface;
		}
	}
}
