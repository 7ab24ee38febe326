/*
 * Immutable event data pairing an axis with a coordinate on it, plus the handler delegate that
 * AxisCoordinateChooser raises with it.
 */
using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>A coordinate chosen (or being chosen) along an axis.</summary>
	public class AxisCoordinateEventArgs : EventArgs
	{
		private readonly ScalarAxis axis;
		private readonly double coordinate;

		public AxisCoordinateEventArgs(ScalarAxis axis, double coordinate)
		{
			this.axis = axis;
			this.coordinate = coordinate;
		}

		public ScalarAxis Axis { get { return axis; } }
		/// <summary>
		/// In axis units, as ScreenToAxis returns them, not screen pixels.
		/// </summary>
		public double Coordinate { get { return coordinate; } }
	}

	public delegate void AxisCoordinateEventHandler(object sender, AxisCoordinateEventArgs e);
}
