namespace GaltaVan.UI
{
	/// <summary>When a control shows its scroll bars (several names for each).</summary>
	public enum ScrollBarVisible
	{
		Automatic,
		Never,
		NEVER = Never,
		No = Never,
		Hidden = Never,
		Hide = Never,
		NoScrollBarVisible = Never,
		Always
	}
}
