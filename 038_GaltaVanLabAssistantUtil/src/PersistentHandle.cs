/*
 * Wraps a Guid and a deallocator in a remotable RefObject, keeps its remoting lease alive with a
 * ClientSponsor, and calls the deallocator's Deallocate once when a handle is disposed or
 * finalized. Serialization writes only the RefObject, and the deserializing constructor registers
 * a new sponsor for it, so handles rebuilt from one stream share the same RefObject.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Util
{
	[Serializable]
	public class PersistentHandle : IDisposable, ISerializable
	{
		private RefObject		m_refObject;

		private ClientSponsor	m_clientSponsor;
	
		public PersistentHandle(Guid guid, IPersistentHandleDeallocator deallocator)
		{
			m_refObject = new RefObject(guid, deallocator);
			m_clientSponsor = new ClientSponsor();
			m_clientSponsor.Register(m_refObject);
		}

		private PersistentHandle(SerializationInfo info, StreamingContext c)
		{
			m_refObject = (RefObject)info.GetValue("m_refObject", typeof(RefObject));
			m_clientSponsor = new ClientSponsor();
			m_clientSponsor.Register(m_refObject);
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_refObject", m_refObject);
		}

		public static PersistentHandle NewHandle(IPersistentHandleDeallocator deallocator)
		{
			return new PersistentHandle(Guid.NewGuid(), deallocator);
		}

		~PersistentHandle()
		{
			try
			{
				// Exceptions are swallowed here and below because a finalizer must not throw, and
				// the second block still runs if the first fails.
				m_refObject.Dispose(this);
			}
			catch(Exception)
			{

			}

			try
			{
				if(m_clientSponsor != null)
					m_clientSponsor.Unregister(m_refObject);
			}
			catch(Exception)
			{

			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			m_refObject.Dispose(this);
			m_clientSponsor.Unregister(m_refObject);
			// Without this, the finalizer would later try Dispose and Unregister again on an
			// already released handle.
			GC.SuppressFinalize(this);
		}

		#endregion

		public override bool Equals(object obj)
		{
			if(obj == null || obj.GetType() != this.GetType())
				return false;

			PersistentHandle otherHandle = (PersistentHandle)obj;
			// Handles holding the same RefObject instance match at once; otherwise they must agree
			// on Guid and on the RefObject hash, which is the Guid hash plus the deallocator hash.
			if(otherHandle.m_refObject == this.m_refObject)
				return true;

			if(otherHandle.m_refObject.Guid != this.m_refObject.Guid)
				return false;

			if(otherHandle.m_refObject.GetHashCode() != this.m_refObject.GetHashCode())
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return m_refObject.Guid.GetHashCode();
		}


		private class RefObject : MarshalByRefObject
		{
			public readonly Guid Guid;
			private readonly IPersistentHandleDeallocator m_deallocator;
			private bool m_isDeallocated;

			internal RefObject(Guid guid, IPersistentHandleDeallocator deallocator)
			{
				this.Guid = guid;
				m_deallocator = deallocator;
			}

			public void Dispose(PersistentHandle someHandle)
			{
				// The flag is set under the lock, so of several handles sharing this object only
				// the first Dispose reaches Deallocate; that call runs outside the lock and
				// receives that first handle.
				lock(this)
				{
					if(m_isDeallocated)
						return;
					m_isDeallocated = true;
				}

				m_deallocator.Deallocate(someHandle);
			}

			public override int GetHashCode()
			{
				return Guid.GetHashCode() + m_deallocator.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if(!(obj is RefObject))
					return false;

				RefObject other = (RefObject)obj;

				return other.Guid == this.Guid && other.m_deallocator == this.m_deallocator;
			}

		}

	}
}
