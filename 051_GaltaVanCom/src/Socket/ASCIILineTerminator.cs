namespace GaltaVan.Com.Socket
{
	/// <summary>
	/// Sets which terminator marks the end of ASCII strings that are sent and received.
	/// </summary>
	public enum ASCIILineTerminator : int 
	{
		/// <summary>
		/// Specifying line terminator none, will result in ASCII Encoded Strings
		/// being sent will always have Length equal to zero, and string parameters
		/// being received interpreted as a single line.
		/// </summary>
		None = 0,

		/// <summary>
		/// Specifying line terminator CR (13), will result in appending char CR 
		/// to sent ASCII Encoded Strings, and the data
		/// recieved for string parameters will be interpreted as a single line, if 
		/// the first CR char is not directly proceded by the LF char. If a 
		/// sent string parameter does contain the LF char, this will not
		/// indicate end of a string parameter.
		/// </summary>
		CR = 1,

		/// <summary>
		/// Specifying line terminator LF (10), will result in appending char LF 
		/// to sent ASCII Encoded Strings, and the data
		/// recieved for string parameters will be interpreted as a single line, if 
		/// the byte combination CR, LF is not found first.
		/// If a 
		/// sent string parameter contain the LF char as part of the string, this will not
		/// indicate end of a string parameter.
		/// </summary>		
		LF = 2,

		/// <summary>
		/// Combined flag value 3, meaning the CR LF pair.
		/// </summary>
		CR_LF = CR | LF	
	};

}
