using System.Windows.Forms;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI.DataSets {
	/// <summary>
	/// Gives the DataSetExplorer viewers for the values it shows: whether a value has one, whether
	/// its children are then hidden or expanded, and the viewer itself.
	/// </summary>
	public interface IDataSetViewerFactory {
		bool HasViewer(RootedValue rv, bool onlyLocalized);
		bool HideChildValues(RootedValue rv, bool onlyLocalized);
		bool ExpandChildren(RootedValue rv);
		Control CreateViewer(RootedValue rv, bool onlyLocalized, bool isReadonly, AcceptEventHandler checkoutHandler, DataSet viewSettings);
	}
}
