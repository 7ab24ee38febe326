using System;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets {
	/// <summary>
	/// Base-interface for all classes which wants to write their objects to the datastream
	/// </summary>
	public interface IDataSetStreamer {
		/// <summary>
		/// converts the object to a Value-Tree
		/// </summary>
		/// <param name="obj">the object which should be converted into a value-representation</param>
		Value Stream(System.Object obj);
	
		/// <summary>
		/// converts a value into a object
		/// </summary>
		/// <param name="value">a value-representation of the object that should be instanciated</param>
		object Instanciate(Value value);

	}
}
