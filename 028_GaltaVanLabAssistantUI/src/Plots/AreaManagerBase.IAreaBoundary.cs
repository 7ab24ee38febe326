namespace GaltaVan.LabAssistant.UI.Plots {
	public partial class AreaManagerBase {
		/// <summary>
		/// One boundary of a shaded area: a function, plot data or a straight line (the boundary
		/// classes above); the area managers draw each kind in its own way.
		/// </summary>
		public interface IAreaBoundary {
		}
	}
}
