using System;
namespace GaltaVan.DataSets{
	/// <summary>
	/// This class is used internally in the DataSet class.
	/// This exception is thrown when a get method in the Value class is called when this child
	/// is not initialized. This will then force the client library to recieve that Value that is not
	/// initialized and is released from all the messy details of the initialize procedure. This will also
	/// make it simpler to call the get methods from the derived classes, since loops can be used that check for this exception.
	/// </summary>
	public class ChildNotInitializedException:Exception{
		/// <summary>
		/// The uninitialized value whose get method was called; the data set code reads it back
		/// through Child to initialize it.
		/// </summary>
		Value child;
		public ChildNotInitializedException(Value child){
			this.child=child;
		}
		internal Value Child{get{return child;}}
	}
}
