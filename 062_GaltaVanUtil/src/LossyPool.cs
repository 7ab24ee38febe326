using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A pool of reusable objects that keeps at most a given number of free ones: objects returned
	/// beyond that are dropped for the garbage collector. getObject and returnObject take no lock;
	/// the Synchronized variants do.
	/// </summary>
	public class LossyPool
	{
		private readonly IObjectCreator creator;
		private readonly CreateObjectHandler createHandler;
		private readonly int maxFree;
		private readonly Stack<object> free = new Stack<object>();

		public LossyPool(IObjectCreator creator, int maxFree)
		{
			this.creator = creator;
			this.maxFree = maxFree;
		}

		public LossyPool(CreateObjectHandler createHandler, int maxFree)
		{
			this.createHandler = createHandler;
			this.maxFree = maxFree;
		}

		public int FreeCount
		{
			get { return free.Count; }
		}

		public object getObject()
		{
			if (free.Count > 0)
				return free.Pop();
			return creator != null ? creator.newInstance() : createHandler();
		}

		public void returnObject(object o)
		{
			if (free.Count < maxFree)
				free.Push(o);
		}

		public object getObjectSynchronized()
		{
			lock (this)
				return getObject();
		}

		public void returnObjectSynchronized(object o)
		{
			lock (this)
				returnObject(o);
		}
	}
}
