namespace GaltaVan.UI.Layouts
{
	/// <summary>A control that sizes itself to its contents when a layout trims its children.</summary>
	public interface ITrimmableControl
	{
		void trim();
	}
}
