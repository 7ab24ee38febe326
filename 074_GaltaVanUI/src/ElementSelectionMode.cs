namespace GaltaVan.UI
{
	/// <summary>How many elements a selector lets the user select (several names for each).</summary>
	public enum ElementSelectionMode
	{
		Unselected,
		Single,
		SINGLE = Single,
		SelectOne = Single,
		One = Single,
		SingleElement = Single,
		Multiple,
		Multi = Multiple,
		MULTI = Multiple,
		MultiSimple = Multiple,
		MultipleMutable = Multiple
	}
}
