using GaltaVan.Util.Event;

namespace GaltaVan.Viewers
{
	using GaltaVan.Util.Trees;

	/// <summary>Default implementation of ITreeViewListener.</summary>
	/// <remarks>This simple implementation makes it easier to extend another class
	/// and also work as a tree view listener.</remarks>
	public class TreeViewAdapter: ITreeViewListener
	{
		public virtual void nodeSelected(ITreeNode node)
		{
		}

		public virtual void keyDown(ITreeNode node, int keyCode)
		{
		}

		public virtual void keyPressed(ITreeNode node, char keyChar)
		{
		}
	}
}
