using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// Keeps objects that were handed back, to hand them out again instead of making new ones;
	/// new ones come from the creator, or from the type's public parameterless constructor. With
	/// checkReturns, handing back an object that the pool already holds throws.
	/// getObject and returnObject take no lock; the Synchronized variants do.
	/// </summary>
	public class ObjectPool
	{
		private readonly IObjectCreator creator;
		private readonly CreateObjectHandler createHandler;
		private readonly Type type;
		private readonly bool checkReturns;
		private readonly Stack<object> free = new Stack<object>();

		public ObjectPool(Type type) : this(type, true)
		{
		}

		public ObjectPool(Type type, bool checkReturns)
		{
			this.type = type;
			this.checkReturns = checkReturns;
		}

		public ObjectPool(IObjectCreator creator)
		{
			this.creator = creator;
			checkReturns = true;
		}

		public ObjectPool(CreateObjectHandler createHandler)
		{
			this.createHandler = createHandler;
			checkReturns = true;
		}

		public object getObject()
		{
			if (free.Count > 0)
				return free.Pop();
			if (createHandler != null)
				return createHandler();
			return creator != null ? creator.newInstance() : Activator.CreateInstance(type);
		}

		public void returnObject(object o)
		{
			if (checkReturns && free.Contains(o))
				throw new InvalidOperationException("The object was already returned to the pool");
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
