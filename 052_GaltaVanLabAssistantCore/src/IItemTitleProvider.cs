namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// An item of a list that is shown by its title rather than by ToString.
	/// </summary>
	public interface IItemTitleProvider
	{
		string Title { get; }
	}
}
