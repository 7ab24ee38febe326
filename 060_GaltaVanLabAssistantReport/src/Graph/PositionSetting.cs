namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Where an axis's middle axis line is placed, as "axisLines.middleAxisLinePlacement" stores
	/// it: AUTOMATIC is where the axis puts it (1 a percentage and 2 a value, as ScalarAxisType
	/// reads them).
	/// </summary>
	public enum PositionSetting
	{
		AUTOMATIC = 0
	}
}
