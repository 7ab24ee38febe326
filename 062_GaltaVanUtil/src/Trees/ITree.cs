namespace GaltaVan.Util.Trees
{
	/// <summary>A tree of nodes, read from its root.</summary>
	public interface ITree
	{
		ITreeNode getRoot();
	}
}
