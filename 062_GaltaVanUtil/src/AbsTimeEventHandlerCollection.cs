using System;

namespace GaltaVan.Util
{
	/// <summary>The handler collection of an <see cref="AbsTimeEventDispatcher"/>.</summary>
	[Serializable]
	public sealed class AbsTimeEventHandlerCollection : EventHandlerCollection<AbsTimeEventArgs>
	{
		internal AbsTimeEventHandlerCollection(AbsTimeEventDispatcher dispatcher) : base(dispatcher)
		{
		}
	}
}
