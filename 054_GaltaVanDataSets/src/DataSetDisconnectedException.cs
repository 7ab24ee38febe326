using System;
namespace GaltaVan.DataSets{
	/// <summary>
	/// Error type of this library for a data set that is no longer connected. It can be thrown
	/// inside a remoting call (an answer's values read from a closed data set client).
	/// </summary>
	[Serializable]
	public class DataSetDisconnectedException:System.Exception{
		public DataSetDisconnectedException(){
		}
		public DataSetDisconnectedException(String message):base(message){
		}
		protected DataSetDisconnectedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context):base(info, context){
		}
	}
}
