namespace GaltaVan.UI.Plots
{
	/// <summary>The axis text (its label) of an axis.</summary>
	public class AxisTextObjectId : AxisObjectId
	{
		public AxisTextObjectId(ScalarAxis axis) : base(axis) { }
	}
}
