using System;
using System.Runtime.Serialization;
namespace GaltaVan.DataSets{
	[Serializable]
	public sealed class ValueSerializationHelper:IObjectReference,ISerializable{
		private ValueServerId idServer;
		private ValueID idValue;
		private ValueSerializationHelper(SerializationInfo info,StreamingContext c){
			idServer=(ValueServerId)info.GetValue("idServer",typeof(ValueServerId));
			int nidValue=(int)info.GetValue("idValue",typeof(int));
			idValue=new ValueID(nidValue);
		}
		void ISerializable.GetObjectData(SerializationInfo info,StreamingContext context){
			// Only ever deserialized here, so serializing this helper is not expected.
			throw new Exception("Borde inte komma hit");
		}
		public Object GetRealObject(StreamingContext context){
			// The cleanup mutex is held while the client and value are looked up. An exception
			// from the lookup leaves it held, since there is no finally.
			ValueClientManager.enterCleanupMutex();
			ValueClient valueClient = ValueClientManager.getValueClient(idServer);
			Value value = valueClient.getValue(idValue);
			ValueClientManager.leaveCleanupMutex();
			return value;
		}
	}
}
