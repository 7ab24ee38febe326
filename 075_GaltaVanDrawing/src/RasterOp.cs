namespace GaltaVan.Drawing
{
	/// <summary>
	/// How a GdiGraphics combines what it draws with the target. The XOR operations let a second
	/// drawing of the same figure take it away again.
	/// </summary>
	public enum RasterOp
	{
		CopyPen,
		TargetXorPen,
		TargetXorBrush
	}
}
