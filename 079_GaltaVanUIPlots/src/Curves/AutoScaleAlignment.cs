namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Which end of a curve's data an autoscaled range keeps when the range is limited in length
	/// (XYCurve.MaxRangeLengthX): the first values or the last (a strip chart).
	/// </summary>
	public enum AutoScaleAlignment
	{
		Left,
		Right
	}
}
