namespace GaltaVan.Util.Trees
{
	/// <summary>Told of the changes of a <see cref="MulticastingTree"/>.</summary>
	public interface ITreeListener : IEventListener
	{
		void nodeCreated(ITreeNode node);
		void nodeRemoved(ITreeNode node, ITreeNode fromParent);
		void nodeMoved(ITreeNode node, ITreeNode fromParent);
		void nodeChanged(ITreeNode node);
	}
}
