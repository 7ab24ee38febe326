namespace GaltaVan.Util
{
	/// <summary>An <see cref="EventDispatcher{T}"/> for <see cref="AbsTimeEventArgs"/> that hands out an <see cref="AbsTimeEventHandlerCollection"/>.</summary>
	public class AbsTimeEventDispatcher : EventDispatcher<AbsTimeEventArgs>
	{
		public new AbsTimeEventHandlerCollection Collection
		{
			get { return (AbsTimeEventHandlerCollection)base.Collection; }
		}

		protected override EventHandlerCollection<AbsTimeEventArgs> CreateCollection()
		{
			return new AbsTimeEventHandlerCollection(this);
		}
	}
}
