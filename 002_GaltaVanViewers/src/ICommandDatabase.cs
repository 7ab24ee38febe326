namespace GaltaVan.Viewers
{
	/// <summary>
	/// A database that maps objects to ViewerCommandData instances.
	/// </summary>
	public interface ICommandDatabase
	{
		/// <summary>
		/// Gets a ViewerCommandData instance defining the available commands for an
		/// object.
		/// </summary>
		/// <param name="obj">The object to get the commands for</param>
		/// <returns>The command data</returns>
		ViewerCommandData getCommandsForObject(object obj);
	}
}
