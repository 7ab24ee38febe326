/*
 * A viewer can be shown in a contained context, attached to an attached context, or detached.
 */
namespace GaltaVan.Viewers
{
	public abstract class Viewer
	{
		protected internal abstract void showIn(ContainedViewContext context);

		protected internal abstract void attachTo(AttachedViewContext context);

		protected internal abstract void detach();
	}
}
