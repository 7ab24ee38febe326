using System;
using System.Collections;
using System.Reflection;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.DataSets.Logger;

namespace GaltaVan.LabAssistant.DataSets {
	/// <summary>
	/// Keeps information about how to instanciate objects from DataSets and how
	/// to serialize them to DataSets. Applications can register new objects
	/// without the need to change code in this class.
	/// </summary>
	public class StreamerDatabase {
		/// <summary>
		/// Both tables use Hashtable.Add, so registering the same id or type twice throws
		/// ArgumentException.
		/// </summary>
		Hashtable streamerHashtableById = new Hashtable();
		Hashtable streamerHashtableByType = new Hashtable();

		class RegisteredStreamer {
			internal Type type;
			internal string id;
			internal IDataSetStreamer streamer;
			internal Heritage heritage;
		}

		/// <summary>
		/// Serializes through DataSetStreamable and builds instances through a public constructor
		/// that takes a Value.
		/// </summary>
		class TypeStreamer : IDataSetStreamer {
			readonly System.Type type;
			readonly ConstructorInfo ctor;

			internal TypeStreamer(Type type) {
				this.type = type;
				// GetConstructor returns null when no such constructor exists; Instanciate would
				// then fail and be reported as a DataSetException.
				this.ctor = type.GetConstructor(new Type[] { typeof(GaltaVan.DataSets.Value) });
			}


			public GaltaVan.DataSets.Value Stream(object obj) {
				DataSetStreamable streamable = (DataSetStreamable)obj;

				GaltaVan.DataSets.DataSet res = streamable.toDataSet();

				return res;
			}


			public object Instanciate(GaltaVan.DataSets.Value value) {
				return this.ctor.Invoke(new object[] { value });
			}
		}
	
		/// <summary>
		/// Register a streamer helper for instances of a given type. This only has to be done
		/// by custom object as classes with StreamerSupport as defined by 
		/// GaltaVan.LabAssistant.Util.ReflectionEx.hasAttribute are streamed
		///	using reflection to find publics and privates with StreamerMemberAttribute
		/// </summary>
        /// <param name="id">An id that can be stored in the dataset during serialization for instanciation upon DeSerialization</param>

		public virtual void RegisterStreamer(string id, Type type, IDataSetStreamer streamer) {
			RegisteredStreamer rs = new RegisteredStreamer();
			rs.type = type;
			rs.id = id;
			rs.streamer = streamer;
			// The heritage is set on every streamed value and names the id, which Instanciate
			// reads back as superclass 0.
			rs.heritage = new Heritage(id + ":Streamable");
			
			streamerHashtableById.Add(id, rs);
			streamerHashtableByType.Add(type, rs);
		}

		/// <summary>
		/// Shortcut for registering a type that supports streaming with reflection using the Streamer Support prototocol
		/// </summary>
		public virtual void RegisterStreamable(string id, Type type) {
			RegisterStreamer(id, type, new TypeStreamer(type));
		}

		/// <summary>
		/// Use the streamer corresponding to the runtime type of 'obj' to serialize 'obj' to a Value
		/// </summary>
		/// <returns>null if no streamer for this type could be found, the serialized object if the process was succesful</returns>
		public Value Stream(object obj) {
			// Lookup uses the exact runtime type, so subclasses of a registered type are not
			// found.
			Type type = obj.GetType();
			RegisteredStreamer rs = (RegisteredStreamer)streamerHashtableByType[type];
			if(rs == null) {
				return null;
			}

			Value val = rs.streamer.Stream(obj);
			val.Heritage = rs.heritage;
			return val;
		}


		/// <summary>
		/// Instanciate a Value
		/// </summary>
		/// <returns>null if no streamer for the required type could be found, the object if successful</returns>
		public object Instanciate(Value val) {
			Heritage h = val.Heritage;
			if(h == null) {
				return null;
			}
			if(!h.isInstanceOf("Streamable")) {
				return null;
			}
			// The id registered as superclass 0 picks the streamer; a "Streamable" check alone
			// would not say which one.
			string id = h.getSuperclassType(0); // We can't just test for a "Streamable" superclass, it will typically be an intermediary type
			RegisteredStreamer rs = (RegisteredStreamer)streamerHashtableById[id];
			if(rs == null) {
				return null;
			}
			try {
				object retval = rs.streamer.Instanciate(val);
				Type retvalType = retval.GetType();
				return retval;
			} catch(DataSetException ex) {
				// DataSetExceptions pass through; any other failure is wrapped with the heritage
				// for context.
				throw ex;
			}catch(Exception) {
				throw new DataSetException("Failed to instanciate value. Heritage: " + h.ToString());
			}
		}

		/// <summary>
		/// Tests if value 'val' can be was streamed by registered streamer. Used for setting
		/// conditional breakpoints in DataSet-browser
		/// </summary>
		/// <param name="val">Value to check</param>
		public bool IsStream(Value val) {
			Heritage h = val.Heritage;
			if(h == null) {
				return false;
			}
			return h.isInstanceOf("Streamable");
		}
	}
}
