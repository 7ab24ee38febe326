namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A temporary mode of a plot container in which the mouse drags out an interval along an axis (an AxisIntervalChooser): entering it makes the
	/// chooser the container's interactor, leaving it gives the container back the interactors
	/// it had before.
	/// </summary>
	public class IntervalSelectMode : IUIMode
	{
		private readonly IPlotContainer container;
		private readonly AxisIntervalChooser intervalChooser;
		private IPlotInteractor[] previousInteractors;

		public IntervalSelectMode(IPlotContainer container, AxisIntervalChooser intervalChooser)
		{
			this.container = container;
			this.intervalChooser = intervalChooser;
		}

		public void onEnterMode(IUIMode previousMode)
		{
			previousInteractors = container.SetInteractors(intervalChooser);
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
