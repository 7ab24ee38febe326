namespace GaltaVan.LabAssistant.UI.DataSets
{
	/// <summary>What a DataSetLayout does to the control that it fills.</summary>
	public enum LayoutAction
	{
		None,
		Trim,
		MakeScrollable,
		OverwritePosition,
		LayoutFull
	}
}
