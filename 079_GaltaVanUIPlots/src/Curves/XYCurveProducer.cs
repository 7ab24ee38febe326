namespace GaltaVan.UI.Plots
{
	/// <summary>Makes a curve when it is asked for, such as a fit kept after its mode ends.</summary>
	public delegate XYCurve XYCurveProducer();
}
