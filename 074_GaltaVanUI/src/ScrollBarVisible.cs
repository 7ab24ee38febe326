namespace GaltaVan.UI
{
	/// <summary>When a control shows its scroll bars (several names for each). Forms' designers
	/// also give 0, which names none of them: no scroll bars.</summary>
	public enum ScrollBarVisible
	{
		Automatic = 1,
		Never,
		NEVER = Never,
		No = Never,
		Hidden = Never,
		Hide = Never,
		NoScrollBarVisible = Never,
		Always
	}
}
