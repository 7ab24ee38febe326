namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A temporary mode of a plot container in which the mouse picks a coordinate along an axis (an AxisCoordinateChooser): entering it makes the
	/// chooser the container's interactor, leaving it gives the container back the interactors
	/// it had before.
	/// </summary>
	public class CoordinateSelectMode : IUIMode
	{
		private readonly IPlotContainer container;
		private readonly AxisCoordinateChooser coordinateChooser;
		private IPlotInteractor[] previousInteractors;

		public CoordinateSelectMode(IPlotContainer container, AxisCoordinateChooser coordinateChooser)
		{
			this.container = container;
			this.coordinateChooser = coordinateChooser;
		}

		public void onEnterMode(IUIMode previousMode)
		{
			previousInteractors = container.SetInteractors(coordinateChooser);
		}

		public void onLeaveMode(IUIMode newMode)
		{
			container.SetInteractors(previousInteractors);
			previousInteractors = null;
		}

		public bool canChangeMode()
		{
			return true;
		}
	}
}
