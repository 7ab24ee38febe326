namespace GaltaVan.Util.Trees
{
	/// <summary>A node of an <see cref="ITree"/>: the object it shows, its parent and its children.</summary>
	public interface ITreeNode
	{
		object getObject();

		/// <summary>The parent; null for the root.</summary>
		ITreeNode getParent();

		/// <summary>The children, first to last.</summary>
		IEnumeration getChildren();

		/// <summary>The position among the parent's children.</summary>
		int getIndex();
	}
}
