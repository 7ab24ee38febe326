using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// A layout interactor class for sub elements of graph elements.
	/// </summary>
	/// <remarks>It is better to create-your-own interactors as these
	/// classes may change as the graph is rewritten.</remarks>
	public abstract class GraphSubElementLayoutInteractor : SubElementLayoutInteractor {
		protected GraphViewElement graphViewElement;

		/// <summary>
		/// The base interactor is built on the graph element's container, so sub elements share its
		/// coordinate space.
		/// </summary>
		internal GraphSubElementLayoutInteractor(GraphViewElement graphViewElement) : base(graphViewElement.getElementContainer()) {
			this.graphViewElement = graphViewElement;
		}

		public GraphViewElement getGraphViewElement() {
			return graphViewElement;
		}

        public override void Dispose()
        {
        }

        /// <summary>
        /// No context menu or default command of its own.
        /// </summary>
        public override CommandSet getContextMenu() {
			return null;
		}

		public override UICommand getDefaultCommand() {
			return null;
		}
	}
}
