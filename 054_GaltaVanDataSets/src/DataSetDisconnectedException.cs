using System;
namespace GaltaVan.DataSets{
	/// <summary>
	/// Error type of this library for a data set that is no longer connected.
	/// </summary>
	public class DataSetDisconnectedException:System.Exception{
		public DataSetDisconnectedException(){
		}
		public DataSetDisconnectedException(String message):base(message){
		}
	}
}
