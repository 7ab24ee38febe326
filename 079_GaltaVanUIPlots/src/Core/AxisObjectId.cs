namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What a text drawn for an axis is (DrawnPlotText.getPlotTextObjectId), so that a view can
	/// find the axis's texts under the mouse: the axis text, a tick text, the offset text or the
	/// quantity-and-unit text.
	/// </summary>
	public abstract class AxisObjectId
	{
		private readonly ScalarAxis axis;

		protected AxisObjectId(ScalarAxis axis)
		{
			this.axis = axis;
		}

		public ScalarAxis getAxis() { return axis; }
	}
}
