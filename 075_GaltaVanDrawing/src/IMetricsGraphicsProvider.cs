namespace GaltaVan.Drawing
{
	/// <summary>Gives a graphics to measure text and layout with, which the caller disposes.</summary>
	public interface IMetricsGraphicsProvider
	{
		HybridGraphics CreateMetricsGraphics();
	}
}
