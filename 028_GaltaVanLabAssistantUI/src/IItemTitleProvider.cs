namespace GaltaVan.LabAssistant.UI {
	/// <summary>A list item that gives the title that drop-down lists show for it.</summary>
	public interface IItemTitleProvider {
		string Title { get; }
	}
}
