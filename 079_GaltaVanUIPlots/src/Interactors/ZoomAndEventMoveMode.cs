namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A mode of a plot container in which the left mouse button drags the event lines of the
	/// plot's event parts (an EventMover) and, away from them, zooms with a dragged rectangle (a
	/// ZoomInteractor; the right button goes back one zoom). Leaving it gives the container back
	/// the interactors it had before.
	/// </summary>
	public class ZoomAndEventMoveMode : IUIMode
	{
		private readonly IPlotContainer container;
		private readonly EventMover eventMover;
		private readonly ZoomInteractor zoomInteractor;
		private IPlotInteractor[] previousInteractors;

		public ZoomAndEventMoveMode(IPlotContainer container)
		{
			this.container = container;
			eventMover = new EventMover(container);
			zoomInteractor = new ZoomInteractor(container);
		}

		public EventMover getEventMover() { return eventMover; }

		public void setZoomDirection(ZoomDirection zoomDirection) { zoomInteractor.ZoomDirection = zoomDirection; }

		public void onEnterMode(IUIMode previousMode)
		{
			previousInteractors = container.SetInteractors(eventMover, zoomInteractor);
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
