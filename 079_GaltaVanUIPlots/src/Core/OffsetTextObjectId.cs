namespace GaltaVan.UI.Plots
{
	/// <summary>The offset text of an axis.</summary>
	public class OffsetTextObjectId : AxisObjectId
	{
		public OffsetTextObjectId(ScalarAxis axis) : base(axis) { }
	}
}
