namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// A record containing a port name and whether it is private.
	/// </summary>
	public class FancyPortName
	{
		/// <summary>
		/// Whether the name is private.
		/// </summary>
		private bool isPrivate;
		
		/// <summary> 
		/// The name of the port.
		/// </summary>
		private string name;
		
		/// <summary>
		/// Makes a new <see cref="FancyPortName"/>.
		/// </summary>
		/// <param name="isPrivate">Whether the name is private.</param>
		/// <param name="name">The name of the port.</param>
		internal FancyPortName( bool isPrivate , string name )
		{
			// Unlike PortName, the flag here means "private" rather than "advanced".
			this.isPrivate = isPrivate;
			this.name = name;
		}
	}
}
