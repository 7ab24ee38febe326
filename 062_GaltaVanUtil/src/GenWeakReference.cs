using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A typed weak reference: <see cref="Target"/> is the object while something else keeps it
	/// alive, and null once the garbage collector has taken it.
	/// </summary>
	public class GenWeakReference<T> where T : class
	{
		private readonly WeakReference reference;

		public GenWeakReference(T target)
		{
			reference = new WeakReference(target);
		}

		public T Target
		{
			get { return (T)reference.Target; }
		}
	}
}
