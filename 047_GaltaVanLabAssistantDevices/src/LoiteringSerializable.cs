namespace GaltaVan.LabAssistant.Devices 
{
	using System;
	using System.Runtime.Serialization;
	using GaltaVan.Diagnostics;
	using System.Security.Permissions;

	/// <summary>
	/// Root class of classes that are serializable to a certain value type and which handles
	/// automatic notification of when the serialized object is unpacked
	/// </summary>
	[Serializable]
	public class LoiteringSerializable : ISerializable
	{
		// Used to identify the unique instance on the other domain. Most often a string but might be something else.
		object id;

        /// <summary>
        /// Objects are never serialized as themselves. Only the type and the id are written, and
        /// LoiteringSerializationHelper rebuilds the matching instance on the receiving side.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) 
		{
			info.SetType(typeof(LoiteringSerializationHelper));
			info.AddValue("type", this.GetType());
			info.AddValue("id", id);
		}

		/// <summary>
		/// Should be called only with types that are derived from LoiteringSerializable
		/// </summary>
		static public LoiteringSerializable GetLoiteringSerializable(Type type, object id) 
		{
			// The id and the type together identify the instance; the cast throws if the type does
			// not derive from LoiteringSerializable.
			LoiteringSerializationHelper helper = new LoiteringSerializationHelper(type, id);
			Object realObject = helper.GetRealObject();
			return (LoiteringSerializable)realObject;

		}

		/// <summary>
		/// Stops the LoiteringSerializationHelper 
		/// </summary>
		public static void Stop()
		{			
			LoiteringSerializationHelper.Stop();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LoiteringSerializable"/> class.
		/// </summary>
		/// <param name="id">The id.</param>
		protected LoiteringSerializable(object id)
		{
			this.id = id;
		}

		/// <summary>
		/// The argument must be a Listener, or the cast throws InvalidCastException.
		/// </summary>
		internal static void NotifyOwnerGCd(object listener)
		{
			((Listener)listener).InvokeOnOwnerGCd();
		}

		/// <summary>
		/// A Tracking listener is used to receive notification when a tracked object is garbage collected
		/// </summary>
		protected class Listener
		{
			// Target becomes null when the owner of the listener is garbage collected
			private WeakReference ownerWeak;

			// Used to identify the unique instance on the other domain. Most often a string but might be something else.
			object id;

			/// <summary>
			/// Initializes a new instance of the <see cref="Listener"/> class.
			/// </summary>
			/// <param name="owner">The owner.</param>
			protected Listener(LoiteringSerializable owner)
			{
				// The owner is held weakly so that the listener itself does not keep the owner
				// alive; that is what lets OnOwnerGCd ever fire.
				ownerWeak = new WeakReference(owner);
				// The id is copied because it must stay available after the owner has been
				// collected.
				this.id = owner.id;
				LoiteringSerializationHelper.AddListener(owner.GetType(), id, this);
			}



			/// <summary>
			/// Gets the owner.
			/// </summary>
			/// <value>The owner.</value>
			protected LoiteringSerializable Owner
			{
				get
				{
					// This is null once the owner has been collected.
					return (LoiteringSerializable)ownerWeak.Target;
				}
			}

			/// <summary>
			/// Gets the id.
			/// </summary>
			/// <value>The id.</value>
			protected object Id
			{
				get
				{
					return id;
				}
			}

			/// <summary>
			/// Called when [owner GC'd].
			/// </summary>
			protected virtual void OnOwnerGCd()
			{				
			}

			internal void InvokeOnOwnerGCd()
			{
				OnOwnerGCd();
			}
		}
		
	}
}
