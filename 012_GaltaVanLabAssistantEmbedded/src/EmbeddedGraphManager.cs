using System;
using System.Collections;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>The graph that was added or removed.</summary>
	public class EmbeddedGraphInfoEventArgs : EventArgs {
		private readonly EmbeddedGraphInfo graphInfo;

		public EmbeddedGraphInfoEventArgs(EmbeddedGraphInfo graphInfo) {
			this.graphInfo = graphInfo;
		}

		public EmbeddedGraphInfo GraphInfo {
			get { return graphInfo; }
		}
	}

	/// <summary>
	/// The graphs of the embedded panel (plots that the user gathered with AddToGraphCommand):
	/// each has one full graph window, made when first asked for, and gets a new mini view for each
	/// tool bar button that shows it.
	/// </summary>
	public static class EmbeddedGraphManager {
		private static readonly ArrayList graphs = new ArrayList();
		private static readonly Hashtable graphForms = new Hashtable();

		public static event EmbeddedGraphInfoEventHandler GraphAdded;
		public static event EmbeddedGraphInfoEventHandler GraphRemoved;

		public static EmbeddedGraphInfo[] Graphs {
			get { return (EmbeddedGraphInfo[])graphs.ToArray(typeof(EmbeddedGraphInfo)); }
		}

		public static void AddGraph(EmbeddedGraphInfo graphInfo) {
			graphs.Add(graphInfo);
			if (GraphAdded != null) {
				GraphAdded(null, new EmbeddedGraphInfoEventArgs(graphInfo));
			}
		}

		/// <summary>The graph's window, made again when the one shown before was closed.</summary>
		public static Form GetGraphForm(EmbeddedGraphInfo graphInfo) {
			if (graphInfo == null) {
				return null;
			}
			Form form = (Form)graphForms[graphInfo];
			if (form == null || form.IsDisposed) {
				form = new GraphForm(graphInfo);
				graphForms[graphInfo] = form;
			}
			return form;
		}

		public static Form GetGraphMiniForm(EmbeddedGraphInfo graphInfo) {
			return new GraphMiniForm(graphInfo);
		}
	}
}
