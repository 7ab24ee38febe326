namespace GaltaVan.UI.Plots
{
	/// <summary>The quantity-and-unit text of an axis.</summary>
	public class QuantityAndUnitTextObjectId : AxisObjectId
	{
		public QuantityAndUnitTextObjectId(ScalarAxis axis) : base(axis) { }
	}
}
