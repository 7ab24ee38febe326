namespace GaltaVan.UI.Plots
{
	/// <summary>A tick text of an axis.</summary>
	public class TickTextObjectId : AxisObjectId
	{
		public TickTextObjectId(ScalarAxis axis) : base(axis) { }
	}
}
