/*
 * Describes one unit by an integer identifier, a tag character and the AccBoxInfo it belongs to.
 * All three are fixed at construction and are only readable after that.
 */
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
	public class AccBoxUnitInfo 
	{
		private int identifier;
		private char tagChar;
		/// <summary>
		/// Stored as a reference, so units built with the same AccBoxInfo object read the same baud
		/// rate and stream-bus flag.
		/// </summary>
		private AccBoxInfo accBoxInfo;
		
		// AccBoxUnitInfo objects should only be create internally here.
		internal AccBoxUnitInfo(int identifier,
                                char tagChar,                                
		                        AccBoxInfo accBoxInfo)
		{
			this.identifier = identifier;     
			this.tagChar = tagChar;
			this.accBoxInfo = accBoxInfo;			
		}
		
		public int Identifier
		{
		    get {return identifier;} 
		}
		
		public char Tag
		{
			get { return tagChar;}
		}
		
		public AccBoxInfo AccBoxInfo
		{
			get { return accBoxInfo;}
		}
    }
}
