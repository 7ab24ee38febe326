using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// One end of an axis was dragged to a new value. A handler that sets Handled has settled how
	/// the axis follows its data; otherwise the axis stops autoscaling.
	/// </summary>
	public class SingleEndScaleChangeEventArgs : EventArgs
	{
		private readonly ScalarAxis axis;
		private readonly ScaleEnd scaleEnd;
		public bool Handled;

		public SingleEndScaleChangeEventArgs(ScalarAxis axis, ScaleEnd scaleEnd)
		{
			this.axis = axis;
			this.scaleEnd = scaleEnd;
		}

		public ScalarAxis Axis { get { return axis; } }
		public AxisType AxisType { get { return axis.AxisType; } }
		public ScaleEnd ScaleEnd { get { return scaleEnd; } }
	}

	public delegate void SingleEndScaleChangeEventHandler(object source, SingleEndScaleChangeEventArgs e);
}
