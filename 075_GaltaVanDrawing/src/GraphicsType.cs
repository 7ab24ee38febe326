namespace GaltaVan.Drawing
{
	/// <summary>What a HybridGraphics draws on.</summary>
	public enum GraphicsType
	{
		Any,
		Normal,
		Screen,
		Print,
		Metafile,
		Gdi,
		GdiPlus
	}
}
