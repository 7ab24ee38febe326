namespace GaltaVan.Util
{
	/// <summary>
	/// Told of the changes of a MulticastingVector: the element and its index.
	/// </summary>
	public interface IVectorListener : IEventListener
	{
		void elementAdded(object element, int index);
		void elementRemoved(object element, int index);
		void elementChanged(object element, int index);
	}
}
