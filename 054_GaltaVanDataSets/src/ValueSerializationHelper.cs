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
			// The cleanup mutex is held while the client and value are looked up. It is
			// released in the finally, even when the lookup throws.
			ValueClientManager.enterCleanupMutex();
			Value value;
			try{
				ValueClient valueClient = ValueClientManager.getValueClient(idServer);
				value = valueClient.getValue(idValue);
			}finally{
				ValueClientManager.leaveCleanupMutex();
			}
			return value;
		}
	}
}
