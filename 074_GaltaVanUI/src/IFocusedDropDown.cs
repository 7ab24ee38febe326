namespace GaltaVan.UI
{
	/// <summary>A control shown dropped down that reports losing the focus to its tracker.</summary>
	public interface IFocusedDropDown
	{
		void SetFocusTracker(IFocusTracker tracker);
	}
}
