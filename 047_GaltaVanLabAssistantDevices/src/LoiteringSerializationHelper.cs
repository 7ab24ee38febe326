using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Devices
{
	///<summary>
	/// Static helper class for classes utilizing LoiteringSerializable. 
	///</summary>
	///<remarks>
	///<p>Classes containing objects marked with LoiteringSerializable must serialize with the 
	///LoiteringSerializationHelperSurrogate to make sure that circular dependencies are handled
	///correctly.</p>
	///</remarks>
	public class LoiteringSerializationHelper : IObjectReference, ISerializable 
	{
		private static object syncRoot = new object(); // Used to control access between multiple threads

		private Type type;
		private object id;

		private class PendingObject
		{
			internal LoiteringSerializable loiteringSerializable = null;
			internal Exception exception = null;
		}

		private class LoiteringObject
		{
			internal WeakReference weakRef = null;
			internal PendingObject pendingObject = null;
			internal Type type = null;
			internal object id = null;
			internal ArrayList listeners = null;

			// This code will be called in the constructor-thread
			internal void AddListener(object listener)
			{
				if(listeners == null) listeners = new ArrayList();
				listeners.Add(listener);
			}

			// This code will be called in the finalizer-thread
			internal void NotifyGCd()
			{
				if(listeners == null) return;
				for(int i = 0; i < listeners.Count; i++)
				{
					LoiteringSerializable.NotifyOwnerGCd(listeners[i]);
				}
			}
		}
				
		/// <summary>
		/// Keyed by type only, so the first constructor found for a type is reused whatever id type
		/// later calls pass in.
		/// </summary>
		private static Hashtable constructorHashtable = new Hashtable();
		/// <summary>
		/// Each entry is either pending (under construction, no weak reference yet) or complete
		/// (held only weakly, so the cache never keeps an object alive).
		/// </summary>
		private static ArrayList loiteringObjects = new ArrayList();

		private LoiteringSerializationHelper(SerializationInfo info, StreamingContext c)
		{
			type = (Type)info.GetValue("type", typeof(System.Type));
			id = info.GetValue("id", typeof(object));
		}


		internal LoiteringSerializationHelper(Type type, object id)
		{
			this.type = type;
			this.id = id;
		}


		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			throw new Exception("Borde inte komma hit");
		}


		private static ConstructorInfo GetConstructor(Type type, object id)
		{
			lock(syncRoot)
			{
				ConstructorInfo constructor = (ConstructorInfo)constructorHashtable[type];
				if(constructor != null) return constructor; // Optimaziation! 

				Type idArgType = id.GetType();

				ConstructorInfo[] cis = type.GetConstructors();
				ArrayList compatibleConstructors = new ArrayList();

				for(int c = 0; c < cis.Length; c++)
				{
					ConstructorInfo ci = cis[c];
					if(!ci.IsPublic) continue;

					ParameterInfo[] pis = ci.GetParameters();
					// Exactly one public single-parameter constructor that accepts the id's
					// runtime type must exist; zero or several matches throw below.
					if(pis.Length != 1) continue;
					Type pType = pis[0].ParameterType;

					if(pType.IsAssignableFrom(idArgType)) compatibleConstructors.Add(ci);
				}

				if(compatibleConstructors.Count == 0) throw new Exception("No matching constructor");
				if(compatibleConstructors.Count > 1) throw new Exception("Too many matching constructors");
				return (ConstructorInfo)compatibleConstructors[0];
			}
		}

		// Removes objects which have been GC'd
		private static void Cleanup()
		{
			lock(syncRoot)
			{
				int i = loiteringObjects.Count;
				while(--i >= 0)
				{
					LoiteringObject lo = (LoiteringObject)loiteringObjects[i];
					// Pending entries have no weak reference yet, so reading Target here would
					// fail; they are skipped until construction completes.
					if(lo.pendingObject != null) continue; // Still in construction
					// If obj is GC'd it will be irrelevant to check whether pending
					object obj = lo.weakRef.Target;
					if(obj == null) 
					{
						loiteringObjects.RemoveAt(i);
						// Listeners are told only after the entry is removed, so a later lookup
						// for the same pair builds a fresh object.
						lo.NotifyGCd();
					}
				}
			}
		}


		internal object GetRealObject()
		{
			// Runs before the lookup so dead entries are dropped and their listeners notified
			// before a match is searched for.
			Cleanup();
			PendingObject existingPendingObject = null;
			LoiteringObject newLoiteringObject = null;

			lock(syncRoot)
			{
				if(isStopped) throw new Exception("LoiteringSerializator has been shut down");

				int i = loiteringObjects.Count;
				while(--i >= 0)
				{
					LoiteringObject lo = (LoiteringObject)loiteringObjects[i];
					if(lo.type != type) continue;
					// Ids are compared by Equals, so two equal but distinct id objects share
					// one cached instance.
					if(!object.Equals(lo.id, id)) continue;
					if(lo.pendingObject != null)
					{
						existingPendingObject = lo.pendingObject;
						break;
					}
					else
					{
						object obj = lo.weakRef.Target;
						if(obj != null) return obj;
					}
				}

				// Registering the pending entry inside the lock makes any other thread asking for
				// the same pair wait for this construction instead of starting its own.
				if(existingPendingObject == null) // Not allready in construction, or previously
				{
					newLoiteringObject = new LoiteringObject();
					newLoiteringObject.type = type;
					newLoiteringObject.id = id;
					newLoiteringObject.pendingObject = new PendingObject(); ;
					loiteringObjects.Add(newLoiteringObject);
				}
			}

			if(existingPendingObject != null) // Construction in progress in another thread -- wait for signal
			{
				lock(existingPendingObject)
				{
					while(existingPendingObject.loiteringSerializable == null)
					{
						// The one-second timeout lets the loop recheck the exception flag even if
						// a pulse is missed before this thread starts waiting.
						Monitor.Wait(existingPendingObject, System.TimeSpan.FromSeconds(1));
						if(existingPendingObject.exception != null) throw existingPendingObject.exception;
					}
				}
				return existingPendingObject.loiteringSerializable;
			}
			
			try
			{
				// New construction from scratch
				if(!typeof(LoiteringSerializable).IsAssignableFrom(type)) throw new Exception("Type is not LoiteringSerializable");
				ConstructorInfo ci = GetConstructor(type, id);
				object[] args = {id};
				LoiteringSerializable result = (LoiteringSerializable)ci.Invoke(args);

				lock(syncRoot)
				{
					// Swapping pending for a weak reference under syncRoot means other threads see
					// either the pending marker or the finished object, never neither.
					newLoiteringObject.weakRef = new WeakReference(result);
					existingPendingObject = newLoiteringObject.pendingObject;
					newLoiteringObject.pendingObject = null;
					existingPendingObject.loiteringSerializable = result;
				}

				lock(existingPendingObject)
				{
					Monitor.PulseAll(existingPendingObject);
				}

				return result;
			}
			catch(Exception e)
			{
				// On failure the entry stays in the list with its pending marker, so later lookups
				// for this pair wait and rethrow the stored exception.
				if(existingPendingObject == null) existingPendingObject = newLoiteringObject.pendingObject;
				existingPendingObject.exception = e;
				lock(existingPendingObject)
				{
					Monitor.PulseAll(existingPendingObject);
				}
				throw e;
			}
		}

		// .NET way of running GetRealObject
		public object GetRealObject(StreamingContext context)
		{
			return GetRealObject();
		}


		private static bool isStopped = false;

		/// <summary>
		/// After Stop every listener is notified as if its owner were collected, and GetRealObject
		/// throws for all further requests.
		/// </summary>
		internal static void Stop()
		{
			lock(syncRoot)
			{
				isStopped = true;
				int i = loiteringObjects.Count;
				while(--i >= 0)
				{
					LoiteringObject lo = (LoiteringObject)loiteringObjects[i];
					lo.NotifyGCd();
				}
			}
		}


		// Used by LoiteringSerializable classes to gain the capability of receiving notification that the owner has been GC'd
		internal static void AddListener(Type loitererType, object id, object listener)
		{
			// Only the first matching entry receives the listener; if no entry matches, the
			// listener is silently dropped.
			lock(syncRoot)
			{
				for(int i = 0; i < loiteringObjects.Count; i++)
				{
					LoiteringObject lo = (LoiteringObject)loiteringObjects[i];
					if(lo.type != loitererType) continue;
					if(lo.id != id) continue;
					lo.AddListener(listener);
					return;
				}
				// Owner must have been created
			}
		}

	}
}
