namespace GaltaVan.DataSets
{
	using GaltaVan.Util;
	
	/// <summary> Implements WriteContext for values written from a ValueServer</summary>
	internal class ChannelWriteContext : WriteContext
	{
		private ValueServer valueServer;
		private int idClient;
		private System.Collections.Hashtable writtenValues = new System.Collections.Hashtable();
		
		internal ChannelWriteContext(ValueServer valueServer, int idClient)
		{
			this.valueServer = valueServer;
			this.idClient = idClient;
		}
		
		/// <summary>Whether it is allowed to autowrite values within channels
		/// with no from-clients.
		/// 
		/// </summary>
		internal override bool MayStreamPreemptively
		{
			get
			{
				return true;
			}
			
		}
		
		/// <summary>Queries whether a value is already written. Used in latin
		/// heritage writing to ensure that a reference rather than a
		/// duplicate value is written when a subvalue is encountered
		/// multiple times in a latin type or in diamond heritages.
		/// 
		/// </summary>
		internal override bool HasValueBeenWritten(Value val)
		{
			// A value already held by this client's channel server counts as written, so only a
			// reference is sent for it.
			ChannelServer c = val.getChannelServer(valueServer);
			
			if (c.HasClient(idClient))
			{
				return true;
			}
			
			if (writtenValues[val] != null)
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary>Used internally to register that a value has
		/// been written.
		/// 
		/// </summary>
		internal override void  FlagValueWritten(Value val)
		{
			// Hashtable.Add throws on a duplicate key, so callers must check HasValueBeenWritten
			// before flagging a value.
			writtenValues.Add(val, val);
		}
	}
}
