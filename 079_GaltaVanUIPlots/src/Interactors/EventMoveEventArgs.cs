using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>An event line being dragged (EventMoving) or dropped (EventMove): which event of its part, and where to.</summary>
	public class EventMoveEventArgs : EventArgs
	{
		public readonly EventPlotPart eventPlotPart;
		/// <summary>The event's index in its part's data.</summary>
		public readonly int eventIndex;
		/// <summary>The new coordinate along the part's axis; a handler of EventMoving may change it, to hold the event back.</summary>
		public double pos;

		public EventMoveEventArgs(EventPlotPart eventPlotPart, int eventIndex, double pos)
		{
			this.eventPlotPart = eventPlotPart;
			this.eventIndex = eventIndex;
			this.pos = pos;
		}
	}

	public delegate void EventMoveEventHandler(object source, EventMoveEventArgs e);
}
