/*
 * Abstract viewer type that adds no members to Viewer itself.
 */
namespace GaltaVan.Viewers
{
	public abstract class ControlViewer: Viewer
	{
	}
}
