/*
 * Carries a Value across serialization by writing it into a binary dataset stream and storing the
 * bytes under "byteArray". The private constructor reads the bytes back into a new Value. With
 * cloneLocally set, the Value property makes one clone of the original on first access and returns
 * that clone afterwards; otherwise it returns the original.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// A serializable version of the Value class.
	/// </summary>
	[Serializable()]
	public class SerializableValue : ISerializable
	{
		#region Variables
		Value val;
		bool cloneLocally;
		Value returnValue;
		#endregion

		#region Constructor
		public SerializableValue(Value val, bool cloneLocally)
		{
			this.val = val;
			this.cloneLocally = cloneLocally;
			// Leaving returnValue null when cloneLocally is true makes the Value getter create the
			// clone lazily.
			if (!cloneLocally)
				returnValue = val;
		}
		#endregion

		#region ISerialization implementation
		private SerializableValue(SerializationInfo info, StreamingContext c)
		{			
			byte[] byteArray = (byte[])info.GetValue("byteArray", typeof(byte[]));
			using (BinaryDatasetInputStream input = new BinaryDatasetInputStream(byteArray))
			{
				// The deserialized value is used directly as both fields, so no clone is ever made
				// on the receiving side.
				NamedValue nValue = DataTypeManager.readValue(input);
				returnValue = nValue.Value;
				val = nValue.Value;
			}
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.SetType(typeof(SerializableValue));		
			BinaryDatasetOutputStream output = new BinaryDatasetOutputStream();
			WriteContext writeContext = PlainWriteContext.CreateWriteContext(null);

			// The value is written under the name "tmp", and the name is not kept on the reading
			// side.
			val.InternalInitializedAndWrite(output, writeContext, "tmp", null);
			
			Packet packet = output.ToPacket();
			// Trims the packet buffer to its used length, so only the written bytes are stored.
			byte[] byteArray = MemUtilities.realloc(packet.Data, packet.Length);
			
			info.AddValue("byteArray", byteArray);
		}
		#endregion

		public Value Value {
			get	{ 
				if (returnValue == null) {
					if (val == null)
						throw new InternalErrorException("Then what? Val is null and returnValue is null.");
					else if (cloneLocally)
						returnValue = (Value) val.Clone();
					else
						returnValue = val;
				}
				return returnValue;
			}
		}
	}
}
